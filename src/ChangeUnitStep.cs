/*
 * Completes as soon as a unit whose team overlaps Team.Player becomes the changed unit. Skipping
 * does nothing, and it never blocks.
 */
using UnityEngine;

public class ChangeUnitStep : MissionStep
{
    protected override void SkipInternal()
    {

    }

    public override bool IsBlocking()
    {
        return false;
    }

    public override void OnUnitChanged(Actor actor)
    {
        if ((actor.Team & Team.Player) != Team.None)
        {
            this.OnComplete();
        }
    }

    public override string ToString()
    {
        return "Wait for the Player to switch Units";
    }
}
