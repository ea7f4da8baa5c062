// Stand-in for Steamworks.NET (Steamworks): utilities.
namespace Steamworks
{
    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return new AppId_t(0);
        }

        public static bool IsOverlayEnabled()
        {
            return true;
        }
    }
}
