/*
 * Marker attribute with no data, so CopyAttribute has nothing to copy.
 */
using UnityEngine;

public class AtDefendMe : ActorAttribute
{
    public override void CopyAttribute(ActorAttribute att)
    {
        
    }
}
