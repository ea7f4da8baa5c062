// Stand-in for the Unity engine (UnityEngine.Playables): PlayableOutputExtensions (source playable of an output).
namespace UnityEngine.Playables
{
    public static class PlayableOutputExtensions
    {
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
    }
}
