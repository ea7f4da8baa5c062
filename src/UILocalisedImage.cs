/*
 * Swaps an Image's sprite to match the current language. OnLMAwake keeps the authored sprite as
 * the fallback, registers UpdateImage with LCM and applies it once. OnDestroy deregisters it while
 * LCM still exists.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


[RequireComponent(typeof(Image))]
public class UILocalisedImage : MonoBehaviour
{
    [Serializable]
    public struct LanguageSpritePair
    {
        [Rewired.ActionIdProperty(typeof(LocalisationConsts.Language))]
        public int languageKey;
        public Sprite sprite;
    }

    public LanguageSpritePair[] spritePairs = new LanguageSpritePair[0];

    /********
     * Fields
    ********/
    private Image   image;
    private Sprite  defaultSprite;


    /***********
     * Life-Life
     ***********/
    public void OnLMAwake()
    {
        image = GetComponent<Image>();

        // Captured before the first UpdateImage overwrites image.sprite, so languages without a
        // pair fall back to the authored sprite.
        defaultSprite = image.sprite;

        LCM.Inst.RegisterLanguageChangedCallback(UpdateImage);

        UpdateImage();
    }

    private void OnDestroy()
    {
        if (LCM.Inst != null)
        {
            LCM.Inst.DeregisterLanguageChangedCallback(UpdateImage);
        }
    }

    /************
     * Update
    ************/
    #region Update
    private void UpdateImage()
    {
        // The first pair whose languageKey equals the current language wins; with no match the
        // fallback is restored.
        foreach(var pair in spritePairs)
            if(LCM.Inst.CurrentLanguageConst == pair.languageKey)
            {
                image.sprite = pair.sprite;
                return;
            }

        image.sprite = defaultSprite;
    }
    #endregion
}
