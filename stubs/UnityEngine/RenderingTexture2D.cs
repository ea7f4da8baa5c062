// Stand-in for the Unity engine (UnityEngine): Texture2D, a pixel array that nothing draws into (reads give clear pixels).
namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;

        private Texture2D()
            : this(1, 1)
        {
        }

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_Pixels = new Color[System.Math.Max(0, width * height)];
        }

        public TextureFormat format { get; private set; }

        public Color GetPixel(int x, int y)
        {
            if (width <= 0 || height <= 0 || m_Pixels.Length != width * height)
            {
                return Color.clear;
            }
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return m_Pixels[y * width + x];
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        // Uploads the pixels to the GPU; there is none here.
        public void Apply()
        {
        }

        public byte[] EncodeToPNG()
        {
            return new byte[0];
        }
    }
}
