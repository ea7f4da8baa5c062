// Stand-in for FMOD Studio: a mixer bus; its paused flag is kept per path.
using System.Collections.Generic;

namespace FMOD.Studio
{
    public struct Bus
    {
        private static readonly Dictionary<string, bool> paused = new Dictionary<string, bool>();

        internal string path;

        public RESULT setPaused(bool paused)
        {
            Bus.paused[path ?? ""] = paused;
            return RESULT.OK;
        }
    }
}
