/*
 * Pairs a scene object's world position with the cutscene position slot it represents.
 */
using UnityEngine;

public class CutscenePositionData : MonoBehaviour
{
    [SerializeField]
    private CutscenePosition cutscenePosition;

    public CutscenePosition CutscenePosition => cutscenePosition;
    public Vector3 Position => transform.position;
}
