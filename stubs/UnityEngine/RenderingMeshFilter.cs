// Stand-in for the Unity engine (UnityEngine): MeshFilter, the holder of a renderer's mesh.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
