/*
 * Plays localised FMOD voice-over for integer dialogue keys. Initialise copies the serialized
 * VOClip list into the voClips dictionary. Each key there maps to one FMODSoundAsset per VO
 * language, and currentVOIdx picks the language; the language-changed callback refreshes it.
 * Dialogue and barks are tracked in two separate event handles, which the pause, skip, query and
 * clear methods act on.
 */
using FMOD.Studio;
using FMODUnity;
using NaughtyAttributes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using static UnityEngine.Debug;

[CreateAssetMenu(fileName = "CommonVO", menuName = "RID/Tools/Common VO", order = 1)]
public class CommonVO : CommonBase<CommonVO>
{
	public const string FMOD_DIALOGUE_PATH = "event:/VO/Dialog/";
	public const string FMOD_BARK_PATH = "event:/VO/Bark/";

	public bool IsValid { get => serializedClips != null; }

	[SerializeField, LocalisationKey] private int currentKey;
	[SerializeField] private List<FMODSoundAsset> currentClips;

	public Dictionary<int, List<FMODSoundAsset>> voClips;
	[SerializeField] private List<VOClip> serializedClips;

	private FMOD.Studio.EventInstance activeEvent;
	private FMOD.Studio.EventInstance activeBark;

	private int currentVOIdx;


	protected override void Initialise()
	{
		base.Initialise();

		if(serializedClips == null)
		{
			LogError("SERIALIZED CLIPS WAS NULL, VO DATA IS MISSING!");
		}

		// Rebuilds when the dictionary is missing or holds fewer entries than the serialized list.
		if (voClips == null || voClips.Count < serializedClips.Count)
		{
			BuildVODictionary();
		}

		UpdateVOIdx();
		LCM.Inst.RegisterLanguageChangedCallback(UpdateVOIdx);
	}

	private void UpdateVOIdx()
	{
		// Falls back to index 0 when CommonLanguage has no instance.
		currentVOIdx = CommonLanguage.Inst?.GetCurrentVOIdx() ?? 0;
	}

	public void SetPauseState(bool pause)
	{
		if (activeEvent.isValid())
		{
			activeEvent.setPaused(pause);
		}
		if (activeBark.isValid())
		{
			activeBark.setPaused(pause);
		}
	}

	private void BuildVODictionary()
	{
		voClips = new Dictionary<int, List<FMODSoundAsset>>(serializedClips.Count);

		for(int i = 0; i < serializedClips.Count; i++)
		{
			VOClip clip = serializedClips[i];
			// Add throws on a repeated dialogueKey, so each serialized key must be unique.
			voClips.Add(clip.dialogueKey, clip.soundAssets);
		}
	}

	public bool TryPlayVOClip(int dialogueKey)
	{
		bool played = false;

		if (RuntimeManager.AnyBankLoading()) { return false; }

		if (voClips.TryGetValue(dialogueKey, out List<FMODSoundAsset> clips))
		{
			// Each clip list needs at least currentVOIdx + 1 entries or the indexer throws.
			FMODSoundAsset voAsset = clips[currentVOIdx];

			if (voAsset.IsValid)
			{
				SkipCurrentVO();
				activeEvent = RuntimeManager.CreateInstance(voAsset.EventGuid);
				activeEvent.start();
				played = true;
			}
			else
			{
				activeEvent.release();
			}
		}
		else
		{
			activeEvent.release();
		}

		return played;
	}


	public bool TryPlayBark(int dialogueKey, Actor actor, bool forceBark = false)
	{
		bool played = false;

		if (CM.Inst.IsPlaying || RuntimeManager.AnyBankLoading()) { return false; }

		if (forceBark)
		{
			activeBark.stop(STOP_MODE.ALLOWFADEOUT);
		}

		if (activeBark.getPlaybackState(out var state) == FMOD.RESULT.OK)
		{
			// A fade-out stop can leave the bark playing or sustaining. A forced bark therefore
			// stops it again here, and a normal bark gives up rather than overlap it.
			if (state == PLAYBACK_STATE.SUSTAINING || state == PLAYBACK_STATE.PLAYING)
			{
				if (forceBark)
				{
					activeBark.stop(STOP_MODE.ALLOWFADEOUT);
				}
				else
				{
					return false;
				}
			}
		}

		// Released before TryPlay writes the new instance into activeBark through its out
		// parameter.
		activeBark.release();

		if (voClips.TryGetValue(dialogueKey, out List<FMODSoundAsset> clips))
		{
			FMODSoundAsset voAsset = clips[currentVOIdx];

			if (voAsset.IsValid)
			{
				played = voAsset.TryPlay(out activeBark, actor.ActiveState.coord, float.NegativeInfinity, actor.gameObject);
			}
			else
			{
				LCM.Inst.GetLocalisedText(dialogueKey);
			}
		}

		return played;
	}

	public void SkipCurrentVO()
	{
		if (activeEvent.isValid())
		{
			activeEvent.stop(STOP_MODE.IMMEDIATE);
			activeEvent.release();
		}
	}

	public bool IsVOValid()
	{
		return activeEvent.isValid();
	}

	public bool IsCurrentVOPlaying()
	{
		// Only the PLAYING state counts; STARTING, SUSTAINING and STOPPING return false.
		if (activeEvent.isValid() && activeEvent.getPlaybackState(out var state) == FMOD.RESULT.OK)
		{
			if (state == PLAYBACK_STATE.PLAYING)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Calls compile away unless CS_DEBUG is defined. When they run, pitch follows Time.timeScale,
	/// so a scale of 0.5 halves it.
	/// </summary>
	[System.Diagnostics.Conditional("CS_DEBUG")]
	public void UpdateVOPitch()
	{
		if (activeEvent.isValid())
		{
			activeEvent.setPitch(Time.timeScale);
		}
	}

	public void ClearActiveBark()
	{
		activeBark.stop(STOP_MODE.ALLOWFADEOUT);
		activeBark.release();
	}
}
