/*
 * Drives the opacity of every MeshRenderer under this object through one shared
 * MaterialPropertyBlock, fading it between zero and a configured barrier opacity. Setup must run
 * first: it creates the block, collects the renderers including inactive ones, and reads the
 * default opacity and fade time from the environment settings. TurnOn, TurnOff, FadeIn and FadeOut
 * all restart the single fadeRoutine, so a new fade replaces a running one and begins from
 * whatever opacity was already reached. TurnOff also deactivates the GameObject once the fade to
 * zero finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
[ExecuteInEditMode]
public class LevelBoundary : SimpleMeshGenerator
{
    private MaterialPropertyBlock propBlock;

    private List<MeshRenderer> boundaryRenderers;

    private float barrierOpacity, proximityOpacity, fadeTime;
    private float currentOpacity;

    private Routine fadeRoutine = new Routine(false);

    public void Setup()
    {
        if (propBlock == null)
        {
            propBlock = new MaterialPropertyBlock();
        }

        boundaryRenderers = new List<MeshRenderer>(GetComponentsInChildren<MeshRenderer>(true));

        barrierOpacity = CommonBase<CommonEnvironment>.Inst.defaultBarrierOpacity;
        proximityOpacity = 1;
        currentOpacity = barrierOpacity;
        fadeTime = CommonBase<CommonEnvironment>.Inst.fadeTime;

        propBlock.Clear();
        propBlock.SetFloat(ShaderPID._BaseOpacity, currentOpacity);

        foreach(MeshRenderer mr in boundaryRenderers)
        {
            mr.SetPropertyBlock(propBlock);
        }
    }

    public void TurnOn(bool immediate = false)
    {
        gameObject.SetActive(true);
        FadeIn(immediate);
    }

    public void TurnOff(bool immediate = false)
    {
        FadeOut(immediate, true);
    }

    public void FadeOut(bool immediate = false, bool disableAtEnd = false)
    {
        // Scales the duration by how much opacity is left to remove, so a half-faded barrier fades
        // out in half the time; with current 0.25, barrier 0.5 and fadeTime 2, the fade takes 1
        // second.
        float fadeMod = (currentOpacity / barrierOpacity);

        float time = fadeTime * fadeMod;

        proximityOpacity = 0;

        fadeRoutine.Start(FadeRoutine(currentOpacity, 0f, immediate ? 0 : time, disableAtEnd));
    }

    public void FadeIn(bool immediate = false)
    {
        // Mirror of FadeOut: with current 0.25 and barrier 0.5, only half of fadeTime is spent
        // reaching full barrier opacity, and an already fully faded-in barrier gets a zero-length
        // fade.
        float fadeMod = ((barrierOpacity - currentOpacity) / barrierOpacity);
        
        float time = fadeTime * fadeMod;

        proximityOpacity = 1;

        fadeRoutine.Start(FadeRoutine(currentOpacity, barrierOpacity, immediate ? 0 : time, false));
    }

    private IEnumerator FadeRoutine(float from, float to, float time, bool disableAtEnd = false)
    {
        float timer = 0;

        // A time of zero skips the loop entirely, so immediate fades jump straight to the final
        // values written below.
        while(timer < time)
        {
            timer += Time.deltaTime;

            propBlock.Clear();
            // timer can overshoot time on the last frame, which is why the final values are
            // written again after the loop.
            currentOpacity = Mathf.Lerp(from, to, timer / time);
            propBlock.SetFloat(ShaderPID._BaseOpacity, currentOpacity);
            propBlock.SetFloat(ShaderPID._ProximityOpacity, proximityOpacity);

            foreach (MeshRenderer mr in boundaryRenderers)
            {
                mr.SetPropertyBlock(propBlock);
            }

            yield return null;
        }

        propBlock.Clear();
        currentOpacity = to;
        propBlock.SetFloat(ShaderPID._BaseOpacity, currentOpacity);
        propBlock.SetFloat(ShaderPID._ProximityOpacity, proximityOpacity);

        foreach (MeshRenderer mr in boundaryRenderers)
        {
            mr.SetPropertyBlock(propBlock);
        }

        // The object is only deactivated after the final opacity is pushed to the renderers, so
        // TurnOff leaves them at zero.
        if (disableAtEnd)
            gameObject.SetActive(false);
    }
}
