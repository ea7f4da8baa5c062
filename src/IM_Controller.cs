using System.Collections;
using Rewired;
using Rewired.ControllerExtensions;
using UnityEngine;

public partial class IM : MonoBehaviour
{
    #region Player/Controller Assignment

    /// <summary>
    /// config the game to assign all controllers to player one
    /// </summary>
    public void AssignAllControllersToPlayerOne()
    {
        Util.ConditionalDebugLog("Assigning all Controllers to Player One (Idx 0)");

        // The polling routine is stopped first so it cannot hand controllers to player two while
        // they are being moved.
        assignControllersToPlayersViaPollingRoutine.Stop();
        foreach (Player item in rewiredPlayers)
        {
            item.controllers.ClearAllControllers();
        }
        foreach (Controller controller in ReInput.controllers.Controllers)
        {
            //add all controllers to P1
            rewiredPlayers[0].controllers.AddController(controller, true);
        }

        PlayersInControl = 1;
        LogPlayerControllerAssignments();
    }

    /// <summary>
    /// Run a background routine that will loop through connected controllers<br/>
    /// Unattached Controllers will be assigned to the first attached player with no Controller connected
    /// </summary>
    public void AssignControllersToPlayersViaPolling(bool run = true)
    {
        if (run)
        {
            assignControllersToPlayersViaPollingRoutine.Start(AssignControllersToPlayersViaPollingRoutine());
        }
        else
        {
            assignControllersToPlayersViaPollingRoutine.Stop();
            LogPlayerControllerAssignments();
        }
    }

    IEnumerator AssignControllersToPlayersViaPollingRoutine()
    {
        // Waits one frame so the button press that started polling is not taken as a claim.
        yield return null;

        while (true)
        {
            // Recounted every frame, so PlayersInControl only reflects the players that currently
            // hold a controller.
            PlayersInControl = 0;
            for (int i = 0; i < rewiredPlayers.Length; i++)
            {
                if (!PlayerHasController(i))
                {
                    PollForFreePlayerController(i);
                }
                if (PlayerHasController(i))
                {
                    PlayersInControl++;
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Removes all controllers for the specified player
    /// </summary>
    /// <param name="playerIdx"></param>
    public void ClearPlayerOfControllers(int playerIdx)
    {
        rewiredPlayers[playerIdx].controllers.ClearAllControllers();
    }

    /// <summary>
    /// Adds a controller to a player.
    /// <b>This is used to override the polling mechanic; if you want to use it outside the PollForFreePlayerController method,
    /// run it after setting AssignControllersToPlayersViaPolling(false)</b>
    /// </summary>
    /// <param name="playerIdx">the player idx - 0 is player one/authority</param>
    /// <param name="controller">the controller - gettable from Rewired's ReInput</param>
    public void AddControllerToPlayer(int playerIdx, Controller controller)
    {
        // Keyboard and mouse are always assigned together, so a keyboard player can also use the
        // mouse.
        if (controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse)
        {
            //because they are two separate controller inputs but one physical device
            rewiredPlayers[playerIdx].controllers.AddController(ReInput.controllers.Keyboard, true);
            rewiredPlayers[playerIdx].controllers.AddController(ReInput.controllers.Mouse, true);
        }
        else
        {
            rewiredPlayers[playerIdx].controllers.AddController(controller, true);
        }
    }

    /// <summary>
    /// assigns a free controller to the player if their currently has no controllers assigned
    /// </summary>
    /// <param name="playerIdx">the player index to check if player 1 or 2 <see cref="RewiredConsts.Player"/></param>
    void PollForFreePlayerController(int playerIdx)
    {
        foreach (Controller controller in ReInput.controllers.Controllers)
        {
            var pollInfo = controller.PollForFirstButtonDown();
            if (pollInfo.success)
            {
                bool assigned = true;
                for (int i = 0; i < rewiredPlayers.Length; i++)
                {
                    // A controller another player already owns is never taken; pressing a button
                    // on it does nothing.
                    if (i != playerIdx && rewiredPlayers[i].controllers.ContainsController(controller))
                    {
                        assigned = false;
                        break;
                    }
                }
                if (assigned)
                {
                    if (controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse) //because they are two separate controller inputs but one physical device
                    {
                        rewiredPlayers[playerIdx].controllers.AddController(ReInput.controllers.Keyboard, true);
                        rewiredPlayers[playerIdx].controllers.AddController(ReInput.controllers.Mouse, true);
                    }
                    else
                    {
                        rewiredPlayers[playerIdx].controllers.AddController(controller, true);
                    }
                    Util.ConditionalDebugLog(string.Format("Assigned Player {0} Controller {1}", playerIdx, controller.name));
                }
            }
        }
    }

    public void LogPlayerControllerAssignments()
    {
    }

    public void LogConnectedControllers()
    {
    }

    /// <summary>
    /// does a specific player have the capabilities of using a mouse and keyboard device<br/>
    /// Note: requires PlayerHasController
    /// </summary>
    /// <param name="playerIdx">the player index to check if player 1 or 2 <see cref="RewiredConsts.Player"/></param>
    /// <returns>the result</returns>
    public bool IsPlayerKeyboard(int playerIdx)
    {
        return rewiredPlayers[playerIdx].controllers.hasKeyboard;
    }

    /// <summary>
    /// does a specific player have any active Controller assigned using Rewireds system<b> - including Keyboard and Mouse as valid</b><br/>
    /// Note: This does not indicate however whether a Controller is actually connected - result will be the same if the Controller is physically removed
    /// </summary>
    /// <param name="playerIdx">the player index to check if player 1 or 2 <see cref="RewiredConsts.Player"/></param>
    /// <returns>the result</returns>
    public bool PlayerHasController(int playerIdx)
    {
        // Keyboard ownership only counts once kbmAllowed is set in OnLMAwake; before that, only
        // joysticks count.
        return ((rewiredPlayers[playerIdx].controllers.hasKeyboard && kbmAllowed || rewiredPlayers[playerIdx].controllers.joystickCount > 0));
    }
    #endregion
}
