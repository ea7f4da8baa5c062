// Stand-in for the Unity engine (UnityEngine.Playables): Playable, the untyped handle of a playable.
namespace UnityEngine.Playables
{
    public struct Playable : IPlayable
    {
        private PlayableHandle m_Handle;

        internal Playable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static Playable Null => new Playable(PlayableHandle.Null);

        public PlayableHandle GetHandle() => m_Handle;
    }
}
