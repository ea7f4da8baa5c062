// Stand-in for the Unity engine (UnityEngine.Playables): PlayableGraph; Evaluate(dt) advances its playables.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        internal PlayableGraphData data;

        public static PlayableGraph Create(string name)
        {
            PlayableGraph graph = new PlayableGraph();
            graph.data = new PlayableGraphData { name = name };
            return graph;
        }

        public bool IsValid() => data != null && data.valid;

        /// <summary>
        /// Play only sets a flag. Unity advances a playing graph every frame according to its
        /// update mode, but this stub moves playables forward only when Evaluate is called, so the
        /// update mode set below also has no effect.
        /// </summary>
        public void Play()
        {
            if (IsValid())
            {
                data.playing = true;
            }
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            if (IsValid())
            {
                data.updateMode = value;
            }
        }

        public void Evaluate(float deltaTime)
        {
            if (!IsValid())
            {
                return;
            }
            // Evaluation here only advances the time and done flag of playables reachable from
            // outputs that are not destroyed. Nothing is written to an output's target, unlike
            // Unity, which applies the evaluated result to it.
            HashSet<PlayableNode> visited = new HashSet<PlayableNode>();
            foreach (PlayableOutputNode output in data.outputs)
            {
                if (!output.destroyed)
                {
                    output.source?.Advance(deltaTime, visited);
                }
            }
        }

        /// <summary>
        /// The sourceOutputPort argument is ignored: each connection is appended to the source's
        /// outputs in call order, so GetOutput(n) returns the n-th connection made. Unity instead
        /// connects the given output port of the source.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode src = source.GetHandle().node;
            PlayableNode dst = destination.GetHandle().node;
            if (src == null || dst == null || !src.IsValid || !dst.IsValid)
            {
                return false;
            }
            if (dst.inputs.Count <= destinationInputPort)
            {
                dst.SetInputCount(destinationInputPort + 1);
            }
            dst.inputs[destinationInputPort] = src;
            src.outputs.Add(dst);
            return true;
        }

        public void Destroy()
        {
            if (!IsValid())
            {
                return;
            }
            foreach (PlayableNode node in data.nodes)
            {
                node.destroyed = true;
            }
            foreach (PlayableOutputNode output in data.outputs)
            {
                output.destroyed = true;
            }
            data.valid = false;
        }
    }
}
