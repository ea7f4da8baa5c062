// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): the ChromaticAberration effect; holds only
// the base settings.
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
    }
}
