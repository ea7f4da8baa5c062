using System;

public abstract class PlatformStore { 
    public static Action OnStoreExit;

    //Needed these, because of issue with casting from abstract classes to implemented classes and thus not working/requirement of Initialised ThemeLibrary
    public abstract void OnLMAwake(); //awake is a reserved (unity) keyword..

    public abstract void DisplayStore(Action exitCallback);

    /// <summary>
    /// Platforms that cannot check ownership report REMOVE.
    /// </summary>
    public abstract DLCActionType OwnsDLC(DLCID dlcID, bool refreshEntitlements = false);

    public abstract void DeregisterStoreExitCallback(Action exitCallback); //deregisters a callback from running when this class exits the overlay/anywhere where the player is player is "kicked out" of the steam context
}
