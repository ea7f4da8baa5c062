using UnityEngine;

/// <summary>
///     An attribute determining the current AP and max AP of an Actor.
/// </summary>
[System.Serializable]
public class AtAP : ActorAttribute
{
    public int maxAp = 3;
    [HideInInspector]
    public int ap;

    public void ModifyAp(int mod)
    {
        // AP is clamped to 0..maxAp, so ModifyAp(-5) at 2 AP gives 0.
        ap += mod;

        if (ap < 0) {
            ap = 0;
        } else if (ap > maxAp) {
            ap = maxAp;
        }
    }

    public override void CopyAttribute(ActorAttribute att)
    {
        maxAp = ((AtAP)att).maxAp;
        ap = ((AtAP)att).ap;
    }

    public override void OnLevelStart()
    {
        base.OnLevelStart();
        ap = maxAp;
    }

    public override void OnTurnStart()
    {
        base.OnTurnStart();
        // AP refills fully each turn; unspent AP is only kept as EP via the end-of-turn
        // conversion.
        ap = maxAp;
    }
}
