// Stand-in for Rewired (input): the hook the host fills each frame; Player and Controller read it.
using System.Collections.Generic;

namespace Rewired
{
    /// <summary>
    /// Per-frame input table. The host calls Press/SetAxis before a frame runs and EndFrame after it.
    /// A press is down and held for that frame and up for the next; an axis value lasts one frame.
    /// </summary>
    public static class InputTable
    {
        private static Dictionary<(int, int), ControllerType> pressed = new Dictionary<(int, int), ControllerType>();
        private static Dictionary<(int, int), ControllerType> released = new Dictionary<(int, int), ControllerType>();
        private static readonly Dictionary<(int, int), (float, ControllerType)> axes = new Dictionary<(int, int), (float, ControllerType)>();
        private static readonly Dictionary<int, ControllerType> lastActive = new Dictionary<int, ControllerType>();

        public static void Press(int playerId, int actionId)
        {
            Press(playerId, actionId, ControllerType.Keyboard);
        }

        public static void Press(int playerId, int actionId, ControllerType source)
        {
            pressed[(playerId, actionId)] = source;
            lastActive[playerId] = source;
        }

        public static void SetAxis(int playerId, int actionId, float value)
        {
            SetAxis(playerId, actionId, value, ControllerType.Keyboard);
        }

        public static void SetAxis(int playerId, int actionId, float value, ControllerType source)
        {
            axes[(playerId, actionId)] = (value, source);
            if (value != 0f)
            {
                lastActive[playerId] = source;
            }
        }

        public static void EndFrame()
        {
            released = pressed;
            pressed = new Dictionary<(int, int), ControllerType>();
            axes.Clear();
        }

        internal static bool GetButton(int playerId, int actionId)
        {
            return pressed.ContainsKey((playerId, actionId));
        }

        internal static bool GetButtonUp(int playerId, int actionId)
        {
            return released.ContainsKey((playerId, actionId)) && !pressed.ContainsKey((playerId, actionId));
        }

        internal static float GetAxis(int playerId, int actionId)
        {
            return axes.TryGetValue((playerId, actionId), out var axis) ? axis.Item1 : 0f;
        }

        internal static bool IsSource(int playerId, int actionId, ControllerType type)
        {
            if (pressed.TryGetValue((playerId, actionId), out ControllerType source) && source == type)
            {
                return true;
            }
            return axes.TryGetValue((playerId, actionId), out var axis) && axis.Item1 != 0f && axis.Item2 == type;
        }

        internal static bool AnyDown(ControllerType type)
        {
            return pressed.ContainsValue(type);
        }

        internal static bool AnyUp(ControllerType type)
        {
            foreach (KeyValuePair<(int, int), ControllerType> entry in released)
            {
                if (entry.Value == type && !pressed.ContainsKey(entry.Key))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool TryGetLastActive(int playerId, out ControllerType type)
        {
            return lastActive.TryGetValue(playerId, out type);
        }
    }
}
