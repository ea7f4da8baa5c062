// Stand-in for the Mesh Baker library: MB3_MeshBaker, named only by [RequireComponent]; inert.
using UnityEngine;

public class MB3_MeshBaker : MonoBehaviour
{
}
