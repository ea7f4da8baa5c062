/*
 * Sets global shader parameters for a scene: wind settings, a default reflection cubemap, and a
 * copy of the terrain heightmap with the terrain's size and position. SceneSetup runs all three.
 * InitialiseSceneShaderParameters runs them again for the active scene. The heightmap copy is held
 * in a static field until OnUnloadMissionScene releases it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public static class ShaderInitialisation
{
	private const float DEFAULT_WIND_SPEED = 0.4f;

	private static RenderTexture terrainHeightmap;

	/// <summary>
	/// Make sure to use this for shaders that rely on a height map
	/// </summary>
	public static void SetHeightMap()
	{
		var terrain = Object.FindObjectOfType<Terrain>();
		SetHeightMap(terrain);
	}

	private static void SetHeightMap(Terrain terrain)
	{
		// Without a terrain or its data, the heightmap globals set for an earlier scene stay as
		// they were.
		if (terrain == null || terrain.terrainData == null)
		{
			return;
		}

		var terrainData = terrain.terrainData;

		// A new RenderTexture built from the source's description receives a GPU copy, which
		// shaders then sample instead of the terrain's own texture.
		terrainHeightmap = new RenderTexture(terrainData.heightmapTexture)
		{
		};
		Graphics.CopyTexture(terrainData.heightmapTexture, terrainHeightmap);


		Shader.SetGlobalTexture(ShaderPID._HeightMap, terrainHeightmap);
		// Size and world position let a shader map a world point onto heightmap coordinates.
		Shader.SetGlobalVector(ShaderPID._MapSize, terrain.terrainData.size);
		Shader.SetGlobalVector(ShaderPID._MapOffset, terrain.GetPosition());
	}

	public static void ReEnableSilhouettes()
	{
		Shader.SetGlobalFloat(ShaderPID._SilhouetteEnabled, 1);
	}

	public static void SetDefaultCubemapTexture()
	{
		if (CommonBase<CommonGraphics>.Inst != null)
		{
			Shader.SetGlobalTexture(ShaderPID._OverrideSpecCubemap, CommonBase<CommonGraphics>.Inst.defaultReflectionCubeMap);
		}
	}

	/// <summary>
	/// If something somehow messes up shader global setup
	/// </summary>
	public static void InitialiseSceneShaderParameters()
	{
		Scene scene = SceneManager.GetActiveScene();
		// OnSceneChange ignores both of its arguments, so the active scene is passed for both.
		OnSceneChange(scene, scene);
	}

	public static void ToggleWindShaderEffect(bool enabled)
	{
		// Wind strength is a 1 or 0 toggle. The noise map is set only when CommonGraphics exists.
		Shader.SetGlobalFloat(ShaderPID._OverrideMagnitude, enabled ? 1 : 0);
		if (CommonBase<CommonGraphics>.Inst != null)
		{
			Shader.SetGlobalTexture(ShaderPID._WindNoiseMap, CommonBase<CommonGraphics>.Inst.windNoiseMap);
		}
	}

	private static void SetupTreesForScene()
	{
		Shader.SetGlobalFloat(ShaderPID._WindDebug, 0);
		Shader.SetGlobalFloat(ShaderPID._WindSpeed, DEFAULT_WIND_SPEED);
		ToggleWindShaderEffect(true);
	}

	private static void OnSceneChange(Scene lastScene, Scene currentScene)
	{
		SceneSetup();
	}

	public static void SceneSetup()
	{
		SetupTreesForScene();
		SetDefaultCubemapTexture();
		SetHeightMap();
	}

	public static void OnUnloadMissionScene()
	{
		if (terrainHeightmap != null)
		{
			// The copy is released and the field cleared, so the next SetHeightMap starts from a
			// fresh texture.
			terrainHeightmap.DiscardContents();
			terrainHeightmap.Release();
			terrainHeightmap = null;
		}
	}
}
