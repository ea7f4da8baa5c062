// Stand-in for FMOD Studio: a VCA (volume control); its volume is kept per path.
using System.Collections.Generic;

namespace FMOD.Studio
{
    public struct VCA
    {
        private static readonly Dictionary<string, float> volumes = new Dictionary<string, float>();

        internal string path;

        public RESULT setVolume(float volume)
        {
            volumes[path ?? ""] = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            if (!volumes.TryGetValue(path ?? "", out volume))
            {
                volume = 1f;
            }
            return RESULT.OK;
        }
    }
}
