/*
 * Inspector buttons that set the object's local scale to a uniform 0.25, 0.5 or 1, replacing any
 * non-uniform scale.
 */
using NaughtyAttributes;
using UnityEngine;

public class Scaler : MonoBehaviour
{
    [Button("Scale 0.25")]
    public void ScaleToPointTwoFive()
    {
        transform.localScale = Vector3.one * .25f;
    }

    [Button("Scale 0.5")]
    public void ScaleToPointFive()
    {
        transform.localScale = Vector3.one * .5f;
    }

    [Button("Scale 1")]
    public void ScaleToOne()
    {
        transform.localScale = Vector3.one;
    }
}
