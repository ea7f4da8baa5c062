/*
 * Equality comparer for Vector3Int that ignores y, so (1,5,2) and (1,9,2) are equal; the hash
 * mixes only x and z.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public struct V3IComparer : IEqualityComparer<Vector3Int>
{
    public bool Equals(Vector3Int x, Vector3Int y)
    {
        return
            x.x == y.x &&
            x.z == y.z;
    }

    public int GetHashCode(Vector3Int obj)
    {
        int n = obj.z;
        return
            ((((((0 ^ 0) ^ 0) ^ (n >> 4)) ^ (n << 28)) ^ obj.x));
    }
}
