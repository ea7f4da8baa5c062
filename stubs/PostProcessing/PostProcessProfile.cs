// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): a profile, a list of
// effect settings.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            foreach (PostProcessEffectSettings setting in settings)
            {
                if (setting is T match)
                {
                    outSetting = match;
                    return true;
                }
            }
            outSetting = null;
            return false;
        }

        /// <summary>
        /// This stub allows the same type twice and leaves the effect's enabled flag off, while
        /// Post Processing v2 throws on a duplicate type and turns the new effect on.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            T setting = (T)CreateInstance(typeof(T));
            settings.Add(setting);
            return setting;
        }
    }
}
