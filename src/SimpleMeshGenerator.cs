/*
 * Builds a strip mesh from the child transforms, treated as an ordered chain of corners. Each
 * corner gets a partner point, pushed along the averaged XZ normal of its two adjacent edges and
 * set to edgeHeight. Consecutive corner/partner pairs are joined by two triangles each.
 * InitialiseEdgesAndPairs must run before GenerateMesh, as ForceRegenerate does.
 * CheckForModifications adds child points up to three and reports when the points or settings have
 * changed since its last call.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter)), RequireComponent(typeof(MeshRenderer)), ExecuteInEditMode]
public class SimpleMeshGenerator : MonoBehaviour
{
    /// <summary>
    /// Y given to every offset point; corner vertices keep their own height.
    /// </summary>
    public float edgeHeight = 5f;
    float edgeDistance;
    public bool loopMesh = true;

    private bool cachedEdgeInvert;
    private float cachedEdgeDistance;
    private float cachedEdgeHeight;

    private bool cachedLoopMesh;

    private MeshEdge[] edges;
    private MeshEdgePair[] edgePairs;

    [System.Serializable]
    public struct MeshEdge
    {
        public Transform firstPoint;
        public Transform secondPoint;
        private Vector3 cachedFirstPosLS;
        private Vector3 cachedSecondPosLS;

        private Vector3 _normal;
        public Vector3 Normal
        {
            get { return _normal; }
            private set { _normal = value; }
        }

        public MeshEdge(Transform firstTransform, Transform secondTransform)
        {
            firstPoint = firstTransform;
            secondPoint = secondTransform;
            _normal = new Vector3();

            cachedFirstPosLS = firstPoint.localPosition;
            cachedSecondPosLS = secondPoint.localPosition;

            CalculateXZNormal();
        }

        /// <summary>
        /// First (0,0) and second (1,0) in XZ give a difference of (-1,0); Perpendicular turns it
        /// to (0,-1), negated (0,1), so Normal is (0,0,1). It is not normalised, so its length is
        /// the edge's XZ length.
        /// </summary>
        public void CalculateXZNormal()
        {
            //needs to be 2D for this
            Vector2 firstPointXZLocal = new Vector2(firstPoint.localPosition.x, firstPoint.localPosition.z);
            Vector2 secondPointXZLocal = new Vector2(secondPoint.localPosition.x, secondPoint.localPosition.z);

            Vector2 linear = Vector2.Perpendicular(firstPointXZLocal - secondPointXZLocal) * -1;

            Normal = new Vector3(linear.x, 0f, linear.y);
        }

        /// <summary>
        /// Stays true after a move until the edge is rebuilt, because the cached positions are
        /// taken only in the constructor.
        /// </summary>
        public bool HasChanged()
        {
            return
                firstPoint.localPosition != cachedFirstPosLS ||
                secondPoint.localPosition != cachedSecondPosLS;
        }
    }

    [System.Serializable]
    public struct MeshEdgePair
    {
        public MeshEdge firstEdge;
        public MeshEdge secondEdge;
        public Vector3 averageNormal;
        public Vector3 pointPosition;
        public float edgeDistance;

        public MeshEdgePair(MeshEdge firstEdge, MeshEdge secondEdge, float edgeDistance)
        {
            this.firstEdge = firstEdge;
            this.secondEdge = secondEdge;
            averageNormal = new Vector3();
            pointPosition = new Vector3();
            this.edgeDistance = edgeDistance;
        }

        private void CalculateAverageXZNormal()
        {
            // Plain mean of two unnormalised normals, so the longer edge weighs more in the
            // result.
            averageNormal = (firstEdge.Normal + secondEdge.Normal) / 2;
        }

        public void CalculatePointPosition(float height)
        {
            CalculateAverageXZNormal();

            // Normalising makes the push exactly edgeDistance; if the two normals cancel,
            // normalized yields zero and the point stays on the corner.
            pointPosition = firstEdge.secondPoint.localPosition + averageNormal.normalized * edgeDistance;
            pointPosition.y = height;
        }
    }

    protected bool CheckForModifications()
    {
        bool changes = false;

        #region check children / create missing points
        // Ensures at least three points. With one child, two are added, named TransformPoint and
        // TransformPoint (1).
        if (transform.childCount < 3)
        {
            for (int i = transform.childCount, ctr = 0; ctr < 3 - i; ctr++)
            {
                GameObject gameObject = new GameObject();
                gameObject.transform.parent = transform;
                gameObject.transform.localPosition = Vector3.zero;
                gameObject.name = "TransformPoint" + (ctr > 0 ? string.Format(" ({0})", ctr) : "");
            }
        }
        #endregion

        #region check edges modified
        if (edges == null || edgePairs == null)
        {
            changes = true;
        }
        else
        {
            changes |= edges.Length != transform.childCount;

            foreach (MeshEdge edge in edges)
            {
                changes = changes || edge.HasChanged();
                if (changes)
                {
                    break;
                }
            }
        }
        #endregion

        // The caches are updated only when a difference is found, so the next call reports no
        // change unless something changes again.
        if (edgeDistance != cachedEdgeDistance || edgeHeight != cachedEdgeHeight || loopMesh != cachedLoopMesh)
        {
            cachedEdgeHeight = edgeHeight;
            cachedEdgeDistance = edgeDistance;
            cachedLoopMesh = loopMesh;
            changes = true;
        }

        return changes;
    }

    [Button("Force Regenerate")]
    protected void ForceRegenerate()
    {
        // GenerateMesh reads edges and edgePairs, which only InitialiseEdgesAndPairs fills, so
        // this order is required.
        InitialiseEdgesAndPairs();
        GenerateMesh();
    }

    protected void InitialiseEdgesAndPairs()
    {
        edges = new MeshEdge[transform.childCount];
        edgePairs = new MeshEdgePair[transform.childCount];

        // Edge i runs from child i to child i+1, and the last edge wraps back to child 0; with no
        // children the wrap index would be -1.
        for (int i = 0; i < edges.Length - 1; i++)
        {
            edges[i] = new MeshEdge(transform.GetChild(i), transform.GetChild(i + 1));
        }
        edges[edges.Length - 1] = new MeshEdge(transform.GetChild(edges.Length - 1), transform.GetChild(0));

        for (int i = 0; i < edgePairs.Length - 1; i++)
        {
            // Pair i joins edge i and edge i+1, so its corner is child i+1; the last pair's corner
            // is child 0.
            edgePairs[i] = new MeshEdgePair(edges[i], edges[i + 1], Mathf.Abs(edgeDistance));
        }

        edgePairs[edgePairs.Length - 1] = new MeshEdgePair(edges[edgePairs.Length - 1], edges[0], Mathf.Abs(edgeDistance));
    }

    protected void GenerateMesh()
    {
        // Vertices come from local positions, so any world scale other than exactly one is
        // refused.
        if (transform.lossyScale != Vector3.one)
        {
            Debug.LogError("Error, global scale of the FogMesh object was not 1!", this);
            return;
        }

        if (GetComponent<MeshFilter>() == null)
        {
            Debug.LogError("No MeshFilter found!", this);
            return;
        }

        if (GetComponent<MeshRenderer>() == null)
        {
            Debug.LogError("No MeshRenderer found!", this);
            return;
        }

        CalculateEdgeNormals();

        MeshFilter filter = GetComponent<MeshFilter>();
        Mesh mesh = new Mesh();

        Vector3[] vertices;
        // Each pair adds its corner at 2i and its offset point at 2i+1; with three children the
        // order is child1, off1, child2, off2, child0, off0.
        vertices = new Vector3[transform.childCount * 2];

        for (int i = 0; i < edgePairs.Length; i++)
        {
            vertices[i * 2] = edgePairs[i].secondEdge.firstPoint.localPosition;
            vertices[i * 2 + 1] = edgePairs[i].pointPosition;
        }

        int[] triangles = new int[vertices.Length * 3];

        // Fills n-1 quads for n corners and leaves the last six slots for the closing quad; quad k
        // is (2k+2, 2k, 2k+1) and (2k+2, 2k+1, 2k+3).
        for (int i = 0; i < triangles.Length - 6; i += 6)
        {
            int index = i > 0 ? i / 3 : 0;

            triangles[i] = index + 2;
            triangles[i + 1] = index;
            triangles[i + 2] = index + 1;

            triangles[i + 3] = index + 2;
            triangles[i + 4] = index + 1;
            triangles[i + 5] = index + 3;
        }

        // Copies vertices 0 and 1 to the end so the seam can carry u = 1 while the start keeps u =
        // 0; with three children this adds (6,4,5) and (6,5,7).
        if (loopMesh)
        {
            System.Array.Resize(ref vertices, vertices.Length + 2);
            vertices[vertices.Length - 2] = vertices[0];
            vertices[vertices.Length - 1] = vertices[1];

            int index = triangles.Length - 6;
            int vertexIndex = index / 3;

            triangles[index] = vertices.Length - 2;
            triangles[index + 1] = vertexIndex;
            triangles[index + 2] = vertexIndex + 1;

            triangles[index + 3] = vertices.Length - 2;
            triangles[index + 4] = vertexIndex + 1;
            triangles[index + 5] = vertices.Length - 1;
        }
        else
        {
            System.Array.Resize(ref triangles, triangles.Length - 6);
        }

        mesh.vertices = vertices;
        mesh.triangles = triangles;

        mesh.SetUVs(0, CalculateUVs(vertices, triangles));
        mesh.RecalculateNormals();

        filter.sharedMesh = mesh;
    }

    protected List<Vector2> CalculateUVs(Vector3[] vertices, int[] triangles)
    {
        #region determine path length
        float pathLength = 0;
        List<Vector3> vertexList = new List<Vector3>();
        vertexList.AddRange(vertices);
        for (int i = 0; i < triangles.Length; i += 6)
        {
            // In each quad, slot i is the next corner and slot i+1 the current one, so this sums
            // corner-to-corner segments, including the closing one when looping.
            Vector3 previous = vertices[triangles[i]];
            Vector3 current = vertices[triangles[i + 1]];

            float x = Mathf.Abs(previous.x - current.x);
            float z = Mathf.Abs(previous.z - current.z);

            float distance = Mathf.Sqrt(x * x + z * z);
            pathLength += distance;
        }
        #endregion

        List<Vector2> uvs = new List<Vector2>();

        for (int i = 0; i < vertices.Length; i++)
        {
            uvs.Add(Vector2.zero);
        }

        float last = 0;

        for (int i = 0; i < triangles.Length; i += 6)
        {
            Vector3 previous = vertices[triangles[i]];
            Vector3 current = vertices[triangles[i + 1]];
            Vector3 bottomCurrent = vertices[triangles[i + 2]];

            Vector3 bottomPrevious = vertices[triangles[i + 5]];

            float x = Mathf.Abs(previous.x - current.x);
            float z = Mathf.Abs(previous.z - current.z);

            float distance = Mathf.Sqrt(x * x + z * z);
            float pos = last + distance / pathLength;

            int index = 0;

            // IndexOf returns the first vertex with an exactly equal position, which is why the
            // duplicated seam vertices are written by index below.
            index = vertexList.IndexOf(current);
            uvs[index] = new Vector2(last, 0);

            index = vertexList.IndexOf(bottomCurrent);
            uvs[index] = new Vector2(last, 1);

            if (i == triangles.Length - 6 && loopMesh)
            {
                uvs[vertexList.Count - 2] = new Vector2(pos, 0);
                uvs[vertexList.Count - 1] = new Vector2(pos, 1);
            }
            else
            {
                index = vertexList.IndexOf(previous);
                uvs[index] = new Vector2(pos, 0);

                index = vertexList.IndexOf(bottomPrevious);
                uvs[index] = new Vector2(pos, 1);
            }
            last = pos;
        }
        return uvs;
    }

    /// <summary>
    /// Recomputes the normals in edges, which the gizmos draw, then gives each pair the current
    /// edgeDistance and places its offset point at edgeHeight.
    /// </summary>
    protected void CalculateEdgeNormals()
    {
        for (int i = 0; i < edges.Length; i++)
        {
            edges[i].CalculateXZNormal();
        }

        for (int i = 0; i < edgePairs.Length; i++)
        {
            edgePairs[i].edgeDistance = edgeDistance;
            edgePairs[i].CalculatePointPosition(edgeHeight);
        }
    }

    public bool drawGizmos;

    protected void OnDrawGizmos()
    {
        if (!drawGizmos)
        {
            return;
        }

        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);

        Gizmos.color = Color.blue;
        if (edges != null)
        {
            for (int i = 0; i < edges.Length; i++)
            {
                Vector3 middle = edges[i].firstPoint.localPosition + (edges[i].secondPoint.localPosition - edges[i].firstPoint.localPosition) / 2;
                // Blue line from each edge's midpoint along its normal, as long as the edge.
                Gizmos.DrawLine(middle, middle + edges[i].Normal);
            }

            Gizmos.color = Color.green;
            for (int i = 0; i < edgePairs.Length; i++)
            {
                Gizmos.DrawLine(edgePairs[i].pointPosition, edgePairs[i].pointPosition + edgePairs[i].averageNormal);
            }
        }
    }
}
