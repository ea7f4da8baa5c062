/*
 * Inspector-serialized settings for previewing an animation clip on a target together with timed
 * visual effects and sounds. Each VfxData and SfxData entry carries its own timing values and a
 * last-sample time, and a master clock and total duration sit at the outer level. The class
 * declares only fields, so the preview logic that reads them lives elsewhere.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimPreview : MonoBehaviour
{
	[System.Serializable]
	public class VfxData
	{
		[HideInInspector] public string editorName;
		public GameObject vfxHandler;
		public float time;
		public float delay;
		public float endTime;
		public bool forceLoop;
		/// <summary>
		/// Hidden from the Inspector and starts as an empty list rather than null.
		/// </summary>
		[HideInInspector] public List<ParticleSystem> particles = new List<ParticleSystem>();

		public bool isProjectile;
		public Vector3 velocity;
		public Vector3 startPos;

		[HideInInspector] public float maxDur;
		[HideInInspector] public float lastSampleTime;
		public Gradient alphaGradient;
	}

	[System.Serializable]
	public class SfxData
	{
		[HideInInspector] public string editorName;
		public FMODSoundAsset sound;
		public float delay;

		[HideInInspector] public float lastSampleTime;
	}

	public GameObject target;
	public AnimationClip previewClip;
	public List<VfxData> vfxData = new List<VfxData>();
	public List<SfxData> sfxData = new List<SfxData>();
	public float playbackSpeed = 1f;
	public float animDelay;
	public float animTime;
	public bool forceAnimLoop;
	public float masterTime;
	public float lastMasterTime;
	public bool playAll;
	public bool loop;
	public float maxVfxDuration;
	public float totalDuration;
}
