/*
 * Asset holding shake tuning. CameraShake copies the noise texture once and reads the decay,
 * falloff, speed and magnitude fields every frame.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "CameraShakeSettings", menuName = "RID/Settings/Camera Shake")]
public class CameraShakeSettings : CommonBase<CameraShakeSettings>
{
    public Texture2D noiseTexture;
    public float shakeDecaySpeed;
    public float shakeFalloff;
    public float shakeSpeed;
    public Vector3 maxTraumaRotationMagnitudes;
    public Vector3 maxTraumaTranslationMagnitudes;
}
