/*
 * Gives an actor its own instantiated copies of a serialized AI behaviour and each of its goals,
 * and forwards turn start to that copy.
 */
using UnityEngine;

[System.Serializable]
public class AtAIBehaviour : ActorAttribute
{
    [SerializeField]
    AIBehaviour behaviour;
    public AIBehaviour _Behaviour { get { return behaviour; } }

    AIBehaviour instantiatedBehaviour;

    public AIBehaviour Behaviour { get { return instantiatedBehaviour; } }

    public override void OnLevelStart()
    {
        base.OnLevelStart();

        if (behaviour == null)
        {
            Debug.LogError("Behaviour is null", this);
            return;
        }

        // Cloning happens only once; an existing copy is kept across repeated level starts.
        if(instantiatedBehaviour != null)
        {
            return;
        }

        instantiatedBehaviour = Instantiate(behaviour);

        for (int i = 0; i < instantiatedBehaviour.goals.Count; i++)
        {
            if (instantiatedBehaviour.goals[i] == null)
            {
                Debug.LogError($"Null goal for {instantiatedBehaviour} at index {i}",
                               instantiatedBehaviour);
                // A null goal is logged and pauses the editor through Debug.Break, and its slot
                // stays null.
                Debug.Break();
            }
            else
            {
                instantiatedBehaviour.goals[i] = Instantiate(instantiatedBehaviour.goals[i]);
            }
        }
    }

    public override void OnTurnStart()
    {
        base.OnTurnStart();

        // Relies on OnLevelStart having already created the instantiated copy.
        instantiatedBehaviour.OnTurnStart();
    }

    public override void CopyAttribute(ActorAttribute att)
    {
        return;
    }
}
