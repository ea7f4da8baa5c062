// Stand-in for NaughtyAttributes (inspector attributes): previews an asset field.
using UnityEngine;

namespace NaughtyAttributes
{
    public class ShowAssetPreviewAttribute : PropertyAttribute
    {
        public ShowAssetPreviewAttribute(int width = 64, int height = 64)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }
}
