/*
 * Play-mode tool that renders each particle effect under the Particles resources path at a list of
 * elapsed times, saving one PNG contact sheet per effect. Start gathers each prefab's type and
 * whether it uses trails, and prepares the output folder. StartSnapshotting launches
 * SnapshottingRoutine, which spawns each effect in turn, renders the camera into one RenderTexture
 * per interval and copies those textures into a grid. Effects with trails are moved from
 * lerpPointA to lerpPointB by LerpPFX while the camera follows.
 */
using System.Collections.Generic;
using NaughtyAttributes;
using TMPro;
using UnityEngine;

public class PFXSnapshot : MonoBehaviour
{
	private int renderTextureWidth = 640;
	private int renderTextureHeight = 360;

	private const int SNAPSHOTS_PER_ROW = 3;

	private Transform[] currentPFXTransforms;

	[SerializeField] private Transform pfxPoint;
	[SerializeField] private Transform lerpPointA;
	[SerializeField] private Transform lerpPointB;

	[SerializeField] private TMP_Text timeText;
	[SerializeField] private TMP_Text editorText;

	[SerializeField] private float[] snapshotIntervals = new float[0];
	private List<ParticleType> pfxTypes = new List<ParticleType>();
	private List<bool> hasTrail = new List<bool>();
	private List<RenderTexture> renderTextures = new List<RenderTexture>();
	private string folder = "{0}/PFXSnapshots/";
	private int pfxIdx = 0;
	private int intervalIdx = 0;

	private Routine snapshottingRoutine = new Routine(false);
	private Routine lerpPFX = new Routine(false);

	private Camera mainCam;
	private void Start()
	{
		ParticlePrefab[] prefabs = Resources.LoadAll<ParticlePrefab>("Particles");
		for (int i = 0; i < prefabs.Length; i++)
		{
			pfxTypes.Add(prefabs[i].particleType);

			// An effect counts as having trails if any particle system's trails module is on or
			// any separate TrailRenderer exists.
			var systems = prefabs[i].GetComponentsInChildren<ParticleSystem>(true);
			bool hasTrailRenderer = false;
			foreach (var system in systems)
			{
				if (system.trails.enabled)
				{
					hasTrailRenderer = true;
					break;
				}
			}

			if(!hasTrailRenderer)
			{
				hasTrailRenderer = prefabs[i].GetComponentsInChildren<TrailRenderer>(true).Length > 0;
			}

			hasTrail.Add(hasTrailRenderer);
		}

		mainCam = Camera.main;

		string projectPath = Application.dataPath;
		// Application.dataPath ends in "/Assets", which is seven characters, so this leaves the
		// project root and the sheets are saved beside the Assets folder.
		projectPath = projectPath.Remove(projectPath.Length - 7, 7);
		folder = string.Format(folder, projectPath);
		if (!System.IO.Directory.Exists(folder))
		{
			System.IO.Directory.CreateDirectory(folder);
		}
	}

	[Button("START!")]
	public void StartSnapshotting()
	{
		if (!Application.isPlaying)
		{
			Debug.LogError("Run in Play mode!");
			return;
		}

		if (snapshotIntervals.Length == 0)
		{
			Debug.LogError("There are no time intervals specified!");
			return;
		}

		// A second press while the routine is running is ignored.
		if (!snapshottingRoutine.IsRunning)
		{
			pfxIdx = 0;
			snapshottingRoutine.Start(SnapshottingRoutine());
		}
	}

	public System.Collections.IEnumerator SnapshottingRoutine()
	{
		float startTime = Time.realtimeSinceStartup;

		// Effects run five times faster; realtimeSinceStartup measures the total run unaffected by
		// this.
		Time.timeScale = 5;

		renderTextures.Clear();
		foreach (float interval in snapshotIntervals)
		{
			renderTextures.Add(new RenderTexture(renderTextureWidth, renderTextureHeight, 24));
		}

		int rowsNeeded = snapshotIntervals.Length / SNAPSHOTS_PER_ROW;
		// Ceiling division: 7 intervals at 3 per row give 2 + 1 = 3 rows, a 1920 by 1080 sheet.
		rowsNeeded += (snapshotIntervals.Length % SNAPSHOTS_PER_ROW) > 0 ? 1 : 0;

		Rect readRect = new Rect(0, 0, renderTextureWidth, renderTextureHeight);

		Texture2D screenShot = new Texture2D(renderTextureWidth * Mathf.Min(snapshotIntervals.Length, SNAPSHOTS_PER_ROW), renderTextureHeight * rowsNeeded, TextureFormat.RGB24, false);

		timeText.text = "";
		editorText.text = "";

		while (pfxIdx < pfxTypes.Count)
		{
			intervalIdx = 0;

			ParticleType pfxType = pfxTypes[pfxIdx];
			editorText.text = string.Format("Current: {0} - {1}/{2}", pfxType, pfxIdx + 1, pfxTypes.Count);

			bool playLerp = hasTrail[pfxIdx];
			// Trail effects spawn at lerpPointA so they can be moved, since a trail needs motion
			// to show.
			Transform spawnTransform = playLerp ? lerpPointA : pfxPoint;

			ParticlePrefab prefab = PSM.Inst.Play(pfxType, spawnTransform, 0);
			currentPFXTransforms = prefab.GetComponentsInChildren<Transform>(true);

			CenterCameraOnCurrentPFX();

			if (playLerp)
			{
				lerpPFX.Start(LerpPFX(prefab.transform));
			}

			// snapshotIntervals are cumulative times, so each wait is the gap to the previous one:
			// {0.5, 1, 2} waits 0.5, 0.5 and 1.
			float waitTime = snapshotIntervals[intervalIdx];
			while (intervalIdx < snapshotIntervals.Length)
			{
				if (intervalIdx > 0)
				{
					waitTime = snapshotIntervals[intervalIdx] - snapshotIntervals[intervalIdx - 1];
				}

				mainCam.targetTexture = renderTextures[intervalIdx];
				timeText.text = snapshotIntervals[intervalIdx] + "s";
				yield return snapshottingRoutine.WaitForSeconds(waitTime);
				mainCam.Render();
				intervalIdx++;
			}

			prefab.StopParticles(-1f, true, -1f, false);

			for (int i = 0; i < intervalIdx; i++)
			{
				RenderTexture.active = renderTextures[i];
				int xPos = i % SNAPSHOTS_PER_ROW;
				// Texture rows count from the bottom, so the row is flipped to put the first
				// snapshots at the top. With 2 rows, snapshot 4 lands at column 1 of the bottom
				// row.
				int yPos = rowsNeeded - 1 - (i / SNAPSHOTS_PER_ROW);
				
				// ReadPixels reads from RenderTexture.active, which is why that is switched for
				// each snapshot.
				screenShot.ReadPixels(readRect, xPos * renderTextureWidth, yPos * renderTextureHeight);
			}

			var bytes = screenShot.EncodeToPNG();
			System.IO.File.WriteAllBytes(folder + pfxType.ToString() + ".png", bytes);

			yield return snapshottingRoutine.WaitForSeconds(0.25f);

			mainCam.targetTexture = null;
			RenderTexture.active = null;
			mainCam.transform.parent = null;
			pfxIdx++;
		}

		Time.timeScale = 1;

		timeText.text = "";
		editorText.text = "Completed in " + (Time.realtimeSinceStartup - startTime) + " seconds!";
	}

	public System.Collections.IEnumerator LerpPFX(Transform transform)
	{
		// The move lasts as long as the final interval time and ends exactly at lerpPointB.
		float maxTime = snapshotIntervals[snapshotIntervals.Length - 1];
		float timer = 0;

		while (timer < maxTime)
		{
			timer += Time.deltaTime;
			transform.position = Vector3.Lerp(lerpPointA.position, lerpPointB.position, timer / maxTime);
			CenterCameraOnCurrentPFX();
			yield return null;
		}

		transform.position = lerpPointB.position;
	}

	private void CenterCameraOnCurrentPFX()
	{
		var cachedCameraPosition = mainCam.transform.position;
		// The camera aims at the mean position of every transform in the effect, root included,
		// from an offset of (1, 1, -1).
		Vector3 averagePosition = Vector3.zero;
		foreach (var t in currentPFXTransforms)
		{
			averagePosition += t.position;
		}
		averagePosition /= currentPFXTransforms.Length;

		Vector3 finalCamPosition = averagePosition + Vector3.back + Vector3.up + Vector3.right;
		mainCam.transform.position = finalCamPosition;
		mainCam.transform.rotation = Quaternion.LookRotation(averagePosition - finalCamPosition);
	}
}
