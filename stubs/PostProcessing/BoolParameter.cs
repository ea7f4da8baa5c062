// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): BoolParameter.
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }
}
