using UnityEngine;

/// <summary>
/// Explosive placed in a chain with others. It blows up as AbExplodeOnDeath does, and the chain
/// follows from each blast killing the next explosive in its area; barks and achievements tell
/// the two kinds apart by type.
/// </summary>
[CreateAssetMenu(fileName = "LinkedExplodeOnDeath", menuName = "RID/Abilities/Passives/LinkedExplodeOnDeath", order = 5)]
public class AbLinkedExplodeOnDeath : AbExplodeOnDeath
{
}
