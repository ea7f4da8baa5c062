// Stand-in for the FinalIK library (RootMotion.FinalIK): IKSolver, the solver's target and weight; nothing is solved.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    [Serializable]
    public class IKSolver
    {
        public Vector3 IKPosition;
        [Range(0f, 1f)] public float IKPositionWeight = 1f;
    }
}
