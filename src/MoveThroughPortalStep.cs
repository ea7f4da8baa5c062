/*
 * Shows configured actors walking between two grid positions while fading as holograms, as if they
 * were entering or leaving a portal. StartInternal places each found active actor with a
 * TransformerAvatar at its origin, forces its hologram state, and starts a routine that runs it
 * off-grid to the target. A callback from that run starts the hologram fade and plays the portal
 * sound. When blocking, the step completes only once every routine has stopped; otherwise it
 * completes right away. Skipping and level end stop the routines, and skipping also snaps the
 * actors to their targets and updates their grid nodes.
 */
using RoboRyanTron.SearchableEnum;
using System.Collections.Generic;
using UnityEngine;

public class MoveThroughPortalStep : MissionStep
{
    [Tooltip("If actors are exiting the portal, set to true so that they hologram IN instead of OUT")]
    [SerializeField] private bool isExitingPortal = true;

    /// <summary>
    /// Delay passed to HologramIn or HologramOut once the run callback fires.
    /// </summary>
    [SerializeField] private float hologramStartDelay = 1f;
    [SerializeField] private bool isBlocking;

    [SerializeField] private List<ActorPortalData> actorPortalDatas = new List<ActorPortalData>();

    /// <summary>
    /// One routine per moved actor, rebuilt on each start.
    /// </summary>
    private List<Routine> moveRoutines = new List<Routine>();

    // ===---===---=== MissionStep Methods ===---===---=== //

    protected override void StartInternal()
    {
        moveRoutines.Clear();

        foreach (ActorPortalData actorData in actorPortalDatas)
        {
            // Actors that aren't found, or that lack a TransformerAvatar, are skipped without an
            // error and get no routine.
            if (GM.Inst.Grid.TryFindPooledActor(actorData.actorType, State.Active, out Actor portalActor, actorData.spawnTag))
            {
                if (portalActor.Avatar is TransformerAvatar avatar)
                {
                    Routine r = new Routine(false);
                    // The grid coordinate converts to a world position here.
                    portalActor.transform.position = actorData.originPosition;
                    avatar.ForceHologramToggle(!isExitingPortal);
                    r.Start(avatar.RunOffGrid(actorData.targetPosition, null, (runTime, avatar) =>
                    {
                        if (isExitingPortal)
                        {
                            // Mathf.Epsilon keeps the fade time positive when the configured time
                            // is zero.
                            float hologramInTime = Mathf.Max(CommonGraphics.Inst.portalHologramInTime, Mathf.Epsilon);
                            avatar.HologramIn(hologramInTime, hologramStartDelay);
                        }
                        else
                        {
                            float time = Mathf.Max(CommonGraphics.Inst.portalHologramOutTime, Mathf.Epsilon);
                            avatar.HologramOut(time, hologramStartDelay);
                        }
                        CommonSounds.Inst.portalTraverseSFX.TryPlay(attachedGO: avatar.gameObject);
                    }));
                    moveRoutines.Add(r);
                }
            }
        }

        // A non-blocking step completes at once while its routines keep running.
        if (!isBlocking)
        {
            OnComplete();
        }
    }

    public override void OnLevelEnd()
    {
        base.OnLevelEnd();
        StopAll();
    }

    public override bool IsBlocking() => isBlocking;

    protected override void EvaluateInternal()
    {
        if (IsComplete) { return; }

        foreach (Routine r in moveRoutines)
        {
            // With no routines at all, the loop is empty and the step completes on its first
            // evaluation.
            if (r.IsRunning) { return; } //All Routines must be finished to finish the Step
        }
        OnComplete();
    }
    protected override void SkipInternal()
    {
        StopAll();

        foreach (ActorPortalData actorData in actorPortalDatas)
        {
            if (GM.Inst.Grid.TryFindPooledActor(actorData.actorType, State.Active, out Actor portalActor, actorData.spawnTag))
            {
                portalActor.transform.position = actorData.targetPosition;
                // Updates the grid node so the grid agrees with the snapped transform.
                portalActor.SetNode(State.Active, actorData.targetPosition, true);
                if (portalActor.Avatar is TransformerAvatar avatar)
                {
                    avatar.ForceHologramToggle(!isExitingPortal);
                }
            }
        }
    }

    private void StopAll()
    {
        foreach (Routine r in moveRoutines)
        {
            // Entries are checked for null before a running routine is stopped.
            if (r != null && r.IsRunning)
            {
                r.Stop(true);
            }
        }
    }

    // ===---===---=== Object Methods ===---===---=== //
    public override string ToString()
    {
        string s = $"Move ";

        int actorCount = 0;
        foreach (ActorPortalData actorData in actorPortalDatas)
        {
            s += $"{actorData.actorType}, ";
            actorCount++;
        }

        if (actorCount > 0)
        {
            // Removes the trailing ", " left after the last actor name.
            s = s.Remove(s.Length - 2);
        }
        else
        {
            s += "NONE";
        }

        s += isExitingPortal ? " out of " : " into ";

        s += $"a portal";

        return s;
    }

    /// <summary>
    /// Origin and target are grid coordinates that StartInternal and SkipInternal also use as world
    /// positions.
    /// </summary>
    [System.Serializable]
    private struct ActorPortalData
    {
        [SearchableEnum] public PoolableActorType actorType;
        public SpawnTag spawnTag;
        public Vector3Int originPosition;
        public Vector3Int targetPosition;
    }
}
