/*
 * Sets named parameters on sound instances that PlaySoundNode cached under a key, and then blocks
 * the cutscene for blockingTime seconds. When the node is skipped, the parameters are set only if
 * setParametersOnSkip is true.
 */
using System.Collections;
using UnityEngine;

/// <summary>
///     A node that is used to set parameters on cached sounds
/// </summary>
public class SFXParameterNode : CutsceneNode
{
    [SerializeField] private bool setParametersOnSkip;
    [SerializeField] private float blockingTime;

    [SerializeField] private SFXParameters[] sfxParameters;

    public override void Skip()
    {
        if (GM.Inst != null && setParametersOnSkip)
            SetAllParameters();
    }

    private void SetAllParameters()
    {
        // Entries whose key has no cached instance are skipped without a message.
        foreach (var param in sfxParameters)
            if (GM.Inst.SM.TryGetCachedInstance(param.cacheKey, out var instance))
                instance.setParameterByName(param.parameterName, param.parameterValue);
    }

    /// <summary>
    ///     Node is played
    /// </summary>
    protected override IEnumerator RunNode()
    {
        // Ends at once, without blocking, when the game manager or the parameter list is missing.
        if (GM.Inst == null || sfxParameters == null)
            yield break;

        SetAllParameters();
        yield return NodeRoutine.WaitForSeconds(blockingTime);
    }

    public override string LocalToString()
    {
        if (sfxParameters == null || sfxParameters.Length == 0)
            return "SFX Parameter Node not set up";

        var str = "Set the following parameters: ";
        foreach (var param in sfxParameters)
            str += $"key: {param.cacheKey}\tparam: {param.parameterName} value: {param.parameterValue},";

        return str;
    }

    [System.Serializable]
    public struct SFXParameters
    {
        [Tooltip(
            "the Cache Key that the sound was played with. See the \"Cached Key\" variable on PlaySoundNode")]
        public string cacheKey;
        public string parameterName;
        public float parameterValue;
    }
}
