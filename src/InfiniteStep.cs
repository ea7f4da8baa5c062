/*
 * A non-blocking mission step that never completes by itself, because its evaluation does nothing;
 * only Skip finishes it.
 */
using UnityEngine;

public class InfiniteStep : MissionStep
{
    // ===---===---=== MissionStep Overrides ===---===---=== //
    public override bool IsBlocking() => false;

    protected override void SkipInternal() { }

    protected override void EvaluateInternal() { }

    // ===---===---=== Object Overrides ===---===---=== //

    public override string ToString()
    {
        return $"Wait forever";
    }
}
