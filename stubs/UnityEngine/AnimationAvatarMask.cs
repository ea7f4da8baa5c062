// Stand-in for the Unity engine (UnityEngine): AvatarMask, an asset named by animation layers; inert.
namespace UnityEngine
{
    public class AvatarMask : Object
    {
    }
}
