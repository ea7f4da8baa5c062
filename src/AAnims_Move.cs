/*
 * Builds cubic Bezier arcs between two transforms and declares the pools and step context shared
 * by AAnims.
 */
using System.Collections.Generic;
using UnityEngine;
using static AAnims;
using static Syvebex.Common.VectorX;

public partial class AAnims : MonoBehaviour
{
    private List<ActionAnim> actionAnimPool = new List<ActionAnim>();

    private static List<Dir> checkDirs = new List<Dir>();
    private static List<Vector3Int> path = new List<Vector3Int>();
    private static List<Vector3Int> path2 = new List<Vector3Int>();

    /// <summary>
    /// The offset is turned into the frame that faces from start to end, so its z moves along the
    /// span and its y lifts the curve. For example, start (0,0,0), end (4,0,0) and offset (0,1,0)
    /// give control points (1,1,0) and (3,1,0), which lift the arc one unit at its quarter points.
    /// </summary>
    internal static BezierCurve MakeArcCurve(Transform startXform, Transform endXform, Vector3 offset)
    {
        Vector3 start = startXform.position;
        Vector3 end = endXform.position;
        Vector3 span = end - start;
        offset = Quaternion.LookRotation(span.normalized) * offset;
        BezierCurve curve = new BezierCurve(startXform);
        curve.points[0] = start;
        curve.points[1] = start + span * 0.25f + offset;
        curve.points[2] = start + span * 0.75f + offset;
        curve.points[3] = end;
        return curve;
    }

    /// <summary>
    /// All three offsets are expressed in the start-to-end facing frame. startOffset and endOffset
    /// shift the curve's end points, while tanOffset lifts both control points equally.
    /// </summary>
    internal static BezierCurve MakeOffsetArcCurve(Transform startXform, Transform endXform, Vector3 startOffset, Vector3 tanOffset, Vector3 endOffset)
    {
        Vector3 start = startXform.position;
        Vector3 end = endXform.position;
        Vector3 span = end - start;
        Quaternion facing = Quaternion.LookRotation(span.normalized);
        startOffset = facing * startOffset;
        tanOffset = facing * tanOffset;
        endOffset = facing * endOffset;
        BezierCurve curve = new BezierCurve(startXform);
        curve.points[0] = start + startOffset;
        curve.points[1] = start + span * 0.25f + tanOffset;
        curve.points[2] = start + span * 0.75f + tanOffset;
        curve.points[3] = end + endOffset;
        return curve;
    }

    public struct StepContextArgs
    {
        public Actor stepActor;
        public TargetType stepActorType;
        public Ability abilitySource;

        /// <summary>
        /// Only the actor and ability must be set; stepActorType is not checked.
        /// </summary>
        public bool IsValid
        {
            get { return stepActor != null && abilitySource != null; }
        }
    }
}
