using System;
using Rewired;
using UnityEngine;

public partial class IM : MonoBehaviour
{
    #region Events

    
    public void OnWillChangeResolution()
    {
        // For one second of unscaled time, mouse movement cannot switch to KBM, because the
        // resolution change can move the reported cursor position.
        mouseMoveToGamepadCooldown = 1f;
        mousePosLastFrame = GetMousePosition();
    }
    

    /// <summary>
    /// tie this manager to a player, to check their inputs<br/>
    /// NOTE: this must be done prior to any input detection being done
    /// </summary>
    /// <param name="playerIdx">the player idx- use <see cref="RewiredConsts.Player"/></param>
    public void SetCurrentPlayer(int playerIdx)
    {
        currentPlayer = playerIdx;
    }

    void ChangeControllerType(InputControllerType newType)
    {
        currentControllerType = newType;
        // Joypad mode shows whichever pad family was last detected.
        currentConfig = newType == InputControllerType.KBM ? InputConfiguration.KBM : platformJoypadConfig;
        TriggerInputChangedEvent();
    }

    public Controller GetLastActiveController(int player)
    {
        return rewiredPlayers[player].controllers.GetLastActiveController();
    }

    void TriggerInputChangedEvent()
    {
        if (inputChanged != null)
        {
            inputChanged();
        }
    }

    // add methods to run when input config is changed
    public void RegisterForInputChanged(Action callback)
    {
        // Removing before adding stops a callback registered twice from firing twice.
        inputChanged -= callback;
        inputChanged += callback;
    }

    public void UnregisterForInputChanged(Action callback)
    {
        inputChanged -= callback;
    }

    #endregion
}
