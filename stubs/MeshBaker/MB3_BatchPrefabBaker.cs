// Stand-in for the Mesh Baker library: MB3_BatchPrefabBaker, named only by [RequireComponent]; inert.
using UnityEngine;

public class MB3_BatchPrefabBaker : MonoBehaviour
{
}
