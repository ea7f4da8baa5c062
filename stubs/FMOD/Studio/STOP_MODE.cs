// Stand-in for FMOD Studio: how an event stops.
namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }
}
