/*
 * Holds the portrait sprites for one actor type, kept at exactly sixteen slots by editor
 * validation, and can blank them all.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using RoboRyanTron.SearchableEnum;
using NaughtyAttributes;

[CreateAssetMenu(fileName = "PortraitData", menuName = "RID/Cutscene/Portrait Data", order = 1)]
public class CutscenePortraitData : ScriptableObject
{
    [SearchableEnum, SerializeField]
    private PoolableActorType actor;

    [SerializeField, HideInInspector]
    private List<Sprite> sprites;

    public PoolableActorType Actor => actor;
    public List<Sprite> Sprites => sprites;

    public void OnValidate()
    {
        //checks
        //1. Make sure that sprites are locked at 16
        for (int i = sprites.Count - 1; i >= 16; i--)
        {
            // With 20 entries this removes indices 19 down to 16; going from the end keeps the
            // remaining indices stable.
            sprites.RemoveAt(i);
        }

        for (int i = sprites.Count; i < 16; i++)
        {
            // With 10 entries this appends 6 null slots, so every index below 16 exists.
            sprites.Add(null);
        }
    }

    /// <summary>
    /// Set all sprites to null in this character
    /// </summary>
    public void ClearData()
    {
        if (sprites != null)
        {
            for (int i = 0; i < sprites.Count; ++i)
            {
                sprites[i] = null;
            }
        }
    }
}
