// Stand-in for the Unity engine (UnityEngine): LayerMask; the engine's built-in layers, and further names get
// the free layers 8 to 31 in the order they are first asked for.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly List<string> s_Names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", ""
        };

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            int index = s_Names.IndexOf(layerName);
            if (index >= 0)
            {
                return index;
            }
            if (s_Names.Count >= 32)
            {
                return -1;
            }
            s_Names.Add(layerName);
            return s_Names.Count - 1;
        }
    }
}
