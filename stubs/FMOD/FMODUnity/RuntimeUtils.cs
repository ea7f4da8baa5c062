// Stand-in for FMOD for Unity (FMODUnity): conversions to FMOD types.
using FMOD;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos)
        {
            ATTRIBUTES_3D attributes = new ATTRIBUTES_3D();
            attributes.position = new VECTOR { x = pos.x, y = pos.y, z = pos.z };
            attributes.forward = new VECTOR { z = 1f };
            attributes.up = new VECTOR { y = 1f };
            return attributes;
        }
    }
}
