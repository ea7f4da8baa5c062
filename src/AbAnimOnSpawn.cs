using UnityEngine;

/// <summary>
/// Landing effect (its End particle) and camera shake played when the owner spawns; the spawn
/// animation reads them from here.
/// </summary>
[CreateAssetMenu(fileName = "AnimOnSpawn", menuName = "RID/Abilities/Passives/AnimOnSpawn", order = 5)]
public class AbAnimOnSpawn : Ability
{
    protected override Stat[] RequiredStats => new Stat[]
    {
    };

    public override void CopyAbility(Ability abil)
    {
    }

    /// <summary>
    /// The particle set for the trigger type; auto-frame particles are not kept here.
    /// </summary>
    public bool TryGetPFXData(VFXType type, out PFXData pfxData)
    {
        if (manualPFXData != null && manualPFXData.TryGetValue(type, out pfxData))
        {
            return true;
        }

        pfxData = default;
        return false;
    }
}
