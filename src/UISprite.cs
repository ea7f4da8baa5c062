/*
 * Holds a default and a colorblind sprite. GetSprite returns the colorblind one when the saved
 * settings enable colorblind mode, reading the setting on every call.
 */
using UnityEngine;
using System;

[Serializable]
public class UISprite
{
    public Sprite defaultSprite;
    public Sprite colorblindSprite;

    public Sprite GetSprite()
    {
        if(SLM.Inst.GetSettingsSaveData().colorblindMode)
            return colorblindSprite;
        else
            return defaultSprite;
    }
}
