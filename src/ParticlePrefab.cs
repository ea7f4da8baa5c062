/*
 * Pooled wrapper around a particle effect that plays, pauses, scales and stops all its child
 * particle systems together, with optional ParticleAnimation components and an FMOD sound.
 * ParticlePrefabPool fills ps, initialPSScales, renderers and trailRenderers, and OnAllocate fills
 * pas. The play and stop methods index these arrays, so both must run first. Stopping can be
 * immediate, delayed, preceded by triggered animations, or faded. Each path ends in
 * _StopParticles, which deactivates the object when clear is set. Static helpers map a prefab name
 * or asset path to its ParticleType.
 */
using System;
using Syvebex.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ParticlePrefab : MonoBehaviour, IPoolEvents
{
    [ReadOnly]
    public ParticleType particleType;

    [HideInInspector]
    public ParticleSystem[] ps;
    [HideInInspector]
    public ParticleAnimation[] pas;
    [HideInInspector]
    public ParticleSystemRenderer[] renderers;
    [HideInInspector]
    public TrailRenderer[] trailRenderers;
    /// <summary>
    /// Local scales captured at allocation; PlayParticles restores them, and MultiplyParticleScales
    /// scales from them.
    /// </summary>
    public Vector3[] initialPSScales;

    [HideInInspector] public Trigger OnSpawned = new Trigger();
    [HideInInspector] public Trigger OnDespawned = new Trigger();

    public static string GetTypeNameFromName(string name)
    {
        // Drops the first three characters and turns spaces into underscores, so "fx Big Smoke"
        // becomes "Big_Smoke". Names shorter than three characters make Remove throw.
        return name.Remove(0, 3).Replace(" ", "_");
    }

    public static string GetTypeNameFromPath(string path)
    {
        return GetTypeNameFromName(System.IO.Path.GetFileNameWithoutExtension(path));
    }

    public static ParticleType GetTypeFromName(string name)
    {
        // Enum.Parse throws when the derived name matches no ParticleType.
        return (ParticleType)Enum.Parse(typeof(ParticleType), GetTypeNameFromName(name));
    }

    public static ParticleType GetTypeFromPath(string name)
    {
        return (ParticleType)Enum.Parse(typeof(ParticleType), GetTypeNameFromPath(name));
    }

    protected Routine delayedStopRoutine = new Routine();
    protected Routine fadeStopRoutine = new Routine();

    [SerializeField] FMODSoundAsset soundEffect;
    [SerializeField] bool stopSoundOnDeactivated;
    [SerializeField] bool playSoundOnLevelStart;
    FMOD.Studio.EventInstance soundInstance;

    public bool IsPaused { get; private set; }
    public float duration
    {
        get
        {
            // Returns the longest main duration among the systems, or 0 when there are none.
            float maxDuration = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].main.duration > maxDuration)
                    maxDuration = ps[i].main.duration;
            }
            return maxDuration;
        }
    }

    public bool isVisible
    {
        get
        {
            for (int i = 0; i < ps.Length; i++)
            {
                // True while any system still has live particles, even after emission has stopped.
                if (ps[i].particleCount > 0)
                    return true;
            }
            return false;
        }
    }
    public bool loop
    {
        get
        {
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].main.loop)
                    return true;
            return false;
        }
    }
    public bool isPlaying
    {
        get
        {
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].isPlaying)
                    return true;
            return false;
        }
    }

    public bool isAnimating()
    {
        if (pas == null)
            return false;
        foreach (var pa in pas)
            if (pa.IsPlaying)
                return true;
        return false;
    }

    void Awake()
    {
        if(playSoundOnLevelStart && soundEffect.IsValid)
            soundEffect.TryPlay(out soundInstance, float.NegativeInfinity, gameObject);
    }

    public void PlayParticles()
    {
        for (int i = 0; i < ps.Length; i++)
        {
            ps[i].Play();
            // Restoring the allocation scale undoes any earlier MultiplyParticleScales.
            if (initialPSScales != null && i < initialPSScales.Length)
                ps[i].transform.localScale = initialPSScales[i];
        }

        // Animations waiting for a trigger are held at their start value until
        // TriggerParticleAnimation is called; the rest start now.
        for (int i = 0; i < pas.Length; i++)
            if (pas[i].WaitUntilTriggered)
            {
                pas[i].Stop();
                pas[i].ResetAnimation();
            }
            else
                pas[i].Play();
        IsPaused = false;
        if (soundEffect.IsValid)
            soundEffect.TryPlay(out soundInstance, float.NegativeInfinity, gameObject);
    }

    public void TriggerParticleAnimation()
    {
        if (pas == null)
            return;
        foreach (var i in pas)
            if (i != null)
                i.Trigger();
    }

    public void PauseParticles()
    {
        for (int i = 0; i < ps.Length; i++)
            ps[i].Pause();
        IsPaused = true;
    }

    public void StopParticles(float delay = -1, bool clear = true, float fade = -1, bool animateFirst=false)
    {
        // Unity's overloaded == makes this true for a destroyed object, so late calls are ignored.
        if (this == null || gameObject == null) return;
        // Immediate path: with a fade, emission stops and the object is cleared after fade
        // seconds; without one, everything stops now.
        if (delay <= 0 && !animateFirst)
        {
            if (fade > 0)
            {
                fadeStopRoutine.Start(FadeStopRoutine(fade));
                return;
            }
            _StopParticles(clear);
        }
        else
        {
            // A pending delayed stop wins, and a second delayed request is ignored while it runs.
            if (!delayedStopRoutine.IsRunning)
            {
                // The Mathf.Epsilon floor means the default delay of -1 with animateFirst waits
                // essentially nothing after the animations finish.
                delayedStopRoutine.Start(DelayedStopRoutine(Mathf.Max(delay, Mathf.Epsilon), clear, fade, animateFirst));
            }
        }
    }

    public void MultiplyParticleScales(float scaleMultiplier)
    {
        MultiplyParticleScales(Vector3X.one * scaleMultiplier);
    }

    public void MultiplyParticleScales(Vector3 scaleMultipliers)
    {
        if (ps == null || initialPSScales == null) return;
        // Scales are set from the stored base, not the current scale. Multiplying by 2 twice still
        // gives twice the base: (1,2,1) becomes (2,4,2) both times.
        for (int i = 0; i < initialPSScales.Length && i < ps.Length; i++)
        {
            if (ps[i] == null) continue;
            var newScale = ps[i].transform.localScale;
            newScale.x = scaleMultipliers.x * initialPSScales[i].x;
            newScale.y = scaleMultipliers.y * initialPSScales[i].y;
            newScale.z = scaleMultipliers.z * initialPSScales[i].z;
            ps[i].transform.localScale = newScale;
        }
    }

    protected IEnumerator DelayedStopRoutine(float delay, bool clear, float fade, bool animateFirst=false)
    {
        if(animateFirst)
        {
            TriggerParticleAnimation();
            // Trigger runs every animation without its start delay, and the stop waits until none
            // is playing.
            while (isAnimating())
            {
                yield return null;
            }
        }
        yield return delayedStopRoutine.WaitForSeconds(delay);
        
        if (fade > 0)
            fadeStopRoutine.Start(FadeStopRoutine(fade));
        else
            _StopParticles(clear);
    }
    protected IEnumerator FadeStopRoutine(float fadeTime)
    {
        // Stops emission but keeps the object active so live particles fade out; the later call
        // then clears and deactivates it.
        _StopParticles(false);
        yield return fadeStopRoutine.WaitForSeconds(fadeTime);
        _StopParticles();
    }
    protected virtual void _StopParticles(bool clear = true, bool resetAnims=true)
    {
        // The sound is stopped before the destroyed check, so it is stopped even when the object
        // is gone.
        if (soundInstance.isValid() && stopSoundOnDeactivated)
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
        }

        if (this == null || gameObject == null) return;
        for (int i = 0; i < ps.Length; i++)
            ps[i].Stop();
        _StopAnimations(resetAnims);
        // Without clear, the object stays active and existing particles remain. With clear, trails
        // are emptied and the object is deactivated.
        if (clear)
        {
            for (int i = 0; i < trailRenderers.Length; i++)
                trailRenderers[i].Clear();
            gameObject.SetActive(false);
        }
    }
    protected void _StopAnimations(bool reset)
    {
        for (int i = 0; i < pas.Length; i++)
        {
            pas[i].Stop();
            if (reset)
                pas[i].ResetAnimation();
        }
    }
    public void ClearParticles()
    {
        for (int i = 0; i < ps.Length; i++)
            ps[i].Clear();
    }

    public int intialNum = 5;
    public int maxNum = 10;

    public void OnSpawn()
    {
        OnSpawned.Trip();
    }

    public virtual void OnDespawn()
    {
        if (soundInstance.isValid() && stopSoundOnDeactivated)
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            soundInstance.release();
        }


        OnDespawned.Trip();
        // Rotation is reset so a reused instance starts from the identity rotation.
        transform.rotation = Quaternion.identity;
    }
    public void OnAllocate()
    {
        // Includes inactive children, and each animation caches its renderer and owner here.
        pas = GetComponentsInChildren<ParticleAnimation>(true);
        foreach (var pa in pas)
            pa.OnParticleAllocate();
    }
    public void OnDeallocate()
    { }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        // Each renderer's existing block is replaced by the given one.
        foreach (var ren in renderers)
            ren.SetPropertyBlock(properties);
    }
}
