/*
 * Drives the camera during the computer's turn. A coroutine moves this object, used as a look-at
 * pivot, toward the acting unit or toward the midpoint of its planned target, eases a zoom value,
 * and applies the player's yaw input. UpdateBehaviour then places the camera between the near and
 * far limit transforms by that zoom and aims it at the pivot. OnLMAwake keeps the joypad flag
 * current through an input-changed callback.
 */
using Syvebex.Common;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public class AICameraBehaviour : CameraBehaviour
{
    [SerializeField] private Transform nearLimit;
    [SerializeField] private Transform farLimit;
    /// <summary>
    /// Interpolation factor between nearLimit (0) and farLimit (1). The AI routine rewrites it at
    /// runtime, so the serialized value is only the starting zoom.
    /// </summary>
    [SerializeField] float zoomLevel = 0.5f;
    [SerializeField] private float joystickRotateSpeed = 3f;
    [SerializeField] private float mouseRotateSpeed = 1f;
    [SerializeField] private float maxRotateAngle = 5f;
    private Routine aiRoutine = new Routine();
    
    private float newZoomLevel;
    private float CurrentRotateSpeed
    {
        get
        {
            if (usingJoypad)
            {
                return joystickRotateSpeed;
            }
            return mouseRotateSpeed;
        }
    }
    public override bool IsRunning => aiRoutine.IsRunning;
    private Vector3 targetPos;
    private bool usingJoypad;

    IEnumerator AIRoutine()
    {
        Actor actor = null;
        ActionData aiAction = null;
        while (GM.Inst.IsAITurn)
        {
            if (GM.Inst.TryGetCurrentActor(out actor))
            {
                aiAction = GM.Inst.AIM.AIAction;
                if (aiAction != null)
                {
                    // The pivot sits halfway between the actor and its target, and zoom scales
                    // with their distance. A distance of 1 gives 0.25, 8 gives 2 clamped to 0.5,
                    // and 0.2 gives 0.05 raised to 0.1.
                    targetPos = actor.transform.position + (aiAction.targetCoord - actor.transform.position) * 0.5f;
                    var dist = Vector3.Distance(aiAction.targetCoord, actor.transform.position);
                    newZoomLevel = Mathf.Clamp(dist / 4, 0.1f, 0.5f);
                }
                else
                {
                    targetPos = actor.transform.position;
                    newZoomLevel = zoomLevel;
                }
            }
            // The pivot moves at up to 5 units per second and zoom at 0.5 per second, so it glides
            // between actors. When no actor is found, the previous target is kept.
            transform.position = Vector3.MoveTowards(transform.position, targetPos, 5 * Time.deltaTime);
            zoomLevel = Mathf.MoveTowards(zoomLevel, newZoomLevel, 0.5f * Time.deltaTime);

            var rotateDir = IM.Inst.GetAxis2D(RewiredConsts.Action.CameraAxisX, RewiredConsts.Action.CameraAxisY);
            if (rotateDir.sqrMagnitude > 0)
            {
                // Mouse rotation only applies while the mouse-rotate input is held; a joypad rotates freely.
                if (usingJoypad || (!usingJoypad && IM.Inst.IsInput(RewiredConsts.Action.EnableMouseRotate, InputState.Held)))
                {
                    // Scaled by 60 so speeds are degrees per frame at 60 fps. For example, x of 1
                    // with joypad speed 3 at 1/60 s gives 3 degrees, and the clamp caps each frame
                    // at maxRotateAngle.
                    var rotateAngle = rotateDir.x * CurrentRotateSpeed * Time.deltaTime * 60;
                    rotateAngle = Mathf.Clamp(rotateAngle, -maxRotateAngle, maxRotateAngle);
                    transform.Rotate(0, rotateAngle, 0);
                }
            }
            yield return null;
        }
    }

    private void IsControllerJoypad()
    {
        usingJoypad = IM.CurrentControllerType == InputControllerType.Joypad;
    }
    public override void Enter()
    {
        UIM.Inst.RefreshUIForTeam(Team.Computer);
        aiRoutine.Start(AIRoutine());
        newZoomLevel = zoomLevel;
    }

    public override void OnLMAwake()
    {
        IM.Inst.RegisterForInputChanged(IsControllerJoypad);
        IsControllerJoypad();
    }

    public override void Exit() { }
    public override void UpdateBehaviour()
    {
        CameraPosition = Vector3.Lerp(nearLimit.position, farLimit.position, zoomLevel);
        CameraRotation = Quaternion.LookRotation(this.transform.position - CameraPosition);
    }

    public override void OnActionStepApplied(ActionStep step) { }
}
