/*
 * Base contract for camera modes: each mode publishes a desired CameraPosition and CameraRotation
 * from UpdateBehaviour, with Enter and Exit bracketing its active period.
 */
using UnityEngine;

public abstract class CameraBehaviour : MonoBehaviour
{
    [SerializeField] private CamM.CamMode returnMode;
    public CamM.CamMode ReturnMode => returnMode;
    public virtual bool IsRunning { get; private set; } = true;
    public virtual bool IsRequestingActionPause { get; protected set; } = false;
    public Vector3 CameraPosition { get; protected set; }
    public Quaternion CameraRotation { get; protected set; }
    public abstract void OnLMAwake();
    public abstract void Enter();
    public abstract void Exit();
    public abstract void UpdateBehaviour();
    public abstract void OnActionStepApplied(ActionStep step);
}
