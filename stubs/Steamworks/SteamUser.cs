// Stand-in for Steamworks.NET (Steamworks): the signed-in local user. Licence answers are unpaid unless a test fills SteamApps.OwnedDlc.
namespace Steamworks
{
    public static class SteamUser
    {
        private static readonly CSteamID localUser = new CSteamID(76561197960265729UL);

        public static CSteamID GetSteamID()
        {
            return localUser;
        }

        public static bool BLoggedOn()
        {
            return SteamAPI.initialised;
        }

        public static EUserHasLicenseForAppResult UserHasLicenseForApp(CSteamID steamID, AppId_t appID)
        {
            return SteamApps.OwnedDlc.Contains(appID.m_AppId)
                ? EUserHasLicenseForAppResult.k_EUserHasLicenseResultHasLicense
                : EUserHasLicenseForAppResult.k_EUserHasLicenseResultDoesNotHaveLicense;
        }
    }
}
