using UnityEngine;

/// <summary>
/// The supported kinds of input configurations for button icons etc
/// (only used inside game not for key config menu)
/// </summary>
public enum InputConfiguration
{
    /// <summary>
    /// Keyboard and mouse
    /// </summary>
    KBM = 0,
    /// <summary>
    /// Nintendo controller
    /// </summary>
    Switch = 1,
    /// <summary>
    /// Xbox controller
    /// </summary>
    Xbox = 2,
    /// <summary>
    /// Playstation controller
    /// </summary>
    PS4 = 3,
    /// <summary>
    /// Switch Joycon on left in Horizontal Mode
    /// </summary>
    Switch_JoyLeft = 4,
    /// <summary>
    /// Switch Joycon on right in Horizontal Mode
    /// </summary>
    Switch_JoyRight = 5,
}
