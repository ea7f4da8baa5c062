// Stand-in for the Unity engine (UnityEngine.Playables): PlayableOutputExtensions (source playable of an output).
namespace UnityEngine.Playables
{
    public static class PlayableOutputExtensions
    {
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();

        public static void SetSourcePlayable<U, V>(this U output, V value)
            where U : struct, IPlayableOutput
            where V : struct, IPlayable
        {
            PlayableOutputNode node = output.GetHandle().node;
            if (node != null)
            {
                node.source = value.GetHandle().node;
            }
        }

        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput
        {
            return new Playable(new PlayableHandle(output.GetHandle().node?.source));
        }
    }
}
