// Stand-in for FMOD (low-level API): 3D position and orientation of a sound.
namespace FMOD
{
    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR forward;
        public VECTOR up;
    }
}
