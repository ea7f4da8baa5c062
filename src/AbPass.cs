/*
 * Hands a carried cube to a friendly actor. The targetable range excludes coords where someone
 * already holds a cube. The action removes an instance of the abHoldCube ability from the owner
 * and adds one to each friendly, targetable actor on the target coord. A pass bark, sometimes
 * naming the receiver's base type, is attached to the initial attack step.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Pass", menuName = "RID/Abilities/Attacks/Pass", order = 1)]
public class AbPass : AbAttack
{
    /// <summary>
    /// Ability instance moved between actors to represent who holds the cube.
    /// </summary>
    [SerializeField] private Ability abHoldCube;

    /// <summary>
    /// Collects coords to drop, so the range dictionary is not changed while it is being
    /// enumerated.
    /// </summary>
    List<Vector3Int> coordsToRemove = new List<Vector3Int>();

    protected override Ability.Stat[] RequiredStats => new Ability.Stat[] { Ability.Stat.ApCost, Ability.Stat.ActionType, Ability.Stat.TargettingMode,
        Ability.Stat.AbilityRange, Ability.Stat.AnimClip, Ability.Stat.TargettingAnim, Ability.Stat.ProjectileSpeed};

    //Sets IsUsable to false since Pass can be activated when an ability isn't active
    public override void Initialize(Actor owner)
    {
        base.Initialize(owner);

        IsUsable = false;
    }

    public override Dictionary<Vector3Int, CoordTargetInfo> GetRange(Vector3Int sourceCoord)
    {
        // Filters the base range by looking at actors in the Active state. Any coord with a cube
        // holder is removed, matching CanTargetActor's rule.
        Dictionary<Vector3Int, CoordTargetInfo> range = base.GetRange(sourceCoord);
        coordsToRemove.Clear();
        foreach (KeyValuePair<Vector3Int, CoordTargetInfo> kvp in range)
        {
            foreach (Actor a in GM.Inst.Grid.GetActorsAtCoord(State.Active, kvp.Key))
            {
                if (a.TryGetAbilityOfType(out AbHoldingCube ab))
                {
                    coordsToRemove.Add(kvp.Key);
                    break;
                }
            }
        }

        // Removal happens after the scan, because changing a Dictionary during foreach throws.
        foreach (Vector3Int coord in coordsToRemove)
        {
            range.Remove(coord);
        }

        return range;
    }

    public override ActionData GetAction(Vector3Int sourceCoord, Vector3Int targetCoord)
    {
        ActionData action = new ActionData(sourceCoord, targetCoord, Owner);

        ActorState state = Owner.CalcState;

        action.LogString = LogString();
        ActionStep lastStep;
        // If the initial step fails, nothing else is added and no cube moves.
        if (AddInitialAttackStep(action, out lastStep) == StepAddResult.Success)
        {
            // -1 clears the on-apply bark. The pass bark is set on anim start below, and only when
            // a receiver exists.
            lastStep.onApplyBarkKey = -1;

            //Don't need to track this since we modify the aim target of the main loop
            Owner.Avatar.SetAimTarget(targetCoord);

            //Is there a friendly actor in targetCoord
            List<Actor> targetActors = GM.Inst.Grid.GetActorsAtCoord(State.Calc, targetCoord);
            for (int i = 0; i < targetActors.Count; i++)
            {
                Actor target = targetActors[i];
                // Every friendly, targetable actor on the coord other than the owner gets its own
                // remove/add pair.
                if (target != Owner && target.IsTargetable(State.Calc) && Util.IsFriend(target.Team, Owner.Team))
                {
                    // Inclusive check over 0..100: a chance of 25 passes for 26 of 101 values, and
                    // a chance of 100 always passes.
                    bool customBark = UnityEngine.Random.Range(0, 101) <= CommonSounds.Inst.customCubePassBarkChance; 
                    ObjectiveBarkType passBarkType = ObjectiveBarkType.Cube_Pass_Generic;
                    BaseActorType baseType;

                    if (customBark && CommonActor.Inst.TryGetBaseType(target.PoolableActorType, out baseType))
                    {
                        // Base types without a case here keep the generic pass bark.
                        switch (baseType)
                        {
                            case BaseActorType.BumbleBee:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Bumblebee;
                                break;
                            case BaseActorType.Windblade:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Windblade;
                                break;
                            case BaseActorType.OptimusPrime:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Optimus;
                                break;
                            case BaseActorType.Grimlock:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Grimlock;
                                break;
                            case BaseActorType.Arcee:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Arcee;
                                break;
                            case BaseActorType.Wheeljack:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Wheeljack;
                                break;
                            case BaseActorType.Slipstream:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Slipstream;
                                break;
                            case BaseActorType.Shadowstriker:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_ShadowStriker;
                                break;
                            case BaseActorType.Soundwave:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Soundwave;
                                break;
                            case BaseActorType.Starscream:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Starscream;
                                break;
                            case BaseActorType.Shockwave:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Shockwave;
                                break;
                            case BaseActorType.Megatron:
                                passBarkType = ObjectiveBarkType.Cube_Pass_To_Megatron;
                                break;
                        }
                    }

                    // With several receivers, each overwrites the key, so the last receiver's bark
                    // is used.
                    if(BM.Inst.TryGetBarkForActor(Owner, BarkType.Objective, (int)passBarkType, out int passBarkKey))
                    {
                        lastStep.onAnimStartBarkKey = passBarkKey;
                    }

                    //Don't want Bark if the person doesn't get the cube, so we add the bark here instead
                    ActionStep abilityStep;
                    abilityStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, abHoldCube);

					// The receiver gets a cube only when the removal step was not stopped before
					// adding. Both steps chain off lastStep.
					if (action.TryAddNextStep(lastStep, abilityStep) != StepAddResult.StoppedPreAdd)
					{
						ActionStep step = ActionStep.CreateAbility(target, AbilityStep.AddAnInstanceToActor, abHoldCube);

						//Add the cube to the actor
						action.TryAddNextStep(lastStep, step);
					}
					else
					{
						Util.ConditionalDebugLog("Failed to remove cube from Actor", Owner.gameObject);
					}
                }
            }
        }
        return action;
    }

    /// <summary>
    /// Rejects any target already holding a cube and accepts every other target. The state and
    /// apLimit arguments are not used.
    /// </summary>
    public override bool CanTargetActor(Actor target, State state, int apLimit = 3)
    {
        if(target.TryGetAbilityOfType(out AbHoldingCube holdAbility))
        {
            return false;
        }

        return true;
    }
}
