/*
 * Per-clip animation settings, with event frames in the clip. Validate clamps the exit and blend
 * times and turns each event's frame into a time in seconds. The two lookup methods scan the
 * events array from the start, and TryGetAnimationEvent returns only the first event of a type.
 */
using UnityEngine;

[System.Serializable]
public class AnimationInfo
{
	public bool autoSmoothGridRotation = true;

	public AnimationClip clip;
	public AvatarMask avatarMask;
	public FMODSoundAsset soundFX;

	public float normalizedExitTime = 0.9f;
	public float transitionOutTime = 0.1f;
	public AnimationEvent[] animationEvents;

	public virtual void Validate()
	{
		normalizedExitTime = Mathf.Clamp01(normalizedExitTime);
		if (clip != null && animationEvents != null)
		{
			// Rounding first keeps float noise from pushing the ceiling up a frame: at 30 fps a
			// length of 1.0333 becomes 31.0 and gives 31 frames, not 32.
			float actualClipLength = (float)System.Math.Round(clip.length, 3); // Max out at 3 decimals

			// This clamp and the event pass below run only when both clip and animationEvents are
			// set.
			transitionOutTime = Mathf.Clamp(transitionOutTime, 0.001f, clip.length);
			int endOfClipFrame = Mathf.CeilToInt(clip.frameRate * actualClipLength);
			for (int i = 0; i < animationEvents.Length; i++)
			{
				int eventFrame = animationEvents[i].eventFrame;
				if (eventFrame < endOfClipFrame && eventFrame >= 0)
				{
					// At 30 fps and 1.0333 s, frame 15 maps to 15 / 31 * 1.0333 = 0.5 s.
					animationEvents[i].eventTime = eventFrame / (float)endOfClipFrame * clip.length;

				}
				else
				{
					// Out-of-range frames are only moved here, so their eventTime is recomputed on
					// the next Validate call.
					animationEvents[i].eventFrame = eventFrame < 0 ? 1 : endOfClipFrame - 1;
				}
			}
		}
	}

	public bool TryGetAnimationEvent(AnimationEventType type, out AnimationEvent animEvent)
	{
		for (int i = 0; i < animationEvents.Length; i++)
		{
			if (animationEvents[i].eventType == type)
			{
				animEvent = animationEvents[i];
				return true;
			}
		}
		animEvent = default(AnimationEvent);
		return false;
	}

	public int GetNumberOfEventType(AnimationEventType type)
	{
		int eventCount = 0;
		for (int i = 0; i < animationEvents.Length; i++)
		{
			if (animationEvents[i].eventType == type)
			{
				eventCount++;
			}
		}

		return eventCount;
	}
}
