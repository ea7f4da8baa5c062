/*
 * Energon cost levels valued 0, 50 and 100; MAX sits one above Full.
 */
using UnityEngine;

public enum EnergonCost
{
    None = 0,
    Half = 50,
    Full = 100,
    MAX = 101,
}
