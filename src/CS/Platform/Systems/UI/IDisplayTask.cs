namespace CS.Platform.Systems.UI
{
    /// <summary>
    /// A message shown to the user with a yes/no answer. The UI sets Result, then Closed.
    /// </summary>
    public interface IDisplayTask
    {
        string Message { get; }
        bool Result { get; set; }
        bool Closed { get; set; }
    }
}
