/*
 * Base ScriptableObject for actor attributes: subclasses copy state from another instance, and
 * level and turn start hooks default to nothing.
 */
using UnityEngine;

[System.Serializable]
public abstract class ActorAttribute : ScriptableObject
{
    public abstract void CopyAttribute(ActorAttribute att);

    public virtual void OnLevelStart()
    {

    }

    public virtual void OnTurnStart()
    {

    }
}
