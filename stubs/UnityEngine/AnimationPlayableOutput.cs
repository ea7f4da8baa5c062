// Stand-in for the Unity engine (UnityEngine.Animations): AnimationPlayableOutput, the graph output driving an Animator.
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private PlayableOutputHandle m_Handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            AnimationPlayableOutput output = new AnimationPlayableOutput();
            if (graph.IsValid())
            {
                PlayableOutputNode node = new PlayableOutputNode { graph = graph.data, name = name, target = target };
                graph.data.outputs.Add(node);
                output.m_Handle = new PlayableOutputHandle(node);
            }
            return output;
        }

        public PlayableOutputHandle GetHandle() => m_Handle;
    }
}
