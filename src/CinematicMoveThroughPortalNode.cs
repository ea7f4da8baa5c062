/*
 * Moves a list of transformer actors off the grid between portal positions while they fade in or
 * out as holograms. After a fixed three-second wait, each actor found is placed at its origin, has
 * its hologram forced to the starting state and is sent running toward its target in its own
 * Routine. The node then polls those routines each frame until none is running. Stop and Skip both
 * halt the routines held in moveRoutines, and Skip then sets each actor directly on its target
 * node.
 */
using System.Collections.Generic;
using UnityEngine;

public class CinematicMoveThroughPortalNode : CutsceneNode
{
    [Tooltip("If actors are exiting the portal, set to true so that they hologram IN instead of OUT")]
    [SerializeField]
    private bool isExitingPortal = true;
    [SerializeField]
    private float hologramStartDelay = 1;

    [System.Serializable]
    private struct ActorPortalData
    {
        [RoboRyanTron.SearchableEnum.SearchableEnum]
        public PoolableActorType actorType;
        public SpawnTag spawnTag;
        public Vector3Int originPosition;
        public Vector3Int targetPosition;
    }
    [SerializeField]
    private List<ActorPortalData> actorPortalDatas = new List<ActorPortalData>();
    /// <summary>
    /// Refilled on each run. It holds routines only for actors whose avatar is a TransformerAvatar,
    /// because other avatars are passed over.
    /// </summary>
    private List<Routine> moveRoutines = new List<Routine>();

    public List<WaitWhile> waitWhiles = new List<WaitWhile>(8);

    protected override System.Collections.IEnumerator RunNode()
    {
        // Counts down with Time.deltaTime before doing anything else, including the GM check.
        float timeLeft = 3;
        while(timeLeft > 0)
        {
            timeLeft -= Time.deltaTime;
            yield return null;
        }

        if (GM.Inst == null)
        {
            yield break;
        }

        moveRoutines.Clear();
        foreach (ActorPortalData actorPortalData in actorPortalDatas)
        {
            Actor actor;
            if (GM.Inst.Grid.TryFindPooledActor(actorPortalData.actorType, State.Active, out actor, actorPortalData.spawnTag))
            {
                TransformerAvatar transformerAvatar = actor.Avatar as TransformerAvatar;
                if(transformerAvatar != null)
                {
                    Routine routine = new Routine();
                    actor.transform.position = actorPortalData.originPosition;
                    // Sets the starting hologram state, which is the inverse of the state the
                    // callback below fades toward.
                    transformerAvatar.ForceHologramToggle(!isExitingPortal);
                    routine.Start(transformerAvatar.RunOffGrid(actorPortalData.targetPosition, null, (float runTime, TransformerAvatar avatar) =>
                    {
                        if(isExitingPortal)
                        {
                            // Clamped to at least Mathf.Epsilon so that a configured time of zero
                            // still gives a positive fade duration.
                            float hologramTime = Mathf.Max(CommonBase<CommonGraphics>.Inst.portalHologramInTime, Mathf.Epsilon);
                            avatar.HologramIn(hologramTime, hologramStartDelay);
                        }
                        else
                        {
                            float hologramTime = Mathf.Max(CommonBase<CommonGraphics>.Inst.portalHologramOutTime, Mathf.Epsilon);
                            avatar.HologramOut(hologramTime, hologramStartDelay);
                        }
                        
                    }));
                    moveRoutines.Add(routine);
                }
            }
        }

        // Starts true so the loop runs at least once. With no routines it exits after a single
        // frame.
        bool anyOngoing = true;
        while(anyOngoing)
        {
            anyOngoing = false;

            foreach(Routine routine in moveRoutines)
            {
                // OR-accumulates, so one running routine is enough to keep the wait going for
                // another frame.
                anyOngoing |= routine.IsRunning;
            }
            yield return null;
        }
    }

    protected override void StopInternal()
    {
        // Stop calls this after halting the node routine. The move routines run separately and
        // would otherwise keep moving actors.
        base.StopInternal();

        StopAll();
    }

    public override void Skip()
    {
        StopAll();

        foreach (ActorPortalData actorPortalData in actorPortalDatas)
        {
            Actor actor;
            if (GM.Inst.Grid.TryFindPooledActor(actorPortalData.actorType, State.Active, out actor, actorPortalData.spawnTag))
            {
                actor.transform.position = actorPortalData.targetPosition;
                actor.SetNode(State.Active, actorPortalData.targetPosition, true);

                TransformerAvatar transformerAvatar = actor.Avatar as TransformerAvatar;
                // Opposite of the toggle at the start of the run, so skipping leaves the hologram
                // in the state a full run ends in.
                if (transformerAvatar != null)
                    transformerAvatar.ForceHologramToggle(isExitingPortal);
            }
        }
    }

    private void StopAll()
    {
        foreach (Routine routine in moveRoutines)
        {
            if (routine != null && routine.IsRunning)
            {
                routine.Stop(true);
            }
        }
    }

    public override string LocalToString()
    {
        string message = "Move ";
        // Counts entries only to decide whether the trailing ", " needs trimming.
        int actorCount = 0;
        foreach (ActorPortalData actorTemplateToSpawn in actorPortalDatas)
        {
            message += actorTemplateToSpawn.actorType.ToString() + ", ";
            actorCount++;
        }
        if (actorCount > 0)
        {
            // Drops the final comma and space, e.g. "Move A, B, " becomes "Move A, B".
            message = message.Remove(message.Length - 2);
        }
        else
        {
            message += "NONE";
        }

        message += isExitingPortal ? " out of " : " into ";
        message += "a portal";

        return message;
    }
}
