// Stand-in for the Unity engine (UnityEngine.Playables): PlayableHandle and the playable interfaces.
namespace UnityEngine.Playables
{
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3
    }

    public enum PlayState
    {
        Paused = 0,
        Playing = 1
    }

    public struct PlayableHandle
    {
        internal PlayableNode node;

        internal PlayableHandle(PlayableNode node)
        {
            this.node = node;
        }

        public static PlayableHandle Null => new PlayableHandle(null);

        public bool IsValid() => node != null && node.IsValid;
    }

    public struct PlayableOutputHandle
    {
        internal PlayableOutputNode node;

        internal PlayableOutputHandle(PlayableOutputNode node)
        {
            this.node = node;
        }
    }
}
