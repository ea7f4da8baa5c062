/*
 * Gender choices, with Default as zero ahead of Male and Female.
 */
using UnityEngine;

public enum Gender
{
    Default = 0,
    Male,
    Female
}
