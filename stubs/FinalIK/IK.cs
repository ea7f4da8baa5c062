// Stand-in for the FinalIK library (RootMotion.FinalIK): IK, the base of the IK components.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public abstract class IK : MonoBehaviour
    {
        public bool fixTransforms = true;
    }
}
