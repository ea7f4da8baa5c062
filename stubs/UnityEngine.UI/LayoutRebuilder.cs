// Stand-in for Unity's uGUI (UnityEngine.UI): layout rebuilds; nothing is laid out here.
namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
