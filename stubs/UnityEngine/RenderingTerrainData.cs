// Stand-in for the Unity engine (UnityEngine): TerrainData; holds its size and heightmap.
namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; }
        public RenderTexture heightmapTexture { get; set; }
    }
}
