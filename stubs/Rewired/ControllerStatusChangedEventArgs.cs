// Stand-in for Rewired (input): arguments of the controller connect/disconnect events.
using System;

namespace Rewired
{
    public class ControllerStatusChangedEventArgs : EventArgs
    {
        public ControllerStatusChangedEventArgs(Controller controller)
        {
            this.controller = controller;
        }

        public Controller controller { get; }

        public string name { get { return controller.name; } }
    }
}
