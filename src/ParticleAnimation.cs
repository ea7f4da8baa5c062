/*
 * Animates one shader property on particle renderers through a MaterialPropertyBlock, lerping from
 * startValue to endValue along a curve, either as a float or as the alpha of a white tint.
 * ParticlePrefab calls OnParticleAllocate once to cache the renderer, block and owner. It then
 * drives Play, Trigger, Stop and ResetAnimation from its own play and stop calls. Play first waits
 * out the particle system's start delay, while Trigger restarts at once. Both run in the single
 * animationRoutine, whose IsRunning is reported as IsPlaying.
 */
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.Serialization;

public class ParticleAnimation : MonoBehaviour
{
    private Routine animationRoutine = new Routine();

    /// <summary>
    /// The curve is only sampled at times 0 to 1, so keys outside that range are never reached.
    /// </summary>
    [SerializeField, Tooltip("Keep me 0-1 please")] private AnimationCurve curve = AnimationCurve.Linear(0, 0, 1, 1);
    /// <summary>
    /// When set, values go to every renderer of the owning ParticlePrefab instead of only this
    /// system's renderer.
    /// </summary>
    [SerializeField] private bool applyToAll;
    [SerializeField] private ParticleAnimType animType = ParticleAnimType.Float;
    [SerializeField] private bool waitUntilTriggered;
    [SerializeField] private float duration;

    [SerializeField, FormerlySerializedAs("minValue")] 
    private float startValue;

    [SerializeField, FormerlySerializedAs("maxValue")] 
    private float endValue;

    [SerializeField] private ShaderProperty property;

    private ParticlePrefab particlePrefabOwner;
    private ParticleSystem parent;
    private ParticleSystemRenderer parentRenderer;
    private float time;
    MaterialPropertyBlock mpb;
    /// <summary>
    /// Exact equality holds once the routine has finished and set time to duration, and also before
    /// any run when duration is 0.
    /// </summary>
    public bool IsComplete => time == duration;
    public bool WaitUntilTriggered => waitUntilTriggered;
    public bool IsPlaying => animationRoutine.IsRunning;

    public void OnParticleAllocate()
    {
        parent = GetComponent<ParticleSystem>();
        parentRenderer = parent.GetComponent<ParticleSystemRenderer>();
        mpb = new MaterialPropertyBlock();
        property.AssignID();
        particlePrefabOwner = gameObject.GetComponentInAscendant<ParticlePrefab>(true, -1);
        if (particlePrefabOwner == null)
        {
            Debug.LogError("Failed to get ParticlePrefab component OnAllocate!", this);
        }
    }

    public void Play()
    {
        animationRoutine.Start(AnimationRoutine());
    }

    public void Trigger()
    {
        // Stopping first makes the animation restart from its start value, skipping the start
        // delay.
        if (animationRoutine.IsRunning)
            animationRoutine.Stop();
        animationRoutine.Start(AnimationRoutine(true));
    }

    public void Stop()
    {
        animationRoutine.Stop();
    }

    /// <summary>
    /// Writes and applies the curve's value at 0, so a stopped or waiting animation shows its start
    /// state.
    /// </summary>
    public void ResetAnimation()
    {
        switch (animType)
        {
            case ParticleAnimType.Float:
                mpb.SetFloat(property.id, Mathf.Lerp(startValue, endValue, curve.Evaluate(0)));
                break;

            case ParticleAnimType.AlphaTint:
                var val = Mathf.Lerp(startValue, endValue, curve.Evaluate(0));
                mpb.SetColor(property.id, Color.white.RepA(val));
                break;

            default:
                Util.ConditionalDebugLog("Invalid Particle Anim Type");
                break;
        }

        ApplyMPB();
    }

    IEnumerator AnimationRoutine(bool ignoreDelay = false)
    {
        // Only the constant of the start delay is used; with a 0.5 s delay, time runs from -0.5 up
        // to 0 before animating.
        if(parent.main.startDelay.constant > 0 && !ignoreDelay)
        {
            var startDelay = parent.main.startDelay.constant;
            time = -startDelay;
            while (time < 0)
            {
                time += Time.deltaTime;
                yield return null;
            }
        }

        time = 0;
        ResetAnimation();

        // A duration of 0 or less skips this loop, and only the final value is written.
        while (time < duration)
        {
            time += Time.deltaTime;
            // Clamping holds the curve at its end when time overshoots; for example, 1.03 s of a 1
            // s animation samples t = 1.
            float t = Mathf.Clamp01(time / duration);

            switch (animType)
            {
                case ParticleAnimType.Float:
                    float value = Mathf.Lerp(startValue, endValue, curve.Evaluate(t));
                    mpb.SetFloat(property.id, value);
                    break;

                case ParticleAnimType.AlphaTint:
                    var val = Mathf.Lerp(startValue, endValue, curve.Evaluate(t));
                    mpb.SetColor(property.id, Color.white.RepA(val));
                    break;

                default:
                    Util.ConditionalDebugLog("Invalid Particle Anim Type");
                    break;
            }

            ApplyMPB();

            yield return null;
        }

        // The final value is written according to animType, to the same renderers as each frame.
        time = duration;
        var endVal = Mathf.Lerp(startValue, endValue, curve.Evaluate(1));
        if (animType == ParticleAnimType.AlphaTint)
            mpb.SetColor(property.id, Color.white.RepA(endVal));
        else
            mpb.SetFloat(property.id, endVal);
        ApplyMPB();
    }

    void ApplyMPB()
    {
        // Each SetPropertyBlock replaces that renderer's whole block with this one.
        if (applyToAll)
        {
            if (particlePrefabOwner != null)
            {
                foreach (var r in particlePrefabOwner.renderers)
                    r.SetPropertyBlock(mpb);
            }
            else
            {
                Util.ConditionalDebugLog("Failed to get ParticlePrefab component OnAllocate!!!", this);
            }
        }
        else
            parentRenderer.SetPropertyBlock(mpb);
    }
}
