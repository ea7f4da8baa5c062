// Stand-in for the Unity engine's UI core (UnityEngine.CanvasRenderer): holds the alpha set on it; no drawing.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private float m_Alpha = 1f;

        public void SetAlpha(float alpha)
        {
            m_Alpha = alpha;
        }
    }
}
