// Stand-in for the Unity engine (UnityEngine.Video): VideoClip, an asset holding its length and size.
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        public double length { get; set; }
        public uint width { get; set; } = 1920;
        public uint height { get; set; } = 1080;
        public double frameRate { get; set; } = 30.0;
    }
}
