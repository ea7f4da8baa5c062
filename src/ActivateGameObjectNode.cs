/*
 * Switches a scene object found by name on or off as a cutscene step, and starts or stops a
 * particle component beneath it. OnLevelStart looks up the object and its first ParticlePrefab
 * once and caches both, including inactive children. RunNode and Skip then apply the same state at
 * once, without searching again.
 */
using UnityEngine;

public class ActivateGameObjectNode : CutsceneNode
{
    public bool isActive = true;
    public string gameObjectName;

    private GameObject cachedGO;
    private ParticlePrefab cachedPP;

    public override void OnLevelStart()
    {
        base.OnLevelStart();

        cachedGO = GameObject.Find(gameObjectName);

        if(cachedGO == null)
        {
            Debug.LogError($"Failed to find GameObject '{gameObjectName}' for Cutscene");
            return;
        }

        cachedPP = cachedGO.GetComponentInChildren<ParticlePrefab>(true);
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        SetGOActiveState();
        yield break;
    }

    public override void Skip()
    {
        SetGOActiveState();
    }

    /// <summary>
    /// Shared by RunNode and Skip, so skipping leaves the scene exactly as playing the node would:
    /// isActive false hides the object and stops its particles.
    /// </summary>
    private void SetGOActiveState()
    {
        if(cachedGO != null)
        {
            cachedGO.SetActive(isActive);
        }

        if(cachedPP)
        {
            if(isActive)
            {
                cachedPP.PlayParticles();
            }
            else if(!isActive)
            {
                cachedPP.StopParticles();
            }
        }
    }

    public override string LocalToString()
    {
        return isActive ? $"Activate '{gameObjectName}'" : $"Deactivate '{gameObjectName}'";
    }
}
