// Stand-in for the Unity engine (UnityEngine): Mesh, a holder of vertex data (normals and bounds are computed).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private int[] m_Indices = new int[0];
        private MeshTopology m_Topology = MeshTopology.Triangles;
        private readonly List<Vector4>[] m_UVs = new List<Vector4>[8];

        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0];
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public int[] triangles
        {
            get => m_Topology == MeshTopology.Triangles ? (int[])m_Indices.Clone() : new int[0];
            // Unity recalculates the bounds when triangles are assigned. This setter leaves bounds
            // unchanged until RecalculateBounds is called.
            set
            {
                m_Indices = value != null ? (int[])value.Clone() : new int[0];
                m_Topology = MeshTopology.Triangles;
            }
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            m_Indices = new int[0];
            for (int i = 0; i < m_UVs.Length; i++)
            {
                m_UVs[i] = null;
            }
        }

        /// <summary>
        /// The submesh argument is ignored here and in GetTopology and SetIndices. The stub keeps a
        /// single index list and topology, whereas Unity keeps one per submesh.
        /// </summary>
        public int[] GetIndices(int submesh) => (int[])m_Indices.Clone();
        public MeshTopology GetTopology(int submesh) => m_Topology;

        /// <summary>
        /// Unity's SetIndices recalculates the bounds by default, but this stub leaves bounds as
        /// they were.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            m_Indices = indices != null ? (int[])indices.Clone() : new int[0];
            m_Topology = topology;
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            m_UVs[channel] = uvs?.ConvertAll(uv => new Vector4(uv.x, uv.y, 0f, 0f));
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            m_UVs[channel] = uvs != null ? new List<Vector4>(uvs) : null;
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_UVs[channel] != null)
            {
                uvs.AddRange(m_UVs[channel]);
            }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_Vertices.Length];
            if (m_Topology == MeshTopology.Triangles)
            {
                for (int i = 0; i + 2 < m_Indices.Length; i += 3)
                {
                    int a = m_Indices[i];
                    int b = m_Indices[i + 1];
                    int c = m_Indices[i + 2];
                    Vector3 n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]).normalized;
                    sums[a] += n;
                    sums[b] += n;
                    sums[c] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            m_Normals = sums;
        }
    }
}
