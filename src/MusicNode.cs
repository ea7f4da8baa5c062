/*
 * Performs one music or sound change as a cutscene step, chosen by stepType. The step can set a
 * track parameter, change the character theme, trigger a sound event, play the biome music or stop
 * the music. The Show methods decide which serialized fields the inspector displays for the chosen
 * step. Running applies the change and holds for blockingTime, while skipping applies it without
 * waiting, with one exception.
 */
using UnityEngine;
using NaughtyAttributes;

public class MusicNode : CutsceneNode
{
    [SerializeField]
    private float blockingTime;

    [SerializeField]
    private MusicStep.MusicStepType stepType;
    [SerializeField]
    [ShowIf("ShowTrackType")]
    private TrackType track = TrackType.MUSIC;
    [SerializeField]
    [ShowIf("ShowParameter")]
    private EventParameter parameterName;
    [SerializeField]
    [ShowIf("ShowParameter")]
    private float parameterValue;
    [SerializeField]
    [ShowIf("ShowTriggerEvent")]
    private SFXEventType sfxEventToTrigger;
    [SerializeField]
    [ShowIf("ShowTrackChange")]
    [Tooltip("Set to MAX to return to default music")]
    private BaseActorType character;
    [SerializeField]
    [ShowIf("ShowStopMode")]
    private FMOD.Studio.STOP_MODE stopMode;
    [SerializeField]
    private bool playBCSStingsOnSkip;

    /// <summary>
    /// These are the inspector visibility predicates named by the ShowIf attributes above. The
    /// track field shows for both parameter and trigger steps.
    /// </summary>
    private bool ShowParameter()
    {
        return stepType == MusicStep.MusicStepType.PARAMETER;
    }

    private bool ShowTrackChange()
    {
        return stepType == MusicStep.MusicStepType.TRACK_CHANGE;
    }

    private bool ShowTriggerEvent()
    {
        return stepType == MusicStep.MusicStepType.TRIGGER_EVENT;
    }

    private bool ShowTrackType()
    {
        return ShowTriggerEvent() || ShowParameter();
    }

    private bool ShowStopMode()
    {
        return stepType == MusicStep.MusicStepType.STOP_MUSIC;
    }

    public override void Skip()
    {
        if (GM.Inst == null)
        {
            return;
        }

        // Skipping a BCSStings parameter step leaves the music untouched unless
        // playBCSStingsOnSkip is set.
        if (stepType == MusicStep.MusicStepType.PARAMETER && parameterName == EventParameter.BCSStings && !playBCSStingsOnSkip)
            return;

        UpdateMusic();
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        if (GM.Inst == null)
        {
            yield break;
        }

        UpdateMusic();

        // Holds the node only as far as the caller waits on it; a non-blocking node's caller has
        // already moved on.
        yield return NodeRoutine.WaitForSeconds(blockingTime);
    }

    private void UpdateMusic()
    {
        switch (stepType)
        {
            case MusicStep.MusicStepType.PARAMETER:
                // Passes the parameter enum's name as the parameter string.
                GM.Inst.SM.SetTrackParameter(parameterName.ToString(), parameterValue, track);
                break;
            case MusicStep.MusicStepType.TRACK_CHANGE:
                // PLAY_BIOME_MUSIC below goes through this same call, with BaseActorType.MAX.
                GM.Inst.SM.SetCharacterTheme(character);
                break;
            case MusicStep.MusicStepType.TRIGGER_EVENT:
                GM.Inst.SM.TriggerSoundEvent(sfxEventToTrigger, track);
                break;
            case MusicStep.MusicStepType.PLAY_BIOME_MUSIC:
                GM.Inst.SM.SetCharacterTheme(BaseActorType.MAX); //play the biome music
                break;
            case MusicStep.MusicStepType.STOP_MUSIC:
                GM.Inst.SM.StopMusic(stopMode);
                break;
            default:
                // An unhandled step type only produces a conditional debug log.
                Util.ConditionalDebugLog("Invalid music step detected");
                break;
        }
    }

    public override string LocalToString()
    {
        // Each label names only the fields that matter for its step type.
        switch (stepType)
        {
            case MusicStep.MusicStepType.PARAMETER:
                return string.Format("Music:  Parameter {0} -> {1} for track: {2}", parameterName, parameterValue, track.ToString());
            case MusicStep.MusicStepType.TRACK_CHANGE:
                return string.Format("Music: change track to: {0}", character);
            case MusicStep.MusicStepType.TRIGGER_EVENT:
                return "Music: Trigger " + sfxEventToTrigger.ToString() + " on track: " + track.ToString();
            case MusicStep.MusicStepType.STOP_MUSIC:
                return "Music: Stop any currently-playing music";
            case MusicStep.MusicStepType.PLAY_BIOME_MUSIC:
                return "Music: Play Biome track";
            default:
                return "Music step not set up";
        }
    }
}
