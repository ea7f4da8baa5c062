// Stand-in for Steamworks.NET (Steamworks): the local user's name and the overlay (opening it posts an open and a close callback).
namespace Steamworks
{
    public static class SteamFriends
    {

        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            OpenAndCloseOverlay();
        }

        private static void OpenAndCloseOverlay()
        {
            SteamAPI.Post(new GameOverlayActivated_t { m_bActive = 1 });
            SteamAPI.Post(new GameOverlayActivated_t { m_bActive = 0 });
        }
    }
}
