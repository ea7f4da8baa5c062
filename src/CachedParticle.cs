/*
 * Asset, created from the RID/Tools menu, holding a read-only list of particle prefabs.
 */
using System.Collections.Generic;
using UnityEngine;
using NaughtyAttributes;

[CreateAssetMenu(fileName = "CachedParticle", menuName = "RID/Tools/CachedParticle")]
public class CachedParticle : ScriptableObject
{
    [ReadOnly, SerializeField]
    public List<ParticlePrefab> particlePrefabs;
}
