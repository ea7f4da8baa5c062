/*
 * Aims a preview camera at a target transform, in edit mode as well as play mode. Near, Normal and
 * Far use a fixed offset from the target. Action turns actionPos by the target's heading and looks
 * 20 units ahead of it. Every mode's position is then passed with orbitAngle to
 * RotatePointAroundPivot, with the target as pivot. With liveUpdate the framing is redone each
 * LateUpdate, and in play mode a joypad's camera X axis changes orbitAngle.
 */
using NaughtyAttributes;
using UnityEngine;

[RequireComponent(typeof(Camera)), ExecuteInEditMode]
public class PreviewCamera : MonoBehaviour
{
    public enum CameraMode
    {
        Action,
        Near,
        Normal,
        Far
    }

    public int targetDisplayIndex = 2;
    public Camera targetCamera;
    [Header("Target Options")]
    public Transform targetXform;
    public bool liveUpdate;
    public CameraMode cameraMode;
    [Range(0, 359)]
    public float orbitAngle;
    public bool allowControllerInput;

    [Header("Camera Mode Offsets")]
    public Vector3 actionPos = new Vector3(-0.25f, 1f, -3f);
    public Vector3 nearLocalPos = new Vector3(4.3f, 2.6f, -4.3f);
    public Vector3 farLocalPos = new Vector3(10.1f, 16.8f, -10.1f);
    [ShowIf("allowControllerInput")]
    public float controllerRotateSpeed = 5;

    private void Awake()
    {
        if (targetCamera == null)
        {
            targetCamera = GetComponent<Camera>();
        }
        ApplyDefaultCameraSettings();
    }

    private void ApplyDefaultCameraSettings()
    {
        // targetDisplayIndex counts from one while targetDisplay counts from zero, so the default
        // of 2 selects display 1.
        targetCamera.targetDisplay = targetDisplayIndex - 1;
        targetCamera.fieldOfView = 30;
        targetCamera.depth = -1;
    }

    private void Update()
    {
        if (Application.isPlaying && IM.CurrentControllerType == InputControllerType.Joypad)
        {
            if (allowControllerInput)
            {
                if (IM.Inst.GetAxis(RewiredConsts.Action.CameraAxisX) is float axisVal && axisVal != 0)
                {
                    // The factor of 60 makes controllerRotateSpeed a per-frame amount at 60 fps:
                    // axis 1 and speed 5 add 5 degrees per frame.
                    orbitAngle += axisVal * controllerRotateSpeed * Time.deltaTime * 60;

                    // Wraps by jumping to the other end rather than by modulo: 358 + 5 = 363
                    // becomes 0, not 3.
                    if (orbitAngle > 359)
                    {
                        orbitAngle = 0;
                    }
                    else if (orbitAngle < 0)
                    {
                        orbitAngle = 359;
                    }
                }
            }
        }
    }

    private void LateUpdate()
    {
        if (liveUpdate && targetXform != null)
        {
            FocusOnTarget();
        }
    }

    [Button("Focus Target")]
    private void FocusOnTarget()
    {
        if (targetXform == null)
        {
            Util.ConditionalDebugLog("No target to focus, please assign one!!!");
            return;
        }

        Vector3 localOffsetPos = Vector3.zero;
        Vector3 targetWorldPos = targetXform.position;

        switch (cameraMode)
        {
            case CameraMode.Action:
                // Target heading around world up, measured from world forward, so actionPos turns
                // with the target.
                float angle = Vector3.SignedAngle(Vector3.forward, targetXform.forward, Vector3.up);
                localOffsetPos = Quaternion.AngleAxis(angle, Vector3.up) * actionPos;
                targetWorldPos = (targetWorldPos + targetXform.forward * 20);
                targetWorldPos = Syvebex.Common.Vector3X.RotatePointAroundPivot(targetWorldPos, targetXform.position, orbitAngle, Vector3.up);
                break;
            case CameraMode.Near:
                localOffsetPos = nearLocalPos;
                break;
            case CameraMode.Normal:
                // Midpoint of the near and far offsets; the defaults give (7.2, 9.7, -7.2).
                localOffsetPos = Vector3.Lerp(nearLocalPos, farLocalPos, 0.5f);
                break;
            case CameraMode.Far:
                localOffsetPos = farLocalPos;
                break;
        }

        Vector3 targetLocalOffsetPos = targetXform.position + localOffsetPos;
        Vector3 targetDestinationOffsetPos = Syvebex.Common.Vector3X.RotatePointAroundPivot(targetLocalOffsetPos, targetXform.position, orbitAngle, Vector3.up);

        transform.localPosition = targetDestinationOffsetPos;
        transform.LookAt(targetWorldPos);
    }

    /// <summary>
    /// Reapplies the display, field of view and depth after each inspector edit.
    /// </summary>
    private void OnValidate()
    {
        if (targetCamera == null)
        {
            targetCamera = GetComponent<Camera>();
        }
        ApplyDefaultCameraSettings();
    }
}
