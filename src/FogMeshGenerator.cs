/*
 * Builds, in edit mode, a fog mesh around a closed polygon whose corners are the object's child
 * transforms, and fades that mesh's opacity at runtime. Update polls CheckForModifications; on any
 * change it rebuilds the MeshEdge and MeshEdgePair arrays and regenerates the mesh. Each corner
 * gets three vertices: a base vertex, a wall-top vertex pushed outward along the averaged edge
 * normal, and a roof vertex pushed further. Setup must run before TurnOn, TurnOff or the fades,
 * because it creates the property block and reads the renderer and fade settings they use.
 */
using NaughtyAttributes;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
[ExecuteInEditMode]
public class FogMeshGenerator : MonoBehaviour
{
	public float wallSlope = 5;
	public float wallHeight = 5;
	public float roofExtent = 5;
	public bool invertWallFaces = false;
	private bool cachedWallInvert = false;
	private float cachedEdgeDistance;
	private float cachedEdgeHeight;
	private float cachedExtrusion;


	[Serializable]
	public struct MeshEdge
	{
		public Transform firstPoint;
		public Transform secondPoint;
		/// <summary>
		/// Positions are cached only at construction, so HasChanged compares against the layout
		/// from when the edges were last rebuilt.
		/// </summary>
		private Vector3 cachedFirstPosLS; // LS = Local Space
		private Vector3 cachedSecondPosLS;

		private Vector3 _normal;
		public Vector3 Normal 
		{ 
			get => _normal; 
			private set => _normal = value; 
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

		public void CalculateXZNormal()
		{
			Vector2 normal;
			Vector2 firstPointXZ = new Vector2(firstPoint.localPosition.x, firstPoint.localPosition.z);
			Vector2 secondPointXZ = new Vector2(secondPoint.localPosition.x, secondPoint.localPosition.z);
			// Vector2.Perpendicular rotates 90 degrees counterclockwise. After the negation, an
			// edge from (0,0) to (1,0) gives (0,1), read as +Z. The normal is not normalised, so
			// its length equals the edge length.
			normal = Vector2.Perpendicular(firstPointXZ - secondPointXZ) * -1;
			Normal = new Vector3(normal.x, 0, normal.y);
		}

		public bool HasChanged()
		{
			return (firstPoint.localPosition != cachedFirstPosLS) || (secondPoint.localPosition != cachedSecondPosLS);
		}
	}

	[Serializable]
	public struct MeshEdgePair
	{
		public MeshEdge firstEdge;
		public MeshEdge secondEdge;
		public Vector3 averageNormal;
		public Vector3 pointPosition;
		public Vector3 extrudedPosition;

		public MeshEdgePair(MeshEdge firstEdge, MeshEdge secondEdge)
		{
			this.firstEdge = firstEdge;
			this.secondEdge = secondEdge;
			averageNormal = new Vector3();
			pointPosition = new Vector3();
			extrudedPosition = new Vector3();
		}

		private void CalculateAverageXZNormal()
		{
			// Longer edges weigh more in this average; CalculatePos normalises the result.
			averageNormal = (firstEdge.Normal + secondEdge.Normal) / 2;
		}

		public void CalculatePointPosition(float height, float edgeDistance)
		{
			pointPosition = CalculatePos(height, edgeDistance);
		}

		public void CalculateExtrudedPosition(float height, float edgeDistance)
		{
			extrudedPosition = CalculatePos(height, edgeDistance);
		}

		private Vector3 CalculatePos(float height, float edgeDistance)
		{
			CalculateAverageXZNormal();

			Vector3 pointPosWithHeight;
			// firstEdge.secondPoint is the corner the two edges share. Only its XZ offset is kept,
			// and Y is replaced by height.
			pointPosWithHeight = firstEdge.secondPoint.localPosition + (averageNormal.normalized * edgeDistance);
			pointPosWithHeight.y = height;

			return pointPosWithHeight;
		}
	}

	private void Update()
	{
		if (Application.isPlaying) { return; }

		if(CheckForModifications())
		{
			ForceRegenerate();
			for (int i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).name = "TransformPoint" + ((i > 0) ? String.Format(" ({0})", i) : "");
			}
		}
	}

	private bool CheckForModifications()
	{
		bool hasChanged = false;

		// A polygon needs three corners, so any missing children are created at the local origin.
		if (transform.childCount < 3)
		{
			int childCount = transform.childCount;
			for (int i = 0; i < 3 - childCount; i++)
			{
				GameObject newChild = new GameObject();
				newChild.transform.parent = transform;
				newChild.transform.localPosition = Vector3.zero;
				newChild.name = "TransformPoint" + ((i > 0) ? String.Format(" ({0})", i) : "");
			}
		}

		if (edges == null || edgePairs == null)
		{
			hasChanged = true;
		}
		else
		{
			// A child count mismatch or any moved corner forces a rebuild; the loop stops at the
			// first change.
			hasChanged |= edges.Length != transform.childCount;

			foreach (var edge in edges)
			{
				hasChanged |= edge.HasChanged();
				if (hasChanged) { break; }
			}
		}

		if(wallSlope != cachedEdgeDistance || wallHeight != cachedEdgeHeight || cachedExtrusion != roofExtent || cachedWallInvert != invertWallFaces)
		{
			cachedEdgeHeight = wallHeight;
			cachedEdgeDistance = wallSlope;
			cachedExtrusion = roofExtent;
			cachedWallInvert = invertWallFaces;
			hasChanged = true;
		}

		return hasChanged;
	}

	[Button("Force Regenerate")]
	private void ForceRegenerate()
	{
		InitialiseEdgesAndPairs();
		GenerateMesh();
	}

	private MeshEdge[] edges;
	private MeshEdgePair[] edgePairs;

	private void InitialiseEdgesAndPairs()
	{
		edges = new MeshEdge[transform.childCount];
		edgePairs = new MeshEdgePair[transform.childCount];

		for (int i = 0; i < edges.Length - 1; i++)
		{
			edges[i] = new MeshEdge(transform.GetChild(i), transform.GetChild(i + 1));
		}
		// The last edge closes the loop back to child 0.
		edges[edges.Length - 1] = new MeshEdge(transform.GetChild(edges.Length - 1), transform.GetChild(0));

		for (int i = 0; i < edgePairs.Length - 1; i++)
		{
			edgePairs[i] = new MeshEdgePair(edges[i], edges[i + 1]);
		}
		// Pair i joins edge i and edge i+1, so its corner is child i+1; the last pair wraps around
		// to edge 0.
		edgePairs[edgePairs.Length - 1] = new MeshEdgePair(edges[edgePairs.Length - 1], edges[0]);

	}

	private void GenerateMesh()
	{
		// Generation stops with an error unless the world scale is exactly one.
		if (transform.lossyScale != Vector3.one)
		{
			Debug.LogError("Error, global scale of the FogMesh object was not 1!", this);
			return;
		}

		CalculateEdgeNormals();

		MeshFilter fogMesh = GetComponent<MeshFilter>();
		Mesh newFogMesh = new Mesh();

		// Three vertices per corner (base, wall top and roof edge) at indices 3i, 3i+1 and 3i+2.
		Vector3[] fogVerts = new Vector3[transform.childCount * 3];
		for (int i = 0; i < edgePairs.Length; i++)
		{
			fogVerts[i * 3] = edgePairs[i].secondEdge.firstPoint.localPosition;
			fogVerts[i * 3 + 1] = edgePairs[i].pointPosition;
			fogVerts[i * 3 + 2] = edgePairs[i].extrudedPosition;
		}

		// Each corner emits two quads, wall and roof, of six indices each. That is 12 indices per
		// corner, or 4 per vertex.
		int[] tris = new int[fogVerts.Length * 4];

		// Corner k writes from index 12k with vertIndex 3k and links to the next corner's
		// vertices. The last corner is handled after the loop so it can wrap to vertices 0-2. With
		// 4 children there are 48 indices; the loop runs for i = 0, 12 and 24, and the end block
		// starts at 36 using vertex 9.
		for (int i = 0; i < tris.Length - 12; i += 12)
		{
			int vertIndex = i > 0 ? i / 4 : 0;
			AddRectangleTris(tris, i, vertIndex, invertWallFaces);
			// Roof winding flips when roofExtent is negative, because the roof vertex then sits
			// inside the wall top along the normal.
			AddRectangleTris(tris, i + 6, vertIndex + 1, roofExtent < 0);
		}

		int endTriIndex = tris.Length - 12;
		int endVertIndex = endTriIndex / 4;

		AddEndRectangleTris(tris, endTriIndex, 0, 1, endVertIndex, endVertIndex + 1, invertWallFaces);
		AddEndRectangleTris(tris, endTriIndex + 6, 1, 2, endVertIndex + 1, endVertIndex + 2, roofExtent < 0);

		newFogMesh.vertices = fogVerts;
		newFogMesh.triangles = tris;
		newFogMesh.RecalculateNormals();

		fogMesh.sharedMesh = newFogMesh;
	}

	public bool drawTris;
	private void AddRectangleTris(int[] triangles, int startTriIndex, int vertIndex, bool inverted)
	{
		if(inverted)
		{
			triangles[startTriIndex + 0] = vertIndex + 1;
			triangles[startTriIndex + 1] = vertIndex + 0;
			triangles[startTriIndex + 2] = vertIndex + 3;

			triangles[startTriIndex + 3] = vertIndex + 4;
			triangles[startTriIndex + 4] = vertIndex + 1;
			triangles[startTriIndex + 5] = vertIndex + 3;
			return;
		}

		// Builds two triangles, (3,0,1) and (3,1,4), relative to vertIndex. The inverted branch
		// reverses the winding so the quad faces the other way.
		triangles[startTriIndex + 0] = vertIndex + 3;
		triangles[startTriIndex + 1] = vertIndex + 0;
		triangles[startTriIndex + 2] = vertIndex + 1;

		triangles[startTriIndex + 3] = vertIndex + 3;
		triangles[startTriIndex + 4] = vertIndex + 1;
		triangles[startTriIndex + 5] = vertIndex + 4;
	}

	private void AddEndRectangleTris(int[] triangles, int startTriIndex, int v1, int v2, int v3, int v4, bool inverted)
	{
		if (inverted)
		{
			triangles[startTriIndex + 0] = v4;
			triangles[startTriIndex + 1] = v3;
			triangles[startTriIndex + 2] = v1;

			triangles[startTriIndex + 3] = v2;
			triangles[startTriIndex + 4] = v4;
			triangles[startTriIndex + 5] = v1;
			return;
		}

		triangles[startTriIndex + 0] = v1;
		triangles[startTriIndex + 1] = v3;
		triangles[startTriIndex + 2] = v4;

		triangles[startTriIndex + 3] = v1;
		triangles[startTriIndex + 4] = v4;
		triangles[startTriIndex + 5] = v2;
	}

	private void CalculateEdgeNormals()
	{
		for (int i = 0; i < edges.Length; i++)
		{
			edges[i].CalculateXZNormal();
		}

		for (int i = 0; i < edgePairs.Length; i++)
		{
			edgePairs[i].CalculatePointPosition(wallHeight, wallSlope);
			// The roof vertex sits roofExtent beyond the wall top along the same averaged normal,
			// at the same height.
			edgePairs[i].CalculateExtrudedPosition(wallHeight, roofExtent + wallSlope);
		}
	}

	MaterialPropertyBlock propBlock;
	Routine fadeRoutine = new Routine(false);
	MeshRenderer fogRenderer;
	float fogOpacity;
	float fadeTime;
	float currentOpacity;

	public void Setup()
	{
		if (propBlock == null)
		{
			propBlock = new MaterialPropertyBlock();
		}

		fogRenderer = GetComponent<MeshRenderer>();
		fogOpacity = CommonEnvironment.Inst.defaultFogOpacity;
		currentOpacity = fogOpacity;
		fadeTime = CommonEnvironment.Inst.fadeTime;

		propBlock.Clear();
		propBlock.SetFloat(ShaderPID._InstanceAlpha, currentOpacity);

		fogRenderer.SetPropertyBlock(propBlock);
	}

	public void TurnOn(bool immediate = false)
	{
		gameObject.SetActive(true);
		FadeIn(immediate);
	}

	public void TurnOff(bool immediate = false)
	{
		FadeOut(immediate, true);
	}

	public void FadeOut(bool immediate = false, bool disableAtEnd = false)
	{
		// Duration scales with the remaining distance: fadeTime 2, fogOpacity 0.8 and current 0.4
		// give 1 second.
		float time = fadeTime * (currentOpacity / fogOpacity);
		fadeRoutine.Start(FadeRoutine(currentOpacity, 0, immediate ? 0 : time, disableAtEnd));
	}

	public void FadeIn(bool immediate = false)
	{
		// Uses the same proportion toward full opacity: starting from 0.2 of 0.8 with fadeTime 2
		// takes 1.5 seconds.
		float time = fadeTime * ((fogOpacity - currentOpacity) / fogOpacity);
		fadeRoutine.Start(FadeRoutine(currentOpacity, fogOpacity, immediate ? 0 : time));
	}

	private IEnumerator FadeRoutine(float from, float to, float time, bool disableAtEnd = false)
	{
		float timer = 0;

		// A zero time skips the loop and sets the target at once. Mathf.Lerp clamps, so the last
		// frame's overshoot is harmless.
		while (timer < time)
		{
			timer += Time.deltaTime;
			propBlock.Clear();

			currentOpacity = Mathf.Lerp(from, to, timer / time);
			propBlock.SetFloat(ShaderPID._InstanceAlpha, currentOpacity);
			fogRenderer.SetPropertyBlock(propBlock);

			yield return null;
		}

		propBlock.Clear();
		currentOpacity = to;
		propBlock.SetFloat(ShaderPID._InstanceAlpha, currentOpacity);
		fogRenderer.SetPropertyBlock(propBlock);

		if (disableAtEnd)
		{
			gameObject.SetActive(false);
		}
	}
}
