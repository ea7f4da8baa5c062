// Stand-in for the Unity engine (UnityEngine.Playables): the state behind a playable and a graph.
// Playables keep their own time, speed and duration; a graph's Evaluate(dt) advances every playable
// reachable from its outputs, and a playable is done once its time reaches its duration.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    internal sealed class PlayableGraphData
    {
        public string name;
        public bool valid = true;
        public bool playing;
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new List<PlayableNode>();
        public readonly List<PlayableOutputNode> outputs = new List<PlayableOutputNode>();
    }

    internal sealed class PlayableOutputNode
    {
        public PlayableGraphData graph;
        public string name;
        public Object target;
        public PlayableNode source;
        public bool destroyed;
    }

    internal sealed class PlayableNode
    {
        public PlayableGraphData graph;
        public bool destroyed;
        public double time;
        public double speed = 1.0;
        public double duration = double.MaxValue;
        public bool done;
        public PlayState playState = PlayState.Playing;
        public AnimationClip clip;
        public readonly List<PlayableNode> inputs = new List<PlayableNode>();
        public readonly List<float> weights = new List<float>();
        public readonly List<PlayableNode> outputs = new List<PlayableNode>();
        public readonly Dictionary<uint, bool> layerAdditive = new Dictionary<uint, bool>();
        public readonly Dictionary<uint, AvatarMask> layerMasks = new Dictionary<uint, AvatarMask>();

        public bool IsValid => !destroyed && graph != null && graph.valid;

        public static PlayableNode Create(PlayableGraph graph, int inputCount)
        {
            PlayableNode node = new PlayableNode();
            node.graph = graph.data;
            node.SetInputCount(inputCount);
            if (node.graph != null)
            {
                node.graph.nodes.Add(node);
            }
            return node;
        }

        public void SetInputCount(int count)
        {
            while (inputs.Count < count)
            {
                inputs.Add(null);
                weights.Add(0f);
            }
            while (inputs.Count > count)
            {
                inputs.RemoveAt(inputs.Count - 1);
                weights.RemoveAt(weights.Count - 1);
            }
        }

        public void Advance(double deltaTime, HashSet<PlayableNode> visited)
        {
            if (!IsValid || !visited.Add(this) || playState != PlayState.Playing)
            {
                return;
            }
            double local = deltaTime * speed;
            time += local;
            if (time >= duration)
            {
                done = true;
            }
            foreach (PlayableNode input in inputs)
            {
                input?.Advance(local, visited);
            }
        }
    }
}
