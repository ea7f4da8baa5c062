using UnityEngine;

/// <summary>
/// The supported input controller types.  Only used for the generic controller
/// binding code.  KBM binds to all other.
/// </summary>
public enum InputControllerType
{
    /// <summary>
    /// KBM is not a joypad, but it binds to both joypad and KBM bindings.
    /// </summary>
    Joypad = 0,

    /// <summary>
    /// KBM binds to joypad and KBM
    /// (all other controllers are either Joypad or KBM)
    /// </summary>
    KBM = 1
}
