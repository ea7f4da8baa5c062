// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): the base of the effect
// settings; holds whether the effect is on.
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = false };
    }
}
