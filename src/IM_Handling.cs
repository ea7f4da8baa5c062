using UnityEngine;
using Rewired;
using UnityEngine.EventSystems;

public partial class IM : MonoBehaviour
{
    #region Local classes
    /// <summary>
    /// a wrapper for listening to a specific input action
    /// </summary>
    public class InputListener
    {
        //used for testing same-frame immediacy; pushing just a little bit because procrastinating a key release is common
        private float inputDownTime;
        /// <summary>
        /// In seconds. In immediate mode, a Down press only counts for Held or Up checks within
        /// this time.
        /// </summary>
        public const float IMMEDIATE_INPUT_WINDOW = 0.15f;

        public int[] inputActions;
        public InputState state;
        public bool immediateInputOnly;
        public System.Func<bool> IsInput { get; private set; }
        public int LastInputID { get { return lastInputID; } }
        private int lastInputID = -1;

        public InputListener(InputState state, params int[] inputActionIDs)
        {
            this.state = state;
            inputActions = inputActionIDs;
            IsInput = delegate ()
            {
                // A simulated UI input overrides real input while the UI reports one, which is any
                // value other than -1.
                if (UIM.Inst.LastSimulatedInput != -1) {
                    if (System.Array.IndexOf(inputActionIDs, UIM.Inst.LastSimulatedInput) < 0)
                    {
                        return false;
                    }
                    lastInputID = UIM.Inst.LastSimulatedInput;
                    return true;
                }
                if (immediateInputOnly)
                {
                    // Every fresh Down press restarts the timer, so Held or Up are only reported
                    // if the press began within IMMEDIATE_INPUT_WINDOW.
                    if (Inst.AreInputs(out lastInputID, InputState.Down, inputActionIDs))
                    {
                        inputDownTime = Time.timeSinceLevelLoad;
                    }
                    if (Time.timeSinceLevelLoad - inputDownTime < IMMEDIATE_INPUT_WINDOW && Inst.AreInputs(out lastInputID, state, inputActionIDs))
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return Inst.AreInputs(out lastInputID, state, inputActionIDs);
                }
                
            };
        }

        public void ResetLastInput() {
            lastInputID = -1;
        }
    }

    /// <summary>
    /// used for listening for axis input that shouldn't lose strength over a cooldown, hence the name<br/>
    /// e.g. moving a joystick around for the map mechanic
    /// </summary>
    public class AxisCooldownListener
    {
        public float cooldownTime = 0.25f, deadZone;
        public int axis;
        public float cooldown;
        /// <summary>
        /// These defaults of 0.5 replace the 0.25 field initialiser whenever this constructor is
        /// used.
        /// </summary>
        public AxisCooldownListener(int axisID, float cooldownTime = 0.5f, float deadZone = 0.5f)
        {
            axis = axisID;
            this.cooldownTime = cooldownTime;
            this.deadZone = deadZone;
        }

        public void OnUpdate()
        {
            if(cooldown > 0f)
            {
                cooldown -= Time.deltaTime;
            }
        }

        public float GetAxis(bool ignoreCooldown = false)
        {
            float inputAxisRaw = Inst.GetAxis(axis);
            if(ignoreCooldown)
            {
                return inputAxisRaw;
            }
            // Going back inside the dead zone clears the cooldown, so the next push past it
            // reports at once. Holding the stick reports once every cooldownTime seconds.
            if(Mathf.Abs(inputAxisRaw) <= deadZone)
            {
                cooldown = 0;
                return 0f;
            }
            if (cooldown <= 0f && Mathf.Abs(inputAxisRaw) > deadZone)
            {
                cooldown = cooldownTime;
                return inputAxisRaw;
            }
            return 0;
        }
    }
    #endregion

    #region Event Handling

    /// <summary>
    /// LateUpdate for input handling
    /// </summary>
    void LateUpdate()
    {
        // Outside levels, the UI select action alone can switch the device type, even when nothing
        // else polls input.
        if(!GM.Inst.IsPlayingLevel && uiSelectListener.IsInput())
        {
            CheckForInputTypeChange(uiSelectListener.LastInputID);
            uiSelectListener.ResetLastInput();
        }

        if (mouseMoveToGamepadCooldown > 0)
        {
            // Unscaled time keeps the cooldown counting down while the game is paused or
            // time-scaled.
            mouseMoveToGamepadCooldown -= Time.unscaledDeltaTime;
        }
        // Updated in LateUpdate so the mouse-move check in CheckForInputTypeChange compares
        // against the previous frame.
        mousePosLastFrame = GetMousePosition();
    }

    #endregion

    #region Inputs

    public bool IsMouseOverGameObject
    {
        get
        {
            return EventSystem.current.IsPointerOverGameObject();
        }
    }

    /// <summary>
    /// Get an action input<br/>
    /// NOTE: Gets input from current Player
    /// </summary>
    /// <param name="actionID">the action ID- see <see cref="RewiredConsts.Action"/> for ids</param>
    /// <param name="state">the state of interest</param>
    /// <returns>if this action has been performed in the desired state*</returns>
    public bool IsInput(int actionID, InputState state = InputState.Held, int playerIdx = -1)
    {
        if (playerIdx < 0)
            playerIdx = currentPlayer;

        // With KBM, actions 0 and 35 are dropped while the pointer is over UI, so a click on a UI
        // element is not also taken as that action.
        if ((actionID == 0 || actionID == 35) && (CurrentControllerType == InputControllerType.KBM))
        {
            if(IsMouseOverGameObject)
            {
                return false;
            }
        }
        
        bool shouldBeAllowed = false;
        switch (state)
        {
            case InputState.Held:
                shouldBeAllowed = rewiredPlayers[playerIdx].GetButton(actionID);
                break;
            case InputState.Up:
                shouldBeAllowed = rewiredPlayers[playerIdx].GetButtonUp(actionID);
                break;
            case InputState.Down:
                shouldBeAllowed = rewiredPlayers[playerIdx].GetButtonDown(actionID);
                break;
        }
        if (shouldBeAllowed)
        {
            // The input that causes a device switch is swallowed, so the first press on a new
            // device only changes the prompts.
            shouldBeAllowed = !CheckForInputTypeChange(actionID);
        }
        return shouldBeAllowed;
    }

    /// <summary>
    /// Get an action input for any button<br/>
    /// NOTE: Gets input from current Player
    /// </summary>
    /// <param name="state">the state of interest</param>
    /// <returns>if any button has been pressed in desired state</returns>
    public bool IsAnyInput(InputState state, int playerIdx = -1)
    {
        if (playerIdx < 0)
            playerIdx = currentPlayer;

        foreach (Controller controller in rewiredPlayers[playerIdx].controllers.Controllers)
        {
            switch (state)
            {
                case InputState.Held:
                    if (controller.GetAnyButton())
                        return true;
                    break;
                case InputState.Up:
                    if (controller.GetAnyButtonUp())
                        return true;
                    break;
                case InputState.Down:
                    if (controller.GetAnyButtonDown())
                        return true;
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Check if any of a collection of actions were performed in a particular state<br/>
    /// NOTE: Gets input from current Player
    /// </summary>
    /// <param name="state">the state of interest</param>
    /// <param name="actionIDs">the ids of interest</param>
    /// <returns>true on the first positive result</returns>
    /// <param name="resultAction">the first action that was called in the desired state</param>
    public bool AreInputs(out int resultAction, InputState state, params int[] actionIDs)
    {
        foreach (int actionID in actionIDs)
        {
            if (IsInput(actionID, state))
            {
                resultAction = actionID;
                return true;
            }
        }
        // -1 means no action matched; it is also the value InputListener uses for "no last input".
        resultAction = -1;
        return false;
    }

    /// <summary>
    /// toggle the debug controller config<br/>
    /// does not modify actual player assignments
    /// </summary>
    public void DebugSwitchControls()
    {
        // Once forced, automatic device switching stays off for the rest of the session, since
        // nothing here sets it back.
        debugControlsForced = true;
        ChangeControllerType(CurrentControllerType == InputControllerType.Joypad ? InputControllerType.KBM : InputControllerType.Joypad);
        //toggles rule sets between gamepad and keyboard - this at least means we're dealing entirely with joystick input
        bool changeJoycon = CurrentControllerType == InputControllerType.Joypad;
        // Only the current player's maps change; the controller assignments stay as they are.
        rewiredPlayers[currentPlayer].controllers.maps.SetAllMapsEnabled(!changeJoycon, ControllerType.Keyboard);
        rewiredPlayers[currentPlayer].controllers.maps.SetAllMapsEnabled(!changeJoycon, ControllerType.Mouse);
        rewiredPlayers[currentPlayer].controllers.maps.SetAllMapsEnabled(changeJoycon, ControllerType.Joystick);
    }

    /// <summary>
    /// Returns true when this call switched the device type, so callers can discard the input that
    /// caused the switch.
    /// </summary>
    bool CheckForInputTypeChange(int actionID)
    {
        if (debugControlsForced)
        {
            return false;
        }

        //If keyboard or mouse input is detected we should revert back to KBM
        if(kbmAllowed && CurrentControllerType == InputControllerType.Joypad)
        {
            if (rewiredPlayers[currentPlayer].IsCurrentInputSource(actionID, ControllerType.Keyboard) ||
                rewiredPlayers[currentPlayer].IsCurrentInputSource(actionID, ControllerType.Mouse) ||
                (mouseMoveToGamepadCooldown <= 0 && (mousePosLastFrame - GetMousePosition()).magnitude > 5)
                )
            {
                ChangeControllerType(InputControllerType.KBM);
                return true;
            }
        }
        //joypad input should always revert back to it; the kbm input will reset on reRead due to no immediate input
        if (CurrentControllerType == InputControllerType.KBM)
        {
            if(rewiredPlayers[currentPlayer].IsCurrentInputSource(actionID, ControllerType.Joystick))
            {
                ChangeControllerType(InputControllerType.Joypad);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gets action axis input (left stick, right stick, etc)<br/>
    /// NOTE: Gets input from current Player
    /// </summary>
    /// <param name="actionID">the action ID- see <see cref="RewiredConsts.Action"/> for ids</param>
    /// <returns>the axis value of the current player</returns>
    public float GetAxis(int actionID)
    {
        float result = rewiredPlayers[currentPlayer].GetAxis(actionID);

        // Axis input is zeroed on the frame the device type switches.
        if(CheckForInputTypeChange(actionID))
        {
            result = 0;
        }
        
        return result;
    }

    /// <summary>
    /// Gets 2 axis movement inputs<br/>
    /// NOTE: Gets input from current Player
    /// </summary>
    /// <param name="xActionID">the action ID for the x axis- see <see cref="RewiredConsts.Action"/> for ids</param>
    /// <param name="yActionID">the action ID for the y axis- see <see cref="RewiredConsts.Action"/> for ids</param>
    /// <returns>the axis values of the current player <see cref="Vector2"/></returns>
    public Vector2 GetAxis2D(int xActionID, int yActionID)
    {
        Vector2 result = rewiredPlayers[currentPlayer].GetAxis2D(xActionID, yActionID);

        if (CheckForInputTypeChange(xActionID) || CheckForInputTypeChange(yActionID))
        {
            result = Vector2.zero;
        }

        return result;
    }

    /// <summary>
    /// returns the position of the mouse <see cref="Input"/>
    /// </summary>
    /// <returns></returns>
    public Vector3 GetMousePosition()
    {
        return Input.mousePosition;
    }

    /// <summary>
    /// basic mouse button input as a utility function
    /// </summary>
    /// <param name="state">whether the button is up, held or down</param>
    /// <returns></returns>
    public bool IsMouse(InputState state)
    {
        switch (state)
        {
            case InputState.Held:
                return Input.GetMouseButton(0);
            case InputState.Up:
                return Input.GetMouseButtonUp(0);
            case InputState.Down:
                return Input.GetMouseButtonDown(0);
            default:
                return false;
        }
    }

    /// <summary>
    /// Used for QA to step through input configs
    /// </summary>
    public static void _CycleInputConfiguration()
    {
        Util.ConditionalDebugLog("Cycling from old Config (" + currentConfig.ToString() + ")");
        currentConfig += 1;
        // Wraps by the number of enum values (3), not by the highest value, and can land on the
        // unassigned value 1.
        if (currentConfig >= (InputConfiguration)System.Enum.GetValues(typeof(InputConfiguration)).Length)
        {
            currentConfig = 0;
        }
        Inst.TriggerInputChangedEvent();
        Util.ConditionalDebugLog("To new Config (" + currentConfig.ToString() + ")");
    }

    #endregion
}
