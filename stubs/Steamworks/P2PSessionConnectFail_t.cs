// Stand-in for Steamworks.NET (Steamworks): callback: a P2P session failed (never raised: no peers here).
namespace Steamworks
{
    public struct P2PSessionConnectFail_t
    {
        public CSteamID m_steamIDRemote;
        public byte m_eP2PSessionError;
    }
}
