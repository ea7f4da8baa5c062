using Syvebex.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommonSurface", menuName = "RID/Tools/CommonSurface", order = 1)]
public class CommonSurface : CommonBase<CommonSurface>
{
    [Serializable]
    public class SurfaceColors
    {
        [NaughtyAttributes.ReadOnly]
        public SurfaceParameter param;
        public Color[] colors;
    }

    [Serializable]
    public struct SurfaceData
    {
        public string surfaceName;
        public float sfxParamValue;
        [RoboRyanTron.SearchableEnum.SearchableEnum]
        public ParticleType surfacePFX;
    }

    private SurfaceParameter defaultParameter = SurfaceParameter.Concrete;

    [SerializeField]
    private List<SurfaceColors> surfaceColors = new List<SurfaceColors>();

    [SerializeField]
    private SurfaceData[] surfaceDatas = new SurfaceData[] { };

    [SerializeField]
    private Mesh[] ignoreMeshesWhenCalculatingSurfaces = new Mesh[] { };
    
    private Dictionary<SurfaceParameter, SurfaceData> surfaceDataDict;

    protected override void Initialise()
    {
        base.Initialise();
        surfaceDataDict = new Dictionary<SurfaceParameter, SurfaceData>();

        foreach (SurfaceData surfaceData in surfaceDatas)
        {
            SurfaceParameter surfaceParam;
            if (Enum.TryParse<SurfaceParameter>(surfaceData.surfaceName, out surfaceParam))
            {
                surfaceDataDict.Add(surfaceParam, surfaceData);
            }
        }
    }

    public float GetSFXValue(SurfaceParameter surface)
    {
        SurfaceData surfaceData;
        if (surfaceDataDict.TryGetValue(surface, out surfaceData))
        {
            return surfaceData.sfxParamValue;
        }

        return 0.0f;
    }

    public ParticleType GetPFXValue(SurfaceParameter surface)
    {
        SurfaceData surfaceData;
        if (surfaceDataDict.TryGetValue(surface, out surfaceData))
        {
            return surfaceData.surfacePFX;
        }

        return ParticleType.None;
    }

    [NaughtyAttributes.Button("Generate Surface Param Enum")]
    public void GenerateSurfaceParamEnum()
    {
        if (surfaceDatas.Length == 0)
        {
            Debug.LogError("No surfaceParamValues to generate enum from!!!!");
            return;
        }

        bool successful = false;

        // check duplicates
        for (int i = surfaceDatas.Length - 1; i >= 0; i--)
        {
            SurfaceData surfaceValue = surfaceDatas[i];

            for (int j = 0; j < i; j++)
            {
                if (surfaceValue.surfaceName == surfaceDatas[j].surfaceName)
                {
                    successful = true;
                    Debug.LogError(string.Format("Duplcate parameter name found {0} at {1} and {2}", surfaceValue, j, i));
                }
            }
        }

        if (successful)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add("// ----------------------------------------- //");
        lines.Add("// === AUTO-GENERATED ENUM, DO NOT EDIT ===  //");
        lines.Add("// ----------------------------------------- //");

        lines.Add("public enum SurfaceParameter");
        lines.Add("{");

        foreach (SurfaceData surfaceValue in surfaceDatas)
        {
            lines.Add(string.Format("{0} = {1},", surfaceValue.surfaceName, surfaceValue.surfaceName.GetHashCode()));
        }

        lines.Add("}");

        string tagsFilePath = Application.dataPath + "/_GameAssets/Scripts/Utility/SurfaceParameter.cs";

        if (System.IO.File.Exists(tagsFilePath))
        {
            System.IO.File.WriteAllLines(tagsFilePath, lines.ToArray());
            Util.ConditionalDebugLog(string.Format("Wrote SurfaceParameter Enum with {0} Datas", surfaceDatas.Length));
        }
        else
        {
            Debug.LogError("Failed to write SurfaceParameter Enum, could not find " + tagsFilePath);
        }
    }

    /// <summary>
    /// Can return false if no colour found
    /// </summary>
    public bool TryGetSurfaceForColor(Color color, out SurfaceParameter param)
    {
        foreach (SurfaceColors surfaceColor in surfaceColors)
        {
            foreach (Color surfaceValueColor in surfaceColor.colors)
            {
                if (surfaceValueColor.RepA(1.0f) == color.RepA(1.0f))
                {
                    param = surfaceColor.param;
                    return true;
                }
            }
        }

        param = SurfaceParameter.Concrete;
        return false;
    }

    public Color[] GetColorsForParam(SurfaceParameter param)
    {
        foreach (SurfaceColors surfaceColor in surfaceColors)
        {
            if (surfaceColor.param == param)
            {
                return surfaceColor.colors;
            }
        }
        Debug.LogError("Failed to find Surface colors for " + param.ToString());
        return new Color[1];
    }

    public void OnValidate()
    {
        Array enumArray = Enum.GetValues(typeof(SurfaceParameter));
        int enumLength = enumArray.Length;

        while (surfaceColors.Count > enumLength)
        {
            surfaceColors.RemoveAt(surfaceColors.Count - 1);
        }

        while (surfaceColors.Count < enumLength)
        {
            surfaceColors.Add(new SurfaceColors());
        }

        for (int i = 0; i < enumLength; ++i)
        {
            surfaceColors[i].param = (SurfaceParameter)enumArray.GetValue(i);
        }
    }
}
