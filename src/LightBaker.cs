using UnityEngine;



#if UNITY_EDITOR
using UnityEditor;
using UnityEngine.Rendering;
using UnityEngine.Rendering.LWRP;
#endif

[CreateAssetMenu(fileName = "LightBaker", menuName = "RID/Tools/LightBaker", order = 10)]
public class LightBaker : ScriptableObject
{
    public const string CORE_SHADER_NAME = "Lightweight Render Pipeline/Custom/Core Environment";
    public const string NORMAL_BLEND_SHADER_NAME = "Lightweight Render Pipeline/Custom/Lit Normal Blend";
    public const string LIT_SHADER_NAME = "Lightweight Render Pipeline/Lit";
    public const string STANDARD_SHADER_NAME = "Standard";

    private bool loadedShadowColor = false;

    public void ApplyShadowColorRuntime(string sceneName)
    {
        Color shadowColor = CommonBase<CommonGraphics>.Inst.GetShadowColorForScene(sceneName);

        Shader.SetGlobalColor(ShaderPID._StaticShadowColor, shadowColor);
        Shader.SetGlobalColor(ShaderPID._DynamicShadowColor, shadowColor);

        if (shadowColor == Color.black)
        {
            Util.ConditionalDebugLog("NO SHADOW DATA. Failed to find shadow data in asset for " + sceneName, this);
            return;
        }

        Util.ConditionalDebugLog("Applying shadow color data for " + sceneName, this);
    }
}
