/*
 * Pool setup for ParticlePrefab. The pool's OnAllocate caches each prefab's particle systems, base
 * scales and renderers. A watcher component on each pooled object deactivates it once a timer
 * based on the effect's duration runs out.
 */
using UnityEngine;
using Syvebex.Common;

public class ParticleSystemFromPool : GameObjectPool<ParticlePrefab, ParticleSystemFromPool>.GOFromPool
{
    float timeToDestroy;
    public override void OnReady()
    {
        // Grants twice the longest system duration, so 2 s gives 4 s; a duration of 0 deactivates
        // the object on the next LateUpdate.
        timeToDestroy = pr.component.duration*2;
    }
    public override void OnStop()
    {
        timeToDestroy = 0;
        gameObject.SetActive(false);
    }
    void LateUpdate()
    {
        if (timeToDestroy > 0)
        {
            // The timer pauses while a looping effect plays or while paused, so such effects stay
            // until stopped.
            if ((!pr.component.loop || !pr.component.isPlaying) && !pr.component.IsPaused)
            {
                timeToDestroy -= Time.deltaTime;
            }
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
}

public class ParticlePrefabPool : GameObjectPool<ParticlePrefab, ParticleSystemFromPool>
{
    protected override void OnAllocate(ParticlePrefab newObject, ParticleSystemFromPool newWatcher)
    {
        newObject.ps = newObject.GetComponentsInChildren<ParticleSystem>(true);
        // Snapshot of each system's scale at allocation, the base that PlayParticles restores and
        // MultiplyParticleScales multiplies.
        newObject.initialPSScales = new Vector3[newObject.ps.Length];
        for (int i = 0; i < newObject.initialPSScales.Length; i++)
            newObject.initialPSScales[i] = newObject.ps[i].transform.localScale;
        newObject.renderers = newObject.GetComponentsInChildren<ParticleSystemRenderer>(true);
        newObject.trailRenderers = newObject.GetComponentsInChildren<TrailRenderer>(true);
    }
}
