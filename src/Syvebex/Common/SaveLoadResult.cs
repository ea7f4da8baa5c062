namespace Syvebex.Common
{
    /// <summary>
    /// Flags, so a result can hold several at once (Failure | CorruptedData); SaveLoadResultX
    /// tests them by bit.
    /// </summary>
    [System.Flags]
    public enum SaveLoadResult
    {
        None = 0,
        Success = 1 << 0,
        Failure = 1 << 1,
        Pending = 1 << 2,
        CorruptedData = 1 << 3,
    }
}
