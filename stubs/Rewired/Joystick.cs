// Stand-in for Rewired (input): a gamepad.
namespace Rewired
{
    public class Joystick : Controller
    {
        public Joystick(int id, string name) : base(id, name, ControllerType.Joystick)
        {
        }
    }
}
