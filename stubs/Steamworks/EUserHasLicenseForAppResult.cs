// Stand-in for Steamworks.NET (Steamworks): answers of SteamUser.UserHasLicenseForApp.
namespace Steamworks
{
    public enum EUserHasLicenseForAppResult
    {
        k_EUserHasLicenseResultHasLicense = 0,
        k_EUserHasLicenseResultDoesNotHaveLicense = 1,
        k_EUserHasLicenseResultNoAuth = 2
    }
}
