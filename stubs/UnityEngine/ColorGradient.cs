// Stand-in for the Unity engine (UnityEngine): Gradient, named as a field type only; inert.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
    }
}
