/*
 * Drives the mission select screen as three focus levels: an act selector, a mission selector
 * filtered to the chosen act, and an info panel with difficulty and start.
 * RestartMissionSelectionProcess fills availableMissions with every mission up to the first
 * uncompleted one, rebuilds both selectors and preselects the latest unlocked mission. It runs
 * when the screen is reached from the start menu, and whenever input changes while the screen is
 * shown. Selection callbacks keep currentAct and selectedMission in step with the selectors, and
 * OnBackPressed moves focus one level outward. The start button hands the mission and difficulty
 * on to character select.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class UIMissionSelectMenuPanel : UIPanel
{
    [SerializeField]
    private UIImageSelectorPanel actSelector;
    [SerializeField]
    private UIImageSelectorPanel missionSelector;
    [SerializeField]
    private UIMissionSelectPanel missionInfoPanel;
    [SerializeField]
    private UIButton backBtn;
    [SerializeField]
    private UIButton autoplayBtn;
    [SerializeField]
    private bool showRawMissions = false;

    private Act currentAct = Act.Act_One;
    private List<MissionData> availableMissions = new List<MissionData>(20);
    private MissionData selectedMission;

    public override void OnLMAwake()
    {
        actSelector.OnLMAwake();
        missionSelector.OnLMAwake();
        backBtn.OnLMAwake();
        autoplayBtn.OnLMAwake();
        missionInfoPanel.OnLMAwake();

        // The difficulty is copied into GM.Inst.currentDifficulty at start time, so character
        // select and later code see the level picked here.
        missionInfoPanel.AssignOnClickStart(() =>
        {
            GM.Inst.currentDifficulty = missionInfoPanel.CurrentDiff;
            if (UIM.Inst.TryGetMenuPanel(UIMenu.CharacterSelectMenu, out UICharacterSelectMenuPanel characterSelectPanel))
            {
                characterSelectPanel.SetMissionData(selectedMission);
            }
            UIM.Inst.PushToStack(UIMenu.CharacterSelectMenu);
        });
        // Starts hidden with no transition; it is shown once a mission is chosen.
        missionInfoPanel.Show(false, true);

        backBtn.AssignOnClick(() =>
        {
            UIM.Inst.PopFromStack();
        });

        actSelector.SetOnChangeSelection(() =>
        {
            if (actSelector.TryGetLastSelection(out int i))
            {
                // The option id is the act's integer value, as set in RefreshActSelector; the info
                // panel stays visible only under keyboard and mouse.
                actSelector.WaitForSelection();
                currentAct = (Act)i;
                missionInfoPanel.Show(IM.CurrentControllerType == InputControllerType.KBM);
                RefreshMissionSelector();
                RefreshSelectedMission(false);
            }
        });

        missionSelector.SetOnChangeSelection(() =>
        {
            if (missionSelector.TryGetLastSelection(out int i))
            {
                missionSelector.WaitForSelection();
                // Mission option ids are indexes into availableMissions, not positions within the
                // act, so this lookup is direct.
                selectedMission = availableMissions[i];
                RefreshSelectedMission(false);
            }
        });

        autoplayBtn.gameObject.SetActive(false);

        RefreshActSelector();
        RefreshMissionSelector();

        missionInfoPanel.RefreshMissionInfo();

        // Input changes rebuild the whole selection, but only while this screen is shown.
        IM.Inst.RegisterForInputChanged(() =>
        {
            if (IsShown)
            {
                RestartMissionSelectionProcess();
            }
        });

        base.OnLMAwake();
    }

    private void RefreshActSelector()
    {
        // Clearing selectedMission leaves it null until a mission option is chosen or forced.
        actSelector.Clear();
        missionSelector.Clear();
        selectedMission = null;

        // Acts 0 to 4 are scanned in order, and each act gets one option if at least one available
        // mission belongs to it; the break stops duplicates. With available missions in acts 0 and
        // 1, two options result.
        for (int i = 0; i < 5; ++i)
        {
            for (int j = 0; j < availableMissions.Count; ++j)
            {
                if (availableMissions[j] == null)
                {
                    Debug.LogError($"NULL MISSION DATA FOUND. idx {j}", this);
                    continue;
                }

                if ((int)availableMissions[j].Act == i)
                {
                    Sprite sprite = null;
                    if (CommonGraphics.Inst.TryGetActData((Act)i, out var actData))
                    {
                        sprite = actData.image;
                    }
                    // Picking an act moves focus to the mission selector, re-fires its change
                    // callback and shows the info panel.
                    var option = UISelectorPanel.Option.Create(i, 2701, -1, sprite, () =>
                    {
                        UIM.Inst.SetSelectedButton(missionSelector.GetRootButton());
                        missionSelector.InvokeOnChangeSelection();
                        missionInfoPanel.Show(true);
                    });
                    option.name.Value0 = LCM.Inst.GetActNumeral((Act)i);
                    actSelector.AddOption(option);

                    break;
                }
            }
        }

        actSelector.PopulateImageButtons();
    }

    private void RefreshMissionSelector()
    {
        missionSelector.Clear();

        int firstMissionIndex = -1;
        for (int i = 0; i < availableMissions.Count; ++i)
        {
            if (availableMissions[i] == null)
            {
                Debug.LogError($"NULL MISSION DATA FOUND. idx {i}", this);
                continue;
            }

            if (availableMissions[i].Act == currentAct)
            {
                // Remembers the act's first mission so it can be preselected after the list is
                // built.
                if (firstMissionIndex < 0)
                {
                    firstMissionIndex = i;
                }

                Sprite sprite = availableMissions[i].MenuImage;
                missionSelector.AddOption(UISelectorPanel.Option.Create(i, new DisplayString(availableMissions[i].DisplayName.LocalisationKey), null, sprite, () =>
                {
                    if (missionInfoPanel.TryGetDefaultButton(out UIButton startButton))
                    {
                        UIM.Inst.SetSelectedButton(startButton);
                    }
                }));
            }
        }

        if (firstMissionIndex >= 0)
        {
            missionSelector.TryForceSelection(firstMissionIndex);
        }
    }

    private void RefreshSelectedMission(bool showIfHidden = true)
    {
        missionInfoPanel.SetCurrentMissionData(selectedMission);
        if (showIfHidden)
        {
            missionInfoPanel.Show(true);
        }
    }

    public override bool TryGetDefaultButton(out UIButton defaultButton)
    {
        // When returning from a deeper menu with the info panel shown, focus goes back to start;
        // when arriving from the start menu, or with the panel hidden, focus begins at the act
        // selector.
        if (missionInfoPanel.IsShown && UIM.Inst.TryGetPreviousMenu(out UIMenu menu) && menu != UIMenu.StartMenu && missionInfoPanel.TryGetDefaultButton(out var button))
        {
            defaultButton = button;
        }
        else
        {
            defaultButton = actSelector.GetRootButton();
        }

        return defaultButton != null;
    }

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
    {
        // Only arrival from the start menu resets the selection; returning from later menus keeps
        // the player's choices.
        if (show && UIM.Inst.TryGetPreviousMenu(out UIMenu menu) && menu == UIMenu.StartMenu)
        {
            RestartMissionSelectionProcess();
        }

        return base.Show(show, immediate, delay);
    }

    protected override void OnBackPressed()
    {
        // Back steps outward one level: from the act selector it leaves the screen, from the
        // mission selector it returns to acts, and from the info panel it returns to the mission
        // list.
        if (UIM.Inst.SelectedButton == actSelector.GetRootButton())
        {
            backBtn.Invoke();
        }
        else if (UIM.Inst.SelectedButton == missionSelector.GetRootButton())
        {
            missionInfoPanel.Show(IM.CurrentControllerType == InputControllerType.KBM);
            UIM.Inst.SetSelectedButton(actSelector.GetRootButton());
        }
        else
        {
            UIM.Inst.SetSelectedButton(missionSelector.GetRootButton());
        }
    }

    void RestartMissionSelectionProcess()
    {
        // Missions are unlocked up to one past the highest completed one, clamped to the mission
        // list: with index 3 as highest completed, missions 0 to 4 are available; with
        // MissionCount 10 and index 9 completed, 10 clamps to 9.
        int lastUnlockedMission = SLM.SaveDataGame.GetHighestCompletedMissionIndex() + 1;
        lastUnlockedMission = Mathf.Clamp(lastUnlockedMission, 0, CommonBase<CommonProgressionData>.Inst.MissionCount - 1);

        availableMissions.Clear();
        for (int i = 0; i <= lastUnlockedMission; ++i)
        {
            availableMissions.Add(CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(i));
        }

        var lastMissionData = CommonBase<CommonProgressionData>.Inst.GetMissionDataAtIndex(lastUnlockedMission);

        RefreshActSelector();
        // Act selection uses the mission's Act value as the act option id.
        actSelector.TryForceSelection((int)lastMissionData.Act);
        RefreshMissionSelector();
        // Finds the last unlocked mission's index so that its option, whose id is that index, can
        // be selected.
        for (int i = 0; i < availableMissions.Count; ++i)
        {
            if (lastMissionData == availableMissions[i])
            {
                missionSelector.TryForceSelection(i);
                break;
            }
        }
        // Shows the info panel for the forced mission; the next line then hides it at once for
        // non-keyboard input, leaving it visible only under keyboard and mouse.
        RefreshSelectedMission(true);
        missionInfoPanel.Show(IM.CurrentControllerType == InputControllerType.KBM, true);

        // Focus then goes to whatever TryGetDefaultButton picks for the restored state.
        actSelector.WaitForSelection();
        if (TryGetDefaultButton(out UIButton b))
        {
            UIM.Inst.SetSelectedButton(b, false);
        }
    }
}
