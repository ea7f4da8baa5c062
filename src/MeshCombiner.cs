/*
 * Stores a list of MeshFilters to combine; requires a MeshFilter and a MeshRenderer.
 */
using System.Collections.Generic;
using NaughtyAttributes;
using UnityEngine;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class MeshCombiner : MonoBehaviour
{
	[SerializeField] private List<MeshFilter> meshesToCombine;
}
