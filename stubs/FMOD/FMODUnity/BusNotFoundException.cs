// Stand-in for FMOD for Unity (FMODUnity): thrown when a bus path is unknown (never, here).
using System;

namespace FMODUnity
{
    public class BusNotFoundException : Exception
    {
    }
}
