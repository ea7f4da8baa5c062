/*
 * Plays a video clip into a render texture through the child VideoPlayer, sized to the clip's
 * aspect ratio. OnLMAwake must run first: it finds the player, records its original scale and
 * hides it. Setup starts a prepare routine that clears the texture, computes the target scale,
 * waits for preparation and returns a WaitWhile. Play then shows the background and restores the
 * scale.
 */
using System.Collections;
using Syvebex.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using UnityEngine.Video;

public class UIVideoPanel : MonoBehaviour
{
	protected VideoPlayer activeVideoPlayer;
	protected Routine prepareRoutine = new Routine(false);

	private GameObject buttonPrompt;
	private Image staticBackground;
	protected Vector3 originalScale;
	private Vector3 targetScale;
	private int videoPlayerIdx;

	public virtual bool isPlaying
	{
		get
		{
			return activeVideoPlayer.isPlaying;
		}
	}

	public bool isPrepared
	{
		get { return activeVideoPlayer.isPrepared; }
	}

	public void OnLMAwake()
	{
		staticBackground = GetComponent<Image>();
		ShowBackground(false);
		activeVideoPlayer = GetComponentInChildren<VideoPlayer>(true);
		originalScale = activeVideoPlayer.transform.localScale;
		activeVideoPlayer.gameObject.SetActive(false);

		OnLMAwakeInternal();
	}

	protected void ShowBackground(bool show)
	{
		if (staticBackground != null)
		{
			staticBackground.enabled = show;
		}
	}

	/// <summary>
	/// Finds the button prompt even when it is inactive, wakes it and hides it; subclasses may
	/// replace this.
	/// </summary>
	protected virtual void OnLMAwakeInternal()
	{
		var buttonPrompt = GetComponentInChildren<UIButtonPrompt>(true);
		buttonPrompt.OnLMAwake();
		this.buttonPrompt = buttonPrompt.gameObject;
		ShowPrompt(false);
	}

	public WaitWhile Setup(VideoClip clip = null, bool loop = false)
	{
		return prepareRoutine.Start(Prepare(clip, loop));
	}

	public void Show(bool show)
	{
		gameObject.SetActive(show);
		if (!show)
		{
			activeVideoPlayer.Stop();
		}
	}

	/// <summary>
	/// The player is held at scale zero and only switched on one frame later; Play is what gives it
	/// its real scale.
	/// </summary>
	protected IEnumerator Prepare(VideoClip clip = null, bool loop = false)
	{
		ClearRenderTexture(activeVideoPlayer.targetTexture);
		activeVideoPlayer.frame = 0;
		targetScale = originalScale;

		if (clip != null)
		{
			// Width is kept and height follows the clip's aspect ratio. For a 1920×1080 clip with
			// an original x of 1, y becomes 1 / 1.778 ≈ 0.5625.
			float aspectRatio = (float)clip.width / (float)clip.height;
			targetScale.y = targetScale.x / aspectRatio;
		}else
		{
			Debug.LogError("Playback Error: Tried to play with null clip!");
			yield break;
		}

		activeVideoPlayer.transform.localScale = Vector3.zero;
		activeVideoPlayer.isLooping = loop;
		activeVideoPlayer.clip = clip;

		yield return null; //One frame wait for scale, then activate to stop glitch

		gameObject.SetActive(true);
		activeVideoPlayer.gameObject.SetActive(true);
		activeVideoPlayer.Prepare();

		// Waits up to about one second of unscaled time for preparation; on timeout it only logs
		// an error, and the routine still ends normally.
		for (float safetyTimer = 1f; !activeVideoPlayer.isPrepared && safetyTimer >= 0f; safetyTimer -= Time.unscaledDeltaTime)
		{
			yield return null;
		}
		if (!activeVideoPlayer.isPrepared)
		{
			Debug.LogError("Video Player timed out when preparing!");
		}

		activeVideoPlayer.frame = 0;
	}

	public void Play()
	{
		ShowBackground(true);
		activeVideoPlayer.transform.localScale = targetScale;
		activeVideoPlayer.Play();
	}

	public virtual void Stop()
	{
		ShowBackground(false);
		activeVideoPlayer.Stop();
		var active = RenderTexture.active;
		activeVideoPlayer.frame = 0;
		ClearRenderTexture(activeVideoPlayer.targetTexture);
	}

	/// <summary>
	/// Releases the texture, makes it the active render target so GL.Clear can wipe colour and
	/// depth to transparent, then restores the previously active target.
	/// </summary>
	private void ClearRenderTexture(RenderTexture renderTextureToClear)
	{
		renderTextureToClear.Release();
		var active = RenderTexture.active;
		RenderTexture.active = renderTextureToClear;
		GL.Clear(true, true, Color.clear);
		RenderTexture.active = active;
	}

	public void ShowPrompt(bool show)
	{
		buttonPrompt.SetActive(show);
	}
}
