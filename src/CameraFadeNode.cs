/*
 * Fades the screen to or from a solid colour as a cutscene step. The alpha of fadeColor picks the
 * direction: an alpha of exactly 1 fades to the colour, and any other alpha fades to clear.
 */
using System.Collections;
using UnityEngine;

public class CameraFadeNode : CutsceneNode
{
    public float fadeTime = 1f;
    public Color fadeColor = new Color(0f, 0f, 0f, 1f);

    protected override IEnumerator RunNode()
    {
        UICameraFade cameraFade = UIM.Inst.UICameraFade;
        cameraFade.SetBackgroundColor(fadeColor);

        if(fadeColor.a == 1f)
            cameraFade.FadeToColorSmooth(fadeTime);
        else
            cameraFade.FadeToClearSmooth(fadeTime);

        // The do-while yields at least one frame before IsFading is first read.
        do
        {
            yield return null;
        }
        while (cameraFade.IsFading);
    }

    public override void Skip()
    {
        // While skipping to a checkpoint the fade is left as it is.
        if (GM.Inst.IsSkippingToCheckpoint) return;
        UIM.Inst.UICameraFade.SetBackgroundColor(fadeColor);

        if(fadeColor.a == 1f)
            UIM.Inst.UICameraFade.FadeToColor(0f);
        else
            UIM.Inst.UICameraFade.FadeToClear(0f);
    }

    public override string LocalToString()
    {
        return fadeColor.a == 1f ? "Fade Camera out" : "Fade Camera in";
    }
}
