using System;
using UnityEngine;

public class PlatformStoreNone : PlatformStore {
    public override void DeregisterStoreExitCallback(Action exitCallback) {
        if(OnStoreExit != null) {
            OnStoreExit -= exitCallback;
        }
    }

    /// <summary>
    /// With no storefront, the exit callback fires at once; the callback stays registered, so it
    /// fires again on later calls unless it is deregistered.
    /// </summary>
    public override void DisplayStore(Action exitCallback) {
        //register our callback method, and simply trigger it since there is no storefront to display to the user
        OnStoreExit += exitCallback;

        Util.ConditionalDebugLog("Not displaying none-existant Plaform Storer, 'exiting store' now");

        OnStoreExit?.Invoke();
    }

    public override void OnLMAwake() {
        
    }

    public override DLCActionType OwnsDLC(DLCID dlcID, bool refreshEntitlements = false) {
        Util.ConditionalDebugLog("No Platform store set up, assuming you DON'T own DLC");
        return DLCActionType.REMOVE;
    }
}
