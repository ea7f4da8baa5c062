/// <summary>
/// Outcome of adding a step to an action. The values rise with severity, so the worst of two
/// results is the larger one (ActionData keeps Mathf.Max of them).
/// </summary>
public enum StepAddResult
{
    /// <summary>
    /// The step was added and the chain may go on.
    /// </summary>
    Success = 0,
    SuccessfulAdd = Success,
    Added = Success,
    /// <summary>
    /// The step was added, but an ability asked for the chain to stop after it.
    /// </summary>
    StoppedPostAdd = 1,
    /// <summary>
    /// The step was refused and is not part of the action.
    /// </summary>
    StoppedPreAdd = 2
}
