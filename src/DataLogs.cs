/*
 * Serializable plain data classes that mirror actions, action steps, animation arguments and
 * coordinates in a form JsonUtility can write. References to actors, abilities, actions and steps
 * are stored as their ulong UniqueId. A missing actor or ability becomes the marker
 * ulong.MaxValue. Vector3Int and Vector3 are stored as CoordLog and Vector3Log. DataLog is the
 * root that InputLogger fills and saves, and LogPlayer reads its ActionDataLog entries back to
 * rebuild live actions. The empty parameterless constructors let a deserializer build instances
 * before it fills the fields.
 */
using System;
using UnityEngine;

[System.Serializable]
public class BaseDataLog
{
    public BaseDataLog()
    {

    }
}

[System.Serializable]
public class DataLog
{
    public string missionDataName;
    public string timeStamp;
    public ActionDataLog[] dataLogs;
    public IDHistoryLog[] idHistoryLogs;
}

/// <summary>
/// One recorded action: its steps, its source and target cells, its caster ID, and its area of
/// effect as a flat array of cell and weight pairs.
/// </summary>
[System.Serializable]
public class ActionDataLog
{
    public ulong actionDataID;
    public string logString;

    public ActionStepLog[] steps;

    public CoordLog sourceCoord;
    public CoordLog targetCoord;

    /// <summary>
    /// Holds ulong.MaxValue when the action had no caster.
    /// </summary>
    public ulong casterID;

    public CoordWeightPair[] areaOfEffect;
}

[System.Serializable]
public class AnimArgsLog
{
    public AnimClip animClipArg0;
    public FMODSoundAsset sfxEventArg0;
    public FMODSoundAsset sfxEventArg1;
    public ParticleType particleArg0;
    public ParticleType particleArg1;
    public ParticleType particleArg2;
    public float floatArg0;
    public Vector3Log vector3Arg0;
    public bool boolArg0;
    public bool boolArg1;
    public int intArg0;
    public ulong actorIDArg0;
    public ulong abilityIDArg0;
    public Ability.PFXData pfxData0;
    public Ability.PFXData pfxData1;
    public Ability.PFXData pfxData2;

    /// <summary>
    /// Copies each argument field. The actor and ability references are turned into IDs and the
    /// vector becomes a Vector3Log, so the result holds no live object references.
    /// </summary>
    public AnimArgsLog(AAnims.AArgs args)
    {
        animClipArg0 = args.animClipArg0;
        sfxEventArg0 = args.sfxEventArg0;
        sfxEventArg1 = args.sfxEventArg1;
        particleArg0 = args.particleArg0;
        particleArg1 = args.particleArg1;
        particleArg2 = args.particleArg2;
        floatArg0 = args.floatArg0;
        vector3Arg0 = new Vector3Log(args.vector3Arg0);
        boolArg0 = args.boolArg0;
        boolArg1 = args.boolArg1;
        intArg0 = args.intArg0;
        // unchecked((ulong)(-1)) is ulong.MaxValue, all bits set, and stands for "no actor". The
        // ability ID on the next line uses the same marker.
        actorIDArg0 = args.actorArg0 != null ? args.actorArg0.ID.UniqueId : unchecked((ulong)(-1));
        abilityIDArg0 = args.abilityArg0 != null ? args.abilityArg0.ID.UniqueId : unchecked((ulong)(-1));
        pfxData0 = args.pfxData0;
        pfxData1 = args.pfxData1;
        pfxData2 = args.pfxData2;
    }
    
    public AnimArgsLog()
    {

    }
}

[System.Serializable]
public class ActionStepLog
{
    public string stringData;
    public ulong actionStepID;
    public ActorStep actorStep;
    public ulong actorIDValue;
    public IntStep intStep;
    public int intValue;
    public V3IStep v3iStep;
    public CoordLog[] v3iValue;
    public AbilityStep abilityStep;
    public ulong abilityIDValue;
    public PooledActorStep pooledActorStep;
    public PooledActorData pooledActorValue;
    public StepAddResult nextStepResult;
    public bool canBeModified;
    public DamageSource damageSource;
    public string debugStr = "";
    public ulong actionDataID;
    public ulong[] nextSteps;

    public AAnim aanimId;
    public ActionTrigger startTrigger;
    public AnimArgsLog animArgs;
    public bool pausesPreviousStep;

    public ActionStepLog()
    {

    }

    /// <summary>
    /// Flattens a live step. Actor, ability, action and next-step references become UniqueIds, and
    /// coordinate lists become CoordLog arrays.
    /// </summary>
    public ActionStepLog(ActionStep step)
    {
        actionStepID = step.ID.UniqueId;
        actorStep = step.actorStep;
        actorIDValue = step.actorValue != null ? step.actorValue.ID.UniqueId : unchecked((ulong)(-1));
        intStep = step.intStep;
        intValue = step.intValue;
        v3iStep = step.v3iStep;
        if(step.v3iValue != null)
        {
            // Each Vector3Int in the list is copied into its own CoordLog, keeping the list order.
            v3iValue = new CoordLog[step.v3iValue.Count];
            for (int i = 0; i < step.v3iValue.Count; i++)
            {
                v3iValue[i] = new CoordLog(step.v3iValue[i]);
            }
        }
        else
        {
            v3iValue = new CoordLog[0]; //sending an array instead of null to be able to check differently between unused and null step
        }

        abilityStep = step.abilityStep;
        abilityIDValue = step.abilityValue != null ? step.abilityValue.ID.UniqueId : unchecked((ulong)(-1));
        pooledActorStep = step.pooledActorStep;
        pooledActorValue = step.pooledActorValue;
        nextStepResult = step.nextStepResult;
        canBeModified = step.canBeModified;
        damageSource = step.damageSource;
        debugStr = step.debugStr;
       
        // step.Action and step.nextSteps are dereferenced without checks, so both must be set on
        // every step that gets logged.
        actionDataID = step.Action.ID.UniqueId;
        // The following steps are stored only by ID. LogPlayer rebuilds the links after it has
        // recreated every step of the action.
        nextSteps = new ulong[step.nextSteps.Count];
        for (int i = 0; i < step.nextSteps.Count; i++)
        {
            nextSteps[i] = step.nextSteps[i].ID.UniqueId;
        }

        aanimId = step.AAnimId;
        startTrigger = step.startTrigger;
        animArgs = new AnimArgsLog(step.animArgs);
        pausesPreviousStep = step.pausesPreviousStep;
        // Keeps the step's own text form beside the structured fields.
        stringData = step.ToString();
    }
}

[System.Serializable]
public class NodeLog
{
    public ulong nodeID;
    public ulong[] actorIDs;
}

[System.Serializable]
public class ActorLog
{
    public ulong actorID;
    public ulong nodeID;
    public int currentHP;
}

[System.Serializable]
public class CoordWeightPair
{
    public CoordLog coord;
    public int weight;
}

[System.Serializable]
public class CoordLog
{
    public int x;
    public int y;
    public int z;

    /// <summary>
    /// The fields map one to one, so ToVector3Int returns the original Vector3Int.
    /// </summary>
    public CoordLog(Vector3Int v)
    {
        x = v.x;
        y = v.y;
        z = v.z;
    }

    public CoordLog()
    {
        x = 0;
        y = 0;
        z = 0;
    }

    public Vector3Int ToVector3Int()
    {
        return new Vector3Int(x, y, z);
    }

    public override string ToString()
    {
        // For example, (1, 2, 3) gives "[1, 2, 3]".
        return "[" + x + ", " + y + ", " + z + "]";
    }
}

[System.Serializable]
public class Vector3Log
{
    public float x;
    public float y;
    public float z;

    public Vector3Log(Vector3 v)
    {
        x = v.x;
        y = v.y;
        z = v.z;
    }

    public Vector3Log()
    {
        
    }
}

[System.Serializable]
public class IDHistoryLog
{
    public ulong id;
    public string source;
    public string description;

    public override string ToString()
    {
        // For example, id 7 with source "Spawn" and description "hero" gives "7: [Spawn] hero".
        return string.Format("{0}: [{1}] {2}", id, source, description);
    }
}
