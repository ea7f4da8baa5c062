namespace CS.Platform.Systems.UI
{
    /// <summary>
    /// The game's side of platform pop-ups: Show displays a task's message and answers it.
    /// Closed is called once the platform has read the answer.
    /// </summary>
    public interface IUIPopUpManager
    {
        void Show(IDisplayTask task);
        void Closed();
    }
}
