using System.Collections.Generic;
using UnityEngine;

// The enemies' AI in its plainest working form: each enemy's AtAIBehaviour holds a behaviour with
// two goals in priority order (AIM.SelectAction takes the first valid one): shoot the closest
// player unit it can reach this turn with its blaster, moving first if it must, and end its turn;
// else advance one AP toward the player units and choose again.
public static class AI
{
    // The ability name AttackGoal files a blaster under (AttackGoal.OnLevelStartInternal).
    public const string BlasterShot = "BlasterShot";

    public static AtAIBehaviour Attribute(Actors.Unit unit)
    {
        // AttackGoal knows an actor's attacks by their ability names only; the blaster (made under
        // this name by Actors.Make) is the one ability the enemies shoot with.
        AttackGoal attack = Build.Asset<AttackGoal>("AttackGoal", "targetType", AttackGoal.AttackTargetType.Closest_Self, "endTurnIfAchieved", true,
            "actions", new[] { Action("Scout/" + BlasterShot, 1), Action("Move", 1) });
        AdvanceGoal advance = Build.Asset<AdvanceGoal>("AdvanceGoal", "threatRange", 0, "maxMoveAP", 1,
            "actions", new[] { Action("General Advance", 1) });
        AIBehaviour behaviour = Build.Asset<AIBehaviour>("AI_" + unit.type, "classAbilities", new[] { unit.attack, null },
            "goals", new List<Goal> { attack, advance });
        return Build.Asset<AtAIBehaviour>("AtAIBehaviour", "behaviour", behaviour);
    }

    private static GoalAction Action(string name, int cost)
    {
        return new GoalAction { actionName = name, cost = cost };
    }
}
