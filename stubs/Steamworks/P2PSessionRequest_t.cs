// Stand-in for Steamworks.NET (Steamworks): callback: a remote user asks for a P2P session (never raised: no peers here).
namespace Steamworks
{
    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }
}
