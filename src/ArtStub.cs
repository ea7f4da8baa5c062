using UnityEngine;

// MonoBehaviour with no functionality except to provide
// a visual stub in the Inspector.
public class ArtStub : MonoBehaviour
{

}
