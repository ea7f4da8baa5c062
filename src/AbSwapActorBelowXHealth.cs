/*
 * At the start of its own team's turn, swaps a wounded owner for a different pooled actor on the
 * same tile. It spawns the new actor on the owner's team with the owner's current HP, then removes
 * the owner from the grid. The action is injected only if both steps were added.
 */
using UnityEngine;
using RoboRyanTron.SearchableEnum;

[CreateAssetMenu(fileName = "SwapActor", menuName = "RID/Abilities/Passives/SwapActorBelowXHealth", order = 1)]
public class AbSwapActorBelowXHealth : Ability
{
    [SerializeField, Range(0, 1)]
    private float percentHeath;

    [SerializeField, SearchableEnum]
    private PoolableActorType actorToSwitchTo;

    [SerializeField, SearchableEnum]
    private AAnim aanimToUse;

    public override void CopyAbility(Ability abil)
    {
        percentHeath = ((AbSwapActorBelowXHealth)abil).percentHeath;
        aanimToUse = ((AbSwapActorBelowXHealth)abil).aanimToUse;
    }

    protected override Stat[] RequiredStats => new Stat[]
    {
    };

    public override void OnTurnStart(Team team)
    {
        // The float cast avoids integer division: HP 3 of max 10 gives 0.3, which swaps when
        // percentHeath is 0.3. Dead actors and an unset actorToSwitchTo never swap.
        if (Owner.Team == team && Owner.TryGetAttribute(out AtHP hp, State.Calc) && hp.HP / (float)hp.maxHp <= percentHeath && hp.HP > 0 && actorToSwitchTo != PoolableActorType.None)
        {
            var coord = Owner.ActiveState.coord;
            var action = ActionData.Create(Owner, coord, coord);

            // The spawn faces one tile along the owner's forward, rounded to the grid, and starts
            // hidden when a swap animation is set.
            var spawnDataStep = ActionStep.CreatePooledActor(Owner, PooledActorStep.SpawnActorData, new PooledActorData()
            {
                actorType = actorToSwitchTo,
                coord = coord,
                spawnWithLookAt = true,
                lookAtOnSpawn = Vector3Int.RoundToInt(coord + Owner.Avatar.Forward.normalized),
                team = Owner.Team,
                startHP = hp.HP,
                spawnInvisible = aanimToUse != AAnim.None,
            });
            if(action.TryAddNextStep(null, spawnDataStep, false, false) == StepAddResult.Success)
            {
                var spawnADStep = ActionStep.CreateActor(Owner, ActorStep.RemoveFromGrid);
                // With a swap animation, the removal step plays it and passes the new actor type
                // and coord as arguments.
                if (aanimToUse != AAnim.None)
                {
                    spawnADStep.SetAAnim(aanimToUse);
                    spawnADStep.animArgs = new AAnims.AArgs()
                    {
                        actorTypeArg0 = actorToSwitchTo,
                        vector3IntArg0 = coord,

                    };
                }
                if (action.TryAddNextStep(spawnDataStep, spawnADStep, false, false) == StepAddResult.Success)
                {
                    GM.Inst.InjectAction(action);
                }
            }
        }
    }
}
