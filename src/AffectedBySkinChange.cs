using UnityEngine;
using UnityEngine.Rendering;

// Indicates if a mesh renderer should
// change its skin according to the local player's
// cosmetics selection.
[RequireComponent(typeof(SkinnedMeshRenderer))]
public class AffectedBySkinChange : MonoBehaviour
{
}
