/*
 * Spawns a pooled actor, a delayed missile by default, on an empty target tile after moving the
 * caster into range. GetAction refuses occupied tiles. It then chains the move, idle, shoot and
 * spawn steps in that order and can add a spawn animation after the spawn. CanTargetActor accepts
 * an actor when at least one ground tile found around it is not blocking.
 */
using System.Collections.Generic;
using UnityEngine;
using RoboRyanTron.SearchableEnum;

[CreateAssetMenu(fileName = "DelayedNodeAttack", menuName = "RID/Abilities/Commander/DelayedNodeAttack")]
    public class AbDelayedNodeAttack : AbAttack
    {
        /// <summary>
        /// The pooled actor placed on the target tile, also exposed read-only through
        /// SpawnedActorType.
        /// </summary>
        [SerializeField, SearchableEnum] PoolableActorType spawnedActorType = PoolableActorType.TimeMissile;
        /// <summary>
        /// When not None, replaces the animation of the idle step.
        /// </summary>
        [SerializeField] AAnim overrideAAnim = AAnim.None;
        /// <summary>
        /// Only feeds the turn count shown in the description; nothing else here reads it.
        /// </summary>
        [SerializeField] int DISPLAYONLY_TurnCount = 1;
        [SerializeField] bool playSpawnAnim = false;
        public PoolableActorType SpawnedActorType => spawnedActorType;

        List<Vector3Int> path = new List<Vector3Int>();
        /// <summary>
        /// Reused by CanTargetActor, where the result of the node search replaces it on each call.
        /// </summary>
        private Dictionary<Vector3Int, CoordTargetInfo> surroundingNodes = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);


        public override void CopyAbility(Ability abil)
        {
        }

        public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
        {
            ActionData abilityActionData = new ActionData(sourceCoord, targetCoord, Owner);

            // A tile that does not exist or already holds actors gets back the untouched action,
            // which is how occupied tiles are refused.
            if (GM.Inst.Grid.TryGetNodeAtCoord(targetCoord, out Node targetNode))
            {
                List<Actor> actorsAtTarget = targetNode.GetActors(State.Calc);

                //Validate the targettable
                if (actorsAtTarget != null && actorsAtTarget.Count > 0)
                    return abilityActionData;

                //Jet, Pulse, Attack
                if (!TryCalculateMeleeMoveIntoRangeStep(
                    sourceCoord,
                    targetCoord,
                    abilityActionData,
                    out var newSourceCoord,
                    out var initialAnimStep)) return abilityActionData;

                ActionStep currentStep = initialAnimStep;

                // From here on a failed step returns an action with no owner, dropping the
                // movement already added.
                if (SetupInitialAnimStep(abilityActionData, out ActionStep idleAnimStep, currentStep) != StepAddResult.Success) return ActionData.Create(null, default, default);

                if (AddInitialAttackStep(abilityActionData, out ActionStep shootStep, idleAnimStep, true) != StepAddResult.Success) return ActionData.Create(null, default, default);

                if (overrideAAnim != AAnim.None)
                {
                    idleAnimStep.SetAAnim(overrideAAnim);
                }

                currentStep = shootStep;
                //Destroyable Delayed Missle.
                ActionTrigger spawnMissileTrigger = new ActionTrigger();
                spawnMissileTrigger.triggerType = ActionTrigger.TriggerType.AttackFired;
                spawnMissileTrigger.actor = Owner;

                // The spawned actor faces the caster's starting tile, not the tile it moved to.
                ActionStep spawnMissileStep = ActionStep.CreatePooledActor(Owner, PooledActorStep.SpawnAndGetActor, new PooledActorData()
                {
                    coord = targetNode.Coord,
                    actorType = spawnedActorType,
                    lookAtOnSpawn = sourceCoord,
                    spawnWithLookAt = true
                },
                spawnMissileTrigger);

                if (abilityActionData.TryAddNextStep(currentStep, spawnMissileStep) != StepAddResult.Success)
                {
                    return ActionData.Create(null, default, default);
                }

                // The spawn animation follows the spawn step, and its add result is not checked.
                if (playSpawnAnim)
                {
                    ActionStep spawnAnimStep = ActionStep.CreateSpawnAnimStep(spawnedActorType, targetNode.Coord);

                    spawnAnimStep.actorValue = Owner;
                    abilityActionData.TryAddNextStep(spawnMissileStep, spawnAnimStep);
                }
            }

            return abilityActionData;
        }

        public override bool CanTargetActor(Actor target, State state, int apLimit = 3)
        {
            Vector3Int targetCoord = state == State.Active ? target.ActiveState.coord : target.CalcState.coord;

            surroundingNodes.Clear();

            //Get Adjacent Nodes
            surroundingNodes = GM.Inst.Grid.GetNodesInRange(
                targetCoord,
                surroundingNodes,
                int.MaxValue,
                1.5f,
                state,
                occupyingSpace: OccupySpace.Ground,
                moveContext: V3IStep.VoluntaryMovement,
                rangeMode: RangeMode.Free,
                ignoreActor: null
                );

            // Any nearby tile that does not block ground voluntary movement is enough; with none,
            // the actor cannot be targeted.
            foreach (var nodeCoord in surroundingNodes)
            {
                if (!GM.Inst.Grid.IsCoordBlocking(nodeCoord.Key, OccupySpace.Ground, state, V3IStep.VoluntaryMovement, null))
                    return true;
            }

            return false;
        }

        protected override void OnSetupCustomDescription(DisplayString displayString)
        {
            // Formats the display-only turn count into the description with the Turns tag.
            CommonBase<CommonUI>.Inst.ApplyFormattingManual(DISPLAYONLY_TurnCount, displayString, CommonUI.FormatTag.Turns);
        }
    }
