using System;
using Syvebex.Common;
using NaughtyAttributes;
using UnityEngine;

/// <summary>
/// Free-flying debug camera moved with unscaled time, so it still works while the game is paused.
/// </summary>
public class DebugCam : CameraBehaviour
{
    [SerializeField, ReadOnly] private int camSpeedIdx = 0;
    /// <summary>
    /// The speed list needs at least one entry; the index wraps at both ends.
    /// </summary>
    [SerializeField] private int[] cameraSpeeds = { 1 };
    [SerializeField] private float rotationSpeed = 5f;

    /// <summary>
    /// Cache of the previous camera mode. Useful for knowing things like if we started the debug cam during a cutscene
    /// </summary>
    [HideInInspector] public CamM.CamMode prevMode;

    public override void Enter()
    {
        UIM.Inst.RemoveFromStack(UIMenu.HUD);
        UIM.Inst.ShowAllOverheadUI(false);
        UIM.Inst.UIGridIcons.PauseAllIcons(true);
        UIM.Inst.Pointer.HideAndRetain();
        camSpeedIdx = 0;

        /// @HACK: Silently disable mouse control mode if enabled
        /// Keeping this here means that we can't ever have gamepad control mode, hopefully this should only be affecting debug cam only, but it's bad practice.
        if (IM.CurrentControllerType != InputControllerType.KBM)
        {
            // Debug controls are read as keyboard input, so any other controller type is switched
            // over first.
            IM.Inst.DebugSwitchControls();
        }

        // Rotation restarts from zero yaw and pitch, which is absolute, so the entry rotation set
        // below is replaced on the first update.
        rotOffset = Vector2.zero;

        if (prevMode == CamM.CamMode.Cutscene)
        {
            // Removing before adding stops the callback from registering twice when the debug cam
            // is entered more than once in a cutscene.
            CM.Inst.RemoveEnterCallback(UpdateCutscenePosRot);
            CM.Inst.AddEnterCallback(UpdateCutscenePosRot);
            // Keeps the cutscene pose to restore on exit; the callback updates it as further
            // camera nodes begin.
            this.cutscenePos = CamM.Inst.MainCamPosition;
            this.cutsceneRot = CamM.Inst.MainCamRotation.eulerAngles;
        }

        // Starts from the live camera pose so entering causes no jump in position.
        CameraPosition = CamM.Inst.MainCamPosition;
        CameraRotation = CamM.Inst.MainCamRotation;

        CamM.Inst.ResetFOV();
    }

    public override void Exit()
    {
        UIM.Inst.UIGridIcons.PauseAllIcons(false);
        UIM.Inst.Pointer.Refresh();

        if (prevMode == CamM.CamMode.Cutscene)
        {
            // set us back to the end of the cutscene, as we probably moved
            CamM.Inst.GetCamTransform().SetPositionAndRotation(cutscenePos, Quaternion.Euler(cutsceneRot));
        }
        else
        {
            // Outside a cutscene the HUD removed on entry is put back; during a cutscene it stays
            // hidden.
            UIM.Inst.PushToStack(UIMenu.HUD);
            UIM.Inst.ShowAllOverheadUI(true);
        }
    }

    /// <summary>
    /// An enter callback to update the cutscene debug cam position to the cutscene
    /// </summary>
    private Action<CutsceneNode> UpdateCutscenePosRot;

    /// <summary>
    /// The position to restore the cutscene to when the debug cam ends
    /// </summary>
    private Vector3 cutscenePos;

    /// <summary>
    /// The rotation to restore the cutscene to when the debug cam ends
    /// </summary>
    private Vector3 cutsceneRot;

    public override void OnLMAwake()
    {
        // Only camera-move nodes change the pose to restore; other nodes are ignored.
        UpdateCutscenePosRot = node =>
        {
            // handle the cutscene cam when there are cutscenes active
            CameraMoveNode cameraNode = node as CameraMoveNode;
            if (cameraNode != null)
            {
                this.cutscenePos = cameraNode.targetPosition;
                this.cutsceneRot = cameraNode.targetRotation;
            }
        };
    }

    Vector2 rotOffset;

    public override void UpdateBehaviour()
    {
        // Camera speed
        if (IM.Inst.IsInput(RewiredConsts.Action.CameraSpeedDown, InputState.Down))
        {
            // Stepping down from the first speed wraps round to the last one.
            camSpeedIdx--;
            if (camSpeedIdx < 0)
            {
                camSpeedIdx = cameraSpeeds.Length - 1;
            }
        }
        else if (IM.Inst.IsInput(RewiredConsts.Action.CameraSpeedUp, InputState.Down))
        {
            camSpeedIdx++;
            if (camSpeedIdx >= cameraSpeeds.Length)
            {
                camSpeedIdx = 0;
            }
        }
        // An empty speed list throws here.
        var speed = cameraSpeeds[camSpeedIdx];

        // Camera movement
        Vector3 translation = Vector3.zero;

        Vector2 moveAmount = IM.Inst.GetAxis2D(RewiredConsts.Action.SelectAxisX, RewiredConsts.Action.SelectAxisY);
        Vector2 movementAmountFB = IM.Inst.GetAxis2D(RewiredConsts.Action.CameraBackward, RewiredConsts.Action.CameraForward);
        // Unscaled time keeps free flight at the same pace when the time scale is zero.
        float deltaTime = Time.unscaledDeltaTime;

        // Forwards/backwards
        translation =
            CamM.Inst.GetCamTransform().forward *
            moveAmount.y *
            speed *
            deltaTime;

        // Strafe
        translation = translation
            + CamM.Inst.GetCamTransform().right *
            moveAmount.x *
            speed *
            deltaTime;

        // Up/down
        translation = translation
            + Vector3.up *
            (-movementAmountFB.x + movementAmountFB.y) *
            speed *
            deltaTime;

        // Movement is along the live camera's axes, not the rotation being built below.
        CameraPosition += translation;

        // Camera rotation
        var rotationAmount = IM.Inst.GetAxis2D(RewiredConsts.Action.CameraAxisX, RewiredConsts.Action.CameraAxisY);

        // Yaw
        rotOffset.x += rotationAmount.x * rotationSpeed * deltaTime;
        // Rotation is rebuilt each frame from the total yaw and pitch, so there is never any roll.
        CameraRotation = Quaternion.AngleAxis(rotOffset.x, Vector3.up);

        // Pitch
        rotOffset.y += rotationAmount.y * rotationSpeed * deltaTime;
        // Pitch stops at straight up and straight down, so the view never flips over.
        rotOffset.y = Mathf.Clamp(rotOffset.y, -90f, 90f);
        CameraRotation *= Quaternion.AngleAxis(rotOffset.y, Vector3.left);
    }

    public override void OnActionStepApplied(ActionStep step)
    {
    }
}
