/*
 * Hit reactions: Standard, valued zero, or KnockDown, valued one.
 */
using UnityEngine;

public enum HitReaction
{
    Standard = 0,
    KnockDown
}
