/*
 * Holds one sound asset reference on a scene object and defines no behaviour.
 */
using UnityEngine;

public class EditorSFXPlayer : MonoBehaviour 
{
    public FMODSoundAsset playSoundAsset;
}
