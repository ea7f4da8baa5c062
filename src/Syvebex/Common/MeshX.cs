/*
 * Mesh helpers that build a side mesh from a projection matrix's frustum corners and test whether
 * a triangle edge is shared, by vertex position within a tolerance or by index. They also merge
 * near-identical vertices and compute angle-weighted smooth normals. The methods are independent
 * of each other. SimplifyMesh uses HasAttribs and ValidAtrribArray or ValidAtrribList to decide
 * which per-vertex attributes take part in the comparison and get copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Syvebex.Common
{
    public static class MeshX
    {
        //taken from https://forum.unity.com/threads/simplify-meshes-artist-friendly-mesh-combining-tool.99156/#post-3355505
        private const float vertDist = 0.005f;
        private const float normalDiff = 0.001f; //slight loss of details, but much better output
        /// <summary>
        /// Normal and tangent limits compare 1 minus the dot product of normalized vectors, so
        /// 0.001 allows about 2.6 degrees between directions.
        /// </summary>
        private const float tangentDiff = 0.001f;
        /// <summary>
        /// Color and both UV limits are Euclidean distances over four components.
        /// </summary>
        private const float colorDist = 0.001f;
        private const float uvDist = 0.001f;
        private const float uv2Dist = 0.001f;

        //https://forum.unity.com/threads/camera-frustum-to-mesh.424374/#post-4085163
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void FrustumToMesh(Matrix4x4 frustum, ref Mesh mesh)
        {
            // The inverse maps the corners of the clip cube (x, y and z at -1 or 1) back into the
            // space the matrix projects from; corners 0 to 3 lie on z = -1 and 4 to 7 on z = 1.
            Matrix4x4 uninverse = frustum.inverse;
            Vector4 unprs0 = uninverse * new Vector4(-1, -1, -1, 1);
            Vector4 unprs1 = uninverse * new Vector4(-1, 1, -1, 1);
            Vector4 unprs2 = uninverse * new Vector4(1, 1, -1, 1);
            Vector4 unprs3 = uninverse * new Vector4(1, -1, -1, 1);
            Vector4 unprs4 = uninverse * new Vector4(-1, -1, 1, 1);
            Vector4 unprs5 = uninverse * new Vector4(-1, 1, 1, 1);
            Vector4 unprs6 = uninverse * new Vector4(1, 1, 1, 1);
            Vector4 unprs7 = uninverse * new Vector4(1, -1, 1, 1);

            var verts = new Vector3[8];
            var tris = new int[24];

            // Dividing by w undoes the perspective divide, turning the homogeneous result into a
            // 3D point.
            verts[0] = new Vector3(unprs0.x / unprs0.w, unprs0.y / unprs0.w, unprs0.z / unprs0.w);
            verts[1] = new Vector3(unprs1.x / unprs1.w, unprs1.y / unprs1.w, unprs1.z / unprs1.w);
            verts[2] = new Vector3(unprs2.x / unprs2.w, unprs2.y / unprs2.w, unprs2.z / unprs2.w);
            verts[3] = new Vector3(unprs3.x / unprs3.w, unprs3.y / unprs3.w, unprs3.z / unprs3.w);
            verts[4] = new Vector3(unprs4.x / unprs4.w, unprs4.y / unprs4.w, unprs4.z / unprs4.w);
            verts[5] = new Vector3(unprs5.x / unprs5.w, unprs5.y / unprs5.w, unprs5.z / unprs5.w);
            verts[6] = new Vector3(unprs6.x / unprs6.w, unprs6.y / unprs6.w, unprs6.z / unprs6.w);
            verts[7] = new Vector3(unprs7.x / unprs7.w, unprs7.y / unprs7.w, unprs7.z / unprs7.w);

            // Each face's two triangles fill slots i and i + 3, for example 0,3,7 and 0,7,4; the
            // four faces join the z = -1 and z = 1 corners, and those two end faces get no
            // triangles.
            tris[0] = 0;
            tris[6] = 2;
            tris[12] = 1;
            tris[18] = 3;
            tris[1] = 3;
            tris[7] = 1;
            tris[13] = 0;
            tris[19] = 2;
            tris[2] = 7;
            tris[8] = 5;
            tris[14] = 4;
            tris[20] = 6;
            tris[3] = 0;
            tris[9] = 2;
            tris[15] = 1;
            tris[21] = 3;
            tris[4] = 7;
            tris[10] = 5;
            tris[16] = 4;
            tris[22] = 6;
            tris[5] = 4;
            tris[11] = 6;
            tris[17] = 5;
            tris[23] = 7;

            // The caller's mesh must already exist; vertices are set before triangles so that the
            // triangle indices refer to existing vertices.
            mesh.vertices = verts;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
        }

        //https://forum.unity.com/threads/mesh-editing-2019-points-and-edge-coordinates.914950/#post-5960948
        public static bool CheckIfEdgeIsDuplicated(Vector3 v0, Vector3 v1, int[] indices, Vector3[] vertices, int triangleIdx)
        {
            // triangleIdx is compared with i, an offset into indices, so the skipped triangle is
            // named by its first index position, for example 6 for the third triangle.
            for (int i = 0; i < indices.Length; i += 3)
            {
                if (i != triangleIdx)//Make sure we aren't comparing the triangle to itself.
                {
                    Vector3 i0 = vertices[indices[i]];
                    Vector3 i1 = vertices[indices[i + 1]];
                    Vector3 i2 = vertices[indices[i + 2]];

                    //test every point on the selected edge with the 1st point of the other triangles edge
                    if (CheckIfEdgeIsDuplicate(v0, v1, i0, i1))
                        return true;

                    //test every point on the selected edge with the 2nd point of the other triangles edge
                    if (CheckIfEdgeIsDuplicate(v0, v1, i1, i2))
                        return true;

                    //test every point on the selected edge with the 3rd point of the other triangles edge
                    if (CheckIfEdgeIsDuplicate(v0, v1, i2, i0))
                        return true;
                }
            }
            return false;
        }

        ///<summary>This is a mess of an if statement, but it helps unbloat the parent function's size</summary>
        public static bool CheckIfEdgeIsDuplicate(Vector3 v0, Vector3 v1, Vector3 j0, Vector3 j1)
        {
            // Matches the edges in either direction within a fixed 0.05; for example v0 (0,0,0),
            // v1 (1,0,0), j0 (1,0.01,0), j1 (0,0,0) gives d2 = 0.01 and d1 = 0, so it returns
            // true.
            var d0 = (j0 - v0).magnitude;
            var d1 = (j1 - v0).magnitude;

            var d2 = (j0 - v1).magnitude;
            var d3 = (j1 - v1).magnitude;
            if (d0 < 0.05f && d3 < 0.05f)
                return true;
            if (d2 < 0.05f && d1 < 0.05f)
                return true;
            return false;
        }

        public static bool CheckIfEdgeIsDuplicated(int i0, int i1, int[] indices, int triangleIdx)
        {
            // Same scan as the position form, but edges match only when they share vertex indices,
            // so separate vertices at the same spot do not count.
            for (int i = 0; i < indices.Length; i += 3)
            {
                if (i != triangleIdx)//Make sure we aren't comparing the triangle to itself.
                {
                    int i_0 = indices[i];
                    int i_1 = indices[i + 1];
                    int i_2 = indices[i + 2];

                    //test every point on the selected edge with the 1st point of the other triangles edge
                    if (CheckIfEdgeIsDuplicate(i0, i1, i_0, i_1))
                        return true;

                    //test every point on the selected edge with the 2nd point of the other triangles edge
                    if (CheckIfEdgeIsDuplicate(i0, i1, i_1, i_2))
                        return true;

                    //test every point on the selected edge with the 3rd point of the other triangles edge
                    if (CheckIfEdgeIsDuplicate(i0, i1, i_2, i_0))
                        return true;
                }
            }
            return false;
        }
        public static bool CheckIfEdgeIsDuplicate(int i0, int i1, int j0, int j1)
        {
            // Both orientations count, so edge 2-5 matches both 2-5 and 5-2.
            if (i0 == j0 && i1 == j1)
                return true;

            if (i0 == j1 && i1 == j0)
                return true;
            return false;
        }

        [Flags]
        public enum MeshAttribute
        {
            /// <summary>
            /// One bit per attribute, so several can be combined in one value.
            /// </summary>
            Normals = 0b00001, Tangents = 0b00010, Colors = 0b00100, TexCoords = 0b01000, TexCoord2s = 0b10000
        }

        public static bool HasAttribs(this MeshAttribute a, MeshAttribute b)
        {
            // True only when every bit of b is set in a; for example Normals | Colors needs both,
            // and b = 0 is always true.
            return (a & b) == b;
        }

        public static T[] ValidAtrribArray<T>(this Mesh mesh, T[] attribArray)
        {
            // Keeps the attribute only when it has one entry per vertex; a mesh without that
            // attribute gives an empty array, which becomes null.
            return attribArray != null && mesh.vertexCount == attribArray.Length ? attribArray : null;
        }

        public static List<T> ValidAtrribList<T>(this Mesh mesh, List<T> attribList)
        {
            return attribList != null && mesh.vertexCount == attribList.Count ? attribList : null;
        }

        public static Mesh SimplifyMesh(Mesh source, string meshName, MeshAttribute meshAttributes, Mesh destination = null)
        {
            // Attributes not requested stay null; they are skipped in the comparisons and are not
            // written to the result.
            Vector3[] vertices = source.vertices;
            Color[] colors = meshAttributes.HasAttribs(MeshAttribute.Colors) ? source.ValidAtrribArray(source.colors) : null;
            List<Vector4> uvs = null;
            if (meshAttributes.HasAttribs(MeshAttribute.TexCoords))
            {
                uvs = new List<Vector4>();
                source.GetUVs(0, uvs);
                uvs = source.ValidAtrribList(uvs);
            }
            List<Vector4> uv2s = null;
            if (meshAttributes.HasAttribs(MeshAttribute.TexCoord2s))
            {
                uv2s = new List<Vector4>();
                source.GetUVs(1, uv2s);
                uv2s = source.ValidAtrribList(uv2s);
            }
            Vector3[] normals = meshAttributes.HasAttribs(MeshAttribute.Normals) ? source.ValidAtrribArray(source.normals) : null;
            Vector4[] tangents = meshAttributes.HasAttribs(MeshAttribute.Tangents) ? source.ValidAtrribArray(source.tangents) : null;
            // Only submesh 0's indices and topology are read, so other submeshes are not carried
            // over.
            int[] triangles = source.GetIndices(0);
            int newSidesCount = 0;
            // sames[j] holds the lower index that vertex j merges into, or -1 if it is kept.
            int[] sames = new int[vertices.Length]; for (int i = 0; i < vertices.Length; i++) sames[i] = -1; // -1 means not same as anything, >= 0 points to remapped index
            // Pairwise check in O(n squared). Only unmerged vertices act as targets, and each j
            // matches i directly, not through a chain, so every sames entry points at a kept
            // vertex.
            for (int i = 0; i < vertices.Length; i++)
                if (sames[i] == -1) //empty space to check
                    for (int j = i + 1; j < vertices.Length; j++)
                    {
                        // (!(uvs != null)) is true when uvs is null. The normal and tangent tests
                        // use normalized vectors, so only direction matters.
                        if (sames[j] == -1 && (vertices[i] - vertices[j]).magnitude <= vertDist && (!(uvs != null) || (uvs[i] - uvs[j]).magnitude <= uvDist) && (!(uv2s != null) || (uv2s[i] - uv2s[j]).magnitude <= uv2Dist) &&
                            (colors == null || ((Vector4)(colors[i] - colors[j])).magnitude <= colorDist) &&
                            (normals == null || (1 - Vector3.Dot(normals[i].normalized, normals[j].normalized)) <= normalDiff) &&
                            (tangents == null || (1 - Vector4.Dot(tangents[i].normalized, tangents[j].normalized)) <= tangentDiff))
                        {
                            sames[j] = i;
                            newSidesCount++;
                        }
                    }
            if (newSidesCount > 0)
            {
                int[] indicesArray = Enumerable.Range(0, vertices.Length).ToArray();

                List<Vector3> finalVertices = new List<Vector3>();
                List<Vector3> finalNormals = new List<Vector3>();
                List<Vector4> finalTangents = new List<Vector4>();
                List<Vector4> finalUVs = new List<Vector4>();
                List<Vector4> finalUV2s = new List<Vector4>();
                List<Color> finalColors = new List<Color>();
                newSidesCount = 0;
                for (int i = 0; i < indicesArray.Length; i++)
                {
                    // indicesArray[i] is i minus the merged vertices before it. Example: sames
                    // [-1,0,-1,2] keeps vertices 0 and 2 and gives indicesArray [0,1,1,2].
                    indicesArray[i] = i - newSidesCount;
                    if (sames[i] != -1)
                        newSidesCount++;
                    else
                    {
                        finalVertices.Add(vertices[i]);
                        if (uvs != null) finalUVs.Add(uvs[i]);
                        if (uv2s != null) finalUV2s.Add(uv2s[i]);
                        if (colors != null) finalColors.Add(colors[i]);
                        if (normals != null) finalNormals.Add(normals[i]);
                        if (tangents != null) finalTangents.Add(tangents[i]);
                    }
                }
                for (int i = 0; i < triangles.Length; i++)
                {
                    // With the example above, index 3 goes through sames to 2 and then to 1, and
                    // index 1 goes to 0; merged entries of indicesArray are never read.
                    int ti = triangles[i];
                    if (sames[ti] != -1)
                    {
                        ti = sames[ti];
                    }
                    triangles[i] = indicesArray[ti];
                }

                vertices = finalVertices.ToArray();
                uvs = uvs == null ? null : finalUVs;
                uv2s = uv2s == null ? null : finalUV2s;
                colors = colors == null ? null : finalColors.ToArray();
                normals = normals == null ? null : finalNormals.ToArray();
                tangents = tangents == null ? null : finalTangents.ToArray();
            }
            // A given destination is cleared and refilled, and returned as the same object. When
            // nothing merged, the source arrays are written unchanged apart from the attributes
            // dropped above.
            Mesh mesh = destination ?? new Mesh();
            mesh.Clear();
            mesh.name = meshName;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.colors = colors;
            mesh.tangents = tangents;
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uv2s);
            mesh.SetIndices(triangles, source.GetTopology(0), 0);
            // Bounds are recalculated because the vertex set changed.
            mesh.RecalculateBounds();
            return mesh;
        }

        //https://answers.unity.com/questions/1423205/how-to-recalculate-vertex-normal-to-smooth-edges.html#answer-1423208
        public static Vector3[] SmoothNormals(Mesh mesh)
        {
            var triangles = mesh.triangles;
            var vertices = mesh.vertices;

            var newNormals = new Vector3[vertices.Length];
            var angAccx = new Dictionary<int, List<Vector3>>();

            for (var i = 0; i < triangles.Length; i += 3)
            {
                int idx0, idx1, idx2;
                idx0 = triangles[i];
                idx1 = triangles[i + 1];
                idx2 = triangles[i + 2];

                var p0 = vertices[idx0];
                var p1 = vertices[idx1];
                var p2 = vertices[idx2];

                // The unnormalized cross product has a length of twice the triangle's area, so
                // each contribution is weighted by area times the corner angle in degrees.
                var nrm = Vector3.Cross(p1 - p0, p2 - p0);
                var ag1 = Vector3.Angle(p1 - p0, p2 - p0);
                var ag2 = Vector3.Angle(p2 - p1, p0 - p1);
                var ag3 = Vector3.Angle(p0 - p2, p1 - p2);

                CollectionsX.AddToList(angAccx, idx0, nrm * ag1);
                CollectionsX.AddToList(angAccx, idx1, nrm * ag2);
                CollectionsX.AddToList(angAccx, idx2, nrm * ag3);
            }

            for (var i = 0; i < vertices.Length; i++)
            {
                // The dictionary indexer throws KeyNotFoundException for a vertex that has no
                // entry.
                var lst = angAccx[i];
                var sum = Vector3.zero;

                for (var j = 0; j < lst.Count; j++)
                {
                    sum += lst[j];
                }
                // Sums are keyed by vertex index, so split vertices at the same position are not
                // averaged together and hard seams stay. The array is returned, not assigned to
                // the mesh.
                sum.Normalize();
                newNormals[i] = sum;
            }
            return newNormals;
        }
    }
}
