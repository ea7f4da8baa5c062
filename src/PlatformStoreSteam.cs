/*
 * Steam version of the platform store. DisplayStore adds the caller's callback to OnStoreExit and
 * opens the Steam overlay store page. The overlay callback registered in OnLMAwake fires
 * OnStoreExit when the overlay closes, so OnLMAwake must run before exit notifications can arrive.
 * OwnsDLC turns Steam licence and install state into an ADD or REMOVE action.
 */
using Steamworks;

public class PlatformStoreSteam : PlatformStore
{
    /// <summary>
    /// Kept in a static field so the Steam callback registration stays referenced after OnLMAwake
    /// returns.
    /// </summary>
    private static Callback<GameOverlayActivated_t> gameOverlayActivated;

    public override void DeregisterStoreExitCallback(System.Action exitCallback)
    {
        if (OnStoreExit != null)
        {
            OnStoreExit -= exitCallback;
        }
    }

    public override void DisplayStore(System.Action exitCallback)
    {
        // Each call adds the callback again, so showing the store twice without deregistering runs
        // the callback twice on exit.
        OnStoreExit += exitCallback;

        Util.ConditionalDebugLog("MARKETPLACE: DISPLAYING STEAM");
        SteamFriends.ActivateGameOverlayToStore(new AppId_t(1177_000), EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
    }

    public override void OnLMAwake()
    {
        gameOverlayActivated = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
    }

    public override DLCActionType OwnsDLC(DLCID dlcID, bool refreshEntitlements = false)
    {
        CommonDLC.DLCInfo dlcInfo;
        // A DLC ID with no entry in CommonDLC is reported as REMOVE before Steam is queried.
        if (!CommonDLC.Inst.TryGetDLCInfo(dlcID, out dlcInfo))
        {
            return DLCActionType.REMOVE;
        }

        EUserHasLicenseForAppResult userSubscribed = SteamUser.UserHasLicenseForApp
        (SteamUser.GetSteamID(), dlcInfo.SteamID);

        bool ownsDLC = SteamApps.BIsDlcInstalled(dlcInfo.SteamID);

        var purchased = (userSubscribed == EUserHasLicenseForAppResult.k_EUserHasLicenseResultHasLicense);

        // A NoAuth licence result is treated as owned and returns ADD.
        if (userSubscribed == EUserHasLicenseForAppResult.k_EUserHasLicenseResultNoAuth)
        {
            return DLCActionType.ADD;
        }

        // Either a licence or an installed DLC is enough to return ADD.
        if (purchased || ownsDLC)
        {
            return DLCActionType.ADD;
        }
        else
        {
            return DLCActionType.REMOVE;
        }
    }

    private static void OnGameOverlayActivated(GameOverlayActivated_t pCallback)
    {
        // A nonzero m_bActive means the overlay opened. Zero means it closed, and every
        // OnStoreExit subscriber then runs, even if the overlay was not opened through
        // DisplayStore.
        if (pCallback.m_bActive != 0)
        {
            Util.ConditionalDebugLog("Steam Overlay has been activated");
        }
        else
        {
            Util.ConditionalDebugLog("Steam Overlay has been closed");
            OnStoreExit?.Invoke();
        }
    }
}
