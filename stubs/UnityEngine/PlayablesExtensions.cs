// Stand-in for the Unity engine (UnityEngine.Playables): PlayableExtensions, the members shared by every playable.
namespace UnityEngine.Playables
{
    public static class PlayableExtensions
    {
        /// <summary>
        /// Destroyed or invalid playables resolve to null, so the members below quietly return 0,
        /// false or Playable.Null, or do nothing. Unity throws on an invalid playable.
        /// </summary>
        private static PlayableNode Node<U>(U playable) where U : struct, IPlayable
        {
            PlayableNode node = playable.GetHandle().node;
            return node != null && node.IsValid ? node : null;
        }

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => Node(playable) != null;

        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.destroyed = true;
            }
        }

        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable
        {
            return new PlayableGraph { data = playable.GetHandle().node?.graph };
        }

        public static double GetTime<U>(this U playable) where U : struct, IPlayable => Node(playable)?.time ?? 0.0;

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.time = value;
            }
        }

        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => Node(playable)?.duration ?? 0.0;

        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.duration = value;
            }
        }

        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => Node(playable)?.speed ?? 0.0;

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.speed = value;
            }
        }

        public static bool IsDone<U>(this U playable) where U : struct, IPlayable => Node(playable)?.done ?? false;

        public static void SetDone<U>(this U playable, bool value) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.done = value;
            }
        }

        public static void Play<U>(this U playable) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.playState = PlayState.Playing;
            }
        }

        public static void Pause<U>(this U playable) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null)
            {
                node.playState = PlayState.Paused;
            }
        }

        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => Node(playable)?.inputs.Count ?? 0;

        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            Node(playable)?.SetInputCount(value);
        }

        public static Playable GetOutput<U>(this U playable, int outputPort) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node == null || outputPort < 0 || outputPort >= node.outputs.Count)
            {
                return Playable.Null;
            }
            return new Playable(new PlayableHandle(node.outputs[outputPort]));
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node == null || inputIndex < 0 || inputIndex >= node.weights.Count)
            {
                return 0f;
            }
            return node.weights[inputIndex];
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node != null && inputIndex >= 0 && inputIndex < node.weights.Count)
            {
                node.weights[inputIndex] = weight;
            }
        }

        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode node = Node(playable);
            if (node == null)
            {
                return -1;
            }
            int index = node.inputs.Count;
            node.SetInputCount(index + 1);
            playable.GetGraph().Connect(sourcePlayable, sourceOutputIndex, playable, index);
            node.weights[index] = weight;
            return index;
        }
    }
}
