// Stand-in for Rewired (input): the input manager; players 0 and 1, a keyboard, a mouse and one joystick.
using System;
using System.Collections.Generic;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly ControllerHelper controllers = new ControllerHelper();

        public static readonly PlayerHelper players = new PlayerHelper();

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;

        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        /// <summary>The host's unplug command: the controller was unplugged (raises ControllerDisconnectedEvent).</summary>
        public static void RaiseControllerDisconnected(Controller controller)
        {
            ControllerDisconnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(controller));
        }

        public sealed class PlayerHelper
        {
            private readonly List<Player> all = new List<Player>();

            internal PlayerHelper()
            {
                all.Add(new Player(0, "Player0"));
                all.Add(new Player(1, "Player1"));
                all[0].controllers.AddController(controllers.Keyboard, false);
                all[0].controllers.AddController(controllers.Mouse, false);
                all[0].controllers.AddController(controllers.Joysticks[0], false);
            }

            public Player GetPlayer(int playerId)
            {
                return playerId >= 0 && playerId < all.Count ? all[playerId] : null;
            }

            public IList<Player> GetPlayers()
            {
                return all;
            }
        }

        public sealed class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick> { new Joystick(0, "Gamepad") };

            internal ControllerHelper()
            {
            }

            public Keyboard Keyboard { get; } = new Keyboard();

            public Mouse Mouse { get; } = new Mouse();

            public IList<Joystick> Joysticks { get { return joysticks; } }

            public IEnumerable<Controller> Controllers
            {
                get
                {
                    yield return Keyboard;
                    yield return Mouse;
                    foreach (Joystick joystick in joysticks)
                    {
                        yield return joystick;
                    }
                }
            }
        }
    }
}
