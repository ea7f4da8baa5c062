using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[CreateAssetMenu(fileName = "CommonGraphics", menuName = "RID/Tools/Common Graphics", order = 1)]
public class CommonGraphics : CommonBase<CommonGraphics>
{
	//This list holds all the data for our common Graphics, which are colors for encoding data visually
	[SerializeField]
	List<Data> rawDatas = new List<Data>();
	Dictionary<CommonGraphic, Data> datas;

	public AnimationCurve iconBounceCurve;

	public Sprite lockedCharacterSprite;
	public Sprite destinationAreaSprite;
	public Sprite flagSprite;

	[Header("VFX")]
	public Ability.PFXData buffAura;
	public Ability.PFXData debuffAura;

	public Ability.PFXData healPFX;
	public Ability.PFXData instantHealPFX;

	public Ability.PFXData knockdownPFX;

	public Ability.PFXData knockdownStartAutoPFX;
	public Ability.PFXData knockdownStartDecPFX;

	public float projectileVariance = 0.5f;

	public float portalHologramInTime = 1.0f;
	public float portalHologramOutTime = 1.0f;

	[Space]
	public List<ProjectileDelayInfo> projectileDelays = new List<ProjectileDelayInfo>();
	Dictionary<ProjectileDelay, float> projectileDelayDict = new Dictionary<ProjectileDelay, float>();

	[Space]
	public List<ExplosionDelayInfo> explosionDelays = new List<ExplosionDelayInfo>();
	Dictionary<ExplosionDelay, float> explosionDelayDict = new Dictionary<ExplosionDelay, float>();

	[Space]
	public AnimationCurve randomProjectileCurve;
	public AnimationCurve projectileScaleCurve;
	public AnimationCurve heightCurve;
	public AnimationCurve speedCurve;

	[Space]
	public Vector3 knockdownImpactOffset;
	public Vector3 knockdownHitOffset;

	public Material neutralOutline;
	public Material playerOutline;
	public Material computerOutline;

	[Space]
	[Header("Global Textures")]
	public Texture2D windNoiseMap;
	public Cubemap defaultReflectionCubeMap;

	[Header("Acts")]
	[SerializeField]
	ActData[] actData;
	Dictionary<Act, ActData> actDataDict = new Dictionary<Act, ActData>();

	[Header("Biomes")]
	[SerializeField]
	BiomeData[] biomeData;

	Dictionary<Biome, BiomeData> biomeDataDict = new Dictionary<Biome, BiomeData>();

	[Header("Scenes")]
	[SerializeField]
	List<ShadowData> allSceneShadows = new List<ShadowData>();
	public int GetDetailLevelForScene(string sceneName)
	{
		for (int i = 0; i < allSceneShadows.Count; i++)
		{
			ShadowData data = allSceneShadows[i];
			if (data.sceneName == sceneName)
			{
				return data.showOneDetailInXOnSwitch;
			}
		}

		return 1;
	}
	public Color GetShadowColorForScene(string sceneName)
	{
		for (int i = 0; i < allSceneShadows.Count; i++)
		{
			ShadowData data = allSceneShadows[i];
			if (data.sceneName == sceneName)
			{
				return data.shadowColor;
			}
		}

		return Color.black;
	}

	protected override void Initialise()
	{
		RepopulateGraphicDictionary();
		RepopulateDictionaries();
	}

	public void RepopulateGraphicDictionary()
	{
		if (rawDatas.Count != (int)CommonGraphic.MAX)
		{
			Debug.LogError("Common Graphics has mis-matching Data with the CommonGraphic Enum, please regenerate");
			return;
		}

		datas = new Dictionary<CommonGraphic, Data>();

		for (int i = 0; i < (int)CommonGraphic.MAX; i++)
		{
			CommonGraphic g = (CommonGraphic)i;

			if (rawDatas[i].name != g.ToString())
			{
				Debug.LogError("Common Graphic Data " + rawDatas[i].name + " does not match enum counter-part " + g.ToString());
			}
			datas.Add(g, rawDatas[i]);
		}
	}

	void RepopulateDictionaries()
	{
		iconMaterialDict = new Dictionary<IconEffect, Material>();
		for (int i = 0; i < iconMaterialInfos.Count; i++)
		{
			iconMaterialDict.Add(iconMaterialInfos[i].effect, iconMaterialInfos[i].material);
		}

		biomeDataDict.Clear();
		for (int i = 0; i < biomeData.Length; i++)
		{
			biomeDataDict.Add(biomeData[i].biome, biomeData[i]);
		}

		actDataDict.Clear();
		for (int i = 0; i < actData.Length; i++)
		{
			actDataDict.Add(actData[i].act, actData[i]);
		}

		projectileDelayDict.Clear();
		for (int i = 0; i < projectileDelays.Count; i++)
		{
			projectileDelayDict.Add(projectileDelays[i].type, projectileDelays[i].duration);
		}

		explosionDelayDict.Clear();
		for (int i = 0; i < explosionDelays.Count; i++)
		{
			explosionDelayDict.Add(explosionDelays[i].type, explosionDelays[i].duration);
		}
	}

	public bool TryGetBiomeData(Biome biome, out BiomeData biomeData)
	{
		return biomeDataDict.TryGetValue(biome, out biomeData);
	}

	public bool TryGetActData(Act act, out ActData actData)
	{
		return actDataDict.TryGetValue(act, out actData);
	}

	public bool TryGetProjectileDelay(ProjectileDelay delay, out float t)
	{
		return projectileDelayDict.TryGetValue(delay, out t);
	}

	public bool TryGetExplosionDelay(ExplosionDelay delay, out float t)
	{
		return explosionDelayDict.TryGetValue(delay, out t);
	}


	[System.Serializable]
	public struct IconMaterialInfo
	{
		[SearchableEnum] public IconEffect effect;
		public Material material;
		public IconMaterialInfo(IconEffect effect)
		{
			this.effect = effect;
			this.material = null;
		}
	}

	[Header("Icons")]
	[SerializeField] private float iconYOffset = 0;
	public float IconYOffset { get => iconYOffset; }
	[SerializeField] Material defaultIconMaterial;
	[SerializeField] private List<IconMaterialInfo> iconMaterialInfos = new List<IconMaterialInfo>();
	Dictionary<IconEffect, Material> iconMaterialDict = new Dictionary<IconEffect, Material>();

	public Material GetIconMaterial(IconEffect iconeffect)
	{
		Material mat;
		if (iconMaterialDict.TryGetValue(iconeffect, out mat)) return mat;
		return defaultIconMaterial;
	}

	[System.Serializable]
	public struct ProjectileDelayInfo
	{
		[HideInInspector, SerializeField]
		public string name;

		public ProjectileDelay type;
		public float duration;

		public ProjectileDelayInfo(ProjectileDelay delay, float t)
		{
			this.type = delay;
			this.duration = t;
			name = delay.ToString();
		}
	}

	[System.Serializable]
	public struct ExplosionDelayInfo
	{
		[HideInInspector, SerializeField]
		public string name;

		public ExplosionDelay type;
		public float duration;

		public ExplosionDelayInfo(ExplosionDelay delay, float t)
		{
			this.type = delay;
			this.duration = t;
			name = delay.ToString();
		}
	}

	[System.Serializable]
	public struct ActData
	{
		public Act act;
		public Sprite image;
	}

	[System.Serializable]
	public struct BiomeData
	{
		public Biome biome;
		public Sprite image;
		public PostProcessProfile postProcessProfile;
	}

	public Data GetData(CommonGraphic commonGraphic)
	{
		Data d;
		if (!datas.TryGetValue(commonGraphic, out d))
		{
			Debug.LogError("Failed to find Common Graphic " + commonGraphic);
			return datas[CommonGraphic.Default];
		}

		return d;
	}

	[System.Serializable]
	public struct Data
	{
		public string name;
		[ColorUsage(true, true)]
		public Color baseColor;
	}

	[Button("Generate CommonGraphics Enum")]
	public void GenerateCommonGraphicsEnum()
	{
		List<string> contents = new List<string>();

		contents.Add("// ----------------------------------------- //");
		contents.Add("// === AUTO-GENERATED ENUM, DO NOT EDIT ===  //");
		contents.Add("// ----------------------------------------- //");

		contents.Add("public enum CommonGraphic");
		contents.Add("{");
		foreach (Data d in rawDatas) contents.Add(d.name + ",");
		contents.Add("MAX");
		contents.Add("}");

		string filePath = Application.dataPath + "/_GameAssets/Scripts/Utility/CommonAssets/CommonGraphic.cs";

		if (File.Exists(filePath))
		{
			File.WriteAllLines(filePath, contents.ToArray());
			Util.ConditionalDebugLog("Wrote CommonGraphic Enum with " + rawDatas.Count + " Datas");
		}
		else
		{
			Debug.LogError("Failed to write CommonGraphic Enum, could not find " + filePath);
		}
	}

	[ReadOnly]
	[SerializeField] Material terrainMaterial;
	[ReadOnly]
	[SerializeField] Shader terrainShader;

	private Cubemap lastReflectionMap;
	public void OnValidate()
	{
		//Remove any gunk
		for (int i = iconMaterialInfos.Count - 1; i >= (int)IconEffect.MAX; i--)
		{
			iconMaterialInfos.RemoveAt(i);
		}
		//Add any missing
		for (int i = iconMaterialInfos.Count; i < (int)IconEffect.MAX; i++)
		{
			iconMaterialInfos.Add(new IconMaterialInfo((IconEffect)i));
		}

		//Remove any gunk
		for (int i = projectileDelays.Count - 1; i >= (int)ProjectileDelay.MAX; i--)
		{
			projectileDelays.RemoveAt(i);
		}
		//Add any missing
		for (int i = projectileDelays.Count; i < (int)ProjectileDelay.MAX; i++)
		{
			projectileDelays.Add(new ProjectileDelayInfo((ProjectileDelay)i, 0));
		}

		//Remove any gunk
		for (int i = explosionDelays.Count - 1; i >= (int)ExplosionDelay.MAX; i--)
		{
			explosionDelays.RemoveAt(i);
		}
		//Add any missing
		for (int i = explosionDelays.Count; i < (int)ExplosionDelay.MAX; i++)
		{
			explosionDelays.Add(new ExplosionDelayInfo((ExplosionDelay)i, 0));
		}

		if (lastReflectionMap != defaultReflectionCubeMap)
		{
			ShaderInitialisation.SetDefaultCubemapTexture();
			lastReflectionMap = defaultReflectionCubeMap;
		}
	}
}
