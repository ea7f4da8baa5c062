using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Represents an overridable routine that can be run inside an existing MonoBehaviour
/// </summary>

public class Routine
{
    private Coroutine runRoutineCache;
    private Coroutine internalRoutineCache;
    private IEnumerator iEnumerator;
    /// <summary>
    /// A single host is shared by all routines, so every coroutine runs on one MonoBehaviour and
    /// stops when that host is disabled or destroyed.
    /// </summary>
    private static MonoBehaviour host;
    public static WaitWhile WaitNone { get; } = new WaitWhile(() => false);
    public static WaitUntil WaitUntilNone { get; } = new WaitUntil(() => true);
    /// <summary>
    /// The pool's capacity of 16 also sets how many routines AssignHost creates up front.
    /// </summary>
    private static List<Routine> genericRoutinePool = new List<Routine>(16);
    private static HashSet<Routine> activeRoutines = new HashSet<Routine>();

    public static int NumberOfActiveRoutines => activeRoutines.Count;

    /// <summary>
    /// Returns an idle pooled routine; when all are busy it logs an error and grows the pool by
    /// one.
    /// </summary>
    public static Routine GetFreeGenericRoutine()
    {
        Routine availableRoutine;

        foreach (Routine routine in genericRoutinePool)
        {
            if (!routine.IsRunning)
            {
                return routine;
            }
        }

        Debug.LogError("Ran out of generic pooled Routines, adding another");
        availableRoutine = new Routine();
        genericRoutinePool.Add(availableRoutine);
        return availableRoutine;
    }
    /// <summary>
    /// Clears the whole active set, global routines included, so global routines that are still
    /// running are no longer counted.
    /// </summary>
    public static void StopAllNoneGlobalRoutines()
    {
        foreach (Routine routine in activeRoutines)
        {
            if (!routine.IsGlobal)
            {
                // Passes false so the set is not modified while it is being enumerated.
                routine.Stop(false);
            }
        }
        activeRoutines.Clear();
    }

    public bool IsGlobal { get; private set; }

    public bool IsRunning { get; private set; }
    public WaitWhile WaitWhileRunning { get; private set; }

    WaitWhile waitForSeconds;
    float timer;

    public static MonoBehaviour Host => host;

    /// <summary>
    /// Create a new routine
    /// </summary>
    /// <param name="isGlobal"></param>
    public Routine(bool isGlobal = false)
    {
        WaitWhileRunning = new WaitWhile(() => IsRunning);
        // The timer counts down inside the wait predicate, so it only advances while a coroutine
        // is yielding on it.
        waitForSeconds = new WaitWhile(() => { timer -= Time.deltaTime; return timer > 0; });
        IsGlobal = isGlobal;
    }

    public static void AssignHost(MonoBehaviour newHost)
    {
        host = newHost;

        if (genericRoutinePool.Count == 0)
        {
            for (int i = 0; i < genericRoutinePool.Capacity; i++)
            {
                genericRoutinePool.Add(new Routine());
            }
        }
    }

    /// <summary>
    /// All callers share one timer per routine, so a second call restarts the countdown of any wait
    /// already in progress.
    /// </summary>
    public WaitWhile WaitForSeconds(float time)
    {
        timer = time;
        return waitForSeconds;
    }

    /// <summary>
    /// Start the routine by stopping any coroutines this routine is already running and then initialising
    /// the new routine and assigning it to the host.
    /// </summary>
    public WaitWhile Start(IEnumerator routine)
    {
        // Without a host, Start returns null and the routine is not started.
        if (host == null)
        {
            return null;
        }
        iEnumerator = routine;
        if (runRoutineCache != null)
        {
            host.StopCoroutine(runRoutineCache);
        }
        if (internalRoutineCache != null)
        {
            host.StopCoroutine(internalRoutineCache);
        }
        // Set before the first step runs, so a routine that stops itself there stays stopped.
        IsRunning = true;
        runRoutineCache = host.StartCoroutine(RunRoutine());
        return WaitWhileRunning;
    }

    /// <summary>
    /// Stop the routine (as appropriate) and flag it as no longer running
    /// </summary>
    public void Stop(bool removeFromDict = true)
    {
        if (runRoutineCache != null && host != null)
        {
            host.StopCoroutine(runRoutineCache);
        }
        if (internalRoutineCache != null && host != null)
        {
            host.StopCoroutine(internalRoutineCache);
        }
        IsRunning = false;
        if (removeFromDict && activeRoutines.Contains(this))
        {
            activeRoutines.Remove(this);
        }
    }

    /// <summary>
    /// Runs the CoRoutine set up, within a parent CoRoutine started by the host Monobehaviour.
    /// Keeps track of whether or not the routine is presently running (handy for freeing up a routine instance)
    /// </summary>
    IEnumerator RunRoutine()
    {
        IsRunning = true;
        if (!activeRoutines.Contains(this))
        {
            activeRoutines.Add(this);
        }
        // The inner coroutine is started separately so Stop can halt it directly; stopping only
        // the outer coroutine would leave it running.
        internalRoutineCache = host.StartCoroutine(iEnumerator);
        yield return internalRoutineCache;
        internalRoutineCache = null;
        // Both the running flag and the active set are reset only when the inner coroutine
        // completes on its own.
        IsRunning = false;
        activeRoutines.Remove(this);
    }
}
