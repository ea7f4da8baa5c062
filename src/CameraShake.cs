/*
 * Produces camera shake offsets from a trauma value in 0 to 1 that decays each frame. Callers set
 * or add trauma, and Update turns it into position and rotation offsets by sampling a noise
 * texture along a path that scrolls with time. Shake strength is trauma raised to the falloff
 * power, so small trauma shakes far less than linearly. Nothing runs until OnLMAwake supplies the
 * settings, and the offsets are only published in the public fields for other code to apply.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CameraShake : MonoBehaviour
{
    private const int SEED_LENGTH = 3;

    private float trauma = 0;
    private float time = 0;

    Texture2D noiseTexture;

    /// <summary>
    /// Random start points in the noise texture, one per axis. They are reused across axes in
    /// rotated pairs so each axis samples a different path.
    /// </summary>
    private float[] positionSeeds;

    private float[] rotationSeeds;

    private CameraShakeSettings shakeSettings;

    private bool initialised = false;


    private float traumaDecreaseModifier => shakeSettings.shakeDecaySpeed; // reduce this to lengthen time of trauma and therefore shake
    private float traumaPower => shakeSettings.shakeFalloff; // Raise to the power
    private float shakeSpeed => shakeSettings.shakeSpeed;

    private Vector3 maxTraumaRotationMagnitudes => shakeSettings.maxTraumaRotationMagnitudes;
    private Vector3 maxTraumaPositionMagnitudes => shakeSettings.maxTraumaTranslationMagnitudes;

    public Vector3 positionOffset = Vector3.zero;
    public Vector3 rotationOffset = Vector3.zero;

    public void OnLMAwake(CameraShakeSettings shakeSettings)
    {
        this.shakeSettings = shakeSettings;
        noiseTexture = shakeSettings.noiseTexture;

        positionSeeds = new float[SEED_LENGTH];
        rotationSeeds = new float[SEED_LENGTH];

        RegenerateSeeds();

        initialised = true;
    }

    public void SetTrauma(float newTrauma)
    {
        trauma = Mathf.Clamp01(newTrauma);
    }

    /// <summary>
    /// Unlisted strengths fall through the switch and leave trauma unchanged.
    /// </summary>
    public void SetTrauma(CameraShakeStrength strength)
    {
        switch (strength)
        {
            case CameraShakeStrength.Full:
                SetTrauma(1f);
                break;
            case CameraShakeStrength.ThreeQuarters:
                SetTrauma(0.75f);
                break;
            case CameraShakeStrength.Half:
                SetTrauma(0.5f);
                break;
            case CameraShakeStrength.Quarter:
                SetTrauma(0.25f);
                break;
            case CameraShakeStrength.None:
                SetTrauma(0f);
                break;
        }
    }

    public void ModifyTrauma(float traumaModifier)
    {
        trauma = Mathf.Clamp01(trauma + traumaModifier);
    }

    private void Update()
    {
        if (!initialised)
        {
            return;
        }

        CalculateShake();
    }

    private void RegenerateSeeds()
    {
        for (int i = 0; i < SEED_LENGTH; i++)
        {
            positionSeeds[i] = UnityEngine.Random.Range(0f, 1f);
            rotationSeeds[i] = UnityEngine.Random.Range(0f, 1f);
        }
    }

    /// <summary>
    /// See: https://www.youtube.com/watch?v=tu-Qe66AvtY
    /// </summary>
    private void CalculateShake()
    {
        // Decay is linear: with a decay speed of 2 at 60 fps, full trauma reaches zero in 30
        // frames.
        float newTrauma = Mathf.Clamp01(trauma - (traumaDecreaseModifier * Time.deltaTime));

        // New seeds when a shake ends make the next shake follow a different noise path.
        if (newTrauma == 0 && trauma > 0)
        {
            RegenerateSeeds();
        }

        if (trauma == 0 && newTrauma == 0)
        {
            positionOffset = Vector3.zero;
            rotationOffset = Vector3.zero;
            return;
        }

        // If trauma stops changing, for example with a decay speed of zero, the offsets stay where
        // they are.
        if (trauma == newTrauma)
        {
            return;
        }

        trauma = newTrauma;

        // With falloff 2, trauma 0.5 gives 0.25 of the maximum magnitudes.
        float traumaAmount = Mathf.Pow(trauma, traumaPower);

        time += Time.deltaTime * shakeSpeed;

        positionOffset.x = (GetNoiseValue(positionSeeds[0] + time, positionSeeds[1]) * maxTraumaPositionMagnitudes.x) * traumaAmount;
        positionOffset.y = (GetNoiseValue(positionSeeds[1] + time, positionSeeds[2]) * maxTraumaPositionMagnitudes.y) * traumaAmount;
        positionOffset.z = (GetNoiseValue(positionSeeds[2] + time, positionSeeds[0]) * maxTraumaPositionMagnitudes.z) * traumaAmount;

        rotationOffset.x = (GetNoiseValue(rotationSeeds[0] + time, rotationSeeds[2]) * maxTraumaRotationMagnitudes.x) * traumaAmount;
        rotationOffset.y = (GetNoiseValue(rotationSeeds[1] + time, rotationSeeds[0]) * maxTraumaRotationMagnitudes.y) * traumaAmount;
        rotationOffset.z = (GetNoiseValue(rotationSeeds[2] + time, rotationSeeds[1]) * maxTraumaRotationMagnitudes.z) * traumaAmount;
    }

    /// <summary>
    /// See: https://www.youtube.com/watch?v=tu-Qe66AvtY
    /// </summary>
    private float GetNoiseValue(float x, float y)
    {
        // Coordinates wrap with % 1 into the texture, which must be readable for GetPixel. The red
        // channel in 0 to 1 is remapped to -1 to 1, so 0.75 becomes 0.5.
        float noiseSample = noiseTexture.GetPixel((int)((x % 1) * noiseTexture.width), (int)((y % 1) * noiseTexture.height)).r;
        return 2 * (noiseSample - 0.5f);
    }
}
