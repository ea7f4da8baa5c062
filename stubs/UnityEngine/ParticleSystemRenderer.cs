// Stand-in for the Unity engine (UnityEngine): ParticleSystemRenderer; inert.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
