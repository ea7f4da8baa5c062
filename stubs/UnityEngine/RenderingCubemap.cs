// Stand-in for the Unity engine (UnityEngine): Cubemap; blank.
namespace UnityEngine
{
    public sealed class Cubemap : Texture
    {
    }
}
