// Stand-in for the Unity engine (UnityEngine.Animations): AnimationMixerPlayable, weights its inputs.
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableHandle m_Handle;

        internal AnimationMixerPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0, bool normalizeWeights = false)
        {
            // normalizeWeights is ignored in this stub, unlike Unity.
            return new AnimationMixerPlayable(new PlayableHandle(PlayableNode.Create(graph, inputCount)));
        }

        public PlayableHandle GetHandle() => m_Handle;
    }
}
