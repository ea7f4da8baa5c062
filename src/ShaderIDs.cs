/*
 * Caches integer ids for shader property names, so calls that take an id can use them in place of
 * strings. ShaderProperty pairs a name edited in the inspector with an id that AssignID fills in.
 * ShaderPID resolves a fixed set of names once, when the class is first used. It also maps actor
 * shader effects to one of those ids.
 */
using UnityEngine;

/// <summary>
/// Pairing of a property name with its resolved id, editable in the inspector.
/// </summary>
[System.Serializable]
public struct ShaderProperty
{
    /// <summary>
    /// Not serialized, so after loading it holds 0 until AssignID runs again.
    /// </summary>
    [System.NonSerialized]
    public int id;
    /// <summary>
    /// Property name as spelled in the shader; it is the only field kept when this struct is
    /// serialized.
    /// </summary>
    public string name;

    /// <summary>
    /// Recomputes id from the current name; call it after name changes, or after loading, before id
    /// is read.
    /// </summary>
    public void AssignID() => id = Shader.PropertyToID(name);
}

/// <summary>
/// All static readonly fields are set together the first time ShaderPID is touched, so each name is
/// converted once per run.
/// </summary>
public static class ShaderPID
{
    /// <summary>
    /// Each field holds the id returned for the exact string beside it, so a property spelled
    /// differently in a shader gets a different id.
    /// </summary>
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _BaseColor = Shader.PropertyToID("_BaseColor");
    public static readonly int _Color0 = Shader.PropertyToID("_Color0");
    public static readonly int _TintColor = Shader.PropertyToID("_TintColor");
    public static readonly int _OcclusionMap = Shader.PropertyToID("_OcclusionMap");
    public static readonly int _OcclusionStrength = Shader.PropertyToID("_OcclusionStrength");
    public static readonly int _DashSize = Shader.PropertyToID("_DashSize");
    public static readonly int _HideGridIcons = Shader.PropertyToID("_HideGridIcons");
    public static readonly int _Dissolveamount = Shader.PropertyToID("_Dissolveamount");
    public static readonly int _BaseMap = Shader.PropertyToID("_BaseMap");
    public static readonly int _BlendTexture = Shader.PropertyToID("_BlendTexture");
    public static readonly int _UseVertexBlend = Shader.PropertyToID("_UseVertexBlend");

    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");

    public static readonly int _BarrierAffectors = Shader.PropertyToID("_BarrierAffectors");
    public static readonly int _BarrierAffectorCount = Shader.PropertyToID("_BarrierAffectorCount");

    public static readonly int _BaseOpacity = Shader.PropertyToID("_BaseOpacity");
    public static readonly int _ProximityOpacity = Shader.PropertyToID("_ProximityOpacity");
    public static readonly int _InstanceAlpha = Shader.PropertyToID("_InstanceAlpha");

    public static readonly int _HologramTime = Shader.PropertyToID("_HologramTime");
    public static readonly int _WorldPosition = Shader.PropertyToID("_WorldPosition");
    public static readonly int _OverrideMagnitude = Shader.PropertyToID("_OverrideMagnitude");
    public static readonly int _WindSpeed = Shader.PropertyToID("_WindSpeed");
    public static readonly int _WindDebug = Shader.PropertyToID("_WindDebug");

    public static readonly int _RoughnessMap = Shader.PropertyToID("_RoughnessMap");
    public static readonly int _Smoothness = Shader.PropertyToID("_Smoothness");
    public static readonly int _BlendRoughnessMap = Shader.PropertyToID("_BlendRoughnessMap");
    public static readonly int _MetallicGlossMap = Shader.PropertyToID("_MetallicGlossMap");
    public static readonly int _BlendMetallicGlossMap = Shader.PropertyToID("_BlendMetallicGlossMap");
    public static readonly int _WindNoiseMap = Shader.PropertyToID("_WindNoiseMap");

    public static readonly int _OverrideSpecCubemap = Shader.PropertyToID("_OverrideSpecCubemap");

    public static readonly int _SilhouetteEnabled = Shader.PropertyToID("_SilhouetteEnabled");
    public static readonly int _ScorchAmount = Shader.PropertyToID("_ScorchAmount");

    public static readonly int _InverseVP = Shader.PropertyToID("_InverseVP");

    public static readonly int _StormExtents = Shader.PropertyToID("_StormExtents");
    public static readonly int _StormTexRatio = Shader.PropertyToID("_StormTexRatio");
    public static readonly int _StormTex = Shader.PropertyToID("_StormTex");
    public static readonly int _NextStormTex = Shader.PropertyToID("_NextStormTex");
    public static readonly int _StaticShadowColor = Shader.PropertyToID("_StaticShadowColor");
    public static readonly int _DynamicShadowColor = Shader.PropertyToID("_DynamicShadowColor");

    public static readonly int _GlowColour = Shader.PropertyToID("_GlowColour");

    public static readonly int _WeakenActive = Shader.PropertyToID("_WeakenActive");

    public static readonly int _AlphaOverride = Shader.PropertyToID("_AlphaOverride");

    public static readonly int _HeightMap = Shader.PropertyToID("_HeightMap");
    public static readonly int _MapSize = Shader.PropertyToID("_MapSize");
    public static readonly int _MapOffset = Shader.PropertyToID("_MapOffset");

    /// <summary>
    /// Turns an ActorShaderEffect into the id of the property that drives it; only Weaken has a
    /// case in this switch.
    /// </summary>
    public static bool TryGetShaderEffect(ActorShaderEffect effect, out int shaderPid)
    {
        // -1 is what callers receive for effects with no case, along with a false return.
        shaderPid = -1;
        switch (effect)
        {
            case ActorShaderEffect.Weaken:
                shaderPid = _WeakenActive;
                return true;
            default:
                return false;
        }
    }
}
