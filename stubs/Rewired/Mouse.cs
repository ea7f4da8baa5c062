// Stand-in for Rewired (input): the mouse.
namespace Rewired
{
    public class Mouse : Controller
    {
        public Mouse() : base(0, "Mouse", ControllerType.Mouse)
        {
        }
    }
}
