using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ActorState
{
    private ActionStep currentCalcMoveStep;

    public Vector3Int coord { get; private set; }
    /// <summary>
    /// Keyed by the attribute's concrete type, so there is at most one attribute of each type per
    /// state.
    /// </summary>
    public Dictionary<Type, ActorAttribute> attributes = new Dictionary<Type, ActorAttribute>(16);
    public Dictionary<Vector3Int, CoordTargetInfo> accessibleArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    public OccupySpace occupyingSpace;

    public bool canBeInterrupted = true;

    public ActionStep CurrentCalcMoveStep { 
        get {
            return currentCalcMoveStep;
        } 
        set {
            // Assigning the same step twice logs an error but still assigns it.
            if (currentCalcMoveStep == value)
                Debug.LogError("The same step is moving an Actor twice");
            currentCalcMoveStep = value; 
        }
    }

    /// <summary>
    /// Attempts to retrieve the specified attribute from the dictionary
    /// </summary>
    /// <typeparam name="T">Attribute to look for</typeparam>
    /// <param name="attribute">Attribute reference, will be null if lookup fails</param>
    /// <returns>True if attribute found, otherwise false</returns>
    public bool TryGetAttribute<T>(out T attribute) where T : ActorAttribute
    {
        ActorAttribute att = null;
        if (attributes.TryGetValue(typeof(T), out att))
        {
            attribute = (T)att;
            return true;
        }
        attribute = null;
        return false;
    }

    /// <summary>
    /// Gets the specified attribute from the dictionary, but throws an 
    /// exception if the attribute is not found
    /// </summary>
    /// <typeparam name="T">Attribute to look for</typeparam>
    /// <returns>Attribute reference</returns>
    public T _GetAttribute<T>() where T : ActorAttribute
    {
        // Throws KeyNotFoundException if the attribute is missing.
        return (T)attributes[typeof(T)];
    }

    /// <summary>
    /// Calculates how many spaces this state could move if it were given the allotted ap
    /// </summary>
    /// <param name="apAllowance">How much Ap to use for the calculation. If -1, uses Ap of this state</param>
    /// <param name="clampToCurrentAp">If enabled, clamps the given apAllowance to this actor's current Ap.</param>
    /// <returns>How many spaces this actor could move</returns>
    public int GetMovementRange(int apAllowance = -1, bool clampToCurrentAp = false, bool forceToMaxAP = false)
    {
        // Holds the AP count (current, or max if forceToMaxAP). It stays 0 when the state has no
        // AtAP, which gives a range of 0 for the default allowance.
        var originalHp = 0;
        if (TryGetAttribute<AtAP>(out var at)) {
            originalHp = forceToMaxAP ? at.maxAp : at.ap;
        }
        
        // Clamping applies only when explicitly asked for. Other explicit allowances are used as
        // given.
        if (apAllowance == -1 || (clampToCurrentAp && apAllowance > originalHp))
            apAllowance = originalHp;

        if (TryGetAttribute<AtMoveRange>(out var range))
            return range.GetRangeForAp(apAllowance);
        return 0;
    }

    /// <summary>
    /// Resets non-reference fields in this state to those of the passed-in state
    /// </summary>
    /// <param name="copyState">State to reset to</param>
    public void ResetToState(ActorState copyState)
    {
        coord = copyState.coord;
        canBeInterrupted = copyState.canBeInterrupted;

        // A mismatch is only logged. The copy goes ahead and throws if copyState has a type this
        // state lacks.
        if (attributes.Count != copyState.attributes.Count)
        {
            Debug.LogError("Copy State Attributes-Dictionary does not match original Attributes-Dictionary");
        }
        foreach (var pair in copyState.attributes)
        {
            // Copies into the existing attribute objects rather than replacing them, so outside
            // references to them stay valid.
            attributes[pair.Key].CopyAttribute(pair.Value);
        }
    }

    public void OnTurnStart()
    {
        foreach (var pair in attributes)
        {
            pair.Value.OnTurnStart();
        }
    }

    public void SetCoord(Vector3Int newCoord)
    {
        coord = newCoord;
    }
    
    public void Cleanup()
    {
        foreach (var pair in attributes)
        {
            // The attributes are Unity objects and are destroyed here. The state cannot be used
            // after Cleanup, since its dictionaries are set to null.
            UnityEngine.Object.Destroy(pair.Value);
        }
        attributes.Clear();
        attributes = null;

        accessibleArea.Clear();
        accessibleArea = null;

        currentCalcMoveStep = null;
    }
}
