// Stand-in for the Unity engine (UnityEngine.Animations): AnimationLayerMixerPlayable, layers with additive flags and masks.
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationLayerMixerPlayable : IPlayable
    {
        private PlayableHandle m_Handle;

        internal AnimationLayerMixerPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new AnimationLayerMixerPlayable(new PlayableHandle(PlayableNode.Create(graph, inputCount)));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public void SetLayerAdditive(uint layerIndex, bool value)
        {
            if (m_Handle.IsValid())
            {
                m_Handle.node.layerAdditive[layerIndex] = value;
            }
        }

        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
            if (m_Handle.IsValid())
            {
                m_Handle.node.layerMasks[layerIndex] = mask;
            }
        }
    }
}
