// Stand-in for the FinalIK library (RootMotion.FinalIK): AimIK; an inert holder of its solver.
namespace RootMotion.FinalIK
{
    public class AimIK : IK
    {
        public IKSolverAim solver = new IKSolverAim();
    }
}
