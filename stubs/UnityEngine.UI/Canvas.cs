// Stand-in for the Unity engine's UI core (UnityEngine.Canvas): the root of a UI; no drawing.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }

        public static void ForceUpdateCanvases()
        {
        }
    }
}
