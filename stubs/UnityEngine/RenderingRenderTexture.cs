// Stand-in for the Unity engine (UnityEngine): RenderTexture; inert, holds its size and the active target.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public RenderTexture(RenderTexture textureToCopy)
        {
            width = textureToCopy.width;
            height = textureToCopy.height;
            depth = textureToCopy.depth;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public void Release()
        {
        }

        public void DiscardContents()
        {
        }
    }
}
