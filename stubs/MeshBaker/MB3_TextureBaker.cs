// Stand-in for the Mesh Baker library: MB3_TextureBaker, named only by [RequireComponent]; inert.
using UnityEngine;

public class MB3_TextureBaker : MonoBehaviour
{
}
