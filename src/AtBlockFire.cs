using System;

/// <summary>
///     An attribute defining whether this actor blocks firing of an Ability from an actor.
/// </summary>
[Serializable]
public class AtBlockFire : ActorAttribute
{
    /// <summary>
    /// Flag enum, so several teams may be blocked at once.
    /// </summary>
    [EnumFlags]
    public Team blockFireTeam = Team.Transformers;

    public override void CopyAttribute(ActorAttribute att)
    {
        blockFireTeam = ((AtBlockFire)att).blockFireTeam;
    }
}
