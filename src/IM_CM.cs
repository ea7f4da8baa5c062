public partial class IM : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Types of input configuration; there may be other, more accurate types e.g. Keyboard and Mouse are separate
    /// </summary>
    public enum InputConfiguration
    {
        /// <summary>
        /// The values are not consecutive, and 1 is unused. Anything that steps through these
        /// values must allow for that.
        /// </summary>
        KBM = 0,
        Xbox = 2,
        PS4 = 3,
    }
    public enum InputControllerType
    {
        /// <summary>
        /// Joypad is 0, so a freshly created static is Joypad until ChangeControllerType runs.
        /// </summary>
        KBM = 1,
        Joypad = 0,
    }

    /// <summary>
    /// the state an action is in for input reactions
    /// </summary>
    public enum InputState
    {
        Held,
        Up,
        Down
    }
}
