// Stand-in for Rewired (input): the keyboard.
namespace Rewired
{
    public class Keyboard : Controller
    {
        public Keyboard() : base(0, "Keyboard", ControllerType.Keyboard)
        {
        }
    }
}
