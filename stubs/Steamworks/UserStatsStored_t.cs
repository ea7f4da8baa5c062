// Stand-in for Steamworks.NET (Steamworks): callback: the user's stats were stored.
namespace Steamworks
{
    public struct UserStatsStored_t
    {
        public EResult m_eResult;
    }
}
