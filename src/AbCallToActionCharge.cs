/*
 * Summons a fixed number of actors around its owner after a charge. When the ability is attached,
 * it reserves distinct free tiles near the owner and marks each one with a countdown danger icon.
 * Each turn tick redraws those icons with the remaining count. The action built by GetAction plays
 * a cast animation and then spawns the configured actor on every reserved tile. spawnCoords holds
 * the reserved tiles and is shared by all three steps, so OnAbilityAdded must run before the other
 * two.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu( fileName = "Charge_CallToAction", menuName = "RID/Abilities/Charge/CallToAction", order = 1 )]
public class AbCallToActionCharge : AbCharging
{
    [SerializeField] PoolableActorType actorToSpawn;
    [SerializeField] int numberToSpawn;

    private Vector3Int[] spawnCoords;
   /// <summary>
   /// Tiles the spawn search must skip. It is cleared and refilled on every add, starting with the
   /// owner's tile and growing with each pick, so no two spawns share a tile.
   /// </summary>
   private HashSet<Vector3Int> invalidCoordinates = new HashSet<Vector3Int>(Util.V3ICOMPARER);

    protected override Ability.Stat[] RequiredStats 
    {
        get { return new Ability.Stat[] { Stat.ApCost, Stat.EpCost, Stat.ActionType, Stat.TargettingMode }; }
    }

    public override void OnAbilityAdded()
    {
        base.OnAbilityAdded();
        spawnCoords = new Vector3Int[numberToSpawn];

        invalidCoordinates.Clear();
        invalidCoordinates.Add(Owner.ActiveState.coord);

        // Counts the tiles actually found. The loop stops at the first failed search, so this
        // equals the number of filled leading slots in spawnCoords.
        int attempts = 0;   
        for (int i = 0; i < numberToSpawn; ++i)
        {
            // Searches outward from the owner's active tile and skips every tile already in
            // invalidCoordinates.
            if (!GM.Inst.Grid.TryFindValidSpawnCoord(Owner.ActiveState.coord, out var node, state: State.Active, false, 3, invalidCoordinates))
                break;

            attempts++;
            invalidCoordinates.Add(node.Coord);

            spawnCoords[i] = node.Coord;

            // The first icon reflects the charge length: a counter of 2 or more shows two,
            // otherwise one.
            Icon icon = turnCounter > 1 ? Icon.CountTwo : Icon.CountOne;
            UIM.Inst.UIGridIcons.DrawIcon(node.Coord, icon, 2, false, default, CommonGraphic.Danger, 1f, 0.15f, UIGridIcons.LifeSpan.UntilSpawn);

        }
        // Drops unfilled trailing slots. For example, numberToSpawn 4 with only 2 tiles found
        // leaves a length-2 array, so later loops never use default coordinates.
        System.Array.Resize(ref spawnCoords, attempts);
    }

    protected override void TurnCounterDecremented(ActionData startAction)
    {
        Icon icon;
        // Maps the remaining counter to an icon; any value above 1 is shown as two.
        if (turnCounter == 0) icon = Icon.CountZero;
        else if (turnCounter == 1) icon = Icon.CountOne;
        else icon = Icon.CountTwo;
        // Icons are redrawn on every chosen spawn tile.
        for(int i = 0; i < spawnCoords.Length; ++i)
        {
            UIM.Inst.UIGridIcons.DrawIcon(spawnCoords[i], icon, 2, true, default, CommonGraphic.Danger, 1f, 0.15f, UIGridIcons.LifeSpan.UntilSpawn);  
        }
        // Icons are updated first, and then the shared countdown handling runs.
        base.TurnCounterDecremented(startAction);
    }

    public override ActionData GetAction( Vector3Int sourceCoord, Vector3Int targetCoord )
    {
        ActionStep lastSpawnStep = null;

        var abilAction = ActionData.Create( Owner, sourceCoord, targetCoord );

        AAnims.AArgs chargeArgs = new AAnims.AArgs() { animClipArg0 = AnimClip.Ability_CallToAction, vector3Arg0 = Owner.ActiveState.coord };
        var chargeStep = ActionStep.CreateActor( Owner, ActorStep.None, null, AAnim.Attack, chargeArgs, this, TargetType.Caster );

        // The cast animation step becomes the anchor for the first spawn only if it was actually
        // added.
        if (StepAddResult.Added == abilAction.TryAddNextStep( null, chargeStep ) )
        {
            lastSpawnStep = chargeStep;
        }

        // A single trigger, fired when the owner's animation completes, is shared by every spawn
        // step.
        var spawnTrigger = ActionTrigger.Create(ActionTrigger.TriggerType.AnimComplete, Owner);
        for (int i = 0; i < spawnCoords.Length; i++)
        {
            if(GM.Inst.Grid.TryAddSpawnStep(actorToSpawn, Team.Computer_1, spawnCoords[i], abilAction, out var actorSpawnStep, spawnTrigger, lastSpawnStep, false) == StepAddResult.Added)
            {
                var animStep = ActionStep.CreateSpawnAnimStep(actorToSpawn, spawnCoords[i]);
                abilAction.TryAddNextStep(actorSpawnStep, animStep);
            }
            // Each spawn is chained after the previous one, so spawns follow spawnCoords order.
            lastSpawnStep = actorSpawnStep;
        
        } 

        return abilAction;
    }

    protected override void OnSetupCustomDescription( DisplayString displayString )
    {
        CommonBase<CommonUI>.Inst.ApplyFormattingManual( turnCounter, displayString, CommonUI.FormatTag.Turns );

        CommonBase<CommonUI>.Inst.ApplyFormattingManual( numberToSpawn, displayString, CommonUI.FormatTag.Spawns );
    }
}
