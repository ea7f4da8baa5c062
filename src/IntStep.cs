/*
 * Integer step kinds, None through ModifyEPOffset; MAX therefore equals five.
 */
using UnityEngine;

public enum IntStep
{
    None = 0,
    ModifyHP,
    ModifyAP,
    ModifyEP,
    ModifyEPOffset,
    MAX
}
