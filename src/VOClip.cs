/*
 * Links a dialogue localisation key to its sound assets; Equals compares only the key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct VOClip : IEquatable<VOClip>
{
    [LocalisationKey]
    public int dialogueKey;
    public List<FMODSoundAsset> soundAssets;

    public bool Equals(VOClip other)
    {
        return dialogueKey == other.dialogueKey;
    }
}
