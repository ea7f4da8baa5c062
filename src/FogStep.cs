/*
 * Fades a named fog mesh's instance alpha and boundary cutoff to target values over lerpTime,
 * writing them through a material property block. The renderer and shader property IDs are looked
 * up at level start. StartInternal runs the FogAlpha coroutine, EvaluateInternal completes the
 * step once it stops, and skipping jumps straight to the end values.
 */
using System.Collections;
using UnityEngine;

public class FogStep : MissionStep
{
    [Tooltip("The name of the object that has a FogMeshGenerator component and a MeshRenderer on it")]
    public string fogMeshName;
    public bool isBlocking = true;
    public float targetAlpha = 1f;
    public float targetBoundaryCutoff = 1.2f;
    public float lerpTime = 1f;
    [Tooltip("Keep the fog gameobject active when finished? (set to false if fully alpha-ing the fog out)")]
    public bool activeStateOnEnd = true;

    /// <summary>
    /// These hold int.MaxValue until OnLevelStartInternal resolves them, so that must run before
    /// any fade.
    /// </summary>
    private int alphaPropertyID = int.MaxValue;
    private int cutoffPropertyID = int.MaxValue;

    private MeshRenderer fogMeshRenderer;
    private MaterialPropertyBlock fogProperties;
    private Routine fogAlphaRoutine = new Routine();

    public override bool IsGameplay() { return false; }

    public override bool IsBlocking() 
    {
        return isBlocking;
    }
    
    protected override void OnLevelStartInternal()
	{
        fogProperties = new MaterialPropertyBlock();
        alphaPropertyID = Shader.PropertyToID("_InstanceAlpha");
        cutoffPropertyID = Shader.PropertyToID("_BoundaryCutoff");
        if (!GM.Inst.EM.TryGetFogMesh(fogMeshName, out fogMeshRenderer))
        {
            Debug.LogError("Could not find fog mesh!");
		}
    }

    protected override void StartInternal()
    {
        // With no renderer found, the routine never starts and EvaluateInternal completes the step
        // on its first call. A routine that is already running is left alone.
        if(!fogAlphaRoutine.IsRunning && fogMeshRenderer != null)
        {
            fogAlphaRoutine.Start(FogAlpha());
        }
    }

    protected override void SkipInternal()
    {
        if (fogAlphaRoutine.IsRunning)
        {
            fogAlphaRoutine.Stop(true);
        }

        // Skipping jumps straight to the final values. Like the routine, it applies the object's
        // end active state.
        SetFogValue(targetAlpha, alphaPropertyID);
        SetFogValue(targetBoundaryCutoff, cutoffPropertyID);
        fogMeshRenderer.gameObject.SetActive(activeStateOnEnd);
    }

    protected override void EvaluateInternal()
    {
        if (!fogAlphaRoutine.IsRunning)
        {
            OnComplete();
        }
    }

    IEnumerator FogAlpha()
    {
        // The object is activated first, so a fade-in starting from inactive fog is visible.
        fogMeshRenderer.gameObject.SetActive(true);

        float t = 0;
        fogMeshRenderer.GetPropertyBlock(fogProperties);

        // Start values are read from the renderer's current block, so a fade continues from
        // wherever the last one stopped.
        float startAlpha = fogProperties.GetFloat(alphaPropertyID);
        float startCutoff = fogProperties.GetFloat(cutoffPropertyID);
        // t / lerpTime runs from 0 toward 1. With lerpTime 2, for example, after 0.5 seconds the
        // values are a quarter of the way to their targets. A lerpTime of 0 or less skips the loop
        // entirely.
        while(t < lerpTime)
        {
            SetFogValue(Mathf.Lerp(startAlpha, targetAlpha, t / lerpTime), alphaPropertyID);
            SetFogValue(Mathf.Lerp(startCutoff, targetBoundaryCutoff, t / lerpTime), cutoffPropertyID);
            t += Time.deltaTime;
            yield return null;
        }

        // The exact targets are written after the loop, because t ends at or past lerpTime without
        // the last lerp reaching 1.
        SetFogValue(targetAlpha, alphaPropertyID);
        SetFogValue(targetBoundaryCutoff, cutoffPropertyID);
        
        fogMeshRenderer.gameObject.SetActive(activeStateOnEnd);
    }

    /// <summary>
    /// One block holds both properties, so each call writes the block back with both current
    /// values.
    /// </summary>
    private void SetFogValue(float value, int propertyID)
    {
        fogProperties.SetFloat(propertyID, value);
        fogMeshRenderer.SetPropertyBlock(fogProperties);
    }

    public override string ToString() 
    {
        // Reports "out" only when the target alpha is exactly 0.
        return "Fade Fog " + (targetAlpha == 0 ? "out" : "in");   
    }
}
