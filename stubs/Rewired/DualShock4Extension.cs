// Stand-in for Rewired (input): the DualShock 4 controller extension; no controller here has one.
namespace Rewired.ControllerExtensions
{
    public class DualShock4Extension
    {
    }
}
