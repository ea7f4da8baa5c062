// Stand-in for the FinalIK library (RootMotion.FinalIK): IKSolverAim; holds the base solver values.
using System;

namespace RootMotion.FinalIK
{
    [Serializable]
    public class IKSolverAim : IKSolver
    {
    }
}
