/*
 * Serializable attribute components that an actor's state holds and that level and turn hooks
 * update: energy gain tables, hit points clamped to a maximum, impact damage, movement range
 * bought with AP, a bot type and team membership. Each overrides CopyAttribute to take the values
 * of another attribute, casting the argument to its own concrete type, so passing an attribute of
 * a different type throws. Level start resets hit points and spent movement AP, and turn start
 * resets spent movement AP again.
 */
using System;
using System.Linq;
using UnityEngine;

[Serializable]
public class AtEPModifers : ActorAttribute
{
    /// <summary>
    /// Each array has three entries by default. CopyAttribute assigns the other attribute's arrays,
    /// so both attributes then refer to the same arrays.
    /// </summary>
    public int[] epGainOnMovement = new int[3];
    public int[] epGainOnAttack = new int[3];
    public int[] epGainOnAPSaved = new int[3];

    public override void CopyAttribute(ActorAttribute att)
    {
        epGainOnMovement = ((AtEPModifers)att).epGainOnMovement;
        epGainOnAttack = ((AtEPModifers)att).epGainOnAttack;
        epGainOnAPSaved = ((AtEPModifers)att).epGainOnAPSaved;
    }
}

[Serializable]
public class AtHP : ActorAttribute
{
    public int maxHp = 10;
    [SerializeField]
    int startHp = int.MaxValue;
    [SerializeField, HideInInspector]
    int hp;
    public int HP { get { return hp; } }

    public override void CopyAttribute(ActorAttribute att)
    {
        maxHp = ((AtHP)att).maxHp;
        hp = ((AtHP)att).hp;
    }

    public override void OnLevelStart()
    {
        base.OnLevelStart();
        hp = Mathf.Min(startHp, maxHp);
    }

    public void Modify(int hpMod)
    {
        // Keeps hp within 0..maxHp. With maxHp 10 and hp 8, a change of +5 gives 10 and a change
        // of -20 gives 0.
        hp = Mathf.Clamp(hp + hpMod, 0, maxHp);
    }

    public void SetHP(int setHP)
    {
        hp = Mathf.Clamp(setHP, 0, maxHp);
    }
}

[Serializable]
public class AtImpactDamage : ActorAttribute
{
    [SerializeField, Tooltip("This is how much damage I will do to what I hit/am hit by")]
    int damage;
    public int Damage { get {
            // In Cube mode every impact does no damage, whatever the serialized value is.
            if (LM.Inst.Mission.gameMode == GameMode.Cube)
                return 0;
            return damage;
        } }

    public override void CopyAttribute(ActorAttribute att)
    {
        damage = ((AtImpactDamage)att).damage;
    }
}

[Serializable]
public class AtMoveRange : ActorAttribute
{
    public int[] moveRange;
    /// <summary>
    /// The AP already spent on movement this turn. It picks where in moveRange the next AP's range
    /// is read from, and it is cleared at level start and turn start.
    /// </summary>
    int moveApUsed;

    public override void CopyAttribute(ActorAttribute att)
    {
        moveRange = ((AtMoveRange)att).moveRange;
        moveApUsed = ((AtMoveRange)att).moveApUsed;
    }

    public int GetRangeForAp(int ap)
    {
        // Adds one moveRange entry per AP, starting at the spent-AP index and repeating the last
        // entry past the end. With {3,2,1}, one AP already spent and ap 3, this gives 2+1+1 = 4.
        // An empty array gives 0.
        int m = 0;
        for (var i = 0; i < ap; i++)
        {
            var applyTo = moveApUsed + i;
            if (applyTo < moveRange.Length)
                m = m + moveRange[applyTo];
            else if (moveRange.Length > 0)
                m = m + moveRange[moveRange.Length - 1];
        }
        return m;
    }

    public int GetApCostOfRange(int potentialRange)
    {
        if (moveRange.Length == 0)
        {
            Util.ConditionalDebugLog("No Move Range Set for " + this.ToString());
            // An empty table makes any move cost more AP than could be held.
            return int.MaxValue;
        }

        // Works as the inverse of GetRangeForAp, reading entries the same way and counting AP
        // until the range is covered. With {3,2,1}, none spent and range 4, one AP leaves 4-3 = 1
        // and a second leaves 1-2 = -1, so the cost is 2. A range of zero or less costs 0.
        var rangeRemaining = potentialRange;
        var apCost = 0;
        while (rangeRemaining > 0)
        {
            var applyTo = moveApUsed + apCost;
            if (applyTo < moveRange.Length)
                rangeRemaining = rangeRemaining - moveRange[applyTo];
            else
                rangeRemaining = rangeRemaining - moveRange[moveRange.Length - 1];
            apCost++;
        }
        return apCost;
    }

    public void SpendMoveAP(int apSpent)
    {
        // Moves the cursor forward, so later range and cost queries read further along moveRange.
        moveApUsed = moveApUsed + apSpent;
    }

    public override void OnLevelStart()
    {
        base.OnLevelStart();
        ResetMoveAPUsed();
    }

    public override void OnTurnStart()
    {
        base.OnTurnStart();
        ResetMoveAPUsed();
    }

    public void ResetMoveAPUsed()
    {
        moveApUsed = 0;
    }
}

[Serializable]
public class AtNamedBot : ActorAttribute
{
    [SerializeField]
    BaseActorType botName;
    public BaseActorType BotName { get { return botName; } }

    public override void CopyAttribute(ActorAttribute att)
    {
        botName = ((AtNamedBot)att).botName;
    }
}

[Serializable]
public class AtTeam : ActorAttribute
{
    public Team team;
    public DisplayTeam displayTeam;

    public override void CopyAttribute(ActorAttribute att)
    {
        team = ((AtTeam)att).team;
        displayTeam = ((AtTeam)att).displayTeam;
    }

    public int GetTeamEP(State state = State.Active)
    {
        // Returns 0 when either the team's data or its EP for the given state cannot be found.
        if (GM.Inst.TryGetTeamData(team, out var teamData)
            && teamData.TryGetEp(out var ep, state))
        {
            return ep;
        }
        return 0;
    }
}
