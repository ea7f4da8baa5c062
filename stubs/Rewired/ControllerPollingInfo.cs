// Stand-in for Rewired (input): result of polling a controller.
namespace Rewired
{
    public struct ControllerPollingInfo
    {
        public ControllerPollingInfo(bool success)
        {
            this.success = success;
        }

        public bool success { get; }
    }
}
