/*
 * Moves a camera as a cutscene step. It either pans the gameplay camera to look at targetPosition
 * or passes this node to the cutscene camera's StartCameraAction. RunNode waits on whichever
 * routine does the work. Skip either sets the gameplay look-at target straight to targetPosition
 * and stops the pan, or calls SkipCameraAction with this node.
 */
using NaughtyAttributes;
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;

public class CameraMoveNode : CutsceneNode
{
    public CutsceneCam.CameraAction action;
    public Vector3 targetPosition;
    public Vector3 targetRotation;
    public bool affectPosition = true;
    public bool affectRotation = true;
    public bool generateCurvedPath = true;
    public float time = 1f;
    /// <summary>
    /// positionCurve appears in the inspector only while customPositionCurve is ticked, and
    /// rotationCurve follows the same rule with customRotationCurve.
    /// </summary>
    [ShowIf(nameof(customPositionCurve))]
    public AnimationCurve positionCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
    [FormerlySerializedAs("curve")]
    public bool customPositionCurve;
    [ShowIf(nameof(customRotationCurve))]
    public AnimationCurve rotationCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
    public bool customRotationCurve;

    private Routine panGameplayCameraRoutine = new Routine(false);

    protected override IEnumerator RunNode()
    {
        // The GameplayPan branch is taken only if a gameplay camera exists; otherwise the action
        // falls through to the cutscene camera path.
        if (action == CutsceneCam.CameraAction.GameplayPan && CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam))
        {
            yield return panGameplayCameraRoutine.Start(PanGameplayCamera());
            yield break;
        }

        if (CamM.TryGetCamera(CamM.CamMode.Cutscene, out CutsceneCam cutsceneCam))
        {
            CamM.Inst.SetCamMode(CamM.CamMode.Cutscene, false, false, false);
            yield return cutsceneCam.StartCameraAction(this);
        }
    }

    public override void Skip()
    {
        // Unlike RunNode, skipping a GameplayPan never falls back to the cutscene camera, even
        // when no gameplay camera is found.
        if (action == CutsceneCam.CameraAction.GameplayPan)
        {
            if (CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam))
            {
                gameCam.TargetLookAtPosWS = targetPosition;
            }
            panGameplayCameraRoutine.Stop(true);
            return;
        }

        if (CamM.TryGetCamera(CamM.CamMode.Cutscene, out CutsceneCam cutsceneCam))
        {
            cutsceneCam.SkipCameraAction(this);
        }
    }

    private IEnumerator PanGameplayCamera()
    {
        CamM.Inst.SetCamMode(CamM.CamMode.Game, false, true, true);

        if (CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam))
            yield return gameCam.SetTrackingMode(GameCam.Tracking.LookAtNode, targetPosition);
    }

    public override string LocalToString()
    {
        return $"{action} Camera";
    }
}
