/*
 * A runway piece bounded by start and end markers, with the distance between them as its Length.
 * When it is activated after another segment, it moves so that its start lands on that segment's
 * end. With no previous segment, it moves so that its start sits at the world origin.
 */
using NaughtyAttributes;
using UnityEngine;

public class CrSegment : MonoBehaviour
{
    [SerializeField]
    private Transform start;
    [SerializeField]
    private Transform end;

    public Vector3 StartPosWS => start.position;
    public Vector3 EndPosWS => end.position;
    public float Length => Vector3.Distance(start.position, end.position);

    public bool IsActive => gameObject.activeSelf;

    public void OnCrAwake()
    {
        gameObject.SetActive(false);
    }

    [Button("Snap Start to 0, 0, 0")]
    public void SnapStartToZero()
    {
        transform.position = (Vector3)transform.position - (Vector3)start.position;
    }

    public void SetActive(bool active, CrSegment previousSegment = null)
    {
        if (active)
        {
            gameObject.SetActive(true);
            if (previousSegment)
            {
                // Shifting by the gap from this start to the previous end joins the two pieces;
                // for example, a previous end at z 50 and an own start at z 10 move the segment
                // +40 along z.
                transform.position = (Vector3)transform.position + (Vector3)(previousSegment.EndPosWS - StartPosWS);
                return;
            }
            SnapStartToZero();
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
}
