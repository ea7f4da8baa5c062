/*
 * Draws the range of one ability for one active actor on the grid as a cutscene step. It finds the
 * actor and its active-state ability lists, works out which slot and mode hold the ability,
 * computes the selection from the actor's current coord, and hands the result to the UI drawer.
 */
using System.Collections;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

public class ShowAbilityRangeNode : CutsceneNode
{
    [SerializeField] [SearchableEnum] private PoolableActorType actor;
    [SerializeField] [SearchableEnum] private SpawnTag spawnTag;
    [SerializeField] private Ability ability;

    /// <summary>
    /// Does nothing, so a skipped node draws no range.
    /// </summary>
    public override void Skip()
    {
    }

    protected override IEnumerator RunNode()
    {
        // The grid-icon flag is set before the lookup, so it stays on even when the actor or the
        // ability is not found.
        UIM.Inst.AddToUIFlags(UIM.WorldUI.GridIcons, true);

        if (GM.Inst.Grid.TryFindPooledActor(actor, State.Active, out var actorObj, spawnTag) &&
            GM.Inst.TryGetActorAbilityData(actorObj, State.Active, out var actorAbilityData))
        {
            if (actorObj.Avatar.Invisible)
            {
                Debug.LogError(
                    $"Cannot show ability {ability.AbilityName} range for actor {actorObj.PoolableActorType}, {actorObj.SpawnTag} as they are invisible, make visible first!");
                yield break;
            }

            var attackAbilities = actorAbilityData.attackAbilities[State.Active];
            var ultimateAbilities = actorAbilityData.ultimateAbilities[State.Active];

            var foundCorrectAbility = false;
            Selector.SelectionModeIndex selectionModeIndex = default;
            // Matches by AbilityIdentifier and does not break, so the last matching attack slot
            // wins.
            for (var i = 0; i < attackAbilities.Count; i++)
                if (attackAbilities[i].AbilityIdentifier == ability.AbilityIdentifier)
                {
                    foundCorrectAbility = true;
                    selectionModeIndex = new Selector.SelectionModeIndex
                    {
                        abilityIndex = i,
                        mode = Selector.SelectionMode.Attack
                    };
                }

            // Ultimate abilities are checked only when no attack slot matched.
            if (!foundCorrectAbility)
                for (var i = 0; i < ultimateAbilities.Count; i++)
                    if (ultimateAbilities[i].AbilityIdentifier == ability.AbilityIdentifier)
                    {
                        foundCorrectAbility = true;
                        selectionModeIndex = new Selector.SelectionModeIndex
                        {
                            abilityIndex = i,
                            mode = Selector.SelectionMode.Ultimate
                        };
                    }

            if (foundCorrectAbility)
            {
                var startingCoord = actorObj.ActiveState.coord;
                // The selection starts at the actor's current active-state coord.
                var selectionResult = Selector.CalculateSelection(selectionModeIndex, actorObj, startingCoord);
                UIM.Inst.DrawSelection.DrawSelectionResult(actorObj, selectionResult, selectionModeIndex.mode,
                    startingCoord);
            }
        }

        yield return null;
    }

    public override string LocalToString()
    {
        return $"Show {ability?.name} range for {actor}";
    }
}
