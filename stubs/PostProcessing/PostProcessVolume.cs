// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing): a volume holding its profile.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;

        private PostProcessProfile m_InternalProfile;

        public PostProcessProfile profile
        {
            get => m_InternalProfile != null ? m_InternalProfile : sharedProfile;
            set => m_InternalProfile = value;
        }
    }
}
