/*
 * Camera mode for cutscenes. Each CameraMoveNode either cuts instantly or runs a timed pan or
 * look-at coroutine that writes CameraPosition and CameraRotation each frame, optionally along a
 * curved path. Enter starts from the main camera's current pose, so moves begin where the camera
 * is, and Exit stops any running move. Every update also projects the screen centre onto the
 * ground plane to place this object and the grid cursor.
 */
using System.Collections;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.Events;

public class CutsceneCam : CameraBehaviour
{
    private Routine actionRoutine = new Routine();

    Plane zeroPlane;
    Vector3 centerScreenVector = new Vector3(0.5f, 0.5f, 0);

    public enum CameraAction { Pan, Cut, LookAt, GameplayPan };

    /// <summary>
    /// Cuts return an immediate wait, while pans and look-ats return the routine's wait so the
    /// caller can hold until the move finishes.
    /// </summary>
    public WaitWhile StartCameraAction(CameraMoveNode cameraAction)
    {
        CamM.Inst.ResetFOV();
        switch (cameraAction.action)
        {
            case CameraAction.Cut:
                MoveTo(cameraAction);
                return Routine.WaitNone;
            case CameraAction.Pan:
            case CameraAction.LookAt:

                return actionRoutine.Start(RunAction(cameraAction));
            case CameraAction.GameplayPan:
                Debug.LogError("Shouldn't be able to run a Gameplay Pan in Cutscene Cam");
                return Routine.WaitNone;
        }
        return Routine.WaitNone;
    }

    /// <summary>
    /// Puts the camera at the node's end pose at once, then snaps the main camera to it. For LookAt
    /// only the facing is set, aimed at targetPosition.
    /// </summary>
    public void SkipCameraAction(CameraMoveNode cameraAction)
    {
        if (cameraAction.action == CameraAction.LookAt)
        {
            if (cameraAction.affectRotation)
            {
                CameraRotation = Quaternion.LookRotation((cameraAction.targetPosition - this.CameraPosition).normalized, Vector3.up);
            }
        }
        else
        {
            MoveTo(cameraAction);
        }
        CamM.Inst.JumpCamToPosRotTarget();
    }

    public void CutTo(Vector3 position, Quaternion rotation)
    {
        CameraPosition = position;
        CameraRotation = rotation;
    }

    void MoveTo(CameraMoveNode cameraAction)
    {
        if (cameraAction.affectPosition)
        {
            CameraPosition = cameraAction.targetPosition;
        }

        if (cameraAction.affectRotation)
        {
            CameraRotation = Quaternion.Euler(cameraAction.targetRotation);
        }
    }

    IEnumerator RunAction(CameraMoveNode cameraAction)
    {
        float t = 0;
        Vector3 originPos = CameraPosition;
        Vector3 targetPos = cameraAction.targetPosition;




        Vector3 bezierWeightPos = originPos;
        Quaternion originRot = CameraRotation;
        Quaternion targetRot = Quaternion.Euler(cameraAction.targetRotation);

        // The control point is the midpoint pushed back, against the average facing, by half the
        // travel distance. From (0,0,0) to (10,0,0) facing +z it lands at (5,0,-5). Opposite
        // facings average to zero, giving a straight path.
        Vector3 targetBezierWeightEulerDirection = Vector3.Lerp((originRot * Vector3.forward), (targetRot * Vector3.forward), 0.5f);
        targetBezierWeightEulerDirection = targetBezierWeightEulerDirection.normalized * Vector3.Distance(originPos, targetPos) * 0.5f;
        bezierWeightPos = Vector3.Lerp(originPos, targetPos, 0.5f) - targetBezierWeightEulerDirection;

        if (cameraAction.action == CameraAction.LookAt)
        {
            targetRot = Quaternion.LookRotation((targetPos - this.CameraPosition).normalized, Vector3.up);
            // LookAt uses targetPosition only as a point to face. This clears the node's own
            // position flag, and the change persists on that node.
            cameraAction.affectPosition = false;
        }

        // A time of zero or less skips the loop and goes straight to the end pose.
        while (t < cameraAction.time)
        {
            if (cameraAction.affectPosition)
            {
                float positionVal = (cameraAction.customPositionCurve) ? cameraAction.positionCurve.Evaluate(t / cameraAction.time) : MathfX.EaseInOutCurve(t / cameraAction.time);
                CameraPosition = (cameraAction.generateCurvedPath) ? Bezier.GetPoint(originPos, bezierWeightPos, targetPos, positionVal) : Vector3.Lerp(originPos, targetPos, positionVal);
            }

            if (cameraAction.affectRotation)
            {
                float rotVal = (cameraAction.customRotationCurve) ? cameraAction.rotationCurve.Evaluate(t / cameraAction.time) : MathfX.EaseInOutCurve(t / cameraAction.time);
                CameraRotation = Quaternion.Slerp(originRot, targetRot, rotVal);
            }
            t += Time.deltaTime;
            yield return null;
        }

        // The loop ends short of or past the end, so the exact target is written last.
        if (cameraAction.affectPosition)
        {
            CameraPosition = targetPos;
        }

        if (cameraAction.affectRotation)
        {
            CameraRotation = targetRot;
        }
    }

    public override void OnLMAwake()
    {
        zeroPlane = new Plane(Vector3.up, Vector3.zero);
    }

    public override void Enter()
    {
        CameraPosition = CamM.Inst.MainCamPosition;
        CameraRotation = CamM.Inst.MainCamRotation;
    }

    public override void Exit()
    {
        actionRoutine.Stop();
    }

    Ray ray;
    public override void UpdateBehaviour()
    {
        ray = CamM.Inst.ViewportPointToRay(centerScreenVector);
        float hitDistance;
        // Plane.Raycast fails when the centre ray is parallel to or points away from the y = 0
        // plane. The pivot and cursor then keep their last positions.
        if (zeroPlane.Raycast(ray, out hitDistance))
        {
            Vector3 hitLocation = ray.GetPoint(hitDistance);
            this.transform.position = hitLocation;
            UIM.Inst.Cursor.SetCursorPosition(hitLocation.ToVector3Int());
        }
    }

    public override void OnActionStepApplied(ActionStep step)
    {
    }
}
