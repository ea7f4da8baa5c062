// Stand-in for Rewired (input): a player; buttons and axes read the host's InputTable.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public class Player
    {
        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper(this);
        }

        public int id { get; }

        public string name { get; }

        public ControllerHelper controllers { get; }

        public bool GetButton(int actionId)
        {
            return InputTable.GetButton(id, actionId);
        }

        public bool GetButtonDown(int actionId)
        {
            return InputTable.GetButton(id, actionId);
        }

        public bool GetButtonUp(int actionId)
        {
            return InputTable.GetButtonUp(id, actionId);
        }

        public float GetAxis(int actionId)
        {
            return InputTable.GetAxis(id, actionId);
        }

        public Vector2 GetAxis2D(int xAxisActionId, int yAxisActionId)
        {
            return new Vector2(GetAxis(xAxisActionId), GetAxis(yAxisActionId));
        }

        public bool IsCurrentInputSource(int actionId, ControllerType controllerType)
        {
            return InputTable.IsSource(id, actionId, controllerType);
        }

        public sealed class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Controller> assigned = new List<Controller>();

            internal ControllerHelper(Player player)
            {
                this.player = player;
            }

            public MapHelper maps { get; } = new MapHelper();

            public IEnumerable<Controller> Controllers { get { return assigned; } }

            public IList<Joystick> Joysticks
            {
                get
                {
                    List<Joystick> result = new List<Joystick>();
                    foreach (Controller controller in assigned)
                    {
                        if (controller is Joystick joystick)
                        {
                            result.Add(joystick);
                        }
                    }
                    return result;
                }
            }

            public int joystickCount { get { return Joysticks.Count; } }

            public bool hasKeyboard { get { return assigned.Contains(ReInput.controllers.Keyboard); } }

            public bool hasMouse { get { return assigned.Contains(ReInput.controllers.Mouse); } }

            public Keyboard Keyboard { get { return hasKeyboard ? ReInput.controllers.Keyboard : null; } }

            public Mouse Mouse { get { return hasMouse ? ReInput.controllers.Mouse : null; } }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null)
                {
                    return;
                }
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.GetPlayers())
                    {
                        if (other != player)
                        {
                            other.controllers.RemoveController(controller);
                        }
                    }
                }
                if (!assigned.Contains(controller))
                {
                    assigned.Add(controller);
                }
            }

            public bool RemoveController(Controller controller)
            {
                return assigned.Remove(controller);
            }

            public void ClearAllControllers()
            {
                assigned.Clear();
            }

            public bool ContainsController(Controller controller)
            {
                return assigned.Contains(controller);
            }

            /// <summary>The assigned controller of the type the host last pressed for this player, else null.</summary>
            public Controller GetLastActiveController()
            {
                if (InputTable.TryGetLastActive(player.id, out ControllerType type))
                {
                    foreach (Controller controller in assigned)
                    {
                        if (controller.type == type)
                        {
                            return controller;
                        }
                    }
                }
                return null;
            }

            public sealed class MapHelper
            {
                internal MapHelper()
                {
                }

                /// <summary>Maps are not modelled: enabling or disabling them changes nothing.</summary>
                public void SetAllMapsEnabled(bool state, ControllerType controllerType)
                {
                }
            }
        }
    }
}
