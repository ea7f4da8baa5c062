/*
 * Steers a pivot transform toward a look-at point, spins it about world Y, and places the camera
 * on the line between the near and far anchors according to a 0–1 zoom value. Each UpdateBehaviour
 * frame, the tracking mode picks where the look-at target comes from: user input, the AI's chosen
 * action or the player's action. The pivot, spin and zoom then ease toward their targets, and the
 * zoom target is pushed outward when its spot would overlap colliders. Pan, reset and rotation
 * coroutines run through Routine objects and take over the targets for a while. The Allow* flags,
 * toggled by SetTrackingMode, the AI hooks, ResetAnim, RotAnim and OnLevelEnd, decide which input
 * and target sources apply.
 */
using System.Collections;
using Syvebex.Common;
using FMODUnity;
using UnityEngine;

public class GameCam : CameraBehaviour
{
    /// <summary>
    /// The camera sits at Lerp(near, far, zoom), so zoom 0 puts it at near and 1 at far.
    /// </summary>
    [SerializeField] private Transform near;
    [SerializeField] private Transform far;


    /// <summary>
    /// Goal that the pivot eases toward each frame; written by the pan coroutines, the per-mode
    /// Apply methods and SnapLookAtPosition.
    /// </summary>
    public Vector3 TargetLookAtPosWS { get; set; }
    public float TargetZoom { get; set; } = DEFAULT_ZOOM;
    /// <summary>
    /// Degrees per frame that angularVelocity eases toward; input clamps it to ±10, and pause or
    /// SetCameraRotation sets it to 0.
    /// </summary>
    public float TargetAngularVelocity { get; set; }
    public Tracking TrackingMode { get; private set; }
    /// <summary>
    /// Gates the per-frame target sourcing, the reset key and SnapLookAtPosition, but not the
    /// easing itself, which runs every frame.
    /// </summary>
    public bool AllowCameraLerpedMovement { get; set; } = true;

    public bool AllowUserCameraRotation { get; set; } = true;
    public bool AllowUserCameraZoom { get; set; } = true;

    private Routine resetRoutine = new Routine(); // required until we do not poll during editor mode update
    public bool IsPanningCamera => panRoutine.IsRunning;
    private Routine panRoutine = new Routine(); // required until we do not poll during editor mode update
    private Routine rotationRoutine = new Routine(); // required until we do not poll during editor mode update
    // The flags RotAnim saved, put back by SetCameraRotation when it stops a running rotation.
    private bool rotAnimAllowLerpMov, rotAnimAllowUserRot;
    /// <summary>
    /// Built in OnLMAwake so callers can yield on it until the current pan finishes.
    /// </summary>
    public WaitWhile WhilePanningCamera { get; private set; }

    private float zoom = DEFAULT_ZOOM;
    
    /// <summary>
    /// Used as the starting zoom, the ResetAnim goal and the fallback when the collision search
    /// fails.
    /// </summary>
    public static  float   DEFAULT_ZOOM = .75f;
    private        float angularVelocity;
    /// <summary>
    /// Stored by SetPlayerAction and read each frame while TrackingMode is PlayerAction.
    /// </summary>
    private        ActionData playerAction;
    public override void Enter()
    {
        if (GM.Inst.TryGetCurrentActor(out var actor))
            SnapLookAtPosition(actor.transform.position);
        CamM.Inst.ResetFOV();
    }

    public override void Exit()
    {
    }

    public override void OnLMAwake()
    {
        // The lambda re-reads IsPanningCamera on every check, so this single instance can be
        // yielded on for any later pan.
        WhilePanningCamera = new WaitWhile(() => IsPanningCamera);
    }

    /// <summary>
    /// Returns the pan's wait object when a pan starts, otherwise Routine.WaitNone. For example,
    /// switching from AI to UserInput with a current actor refreshes that team's UI and pans to the
    /// actor. PlayerAction has no case, so it changes only TrackingMode.
    /// </summary>
    public WaitWhile SetTrackingMode(Tracking newTracking, Vector3 lookAtPosWS = default)
    {
        var oldTracking = TrackingMode;
        TrackingMode = newTracking;

        switch (newTracking)
        {
            case Tracking.UserInput:
                AllowCameraLerpedMovement = true;
                AllowUserCameraRotation   = true;
                AllowUserCameraZoom       = true;
                // The UI refresh and the pan happen only on a real mode change, so repeated
                // UserInput calls do not re-pan.
                if (oldTracking != newTracking)
                    if (GM.Inst.TryGetCurrentTeam(out var currentTeam))
                        UIM.Inst.RefreshUIForTeam(currentTeam.team);

                if (newTracking != oldTracking && GM.Inst.TryGetCurrentActor(out var currentActor))
                    return panRoutine.Start(PanAnim(currentActor.transform.position));

                break;
            
            // Far sets zoom 1 and Close sets zoom 0.25, and both lock user zoom. Plain LookAtNode
            // leaves zoom and its lock as they were.
            case Tracking.LookAtNodeClose or Tracking.LookAtNodeFar or Tracking.LookAtNode:
                UIM.Inst.RefreshUIForTeam(Team.None);
                if (newTracking != Tracking.LookAtNode)
                {
                    TargetZoom = newTracking == Tracking.LookAtNodeFar ? 1f : .25f;
                    AllowUserCameraZoom = false;
                }
                
                // With this off, the reset key and SnapLookAtPosition do nothing until UserInput
                // or another caller turns it back on.
                AllowCameraLerpedMovement = false;
                
                // lookAtPosWS defaults to the zero vector when omitted, and no pan starts if the
                // target already equals it.
                if (TargetLookAtPosWS != lookAtPosWS)
                    return panRoutine.Start(PanAnim(lookAtPosWS));

                break;
            
            case Tracking.AI:
                // Stays off until OnAIActionDecided pans to the AI's chosen spot and re-enables
                // it.
                AllowCameraLerpedMovement = false;
                break;
        }

        return Routine.WaitNone;
    }
    
    /// <summary>
    /// Does nothing while lerped movement is disabled. Otherwise it stops any pan and sets both
    /// pivot and target, then recomputes the camera pose at once, so no easing is visible.
    /// </summary>
    public void SnapLookAtPosition(Vector3 positionWS)
    {
        if (AllowCameraLerpedMovement)
        {
            panRoutine.Stop();
            TargetLookAtPosWS = positionWS;
            transform.position = positionWS;
            CameraPosition = Vector3.Lerp(near.position, far.position, zoom);
            CameraRotation = Quaternion.LookRotation(transform.position -  CameraPosition);

            if (IM.CurrentControllerType == InputControllerType.KBM)
                UIM.Inst.Cursor.SetCursorPosition(Vector3Int.RoundToInt(positionWS));
        }
    }
    
    /// <summary>
    /// A running RotAnim is stopped here, so its own flag restore never runs; the saved flags are
    /// restored in its place. angularVelocity itself is not zeroed and eases down from where it
    /// was.
    /// </summary>
    public void SetCameraRotation(float angleY, float time = 0f)
    {
        TargetAngularVelocity = 0f;
        if (rotationRoutine.IsRunning)
        {
            rotationRoutine.Stop();
            AllowCameraLerpedMovement = rotAnimAllowLerpMov;
            AllowUserCameraRotation = rotAnimAllowUserRot;
        }
        if (time == 0f)
            transform.eulerAngles = new Vector3(0f, angleY, 0f);
        else
            rotationRoutine.Start(RotAnim(angleY, time));
    }
    
    public override void UpdateBehaviour()
    {
        // While a pan or reset runs, the mode sources and the reset key are skipped so the
        // coroutine alone drives the target.
        if (!resetRoutine.IsRunning && !panRoutine.IsRunning && AllowCameraLerpedMovement) {
            if (TrackingMode == Tracking.UserInput)
            {
                ApplyInputToTargetLookAtPos();
            }
            else if (TrackingMode == Tracking.AI)
            {
                ApplyAIToTargetLookAtPos();
            }
            else if (TrackingMode == Tracking.PlayerAction)
            {
                ApplyPlayerActionTargetLookAtPos();
            }

            if (IM.Inst.IsInput(RewiredConsts.Action.ResetCam, InputState.Down)) {
                resetRoutine.Start(ResetAnim());
            }
        }

        if (AllowUserCameraRotation)
            ApplyInputToTargetAngularVelocity();

        if (AllowUserCameraZoom)
            ApplyInputToTargetZoom();

        // Applied after the input step, so input cannot spin the camera while paused.
        if (GM.Inst.IsPaused)
            TargetAngularVelocity = 0f;

        const float t = 10f;
        // Each frame closes the fraction dt of the remaining gap. At 60 fps dt ≈ 0.167, about 17%.
        // Frames longer than 0.1 s give dt > 1, which Lerp clamps to 1, an instant snap.
        float dt = Time.unscaledDeltaTime * t;
        var prevPos = transform.position;
        transform.position = Vector3.Lerp(transform.position, TargetLookAtPosWS, dt);
        angularVelocity    = Mathf.Lerp(angularVelocity, TargetAngularVelocity, dt);
        // The angle is in degrees per frame; the input side scales it by unscaledDeltaTime × 60 to
        // offset frame rate.
        transform.Rotate(0, angularVelocity, 0);
        if (DM.Inst.IsCameraColliding) {
            // Starts from the current zoom and steps outward by 0.05 until a 0.25-radius sphere
            // there is clear. For example, from zoom 0.5 with the first clear spot at 0.65, that
            // takes three steps. Once TargetZoom reaches 1 it stays clamped, so the loop keeps
            // retesting the far point until the 100-step counter runs out, then falls back to
            // DEFAULT_ZOOM.
            if (WillCameraCollideWithEnvironment(Vector3.Lerp(near.position, far.position, TargetZoom))) {
                //step in far to near
                int   failsafe = 100;
                var   newZoomPosition = CamM.Inst.MainCamPosition;
                TargetZoom = zoom;
                do {
                    failsafe--;
                    TargetZoom       = Mathf.Clamp01(TargetZoom + 0.05f);
                    newZoomPosition = Vector3.Lerp(near.position, far.position, TargetZoom);
                } while(WillCameraCollideWithEnvironment(newZoomPosition, 0.25f) && failsafe > 0);
                if (failsafe <= 0) {
                    TargetZoom = DEFAULT_ZOOM;
                }
            }
        }
        float prevZoom = zoom;
        zoom = Mathf.Lerp(zoom, TargetZoom, dt);
        if (TrackingMode == Tracking.UserInput)
        {
            float zoomSpeed  = Mathf.Abs(prevZoom - zoom) / Time.unscaledDeltaTime;
            // This is a squared speed, so the threshold of 20 is about 4.5 units per second and 4
            // is 2 units per second.
            float moveSpeedX = ((prevPos - transform.position) / Time.unscaledDeltaTime).sqrMagnitude;

            // The start and stop thresholds differ, so speeds between them keep the current state
            // and the sound does not toggle every frame.
            bool shouldPlayStart = Mathf.Abs(angularVelocity) > 1f || moveSpeedX > 20f || zoomSpeed > .2f;
            bool shouldPlayStop  = Mathf.Abs(angularVelocity) < .5f && moveSpeedX < 4f && zoomSpeed < .05f;
            if (!playingSFX && shouldPlayStart)
            {
                // playingSFX records whether TryPlay succeeded; sfxInst is only stopped when it
                // did.
                playingSFX = CommonSounds.Inst.moveCamera.TryPlay(out sfxInst);
            }
            else if (playingSFX && shouldPlayStop)
            {
                // Fade out first, then release the instance so it is freed once the fade ends.
                sfxInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                sfxInst.release();
                playingSFX = false;
            }
        }

        // Uses the eased zoom, and the camera always faces the pivot.
        CameraPosition = Vector3.Lerp(near.position, far.position, zoom);
        CameraRotation = Quaternion.LookRotation(transform.position -  CameraPosition);
    }

    // SFX for cameraBehaviour
    private FMOD.Studio.EventInstance sfxInst;
    private bool playingSFX;

    public void OnCurrentActorChanged(Actor currentActor)
    {
        // Follows the transform's live position, so a moving actor is tracked until the pan ends.
        panRoutine.Start(PanAnim(currentActor.transform));
    }

    public void OnAIStartedThinking()
    {
        AllowCameraLerpedMovement = false;
    }

    public void OnAIActionDecided()
    {
        // Targets the midpoint between the actor and the AI action target from
        // GetLookAtPositionFromAction.
        panRoutine.Start(PanAnim(GetAITargetLookAtPosWS()));
        AllowCameraLerpedMovement = true;
    }

    /// <summary>
    /// Over 0.5 s of scaled time, eases zoom back to DEFAULT_ZOOM and yaw to a multiple of 360. It
    /// then re-enables user rotation and zoom unconditionally rather than restoring their earlier
    /// values.
    /// </summary>
    private IEnumerator ResetAnim()
    {
        AllowUserCameraRotation = false;
        AllowUserCameraZoom = false;
        TargetAngularVelocity = 0f;
        float startZoom = zoom;
        float startRot = transform.eulerAngles.y;
        // Picks the nearer full turn. For example, 300° goes to 360° (60° of travel) rather than
        // back to 0° (300° of travel).
        float endRot = startRot > 180f ? 360f : 0f;

        float timer = 0f;
        const float time = 0.5f;
        while (timer < time) {
            timer += Time.deltaTime;

            TargetZoom = Mathf.Lerp(startZoom, DEFAULT_ZOOM, MathfX.EaseInOutCurve(timer / time));

            var rot = Mathf.Lerp(startRot, endRot, MathfX.EaseInOutCurve(timer / time));
            transform.eulerAngles = new Vector3(0f, rot, 0f);
            yield return null;
        }

        AllowUserCameraRotation = true;
        AllowUserCameraZoom = true;
    }

    /// <summary>
    /// Duration is distance / 15, an average of 15 units per second; a 30-unit pan takes 2 s. At
    /// zero distance the loop never runs and the target is left unchanged. The pan starts from the
    /// pivot's current position, not from the previous target.
    /// </summary>
    private IEnumerator PanAnim(Vector3 endLookAtPosWS)
    {
        float   speed         = 15f;
        Vector3 startLookAtPosWS = transform.position;
        float   timer         = 0f;
        float magnitude = (endLookAtPosWS - startLookAtPosWS).magnitude;
        float time            = magnitude > 0
                ? (endLookAtPosWS - startLookAtPosWS).magnitude / speed
                : 0;
        while (timer < time)
        {
            timer += Time.deltaTime;
            TargetLookAtPosWS =  Vector3.Lerp(startLookAtPosWS, endLookAtPosWS,
                                  MathfX.EaseInOutCurve(timer  / time));
            yield return null;
        }
    }

    /// <summary>
    /// Starts from the current target, not the pivot. Duration is distance × 0.05 (20 units per
    /// second), measured to where the transform was at start, while each frame lerps toward its
    /// current position. The pan ends early once the object is destroyed, which Unity's overloaded
    /// null check detects.
    /// </summary>
    private IEnumerator PanAnim(Transform endLookAtTransform)
    {
        Vector3 startLookAtPosWS = TargetLookAtPosWS;
        float   timer         = 0f;
        var     time          =  (endLookAtTransform.position -  startLookAtPosWS).magnitude * .05f;
        while (timer < time)
        {
            if (endLookAtTransform != null)
            {
                timer             += Time.deltaTime;
                TargetLookAtPosWS =  Vector3.Lerp(startLookAtPosWS, endLookAtTransform.position, MathfX.EaseInOutCurve(timer / time));
                yield return null;
            }

            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Saves the flags into fields so SetCameraRotation can restore them if it interrupts this
    /// coroutine. After the loop it snaps to the exact target, because the final timer step can
    /// overshoot.
    /// </summary>
    private IEnumerator RotAnim(float angle, float time)
    {
        rotAnimAllowLerpMov = AllowCameraLerpedMovement;
        AllowCameraLerpedMovement = false;
        rotAnimAllowUserRot = AllowUserCameraRotation;
        AllowUserCameraRotation = false;
        
        var targetRot = Quaternion.Euler(0f, angle, 0f);
        var startRot  = transform.rotation;
        float timer = 0f;
        while (timer <= time)
        {
            timer          += Time.deltaTime;
            transform.rotation =  Quaternion.Lerp(startRot, targetRot, MathfX.EaseInOutCurve(timer / time));
            yield return null;
        }
        transform.rotation        = targetRot;
        AllowCameraLerpedMovement = rotAnimAllowLerpMov;
        AllowUserCameraRotation = rotAnimAllowUserRot;
    }

    private Vector3 GetAITargetLookAtPosWS()
    {
        if (GM.Inst.TryGetCurrentActor(out var currentActor))
        {
            return GetLookAtPositionFromAction(GM.Inst.AIM.AIAction, currentActor);
        }

        // Without a current actor the target is returned unchanged, so the camera holds still.
        return TargetLookAtPosWS;
    }

    private void ApplyAIToTargetLookAtPos()
    {
        TargetLookAtPosWS = GetAITargetLookAtPosWS();
    }

    /// <summary>
    /// Returns the midpoint between actor and action target. For example, an actor at (0,0,0) and a
    /// target at (4,0,2) gives (2,0,1); a null action gives the actor's position.
    /// </summary>
    private Vector3 GetLookAtPositionFromAction(ActionData action, Actor currentActor)
    {
        if (action != null)
        {
            var scale = .5f;
            var targetPosWS = currentActor.transform.position +(((Vector3)action.targetCoord) - currentActor.transform.position) * scale;
            
            return targetPosWS;
        }

        return currentActor.transform.position;
    }

    /// <summary>
    /// Does not change TrackingMode; per-frame following of the action only happens if the mode is
    /// PlayerAction.
    /// </summary>
    public void SetPlayerAction(ActionData playerAction)
    {
        this.playerAction = playerAction;
        if (playerAction.TryGetCaster(out var caster))
        {
            panRoutine.Start(PanAnim(GetLookAtPositionFromAction(playerAction, caster)));
        }
        AllowCameraLerpedMovement = true;
    }

    private void ApplyPlayerActionTargetLookAtPos()
    {
        if (playerAction != null && playerAction.TryGetCaster(out var caster))
        {
            TargetLookAtPosWS = GetLookAtPositionFromAction(playerAction, caster);
        }
    }

    /// <summary>
    /// Keyboard-and-mouse follows the cursor directly. Otherwise the stick gives one of eight
    /// directions, and with no stick input, a mouse within about 2 pixels of the window edge
    /// scrolls away from the screen centre.
    /// </summary>
    private void ApplyInputToTargetLookAtPos()
    {
        if (IM.CurrentControllerType == InputControllerType.KBM)
        {
            TargetLookAtPosWS = UIM.Inst.Cursor.GetCursorPosition();
            return;
        }

        Vector2 xzInput = IM.Inst.GetAxis2D(RewiredConsts.Action.SelectAxisX, RewiredConsts.Action.SelectAxisY);
        var xzScroll = Vector3.zero;
        if (xzInput.sqrMagnitude > 0)
        {
            // Each axis is reduced to its sign, so a light stick push scrolls as fast as a full
            // one.
            xzScroll.z += xzInput.y > 0f ? 1 : 0;
            xzScroll.z += xzInput.y < 0f ? -1 : 0;
            xzScroll.x += xzInput.x < 0f ? -1 : 0;
            xzScroll.x += xzInput.x > 0f ? 1 : 0;
        }
        else
        {
            // If mouse goes to border of window, move cam in that direction
            Vector3 mousePos = Input.mousePosition;

            if (mousePos.x <= 1f || mousePos.x >= Screen.width  - 2 ||
                mousePos.y <= 1f || mousePos.y >= Screen.height - 2)
            {
                Vector3 screenCenter = new Vector3(Screen.width / 2, Screen.height / 2);
                xzScroll = mousePos - screenCenter;
                // Screen y becomes world z, so pushing the mouse to the top edge scrolls forward.
                xzScroll.z = xzScroll.y;
                xzScroll.y = 0f;
            }
        }

        if (xzScroll.sqrMagnitude != 0f)
        {
            // Normalising makes edge-scroll speed independent of how far the mouse is from the
            // centre; the step is then scaled to units per second by the scroll-speed setting.
            xzScroll =  ((xzScroll.normalized));
            xzScroll =  CamM.Inst.Vector3ToCamSpace(xzScroll) * Time.unscaledDeltaTime *
                        SLM.SaveDataSettings.cameraScrollSpeed;
            TargetLookAtPosWS =  Util.ClampVelocityToNode(TargetLookAtPosWS, xzScroll);
        }
    }

    private void ApplyInputToTargetAngularVelocity()
    {
        // Holding the mouse-rotate button uses raw mouse motion; otherwise stick X is tripled. A
        // full stick at 60 fps gives 3° per frame, and the result is capped at ±10°.
        float inputY = IM.Inst.IsInput(RewiredConsts.Action.EnableMouseRotate, InputState.Held)
                               ? IM.Inst.GetAxis(RewiredConsts.Action.CameraAxisMouseX)
                               : IM.Inst.GetAxis(RewiredConsts.Action.CameraAxisX) * 3;

        inputY *= Time.unscaledDeltaTime * 60.0f;
        inputY =  SLM.Inst.GetSettingsSaveData().invertCameraRotation ? inputY * -1f : inputY;
        inputY =  Mathf.Clamp(inputY, -10, 10);
        TargetAngularVelocity = inputY;
    }

    private void ApplyInputToTargetZoom()
    {
        float targetZoomValue = TargetZoom;
        float zoomInput = IM.Inst.GetAxis(RewiredConsts.Action.CameraAxisY);
        if (zoomInput == 0 && IM.CurrentControllerType == InputControllerType.KBM) {
            zoomInput = IM.Inst.GetAxis(RewiredConsts.Action.CameraAxisMouseY);
        }
        else {
            // Stick input is damped to a fifth. The mouse axis is read only when the stick is idle
            // on keyboard-and-mouse, and it stays undamped.
            zoomInput *= .2f;
        }
        // Positive input lowers TargetZoom, moving toward near, at up to 6 units per second of
        // scaled time before clamping to 0–1.
        TargetZoom += -zoomInput * Time.deltaTime * 6f;
        TargetZoom =  Mathf.Clamp01(TargetZoom);
        if (DM.Inst.IsCameraColliding) {
            if (WillCameraCollideWithEnvironment(Vector3.Lerp(near.position, far.position, TargetZoom))) {
                // With collision checks on, a step into geometry is reverted to the previous
                // target instead of being adjusted.
                TargetZoom = targetZoomValue;
            }
        }
    }

    /// <summary>
    /// Routines stopped here skip their own flag restores, which does not matter because all three
    /// flags are already off.
    /// </summary>
    public void OnLevelEnd()
    {
        AllowCameraLerpedMovement = false;
        AllowUserCameraRotation = false;
        AllowUserCameraZoom = false;
        if (panRoutine.IsRunning)
            panRoutine.Stop();
        if (rotationRoutine.IsRunning)
            rotationRoutine.Stop();
        if (resetRoutine.IsRunning)
            resetRoutine.Stop();
    }


    /// <summary>
    /// Shared buffer for the non-allocating overlap; only whether any hit was found is used, so ten
    /// slots suffice.
    /// </summary>
    private static Collider[] colliders = new Collider[10];


    public enum Tracking
    {
        UserInput,
        LookAtNodeFar,
        LookAtNodeClose,
        LookAtNode,
        AI,
        PlayerAction
    }

    /// <summary>
    /// Returns true when at least one collider overlaps the sphere.
    /// </summary>
    public static bool WillCameraCollideWithEnvironment(Vector3 positionWS, float radius = 0.25f) {
        return Physics.OverlapSphereNonAlloc(positionWS, radius, colliders) > 0;
    }

    public override void OnActionStepApplied(ActionStep step)
    { }
}
