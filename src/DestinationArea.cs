using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A scene area that actors must reach or carry a flag to, made of the nodes assigned to it.
/// Steps find it by its object name.
/// </summary>
public class DestinationArea : MonoBehaviour
{
    [SerializeField] private List<Node> nodes = new List<Node>();
    [SerializeField] private ParticleType areaParticle = ParticleType.None;

    private Dictionary<Vector3Int, CoordTargetInfo> area;
    private readonly List<ParticlePrefab> playingParticles = new List<ParticlePrefab>();

    /// <summary>
    /// The area's coordinates. Built once and shared, so callers must not change it.
    /// </summary>
    public Dictionary<Vector3Int, CoordTargetInfo> GetArea()
    {
        if (area == null)
        {
            area = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
            foreach (Node node in nodes)
            {
                if (node != null && !area.ContainsKey(node.Coord))
                {
                    area.Add(node.Coord, default(CoordTargetInfo));
                }
            }
        }

        return area;
    }

    /// <summary>
    /// The area coordinate the actor can reach most cheaply this turn (by its Calc accessible
    /// area), or Util.NULL_V3I when it can reach none.
    /// </summary>
    public Vector3Int GetNearestCoordInAccessibleArea(Actor actor)
    {
        Vector3Int nearest = Util.NULL_V3I;
        int bestWeight = int.MaxValue;
        Dictionary<Vector3Int, CoordTargetInfo> accessibleArea = actor.CalcState.accessibleArea;

        foreach (Vector3Int coord in GetArea().Keys)
        {
            if (accessibleArea != null && accessibleArea.TryGetValue(coord, out CoordTargetInfo info) && info.weight < bestWeight)
            {
                bestWeight = info.weight;
                nearest = coord;
            }
        }

        return nearest;
    }

    public void PlayAreaParticles()
    {
        if (areaParticle == ParticleType.None || playingParticles.Count > 0)
        {
            return;
        }

        foreach (Vector3Int coord in GetArea().Keys)
        {
            ParticlePrefab particle = PSM.Inst.PlayAt(areaParticle, coord);
            if (particle != null)
            {
                playingParticles.Add(particle);
            }
        }
    }

    public void StopAreaParticles()
    {
        foreach (ParticlePrefab particle in playingParticles)
        {
            if (particle != null)
            {
                particle.StopParticles();
            }
        }

        playingParticles.Clear();
    }
}
