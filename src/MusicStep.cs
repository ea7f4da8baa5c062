/*
 * Applies one music change chosen by stepType. The five handled changes are setting a track
 * parameter, switching to a character theme, triggering a sound event, returning to biome music,
 * and stopping music, each done through GM.Inst.SM. StartInternal and SkipInternal both go through
 * UpdateMusic, so a skipped step still leaves the music as the step would have set it.
 * EvaluateInternal then completes the step on its first call. The ShowIf predicates only decide
 * which serialized fields the inspector shows for the selected type.
 */
using FMOD.Studio;
using NaughtyAttributes;
using UnityEngine;

/// <summary>
/// Simple mission step to play a sound event for an FMOD track
/// Sends a sound event to the music track
/// </summary>
public class MusicStep : MissionStep {

    /// <summary>
    /// MAX has no case in UpdateMusic, so a step left on it reaches the default branch, which only
    /// logs.
    /// </summary>
    public enum MusicStepType {
        PARAMETER,
        TRACK_CHANGE,
        TRIGGER_EVENT,
        PLAY_BIOME_MUSIC,
        STOP_MUSIC,

        MAX
    }

    [SerializeField]
    private MusicStepType stepType;
    [SerializeField]
    [ShowIf("ShowParameter")]
    private EventParameter parameterName;
    [SerializeField]
    [ShowIf("ShowParameter")]
    private float parameterValue;

    [SerializeField]
    [ShowIf("ShowTrackType")]
    private TrackType track = TrackType.MUSIC;

    [SerializeField]
    [ShowIf("ShowTriggerEvent")]
    private SFXEventType sfxEventToTrigger;

    [SerializeField, ShowIf("ShowTrackChange"), Tooltip("Set to MAX to return to default music")]
    private BaseActorType character;

    [SerializeField]
    [ShowIf("ShowStopMode")]
    private FMOD.Studio.STOP_MODE stopMode;

    #region Tweaks

    /// <summary>
    /// Tweaks to UI elements for gameplay/menus.
    /// </summary>
    public override bool IsGameplay()
    { return false; }

    #endregion

    bool ShowParameter() => stepType == MusicStepType.PARAMETER;
    bool ShowTrackChange() => stepType == MusicStepType.TRACK_CHANGE;
    bool ShowTriggerEvent() => stepType == MusicStepType.TRIGGER_EVENT;
    /// <summary>
    /// The track is read only by the parameter and trigger cases, so it stays hidden for the other
    /// types.
    /// </summary>
    bool ShowTrackType() => ShowTriggerEvent() || ShowParameter();
    bool ShowStopMode() => stepType == MusicStepType.STOP_MUSIC;

    /// <summary>
    /// Doesn't actually block anything - just used to play a sound event
    /// </summary>
    public override bool IsBlocking()
    { return false; }

    protected override void StartInternal() {
        UpdateMusic();
    }

    protected override void EvaluateInternal()  {
        OnComplete();
    }

    protected override void SkipInternal() {        
        // When GM.Inst is null, the skip leaves the music untouched; StartInternal calls
        // UpdateMusic with no such check.
        if (GM.Inst == null) {
            return;
        }
        UpdateMusic();
    }

    void UpdateMusic() {
        switch (stepType) {
            case MusicStepType.PARAMETER:
                // parameterName is an enum and is passed by its name string.
                GM.Inst.SM.SetTrackParameter(parameterName.ToString(), parameterValue, track);
                break;

            case MusicStepType.TRACK_CHANGE:
                GM.Inst.SM.SetCharacterTheme(character);
                break;
            case MusicStepType.TRIGGER_EVENT:
                GM.Inst.SM.TriggerSoundEvent(sfxEventToTrigger, track);
                break;
            case MusicStepType.PLAY_BIOME_MUSIC:
                // Biome music is selected by passing BaseActorType.MAX as the character, the same
                // value the character tooltip gives for returning to default music.
                GM.Inst.SM.SetCharacterTheme(BaseActorType.MAX);
                break;
            case MusicStepType.STOP_MUSIC:
                GM.Inst.SM.StopMusic(stopMode, false);
                break;
            default:
                Util.ConditionalDebugLog("Invalid music step detected");
                break;
        }
    }

    /// <summary>
    /// Get the string description of a music step.
    /// </summary>
    public override string ToString() {
        switch (stepType) {
            case MusicStepType.PARAMETER:
                return $"Music:  Parameter {parameterName} -> {parameterValue} for track: {track}";
            case MusicStepType.TRACK_CHANGE:
                return $"Music: change track to: {character}";
            case MusicStepType.TRIGGER_EVENT:
                return "Music: Trigger " + sfxEventToTrigger.ToString() + " on track: " + track.ToString();
            case MusicStepType.STOP_MUSIC:
                return "Music: Stop any currently-playing music";
            case MusicStepType.PLAY_BIOME_MUSIC:
                return "Music: Play Biome track";
            default:
                return "Music step not set up";
        }
    }

}
