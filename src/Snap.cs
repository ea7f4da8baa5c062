/*
 * Empty MonoBehaviour marked to run in edit mode; it declares no members.
 */
using UnityEngine;
using NaughtyAttributes;

[ExecuteInEditMode]
public class Snap : MonoBehaviour
{
}
