// Stand-in for Steamworks.NET (Steamworks): callback: the user's stats and achievements arrived.
namespace Steamworks
{
    public struct UserStatsReceived_t
    {
        public EResult m_eResult;
        public CSteamID m_steamIDUser;
    }
}
