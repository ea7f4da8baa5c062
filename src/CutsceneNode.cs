/*
 * Serves as the base asset for a cutscene step: the cutscene system runs each node through
 * RunCutsceneNode, can stop it, or can skip it to jump straight to its end state. Each node drives
 * its RunNode coroutine on its own NodeRoutine. Only blocking nodes hand the caller a wait that
 * lasts as long as that coroutine. The group and shown fields back the grouping and visibility
 * interfaces, and a non-empty comment replaces the generated label in ToString.
 */
using System.Collections;
using UnityEngine;
using NaughtyAttributes;
using System;

[System.Serializable]
public abstract class CutsceneNode : ScriptableObject, IGroupable, IHidable
{
    [SerializeField]
    private string comment;

    [SerializeField]
    public bool isBlocking;

    [SerializeField] [HideInInspector]
    private string group;

    [SerializeField] [HideInInspector]
    private bool isShown;

    protected Routine NodeRoutine { get; private set; } = new Routine();

    public bool IsRunning { get { return NodeRoutine.IsRunning; } }

    public string Group { get => group; set => group = value; }
    public bool Shown { get => isShown; set => isShown = value; }

    public virtual void OnLevelStart() { }

    public WaitWhile RunCutsceneNode()
    {
        WaitWhile waitWhile = NodeRoutine.Start(RunNode());
        // Non-blocking nodes still run, but the caller gets Routine.WaitNone and moves on at once.
        if (!isBlocking)
            waitWhile = Routine.WaitNone;
        return waitWhile;
    }

    protected abstract IEnumerator RunNode();

    public void Stop()
    {
        if (NodeRoutine.IsRunning)
        {
            NodeRoutine.Stop();
        }

        // Runs even when nothing was running, so subclasses can always halt work that lives
        // outside NodeRoutine.
        StopInternal();
    }

    protected virtual void StopInternal() { }

    protected virtual void OnNodeEnter(CutsceneNode nodeEntered) { }
    protected virtual void OnNodeExit(CutsceneNode nodeExited) { }

    protected void AddCallbacks()
    {
        CM.Inst.AddEnterCallback(OnNodeEnter);
        CM.Inst.AddExitCallback(OnNodeExit);
    }
    protected void RemoveCallbacks()
    {
        CM.Inst.RemoveEnterCallback(OnNodeEnter);
        CM.Inst.RemoveExitCallback(OnNodeExit);
    }

    public abstract void Skip();

    public override string ToString()
    {
        if (string.IsNullOrEmpty(comment))
            return LocalToString();
        return comment;
    }

    public virtual string LocalToString()
    {
        return "MISSING LocalToString(), please BUZZ A PROGRAMMER" + base.ToString();
    }
    public virtual void ReplaceActorsWithRoles(PoolableActorType replaceWithRole1, PoolableActorType replaceWithRole2, PoolableActorType replaceWithRole3)
    {
    }

    protected void ReplaceActorsWithRoles(ActorSearchData[] actors, PoolableActorType replaceWithRole1, PoolableActorType replaceWithRole2, PoolableActorType replaceWithRole3)
    {
        // Swaps each actor that matches one of the given types for the matching role placeholder.
        // The first matching check wins, so if replaceWithRole1 equals replaceWithRole2, only
        // Role1 is used.
        for (int i = 0; i < actors.Length; i++)
        {
            ActorSearchData actorData = actors[i];
            if (actorData.actorType == replaceWithRole1)
                actorData.actorType = PoolableActorType.Role1;
            else if (actorData.actorType == replaceWithRole2)
                actorData.actorType = PoolableActorType.Role2;
            else if (actorData.actorType == replaceWithRole3)
                actorData.actorType = PoolableActorType.Role3;
            actors[i] = actorData;
        }
    }
}
