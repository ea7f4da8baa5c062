// Stand-in for FMOD for Unity (FMODUnity): project settings; no master banks here.
using System.Collections.Generic;

namespace FMODUnity
{
    public class Settings
    {
        public static Settings Instance { get; } = new Settings();

        public List<string> MasterBanks = new List<string>();
    }
}
