/*
 * Plays a serialised list of video clips one after another, setting a background and foreground
 * sprite and colour for each clip. A single routine drives the whole sequence, so isPlaying stays
 * true between clips, and stopping the routine ends the sequence. Awake registers the panel in the
 * static Inst and applies the first clip's background, so the list must hold at least one clip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;

public class UIVideoIntroPanel : UIVideoPanel
{
	public static UIVideoIntroPanel Inst { get; private set; }

	[SerializeField] private List<ClipInfo> clipInfos = new List<ClipInfo>();
	[SerializeField] private Sprite defaultBackgroundTexture;
	[SerializeField] private Image background;
	[SerializeField] private Image foreground;

	private Routine clipRoutine = new Routine(false);

	public override bool isPlaying
	{
		get { return clipRoutine.IsRunning; }
	}

	[Serializable]
	private struct ClipInfo
	{
		public UnityEngine.Video.VideoClip clip;
		public Color backgroundColor;
		public Sprite backgroundTexture;
	}

	/// <summary>
	/// Replaces the base setup rather than extending it, so no button prompt is looked up here.
	/// </summary>
	protected override void OnLMAwakeInternal()
	{
		Inst = this;
		InitialiseBackground(clipInfos[0]);
	}

	/// <summary>
	/// The returned WaitWhile lets a caller yield until the whole sequence has finished.
	/// </summary>
	public WaitWhile PlayClips()
	{
		return clipRoutine.Start(ClipRoutine());
	}

	public override void Stop()
	{
		if (clipRoutine.IsRunning)
		{
			clipRoutine.Stop(true);
		}
		activeVideoPlayer.Stop();
	}

	public void SetPlaybackSpeed(float speed)
	{
		activeVideoPlayer.playbackSpeed = speed;
	}

	private IEnumerator ClipRoutine()
	{
		for (int i = 0; i < clipInfos.Count; i++)
		{
			var clip = clipInfos[i];

			// For each clip the player is shrunk to zero, its preparation is waited on, the
			// background is applied, and playback runs until the player stops, after which the
			// player object is switched off.
			activeVideoPlayer.transform.localScale = Vector3.zero;
			yield return Setup(clip.clip);
			InitialiseBackground(clip);
			Play();

			while (activeVideoPlayer.isPlaying)
			{
				yield return null;
			}
			activeVideoPlayer.gameObject.SetActive(false);
		}
	}

	private void InitialiseBackground(ClipInfo clip)
	{
		// A clip without its own texture uses the default one. The foreground copies the sprite
		// and colour with alpha 0, so it starts invisible.
		background.sprite = clip.backgroundTexture == null ? defaultBackgroundTexture : clip.backgroundTexture;
		background.color = clip.backgroundColor;
		foreground.sprite = background.sprite;
		foreground.color = background.color.RepA(0f);
	}
}
