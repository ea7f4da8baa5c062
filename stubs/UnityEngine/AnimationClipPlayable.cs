// Stand-in for the Unity engine (UnityEngine.Animations): AnimationClipPlayable, a playable that plays one clip.
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableHandle m_Handle;

        internal AnimationClipPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            PlayableNode node = PlayableNode.Create(graph, 0);
            node.clip = clip;
            return new AnimationClipPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public AnimationClip GetAnimationClip() => m_Handle.node?.clip;

        // The engine reaches these through PlayableExtensions; callers that only import
        // UnityEngine.Animations find them here.
        public bool IsValid() => m_Handle.IsValid();

        public void Destroy()
        {
            if (m_Handle.IsValid())
            {
                m_Handle.node.destroyed = true;
            }
        }
    }
}
