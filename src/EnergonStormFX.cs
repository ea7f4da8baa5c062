/*
 * Shows a storm mesh whose shader blends between per-phase textures from the current mission, with
 * two FMOD loops faded by tweens. Awake hides the renderer and builds the volume tweens, which
 * Update advances every frame. SetActive shows the mesh and starts the loops, and OnAddedToGrid
 * builds the property block that ForcePhase and StartTransition then modify. StartTransition runs
 * Transition through one Routine. Transition may first turn the game camera toward the storm
 * director, then crossfades the textures while the moving loop swells and fades.
 */
using UnityEngine;
using Syvebex.Common;
using System.Collections;
public class EnergonStormFX : MonoBehaviour
{

    MeshRenderer mr;
    MaterialPropertyBlock mpb;
    int currentPhase;
    private Routine transitionRoutine = new Routine();

    MissionData currentMissionData => LM.Inst.Mission;

    AnimValue<float> mainLoopVolume;
    AnimValue<float> movingLoopVolume;
    FMOD.Studio.EventInstance mainStormLoop;
    FMOD.Studio.EventInstance movingStormLoop;
    [SerializeField, Range(0,1)] float stormCutoff = 0;

    private void Awake()
    {
        mr = GetComponent<MeshRenderer>();
        gameObject.SetActive(true);
        mr.enabled = false;
        transform.position = transform.position.RepY(0);

        // Volume callbacks check isValid, so a tween running before a loop exists or after it is
        // released writes nothing.
        mainLoopVolume = new AnimValue<float>(volume =>
        {
            if(mainStormLoop.isValid())
                mainStormLoop.setVolume(volume);
        });
        movingLoopVolume = new AnimValue<float>(volume =>
        {
            if (movingStormLoop.isValid())
                movingStormLoop.setVolume(volume);
        });
    }

    private void Update()
    {
        AnimValue<float>.Update(mainLoopVolume);
        AnimValue<float>.Update(movingLoopVolume);

    }

    public void SetActive(bool active)
    {
        mr.enabled = active;
        if(active)
        {
            // The main loop starts silent and fades to full over 0.5 s. The moving loop stays at 0
            // until a transition fades it in.
            if(CommonBase<CommonSounds>.Inst.mainStormLoop.TryPlay(out mainStormLoop)) 
            {
                mainStormLoop.setVolume(0);
                mainLoopVolume.Play(0, 1, 0.5f, AnimValue<float>.Curve.EaseInOut);
            }
            if (CommonBase<CommonSounds>.Inst.movingStormLoop.TryPlay(out movingStormLoop))
                movingStormLoop.setVolume(0);
        }
        else
        {
            // Tweens are halted before the instances are stopped with fade-out and released.
            mainLoopVolume.Stop();
            movingLoopVolume.Stop();
            mainStormLoop.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            mainStormLoop.release();
            movingStormLoop.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            movingStormLoop.release();
        }
    }

    public void OnAddedToGrid()
    {
        // Only the first call builds the block; later calls keep the phase and blend already set.
        if (mpb != null && mr != null) return;

        mpb = new MaterialPropertyBlock();
        mpb.SetVector(ShaderPID._StormExtents, currentMissionData.EnergonStormExtents);
        mpb.SetTexture(ShaderPID._StormTex, currentMissionData.stormTextures[0]);
        mpb.SetFloat(ShaderPID._StormTexRatio, 0.01f);
        mr.SetPropertyBlock(mpb);
    }

    public void ForcePhase(int newPhase)
    {
        currentPhase = newPhase;
        // Reading the renderer's block back keeps _StormExtents while the texture is swapped with
        // no blend.
        mr.GetPropertyBlock(mpb);
        mpb.SetTexture(ShaderPID._StormTex, currentMissionData.stormTextures[currentPhase]);
        mpb.SetFloat(ShaderPID._StormTexRatio, 0);
        mr.SetPropertyBlock(mpb);
    }

    public WaitWhile StartTransition(int newPhase)
    {
        // Returns null with no transition when the phase is unchanged or the mission has no
        // textures; otherwise callers can yield on the returned WaitWhile.
        if (newPhase == currentPhase || currentMissionData.stormTextures.Count == 0) return null;

        var lastPhase = currentPhase;
        var isForward = newPhase > currentPhase;
        currentPhase = newPhase;
        // Out-of-range phases wrap to 0: with 3 textures, a request for phase 3 shows texture 0.
        if (currentPhase >= currentMissionData.stormTextures.Count) currentPhase = 0;
        var animTime = 1;
        return transitionRoutine.Start(Transition(animTime, isForward, lastPhase));
    }

    IEnumerator Transition(float transitionTime, bool forward, int lastPhase)
    {
        var ct = CamM.Inst;

        // Face the camera towards the energon storm director
        if(GM.Inst.CurrentMission.StormPattern != EnergonStormPattern.Surround
            && ct.CameraMode == CamM.CamMode.Game
            && CamM.TryGetCamera(CamM.CamMode.Game, out GameCam gameCam)
            && GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor director)
            && director.TryGetAbilityOfType<AbEnergonStormDirector>(out var ability, State.Active))
        {
            // Averages the director's next coords in x and z with integer division. For example,
            // (2,0,4) and (5,0,6) sum to (7,0,10) and give (3,0,5), because 7/2 truncates to 3.
            Vector3Int centreCoord = Vector3Int.zero;
            foreach (var item in ability.nextCoords)
            {
                centreCoord += item;
            }
            centreCoord.x /= ability.nextCoords.Count;
            centreCoord.z /= ability.nextCoords.Count;
            gameCam.SetTrackingMode(GameCam.Tracking.LookAtNodeFar, centreCoord);
            if (gameCam.IsPanningCamera)
                yield return gameCam.WhilePanningCamera;
        }

        // The moving loop fades in over 0.5 s while the textures blend.
        movingLoopVolume.Play(0, 1, 0.5f, AnimValue<float>.Curve.EaseInOut);

        mr.GetPropertyBlock(mpb);
        mpb.SetTexture(ShaderPID._StormTex, currentMissionData.stormTextures[lastPhase]);
        mpb.SetTexture(ShaderPID._NextStormTex, currentMissionData.stormTextures[currentPhase]);

        float t = 0;
        // The ratio climbs from 0 toward 1 over transitionTime seconds; at 0.25 s of a 1 s
        // transition, the shader gets 0.25.
        while(t < transitionTime)
        {
            t += Time.deltaTime;
            float ratio = t / transitionTime;
            mpb.SetFloat(ShaderPID._StormTexRatio, ratio);
            mr.SetPropertyBlock(mpb);
            yield return null;
        }
        // After the blend, the target texture becomes _StormTex with ratio 0. The final image
        // stays on screen while the blend is reset for the next transition.
        mpb.SetFloat(ShaderPID._StormTexRatio, 0);
        mpb.SetTexture(ShaderPID._StormTex, currentMissionData.stormTextures[currentPhase]);

        mr.SetPropertyBlock(mpb);
        
        movingLoopVolume.Play(1, 0, 0.5f, AnimValue<float>.Curve.EaseInOut);
    }
}
