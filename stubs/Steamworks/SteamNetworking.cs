// Stand-in for Steamworks.NET (Steamworks): P2P networking; there are no peers, so nothing arrives and sends fail.
namespace Steamworks
{
    public static class SteamNetworking
    {
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            return false;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            pcubMsgSize = 0;
            return false;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            pcubMsgSize = 0;
            psteamIDRemote = new CSteamID(0);
            return false;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            return false;
        }
    }
}
