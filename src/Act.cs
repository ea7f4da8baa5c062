#region

using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

#endregion

public enum Act {
    Act_One = 0,
    Act_Two = 1,
    Act_Three = 2,
    Act_Four = 3,
    Arcade = 4,
    /// <summary>
    /// MAX is 5, the count of entries before it, so add new acts above it.
    /// </summary>
    MAX = 5
}

/// <summary>
/// This struct will hold crucial information for the AI to best act in any given situation
/// </summary>
public struct AIGameState {
    public Team actorTeam;
    public Team opposingTeam;
    /// <summary>
    /// This is a struct, but copying it only copies references. Every copy shares these lists and
    /// dictionaries, so a change made through one copy shows in all of them.
    /// </summary>
    public List<Actor> opposingActors;
    public List<Actor> environmentActors;
    public Ability[] classAbilities;
    public int spawnTeamSizeLimit;
    public Ability ultimateAbility;
    public int turnsActive;
    public bool inCover;
    public Dictionary<Vector3Int, CoordTargetInfo> maxAttackRange;
    public Dictionary<Vector3Int, CoordTargetInfo> maxBlockedAttackRange;
    public Actor playerFlag;
    public Actor aiFlag;
    public Actor markedTarget;
}
