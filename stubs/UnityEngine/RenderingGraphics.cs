// Stand-in for the Unity engine (UnityEngine): Graphics and GL; nothing is drawn.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void CopyTexture(Texture src, Texture dst)
        {
        }
    }
}
