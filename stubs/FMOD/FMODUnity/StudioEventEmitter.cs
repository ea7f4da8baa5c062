// Stand-in for FMOD for Unity (FMODUnity): a component that plays an event; silent.
using UnityEngine;

namespace FMODUnity
{
    public class StudioEventEmitter : MonoBehaviour
    {
        public void Stop()
        {
        }
    }
}
