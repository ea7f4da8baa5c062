// Stand-in for the Unity engine (UnityEngine): Terrain; holds its data.
namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        public Vector3 GetPosition() => transform.position;
    }
}
