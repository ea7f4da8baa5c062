/*
 * Input states: Held is zero, then Up and Down as one and two.
 */
using UnityEngine;

public enum InputState
{
    Held = 0,
    Up,
    Down,
}
