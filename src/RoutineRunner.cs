/*
 * Empty MonoBehaviour with no members; it only gives other code a component to attach.
 */
using UnityEngine;

public class RoutineRunner : MonoBehaviour
{
}
