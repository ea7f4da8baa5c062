/*
 * Runs the save slot selection as a coroutine. Slot and back clicks only set flags, and
 * SelectSaveSlotRoutine polls them every frame. It then confirms overwriting or starting a game
 * through confirmation dialogs, commits the slot, saves new games, calls the callbacks given to
 * AssignOnClicks and applies a stored language before hiding. Hiding through Show(false) stops the
 * routine.
 */
using System;
using System.Collections;
using UnityEngine;
using static UIM;

public class UISaveSlotSelectionPanel : UIPanel {
    public enum Mode {
        NewGame,
        LoadGame
    }
    [SerializeField]
    private UILocalisedTMPTextBox header;
    [SerializeField]
    private UISaveSlot[] saveSlotUis;
    [SerializeField]
    private UIButton backButton;
    [SerializeField]
    private Sprite autosaveSprite;
    [SerializeField]
    [Header("Display Strings")]
    private DisplayString deleteGameWarningHeader;
    [SerializeField]
    private DisplayString deleteGameWarningText;
    [SerializeField]
    private DisplayString loadNewGameHeader;

    [SerializeField]
    private DisplayString loadNewGameText;
    [SerializeField]
    private DisplayString autosaveHeader;
    [SerializeField]
    private DisplayString autosaveText;
    private System.Action<int> selectedSaveSlotCallback;
    private System.Action selectedBackCallback;
    private bool selectedBackFlag;
    /// <summary>
    /// -1 means no slot has been picked yet; any value of 0 or more is the chosen slot index.
    /// </summary>
    private int selectedSaveSlotFlag = -1;
    private Routine selectSaveSlotRoutine = new Routine();

    public override void OnLMAwake() {
        header.OnLMAwake();
        backButton.OnLMAwake();
        for (int i = 0; i < saveSlotUis.Length; i++) {
            UISaveSlot saveSlotUi = saveSlotUis[i];
            // A per-iteration copy, so each lambda keeps its own slot index instead of sharing the
            // loop variable.
            int saveSlotIdx = i;
            saveSlotUi.OnLMAwake();
            saveSlotUi.AssignOnClick(() => {
                selectedSaveSlotFlag = saveSlotIdx;
            });
        }
        backButton.AssignOnClick(() => {
            selectedBackFlag = true;
        });
        base.OnLMAwake();
    }

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0f) {
        if(!show) {
            selectSaveSlotRoutine.Stop(true);
        }
        return base.Show(show, immediate, delay);
    }

    public void TryForceClose() {
        // Any open confirmation dialog is closed first, so the routine is not left waiting on a
        // prompt after the panel hides.
        if(IsShown || selectSaveSlotRoutine.IsRunning) {
            UIConfirmationPanel confirmPanel;
            if (UIM.Inst.TryGetMenuPanel<UIConfirmationPanel>(UIMenu.Confirm, out confirmPanel) && confirmPanel.IsShown) {
                confirmPanel.TryForceClose();
            }
            Show(false, false, 0f);
        }
    }

    public WaitWhile RunSaveSlotSelection(Mode mode) {
        return selectSaveSlotRoutine.Start(SelectSaveSlotRoutine(mode));
    }

    private IEnumerator SelectSaveSlotRoutine(Mode mode) {
        for (int i = 0; i < saveSlotUis.Length; i++) {
            saveSlotUis[i].DisplaySaveSlotData(i);
        }
        switch (mode) {
            case Mode.NewGame:
                header.DisplayString.ChangeKey(609);
                break;
            case Mode.LoadGame:
                header.DisplayString.ChangeKey(2591);
                break;
        }
        Show(true);
        selectedBackFlag = false;
        selectedSaveSlotFlag = -1;
        bool finishedSelecting = false;
        while (!finishedSelecting) {
            // Waits frame by frame until a click sets either flag.
            while (!selectedBackFlag && selectedSaveSlotFlag < 0) {
                yield return null;
            }
            if (selectedBackFlag) {
                selectedBackCallback?.Invoke();
                finishedSelecting = true;
            }
            else {
                if (!SLM.Inst.TrySetSaveSlot(selectedSaveSlotFlag, false)) {
                    Debug.LogError("Failed to set save slot to " + selectedSaveSlotFlag);
                    // Resetting the index to -1 sends the loop back to waiting for another pick; a
                    // declined prompt does the same through continue.
                    selectedSaveSlotFlag = -1;
                }
                else {
                    bool startedNewGame = false;
                    if (mode == Mode.NewGame) {
                        if (SLM.SaveDataGame.HasUserAssignedThisSlot) {
                            // A slot that already holds a game asks before it is wiped. A new game
                            // always shows the autosave notice afterward.
                            yield return UIM.Inst.Confirm(deleteGameWarningHeader, deleteGameWarningText, true, null, null, true);
                            if (!UIM.Inst.ConfirmationResult) {
                                selectedSaveSlotFlag = -1;
                                continue;
                            }
                        }
                        startedNewGame = true;
                        SetupSaveForNewGame();


                        yield return UIM.Inst.Confirm(autosaveHeader, autosaveText, false, null, autosaveSprite, true);


                    }
                    // Loading an empty slot offers to start a new game there instead.
                    if (mode == Mode.LoadGame && !SLM.SaveDataGame.HasUserAssignedThisSlot) {
                        yield return UIM.Inst.Confirm(loadNewGameHeader, loadNewGameText, true, null, null, true);
                        if (!UIM.Inst.ConfirmationResult) {
                            selectedSaveSlotFlag = -1;
                            continue;
                        }
                        startedNewGame = true;
                        SetupSaveForNewGame();
                        yield return UIM.Inst.Confirm(autosaveHeader, autosaveText, false, null, autosaveSprite, true);
                    }
                    // The slot is committed again with the true flag, and the game and settings
                    // are saved only when a new game was set up.
                    if (SLM.Inst.TrySetSaveSlot(selectedSaveSlotFlag, true) && startedNewGame) {
                        yield return SLM.Inst.Save(SLM.SaveFiles.GameAndSettings);
                    }
                    selectedSaveSlotCallback?.Invoke(selectedSaveSlotFlag);
                    finishedSelecting = true;
                }
            }
        }
        SaveDataSettings sds = SLM.Inst.GetSettingsSaveData();
        if(sds != null && sds.userSetLanguage && sds.language != LCM.Inst.CurrentLanguageConst) {
            LCM.Inst.ChangeLanguage(sds.language);
        }

        // Calls base.Show directly, bypassing the override, which would stop this very routine.
        base.Show(false);
    }

    private void SetupSaveForNewGame() {
        // Both save datas are reset before initialisation; then the slot is marked as assigned, so
        // HasUserAssignedThisSlot holds for later checks.
        SLM.SaveDataGame.Reset();
        SLM.SaveDataSettings.Reset();
        SLM.Inst.InitialiseSaveDatas();
        SLM.SaveDataGame.OnUserAssignedSlot();
    }

    protected override void OnBackPressed() {
        // Back input goes through the back button, so it follows the same flag path as a click.
        backButton.Invoke();
    }

    public void AssignOnClicks(System.Action<int> saveSlotOnClick, System.Action backOnClick) {
        selectedSaveSlotCallback = saveSlotOnClick;
        selectedBackCallback = backOnClick;
    }

    public override bool TryGetDefaultButton(out UIButton defaultButton) {
        defaultButton = saveSlotUis[0].SlotButton;
        return true;
    }
}
