/*
 * A passive ability whose OverridePath lets the owner's path step onto an occupied coordinate:
 * true opens the coordinate, false refuses the override. Each occupant is checked in turn, and one
 * failing occupant refuses the whole coordinate.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CanVault", menuName = "RID/Abilities/Passives/CanVault", order = 5)]
public class AbCanVault : Ability
{
    /// <summary>
    /// CopyAbility carries this flag into the Calc copies, so turning it off also affects simulated
    /// moves.
    /// </summary>
    public bool isActivated = true;

    public override void CopyAbility(Ability abil)
    {
        isActivated = ((AbCanVault)abil).isActivated;
    }

    /// <summary>
    /// While activated, the owner's own moves may cross a coordinate held only by cover that can
    /// be vaulted or by friendly ground units that allow vaulting; the avatar vaults over them.
    /// </summary>
    public override bool OverridePath(Vector3Int coord, Navigation.PathNode prevPathNode, List<Navigation.PathNode> openNodes, out Navigation.PathNode nextPathNode, OccupySpace occupyingSpace, State actorContextState, V3IStep moveContext, Actor ignoreActor)
    {
        nextPathNode = null;
        // Moves that are not voluntary get no vault, and neither does a coordinate that GM already
        // treats as blocking for the owner.
        if (!isActivated || (moveContext & V3IStep.VoluntaryMovement) == 0 || GM.Inst.IsBlockingCoord(coord, Owner, moveContext, actorContextState))
        {
            return false;
        }

        List<Actor> actors = GM.Inst.Grid.GetActorsAtCoord(actorContextState, coord);
        if (actors.Count == 0)
        {
            // An empty coordinate needs no vault, so the override stays off.
            return false;
        }

        foreach (Actor actor in actors)
        {
            // A single occupant that is not on the ground refuses the coordinate.
            if (actor.GetState(actorContextState).occupyingSpace != OccupySpace.Ground)
            {
                return false;
            }

            // Cover decides by canBeVaulted alone, whatever its team. A unit without cover must be
            // a friend that does not block vaulting.
            if (actor.TryGetAbilityOfType(out AbCover cover, actorContextState))
            {
                if (!cover.canBeVaulted)
                {
                    return false;
                }
            }
            else if (!Util.IsFriend(actor.Team, Owner.Team) || actor.CanBlockVaulting(actorContextState))
            {
                return false;
            }
        }

        return true;
    }
}
