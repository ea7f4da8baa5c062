// Stand-in for the Unity engine (UnityEngine): AnimationClip, an asset holding its length, frame rate and looping.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 30f;
        public bool isLooping { get; set; }
    }
}
