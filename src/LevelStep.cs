/*
 * Level step kinds: None, DecepticonDetonated, then MAX valued two.
 */
using UnityEngine;

public enum LevelStep
{
    None = 0,
    DecepticonDetonated,
    MAX
}
