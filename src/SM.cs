/*
 * Drives the game's FMOD audio: it owns the ambience, music and character-theme instances, picks
 * music by menu, biome or active bot, and turns gameplay hooks (damage, kills, captures,
 * time-scale changes) into parameter writes on whichever music track is playing. OnLMAwake has to
 * run first, since it registers the time-scale callback and builds the VCA volume animators that
 * OnLateUpdate advances each frame alongside the elimination timer. Event instances handed in by
 * other code go into two dictionaries, keyed by avatar plus event GUID or by string. They are
 * released once stopped, or all at once when a level starts or ends or Cleanup runs. Per-level
 * state such as kill counts and energon milestones is reset in OnLevelStart.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System;

public class SM
{
    private const string SFX_BUS_PATH = "bus:/Submix/SFX";
    private const string VO_BUS_PATH = "bus:/Submix/VO";
    private const string MUSIC_BUS_PATH = "bus:/Submix/Music";

    private FMOD.Studio.EventInstance ambience;
    private FMOD.Studio.EventInstance music;
    private FMOD.Studio.EventInstance characterTheme;
    private FMOD.Studio.EventInstance fastForwardInstance;
    private FMOD.Studio.EventInstance slowTimeInstance;
    private FMOD.Studio.EventInstance pauseTimeInstance;

    /// <summary>
    /// At most one instance per (avatar, event GUID) pair: LinkSFXEventInstance refuses a second
    /// one. Entries leave only through CheckDictForReleasableEvents, after they stop or become
    /// invalid.
    /// </summary>
    private Dictionary<(Avatar, System.Guid), FMOD.Studio.EventInstance> linkedSFX = new Dictionary<(Avatar, System.Guid), FMOD.Studio.EventInstance>(10);
    /// <summary>
    /// Scratch list reused on every prune: keys are collected here and removed after the
    /// dictionary's keys have been enumerated, because removing during enumeration throws.
    /// </summary>
    private List<(Avatar, System.Guid)> linkedSFXToRemove = new List<(Avatar, System.Guid)>(10);
    /// <summary>
    /// String-keyed instances added by TryAddCachedSound; the first instance stored under a key
    /// stays until it is pruned.
    /// </summary>
    private Dictionary<string, FMOD.Studio.EventInstance> cachedSFX = new Dictionary<string, FMOD.Studio.EventInstance>();
    private List<string> cachedSFXToRemove = new List<string>(5);

    /// <summary>
    /// StudioEventEmitters found in the scene at level start; OnLevelEnd stops every one and
    /// empties the list.
    /// </summary>
    private List<FMODUnity.StudioEventEmitter> eventEmitters = new List<FMODUnity.StudioEventEmitter>();
    private List<Actor> aliveActors = new List<Actor>();

    public FMOD.Studio.EventInstance Ambience { get { return ambience; } }
    public FMOD.Studio.EventInstance CharacterTheme { get { return characterTheme; } }


    /// <summary>
    /// Each animator's setter pushes the animated value straight to its VCA. Because of that, a
    /// fade only progresses while OnLateUpdate keeps calling Update on it.
    /// </summary>
    private AnimValue<float> voVolumeAnimValue;
    private AnimValue<float> sfxVolumeAnimValue;
    private AnimValue<float> musicVolumeAnimValue;

    /// <summary>
    /// Built with no setter, so only its timing and completion callbacks matter: they turn
    /// elimination parameters on and then off again.
    /// </summary>
    private AnimValue<float> elimTimer = new AnimValue<float>(null);
    private bool damageTaken = false;

    /// <summary>
    /// Compared in UpdateWarningLayer with HP divided by max HP of a player team's sole surviving
    /// active actor.
    /// </summary>
    public float warningLayerThreshold;
    private bool playerAtLowHealth;
    private int opponentsKilled;
    private bool firstAttackSoundPlayed;

    /// <summary>
    /// One-shot flag per team, read and cleared by CheckEnergonMilestoneHit. It is created in
    /// OnLevelStart, so the milestone methods need a level to have started.
    /// </summary>
    private Dictionary<Team, bool> energonMilestoneHit;

    /// <summary>
    /// Remembered so the range-change sound plays only when the same actor's range changes, not
    /// when a different actor is selected.
    /// </summary>
    private Actor currentMovingActor;
    private int currentMoveRange;
    private Actor lastTargettedActor;

    /// <summary>
    /// Must run before OnLateUpdate, SilenceAllSounds or RestoreAllSounds, because those use the
    /// animators built here. RestoreAllSounds with its default time of 0 brings the VCAs to the
    /// saved settings volumes.
    /// </summary>
    public void OnLMAwake()
    {
        TM.Inst.RegisterForTimeScaleChanged(OnTimeScaleChanged);
        voVolumeAnimValue = new AnimValue<float>(value => FMODUnity.RuntimeManager.GetVCA("vca:/VO").setVolume(value));
        sfxVolumeAnimValue = new AnimValue<float>(value => FMODUnity.RuntimeManager.GetVCA("vca:/SFX").setVolume(value));
        musicVolumeAnimValue = new AnimValue<float>(value => FMODUnity.RuntimeManager.GetVCA("vca:/Music").setVolume(value));
        RestoreAllSounds();
    }

    public void OnMenuChange(UIMenu newMenu)
    {
        switch (newMenu)
        {
            case UIMenu.StartMenu:
                // Menu music restarts only when no valid music instance exists or the current one
                // plays a different event. Returning to the start menu while menu music plays
                // leaves it running. If the description or ID lookup fails, the condition is false
                // and nothing restarts.
                if (!music.isValid() || (music.getDescription(out FMOD.Studio.EventDescription eventDescription) == FMOD.RESULT.OK && eventDescription.getID(out Guid guid) == FMOD.RESULT.OK && guid != CommonSounds.Inst.menuMusic.EventGuid))
                {
                    CreateAndStartMusic(CommonSounds.Inst.menuMusic.EventGuid);
                }
                break;
            default:
                break;
        }
    }

    public void PlayCreditsMusic()
    {
        CreateAndStartMusic(CommonSounds.Inst.creditsMusic.EventGuid);
    }

    public void PauseMusic(bool pause)
    {
        if(!music.isValid())
        {
            Util.ConditionalDebugLog("Cannot pause or resume as music is currently invalid");
            return;
        }

        FMOD.RESULT result;
        result = music.getPaused(out bool isPaused);
        if (result != FMOD.RESULT.OK)
        {
            Util.ConditionalDebugLog("Failed to get paused status for music");
            return;
        }

        // Asking to resume music that is not paused logs and returns. Asking to pause music that
        // is already paused just sets it again.
        if(!pause && !isPaused)
        {
            Util.ConditionalDebugLog("Try to resume music that is not paused");
            return;
        }

        music.setPaused(pause);
    }


    public void OnLevelStart(MissionData currentMission)
    {
        // A mission without valid ambience falls back to the shared default ambience.
        FMODSoundAsset soundAsset = currentMission.MissionAmbience.IsValid ? currentMission.MissionAmbience : CommonSounds.Inst.defaultAmbience;
        ambience = FMODUnity.RuntimeManager.CreateInstance(soundAsset.EventGuid);
        ambience.start();

        switch (currentMission.Biome)
        {
            case Biome.Desert:
                CreateAndStartMusic(CommonSounds.Inst.desertMusic.EventGuid);
                break;
            case Biome.Forest:
                CreateAndStartMusic(CommonSounds.Inst.forestMusic.EventGuid);
                break;
            case Biome.Cybertron:
                CreateAndStartMusic(CommonSounds.Inst.cybertronMusic.EventGuid);
                break;
            case Biome.Suburbs:
            // Suburbs and any biome not listed above both get the suburb music.
            default:
                CreateAndStartMusic(CommonSounds.Inst.suburbMusic.EventGuid);
                break;
        }

        // Goes through SetActiveMusicTrackParameter, which writes only when music or the character
        // theme reports PLAYING or STARTING.
        SetTrackParameter(EventParameter.ThreatLevel.ToString(), 0);
        SetTrackParameter(EventParameter.CutScenes.ToString(), 0);
        SetTrackParameter(EventParameter.WarningLayer.ToString(), 0);

        energonMilestoneHit = new Dictionary<Team, bool>();

        currentMovingActor = null;
        currentMoveRange = 0;

        opponentsKilled = 0;
        firstAttackSoundPlayed = false;
        playerAtLowHealth = false;
        damageTaken = false;

        aliveActors.Clear();
        // Forces every linked and cached instance left from earlier play to stop with fade-out and
        // be released.
        CheckForReleasableEvents(true);

        // Per SetWarningLevel's mapping, false writes 1.0 to WarningLayer.
        SetWarningLevel(false);
        // Appends to the list. OnLevelEnd clears it, so a start without a matching end keeps the
        // earlier emitters as well.
        eventEmitters.AddRange(UnityEngine.Object.FindObjectsOfType<FMODUnity.StudioEventEmitter>());
    }

    /// <summary>
    /// Maps the new scale onto three overlay events, only one of which is wanted at a time: above 1
    /// is fast forward (e.g. 2), between 0 and 1 is slow motion (e.g. 0.5), 0 or below is pause,
    /// and exactly 1 wants none. An overlay no longer wanted gets its end parameter set to 1 rather
    /// than being stopped, so the event can play its own ending.
    /// </summary>
    public void OnTimeScaleChanged(float newTimeScale)
    {
        bool wantFastForward = newTimeScale > 1;
        bool wantSlowMotion = newTimeScale < 1 && newTimeScale > 0;
        bool wantPause = newTimeScale <= 0;
        bool isFastForwarding;
        FMOD.Studio.PLAYBACK_STATE currentPlaybackState;
        // If the state query fails, for example on an instance never created, this counts as not
        // playing, so the first request starts a fresh instance.
        isFastForwarding = fastForwardInstance.getPlaybackState(out currentPlaybackState) == FMOD.RESULT.OK && (currentPlaybackState == FMOD.Studio.PLAYBACK_STATE.PLAYING || currentPlaybackState == FMOD.Studio.PLAYBACK_STATE.STARTING);
        if (isFastForwarding)
        {
            fastForwardInstance.getParameterByName(EventParameter.FastForwardEnd.ToString(), out float fastForwardEnd);
            // An instance already told to end is stopped here. A new fast-forward request then
            // starts a fresh instance instead of reusing the one fading out.
            if (fastForwardEnd == 1)
            {
                isFastForwarding = false;
                fastForwardInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
        }
        if (wantFastForward && !isFastForwarding)
        {
            CommonSounds.Inst.fastForward.TryPlay(out fastForwardInstance);
            fastForwardInstance.setParameterByName(EventParameter.FastForwardEnd.ToString(), 0);
            // .TryPlay() will automatically create but this way is explicit with who has ownership of instance
            fastForwardInstance.release();
        }
        if (!wantFastForward && isFastForwarding)
        {
            fastForwardInstance.setParameterByName(EventParameter.FastForwardEnd.ToString(), 1);
        }
        bool isSlowingDown;
        isSlowingDown = slowTimeInstance.getPlaybackState(out currentPlaybackState) == FMOD.RESULT.OK && (currentPlaybackState == FMOD.Studio.PLAYBACK_STATE.PLAYING || currentPlaybackState == FMOD.Studio.PLAYBACK_STATE.STARTING);
        if (wantSlowMotion && !isSlowingDown)
        {
            CommonSounds.Inst.slowMotion.TryPlay(out slowTimeInstance);
            slowTimeInstance.setParameterByName(EventParameter.SlowTime.ToString(), 0);
            // .TryPlay() will automatically create but this way is explicit with who has ownership of instance
            slowTimeInstance.release();
        }
        if (!wantSlowMotion && isSlowingDown)
        {
            slowTimeInstance.setParameterByName(EventParameter.SlowTime.ToString(), 1);
        }
        bool isPauseGame;
        isPauseGame = pauseTimeInstance.getPlaybackState(out currentPlaybackState) == FMOD.RESULT.OK && (currentPlaybackState == FMOD.Studio.PLAYBACK_STATE.PLAYING || currentPlaybackState == FMOD.Studio.PLAYBACK_STATE.STARTING);
        if (isPauseGame)
        {
            pauseTimeInstance.getParameterByName(EventParameter.PausedGame.ToString(), out float pauseEnd);
            // Same handling as fast forward: a pause instance already ending is stopped, so a new
            // pause starts a fresh one.
            if (pauseEnd == 1)
            {
                isPauseGame = false;
                pauseTimeInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
        }
        if (wantPause && !isPauseGame)
        {
            CommonSounds.Inst.pause.TryPlay(out pauseTimeInstance);
            pauseTimeInstance.setParameterByName(EventParameter.PausedGame.ToString(), 0);
            // .TryPlay() will automatically create but this way is explicit with who has ownership of instance
            pauseTimeInstance.release();
        }
        if (!wantPause && isPauseGame)
        {
            pauseTimeInstance.setParameterByName(EventParameter.PausedGame.ToString(), 1);
        }

    }
    /// <summary>
    /// Lets the first-attack and first-enemy-killed events fire again after a checkpoint reload.
    /// Other level state is not reset here.
    /// </summary>
    public void OnLevelResumeFromCheckpoint()
    {
        opponentsKilled = 0;
        firstAttackSoundPlayed = false;
    }

    public void OnLevelEnd(bool success)
    {
        if (characterTheme.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state) == FMOD.RESULT.OK && state == FMOD.Studio.PLAYBACK_STATE.PLAYING)
        {
            // play the normal music under the music if the character is overriding
            characterTheme.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            characterTheme.release();
            // SetCharacterTheme only stopped the music instance without releasing it, so this
            // restarts that same instance.
            music.start();
        }

        music.setParameterByName(EventParameter.CutScenes.ToString(), 0);
        ambience.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        ambience.release();

        // Applies the outcome's parameter group to the active music track, e.g. success selects
        // MissionSuccess.
        TriggerSoundEvent(success ? SFXEventType.MissionSuccess : SFXEventType.MissionFailed, TrackType.MUSIC);
        // Force-releases every linked and cached instance still alive at level end.
        CheckForReleasableEvents(true);
        SetWarningLevel(false);

        foreach (FMODUnity.StudioEventEmitter eventEmitter in eventEmitters)
        {
            eventEmitter.Stop();
        }
        eventEmitters.Clear();
    }

    /// <summary>
    /// The old music fades out through StopMusic with release false, which also stops the character
    /// theme. Then the field is pointed at the new instance.
    /// </summary>
    private void CreateAndStartMusic(System.Guid guid)
    {
        if(music.isValid())
            StopMusic(FMOD.Studio.STOP_MODE.ALLOWFADEOUT, false);

        music = FMODUnity.RuntimeManager.CreateInstance(guid);
        music.start();
    }

    /// <summary>
    /// Always stops both the music and the character theme; releasing them is optional.
    /// </summary>
    public void StopMusic(FMOD.Studio.STOP_MODE stopMode = FMOD.Studio.STOP_MODE.ALLOWFADEOUT, bool release = true)
    {
        music.stop(stopMode);
        characterTheme.stop(stopMode);
        if (release)
        {
            music.release();
            characterTheme.release();
        }
    }

    /// <summary>
    /// BaseActorType.MAX means no bot theme: the previous theme is dropped and the main music
    /// instance starts again. Any other bot stops the main music without releasing it, so it can be
    /// resumed later, and plays that bot's theme if one exists.
    /// </summary>
    public void SetCharacterTheme(BaseActorType botName)
    {
        // stop the last bots theme regardless
        characterTheme.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        characterTheme.release();

        if (botName == BaseActorType.MAX)
        {
            music.start();
        }
        else
        {
            FMOD.Studio.PLAYBACK_STATE state;
            if (music.getPlaybackState(out state) == FMOD.RESULT.OK && state == FMOD.Studio.PLAYBACK_STATE.PLAYING)
            {
                music.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }
            if (CommonSounds.Inst.TryGetBotTheme(botName, out FMODSoundAsset botTheme) && botTheme.IsValid)
            {
                // play the theme for the bot we've swapped to
                characterTheme = FMODUnity.RuntimeManager.CreateInstance(botTheme.EventGuid);
                characterTheme.start();
            }
            else
            {
                Debug.LogError("No character theme found for " + botName.ToString());
            }
        }
    }

    /// <summary>
    /// Only animators that are animating are advanced. Then finished linked and cached events are
    /// pruned every frame.
    /// </summary>
    public void OnLateUpdate()
    {
        if (elimTimer.IsAnimating)
        {
            AnimValue<float>.Update(elimTimer);
        }

        if (voVolumeAnimValue.IsAnimating)
        {
            AnimValue<float>.Update(voVolumeAnimValue);
        }
        if (sfxVolumeAnimValue.IsAnimating)
        {
            AnimValue<float>.Update(sfxVolumeAnimValue);
        }
        if (musicVolumeAnimValue.IsAnimating)
        {
            AnimValue<float>.Update(musicVolumeAnimValue);
        }

        // check linked sfx / cache sfx for any events that are no longer running, remove them if so
        CheckForReleasableEvents();
    }

    /// <summary>
    /// Convenience method to set the desired parameter on all of the music tracks
    /// </summary>
    public void SetTrackParameter(EventParameter param, float value, TrackType track = TrackType.MUSIC)
    {
        SetTrackParameter(param.ToString(), value, track);
    }

    /// <summary>
    /// Convenience method to set the desired parameter on all of the music tracks
    /// </summary>
    public void SetTrackParameter(string param, float value, TrackType track = TrackType.MUSIC)
    {
        // NONE writes to both ambience and the active music track, MUSIC writes only to music (the
        // default), and AMBIENCE only to ambience.
        switch (track)
        {
            case TrackType.NONE:
                SetAmbienceParameter(param, value);
                SetActiveMusicTrackParameter(param, value);
                break;
            case TrackType.MUSIC:
                SetActiveMusicTrackParameter(param, value);
                break;
            case TrackType.AMBIENCE:
                SetAmbienceParameter(param, value);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Exactly one track receives the value: the main music if it is playing or starting, otherwise
    /// the character theme, otherwise nothing and a log line.
    /// </summary>
    private void SetActiveMusicTrackParameter(string param, float value)
    {
        if (music.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state) == FMOD.RESULT.OK && (state == FMOD.Studio.PLAYBACK_STATE.PLAYING || state == FMOD.Studio.PLAYBACK_STATE.STARTING))
        {
            music.setParameterByName(param, value);
        }
        else if (characterTheme.getPlaybackState(out state) == FMOD.RESULT.OK && (state == FMOD.Studio.PLAYBACK_STATE.PLAYING || state == FMOD.Studio.PLAYBACK_STATE.STARTING))
        {
            characterTheme.setParameterByName(param, value);
        }
        else
        {
            Util.ConditionalDebugLog("Cant set music parameter while music is turned off");
        }
    }

    /// <summary>
    /// Ambience that is not playing or starting is skipped without a log, unlike the music path.
    /// </summary>
    private void SetAmbienceParameter(string param, float value)
    {
        if (ambience.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state) == FMOD.RESULT.OK && (state == FMOD.Studio.PLAYBACK_STATE.PLAYING || state == FMOD.Studio.PLAYBACK_STATE.STARTING))
        {
            ambience.setParameterByName(param, value);
        }
    }

    /// <summary>
    /// Convenience method to trigger a standard sound event that contains a group of required parameters
    /// </summary>
    public void TriggerSoundEvent(SFXEventType eventType, TrackType track = TrackType.MUSIC)
    {
        // An event type with no parameter group in CommonSounds does nothing. Otherwise each
        // stored name/value pair is written to the chosen track.
        if (CommonSounds.Inst.TryGetSFXEventType(eventType, out CommonSounds.SFXEventParameters param))
        {
            foreach (CommonSounds.SFXEventParameterValue paramValue in param.parameterValues)
            {
                SetTrackParameter(paramValue.parameterName, paramValue.value, track);
            }
        }
    }

    public bool DamageTaken { get { return damageTaken; } }

    public int OpponentsToDefeat { get; set; }

    /// <summary>
    /// For player true this pulses EliminationDecepticon, otherwise EliminationAutobot. The
    /// parameter is set to 1 now and back to 0 when elimTimer's animation completes. Threat level
    /// is read and raised on the main music instance only.
    /// </summary>
    public void PlayCapturePointCapturedSting(bool player)
    {
        string trackToSwap = !player ? EventParameter.EliminationAutobot.ToString() : EventParameter.EliminationDecepticon.ToString();
        SetTrackParameter(trackToSwap, 1, TrackType.MUSIC);
        elimTimer.valueCurrent = 1.0f;
        elimTimer.Play(0.0f, 0.1f, AnimValue<float>.Curve.EaseInOut, null, () =>
        {
            SetTrackParameter(trackToSwap, 0, TrackType.MUSIC);
        });

        string threatLevelParam = EventParameter.ThreatLevel.ToString();
        // Raises a low threat level to a floor of 50. For example 30 becomes 50, while 45 is left
        // as is.
        if (music.getParameterByName(threatLevelParam, out float val) == FMOD.RESULT.OK && val < 40.0f)
        {
            music.setParameterByName(threatLevelParam, 50.0f);
        }
    }

    /// <summary>
    /// The first negative HP change since level start or checkpoint triggers the first-attack cue
    /// once. Any non-zero change, up or down, recomputes the warning layer.
    /// </summary>
    public void OnUnitHPModified(Team team, int modification)
    {
        if (!firstAttackSoundPlayed && modification < 0)
        {
            MissionData data = GM.Inst.CurrentMission;
            if (data.useDefaultFirstAttackEvent)
            {
                TriggerSoundEvent(SFXEventType.FirstAttack, TrackType.MUSIC);
            }
            else if (data.firstAttackEventOverrideParams.parameterValues != null)
            {
                foreach (CommonSounds.SFXEventParameterValue parameterValue in data.firstAttackEventOverrideParams.parameterValues)
                {
                    SetTrackParameter(parameterValue.parameter, parameterValue.value, TrackType.MUSIC);
                }
            }
            firstAttackSoundPlayed = true;
        }

        if (modification != 0)
        {
            UpdateWarningLayer();
        }
    }

    /// <summary>
    /// A warning is raised only for a player-controlled team left with exactly one active living
    /// actor whose HP fraction is under warningLayerThreshold. A team with two or more survivors
    /// never raises it.
    /// </summary>
    public void UpdateWarningLayer()
    {
        bool newWarningLayer = false;
        foreach (TeamData teamData in GM.Inst.ReadOnlyTeams)
        {
            if (Util.Is(teamData.team, Team.PlayerControlled) && teamData.IsAlive(State.Active))
            {
                int aliveCount = teamData.NumAliveActors(State.Active);
                if (aliveCount == 0)
                    continue;
                else if (aliveCount == 1)
                {
                    foreach (Actor actor in teamData.Actors)
                    {
                        // The first actor with HP above zero is taken to be the lone survivor, and
                        // the search stops there.
                        if (actor.TryGetAttribute(out AtHP hp, State.Active) && hp.HP > 0)
                        {
                            // OR-ed in so that any qualifying team turns the layer on; nothing in
                            // the loop turns it back off.
                            newWarningLayer |= hp.HP / hp.maxHp < warningLayerThreshold ? true : false;
                            break;
                        }
                    }
                }
            }
            else
                continue;
        }
        SetWarningLevel(newWarningLayer);
    }

    /// <summary>
    /// A player death pulses EliminationAutobot. An enemy death pulses EliminationDecepticon, or
    /// EliminationStingBoss for a commander. The pulse waits for a first elimTimer animation (0 to
    /// 1 over 0.15), sets the parameter to 1, then clears it after a second short animation.
    /// </summary>
    public void OnUnitKilled(bool player, bool isCommander = false)
    {
        string trackToSwap = player ? EventParameter.EliminationAutobot.ToString() : EventParameter.EliminationDecepticon.ToString();
        if (!player)
        {
            if (isCommander)
            {
                trackToSwap = EventParameter.EliminationStingBoss.ToString();
            }

            // Only the first enemy kill of the level or checkpoint can trigger this, and only when
            // the mission enables it.
            if (opponentsKilled == 0 && GM.Inst.CurrentMission.automaticallyTriggerFirstEnemyKilledEvent)
            {
                TriggerSoundEvent(SFXEventType.FirstEnemyKilled, TrackType.MUSIC);
            }
            opponentsKilled++;
        }
        elimTimer.Play(0.0f, 1.0f, 0.15f, AnimValue<float>.Curve.EaseInOut, null, () =>
        {
            SetTrackParameter(trackToSwap, 1, TrackType.MUSIC);
            elimTimer.Play(0.0f, 0.1f, AnimValue<float>.Curve.EaseInOut, null, () =>
            {
                SetTrackParameter(trackToSwap, 0, TrackType.MUSIC);
            });
        });
    }

    /// <summary>
    /// Writes straight to the main music instance whatever its playback state, bypassing
    /// SetTrackParameter's playing check and the character theme.
    /// </summary>
    public void SetWarningLevel(bool on)
    {
        music.setParameterByName("WarningLayer", on ? 0.0f : 1.0f);
    }

    /// <summary>
    /// Returns false and keeps the existing entry when the key is taken. The caller still holds the
    /// instance it passed in.
    /// </summary>
    public bool TryAddCachedSound(string key, FMOD.Studio.EventInstance instance)
    {
        if (cachedSFX.ContainsKey(key))
        {
            return false;
        }
        cachedSFX[key] = instance;
        return true;
    }

    public bool TryGetCachedInstance(string key, out FMOD.Studio.EventInstance instance)
    {
        return cachedSFX.TryGetValue(key, out instance);
    }

    /// <summary>
    /// Pruning first keeps a finished instance under the same key from blocking the new one. On a
    /// live duplicate, the incoming instance is stopped immediately and not stored.
    /// </summary>
    public void LinkSFXEventInstance(Avatar avatar, System.Guid eventGuid, FMOD.Studio.EventInstance instance)
    {
        CheckForReleasableEvents();
        if(linkedSFX.TryGetValue((avatar, eventGuid), out FMOD.Studio.EventInstance currentInstance))
        {
            instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            Debug.LogError("STOPING Linked SFX attempt, matching instance already exists!", avatar);
            return;
        }
        linkedSFX[(avatar, eventGuid)] = instance;
    }

    public void CheckForReleasableEvents(bool forceRelease = false)
    {
        CheckDictForReleasableEvents(linkedSFX, linkedSFXToRemove, forceRelease);
        CheckDictForReleasableEvents(cachedSFX, cachedSFXToRemove, forceRelease);
    }

    private void CheckDictForReleasableEvents<T>(Dictionary<T, FMOD.Studio.EventInstance> eventDict, List<T> toRemove, bool forceRelease)
    {
        foreach (T key in eventDict.Keys)
        {
            FMOD.Studio.EventInstance instance = eventDict[key];
            // An invalid handle, a failed state query or a STOPPED state all mean the instance is
            // finished: it is released and queued for removal.
            if (instance.Equals(null) || !instance.isValid() || instance.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE linkedInstanceState) != FMOD.RESULT.OK || linkedInstanceState == FMOD.Studio.PLAYBACK_STATE.STOPPED)
            {
                instance.release();
                toRemove.Add(key);
            }
            else if (forceRelease && linkedInstanceState != FMOD.Studio.PLAYBACK_STATE.STOPPED)
            {
                instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                instance.release();
                toRemove.Add(key);
            }
        }

        foreach (T key in toRemove)
        {
            eventDict.Remove(key);
        }
        toRemove.Clear();
    }

    /// <summary>
    /// Force-releases every tracked instance, clears both dictionaries and skips the VO line that
    /// is currently playing.
    /// </summary>
    public void Cleanup()
    {
        CheckForReleasableEvents(forceRelease:true);
        linkedSFX.Clear();
        cachedSFX.Clear();
        CommonVO.Inst.SkipCurrentVO();
    }

    /// <summary>
    /// Prunes first, so an instance that has already stopped is never handed back.
    /// </summary>
    public bool TryGetEventInstance(Avatar avatar, System.Guid eventGuid, out FMOD.Studio.EventInstance instance)
    {
        CheckForReleasableEvents();
        return linkedSFX.TryGetValue((avatar, eventGuid), out instance);
    }

    /// <summary>
    /// One-shot read: a true flag is returned once and reset to false, so a second call returns
    /// false until SetEnergonMilestoneHit sets it again.
    /// </summary>
    public bool CheckEnergonMilestoneHit(Team team)
    {
        if (energonMilestoneHit.TryGetValue(team, out bool milestoneHit) && milestoneHit)
        {
            energonMilestoneHit[team] = false;
            return true;
        }
        return false;
    }

    public void SetEnergonMilestoneHit(Team team, bool hit)
    {
        if (!energonMilestoneHit.ContainsKey(team))
        {
            energonMilestoneHit.Add(team, false);
        }
        energonMilestoneHit[team] = hit;
    }

    /// <summary>
    /// A different actor just records its range. For the same actor, the sound plays only when both
    /// the old and new ranges are positive, e.g. 3 to 5 plays, 0 to 5 is recorded silently.
    /// </summary>
    public void SetMovementActorAndRange(Actor moveActor, int range)
    {
        if (moveActor != currentMovingActor)
        {
            currentMovingActor = moveActor;
            currentMoveRange = range;
        }
        else
        {
            if (currentMoveRange != range)
            {
                if (currentMoveRange > 0 && range > 0)
                {
                    CommonSounds.Inst.movementRangeChange.TryPlay();
                }
                currentMoveRange = range;
            }
        }
    }

    /// <summary>
    /// Plays the aim sound on any change of target, including to or from null. Aiming at the same
    /// actor again returns false without a sound.
    /// </summary>
    public bool TryPlayTargetActor(Actor targetActor)
    {
        bool started = false;
        if (targetActor != lastTargettedActor)
        {
            CommonSounds.Inst.aimedAtTarget.TryPlay();
            lastTargettedActor = targetActor;
            started = true;
        }
        return started;
    }

    /// <summary>
    /// Inside this method, music names the bool parameter, not the music field. Each selected VCA
    /// fades linearly from its current volume to 0 over time after delay. A VCA whose volume can't
    /// be read is left alone.
    /// </summary>
    public void SilenceAllSounds(bool music = true, bool vo = true, bool sfx = true, float time = 0.0f, float delay = 0.0f)
    {
        FMOD.Studio.VCA vca;
        if (music)
        {
            vca = FMODUnity.RuntimeManager.GetVCA("vca:/Music");
            if (vca.getVolume(out float volume) == FMOD.RESULT.OK)
            {
                musicVolumeAnimValue.Play(volume, 0.0f, time, AnimValue<float>.Curve.Linear, delay: delay);
            }
        }

        if (vo)
        {
            vca = FMODUnity.RuntimeManager.GetVCA("vca:/VO");
            if (vca.getVolume(out float volume) == FMOD.RESULT.OK)
            {
                voVolumeAnimValue.Play(volume, 0.0f, time, AnimValue<float>.Curve.Linear, delay: delay);
            }
        }

        if (sfx)
        {
            vca = FMODUnity.RuntimeManager.GetVCA("vca:/SFX");
            if (vca.getVolume(out float volume) == FMOD.RESULT.OK)
            {
                sfxVolumeAnimValue.Play(volume, 0.0f, time, AnimValue<float>.Curve.Linear, delay: delay);
            }
        }
    }

    /// <summary>
    /// Fades each VCA from its current volume to the saved settings volume. With the default time
    /// of 0 the change takes effect on the next animator update.
    /// </summary>
    public void RestoreAllSounds(float time = 0.0f, float delay = 0.0f)
    {
        SaveDataSettings settingsSaveData = SLM.Inst.GetSettingsSaveData();

        FMOD.Studio.VCA vca = FMODUnity.RuntimeManager.GetVCA("vca:/Music");
        if (vca.getVolume(out float volume) == FMOD.RESULT.OK)
        {
            musicVolumeAnimValue.Play(volume, settingsSaveData.musicVolume, time, AnimValue<float>.Curve.Linear, delay: delay);
        }

        vca = FMODUnity.RuntimeManager.GetVCA("vca:/VO");
        if (vca.getVolume(out volume) == FMOD.RESULT.OK)
        {
            voVolumeAnimValue.Play(volume, settingsSaveData.voVolume, time, AnimValue<float>.Curve.Linear, delay: delay);
        }

        vca = FMODUnity.RuntimeManager.GetVCA("vca:/SFX");
        if (vca.getVolume(out volume) == FMOD.RESULT.OK)
        {
            sfxVolumeAnimValue.Play(volume, settingsSaveData.sfxVolume, time, AnimValue<float>.Curve.Linear, delay: delay);
        }
    }

    public void SetPauseState(bool pause)
    {
        // The bus lookup throws when the path is unknown. The exception is only logged, so VO
        // still gets paused below.
        try
        {
            FMOD.Studio.Bus bus = FMODUnity.RuntimeManager.GetBus("bus:/SubMix/SFX");
            bus.setPaused(pause);
        }
        catch (FMODUnity.BusNotFoundException ex)
        {
            Debug.LogError(ex);
        }
        CommonVO.Inst.SetPauseState(pause);
    }
}
