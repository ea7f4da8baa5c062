/*
 * Provides a camera behaviour whose working motion is a timed, eased turn about the up axis.
 * RotateBy starts it through rotateRoutine and returns the routine's wait object. A second
 * coroutine moves the transform to targetTransform over lerpTime seconds, and Exit stops
 * targetRoutine. OnLMAwake creates an empty GameObject and keeps its transform as
 * defaultTransform.
 */
using System.Collections;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.Assertions;

public class ManualCameraBehaviour : CameraBehaviour
{
    [SerializeField] private Transform nearLimit; // transform at minimum zoom distance
    [SerializeField] private Transform farLimit;  // transform at maximum zoom distance

    private Transform targetTransform;
    private Transform defaultTransform;
    private Routine   rotateRoutine = new Routine();
    private Routine targetRoutine = new Routine();

    private float lerpTime;

    public override void Enter()
    { }

    public WaitWhile SetTargetPosition(Vector3 targetPosition, bool immediate, float lerpTime)
    {
        return null;
    }
    
    public WaitWhile SetTargetTransform(Transform target, bool immediate, float lerpTime)
    {

        return null;
    }

    public WaitWhile RotateBy(float degrees, float time)
    {
        return rotateRoutine.Start(Rotate(degrees, time));
    }


    /// <summary>
    /// Applies only the per-frame change in the eased angle, so rotation made by other code between
    /// frames is kept. Only differences are used, so the start value cancels and 90 degrees turns
    /// 90 whatever startAngle reads.
    /// </summary>
    private IEnumerator Rotate(float degrees, float time)
    {
        float timer      = 0f;
        float startAngle = transform.rotation.y;
        float endAngle   = startAngle + degrees;

        float prevAngle = startAngle;

        while (timer < time)
        {
            timer += Time.deltaTime;

            float nextAngle = Mathf.Lerp(startAngle, endAngle, MathfX.EaseInOutCurve(timer / time));
            float delta     = nextAngle - prevAngle;
            transform.rotation *= Quaternion.AngleAxis(delta, Vector3.up);
            prevAngle          =  nextAngle;
            yield return null;
        }

        // This applies the remaining change around up, so the total is `degrees` relative to the
        // starting rotation.
        transform.rotation *= Quaternion.AngleAxis(endAngle - prevAngle, Vector3.up);
    }

    /// <summary>
    /// Eases from the current position to where targetTransform was when the coroutine began; later
    /// movement of the target is not followed, and the last step can end slightly off endPos.
    /// </summary>
    private IEnumerator Target()
    {
        float timer    = 0f;
        var   startPos = transform.position;
        var   endPos   = targetTransform.position;
        while (timer < lerpTime)
        {
            timer += Time.deltaTime;

            transform.position = Vector3.Lerp(startPos, endPos, MathfX.EaseInOutCurve(timer / lerpTime));
            yield return null;
        }
    }

    public override void Exit()
    {
        targetRoutine.Stop();
    }

    public override void OnLMAwake()
    {
        // Creates a new empty scene object each time this runs.
        defaultTransform = new GameObject().transform;
    }

    public override void UpdateBehaviour()
    {
    }
    
    public override void OnActionStepApplied(ActionStep step)
    {
        
    }
}
