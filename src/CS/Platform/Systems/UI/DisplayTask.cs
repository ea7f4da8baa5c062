/*
 * Holds a fixed message plus the answer and closed flags the UI sets.
 */
namespace CS.Platform.Systems.UI
{
    public class DisplayTask : IDisplayTask
    {
        public string Message { get; }
        public bool Result { get; set; }
        public bool Closed { get; set; }

        public DisplayTask(string message)
        {
            Message = message;
        }
    }
}
