/*
 * Runs a three-step arcade picker. The player picks a game mode in modeSelector, then a biome in
 * biomeSelector, then a difficulty and start in missionInfoPanel, and the chosen MissionData is
 * passed to the character select panel. currentMode and currentBiome are the shared selection
 * state: option callbacks set them and then re-run RefreshBiomeSelector, which rebuilds biome
 * options from them, and RefreshSelectedMission, which finds the matching entry in
 * availableMissions. ResetSelectionProcess and OnBackPressed move the player one step back.
 * OnLMAwake must run first, because it wires every callback and builds the initial mode list.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel responsible for selecting Arcade missions 
/// </summary>
public class UIArcadeSelectMenuPanel : UIPanel
{
  [SerializeField]
  private UIVerticalSelectorPanel modeSelector = null;
  [SerializeField]
  private UIImageSelectorPanel biomeSelector = null;
  [SerializeField]
  private UIMissionSelectPanel missionInfoPanel = null;
  [SerializeField]
  private UIButton backBtn = null;

  [SerializeField]
  private bool showRawMissions = false;


  /// <summary>
  /// Both selectors and RefreshSelectedMission search this pool. Entries may be null, and
  /// RefreshBiomeSelector logs and skips them. In raw mode the option id is the index into this
  /// array.
  /// </summary>
  [SerializeField]
  private MissionData[] availableMissions = new MissionData[0];
  /// <summary>
  /// Starts as CaptureTheFlag so the mission panel has a mode before the player picks one.
  /// </summary>
  private GameMode currentMode = GameMode.CaptureTheFlag;
  /// <summary>
  /// Not assigned until a biome is picked, so it holds the enum value 0 until then.
  /// </summary>
  private Biome currentBiome; 
  private MissionData selectedMission = null;

  public override void OnLMAwake()
  {
    // Passes ResetSelectionProcess to RegisterForInputChanged, so an input change sends the player
    // back to mode selection.
    IM.Inst.RegisterForInputChanged(ResetSelectionProcess);
    modeSelector.OnLMAwake();
    biomeSelector.OnLMAwake();
    backBtn.OnLMAwake();
    missionInfoPanel.OnLMAwake();
    missionInfoPanel.AssignOnDifficultyChanged(UpdateMissionUnlockStatus);
    missionInfoPanel.SetGameMode(currentMode);

    // Logic for missionInfoPanel selecting game to Start
    missionInfoPanel.AssignOnClickStart(() =>
    {
      // The difficulty is stored before the lookup, so it is set even if the character panel
      // cannot be found.
      GM.Inst.currentDifficulty = missionInfoPanel.CurrentDiff; 
      if(UIM.Inst.TryGetMenuPanel<UICharacterSelectMenuPanel>(UIMenu.CharacterSelectMenu, out UICharacterSelectMenuPanel charSelectPanel) == true)
      {
        // Resolves selectedMission again from currentMode and currentBiome, so the character panel
        // gets the mission for the current choice.
        RefreshSelectedMission();
        charSelectPanel.SetMissionData(selectedMission); 
      }
      // The menu is pushed whether or not the lookup succeeded; on failure it opens without new
      // mission data.
      UIM.Inst.PushToStack(UIMenu.CharacterSelectMenu);
    });

    missionInfoPanel.AssignCanChangeDifficulty(CanChangeDifficulty);
    // Hidden until a mode is chosen.
    missionInfoPanel.Show(false, true);

    backBtn.AssignOnClick(() =>
    {
      UIM.Inst.RemoveFromStack(UIMenu.ArcadeSelectMenu);
    });


    // When Biome is Changed, we refresh the available missions list
    biomeSelector.SetOnChangeSelection(() => 
    {
      // A change with no recorded selection is ignored.
      if(!biomeSelector.TryGetLastSelection(out int biome))
        return; 

      biomeSelector.WaitForSelection();
      currentBiome = (Biome)biome;
      RefreshSelectedMission();

      Difficulty currentDiff = missionInfoPanel.CurrentDiff;
      // Steps the difficulty down until it is unlocked for the new biome, and stops at Easy even
      // if Easy is locked. For example, two steps above Easy with only Easy unlocked, the loop
      // runs twice and sets Easy.
      while(CanChangeDifficulty(currentDiff) == false && currentDiff != Difficulty.Easy)
        currentDiff--;
 
      missionInfoPanel.SetDifficulty(currentDiff);
    }); 
    // Builds the mode list, which also rebuilds the biome options.
    RefreshGameModeSelector();

    base.OnLMAwake();
  }

  private void RefreshGameModeSelector()
  { 
    // Clear GameModeSelector and add Game Modes
    modeSelector.Clear();

    // Directly reading missions from MissionList
    if(showRawMissions)
    {
      // Raw mode lists every mission on its own. Option id g is the array index, which the
      // callback reads back to pass that mission to LoadMission, skipping the biome step.
      for (int g = 0; g < availableMissions.Length; g++)
      { 
        modeSelector.AddOption(UISelectorPanel.Option.Create(
          g,
          new DisplayString(availableMissions[g].DisplayName.LocalisationKey),
          new DisplayString(availableMissions[g].DisplayDescription.LocalisationKey),
          null,
          (System.Action)(() =>
          { 
            if (modeSelector.TryGetLastSelection(out int missionID))
            {
              selectedMission = availableMissions[missionID];
              LM.Inst.LoadMission(selectedMission);
            } 
          })
        )); 
      }
    }
    // Reading Missions from HardCode
    else
    {
      // g walks GameMode values 1 to 6, while option ids count up from 1 and only increase for
      // modes actually added.
      int buttonCounter = 1; 
      // Start at 1 to ignore GameMode.Story
      for (int g = 1; g < 7; g++)
      {  
        // Hide Cube Mode if DLC not purchased
        if((GameMode)g == GameMode.Cube && SLM.SaveDataDLC.IsDLCUnlocked(DLCID.CubeMode) == false)
          continue;

        modeSelector.AddOption(UISelectorPanel.Option.Create(
          buttonCounter,
          LCM.Inst.GetArcadeNameKey((GameMode)g),
          -1,
          null,
          (System.Action)(() =>
          {
            if (modeSelector.TryGetLastSelection(out int gm))
            {
              modeSelector.WaitForSelection();
              // The selected option id is cast straight to GameMode.
              currentMode = (GameMode)gm;
              missionInfoPanel.SetGameMode(currentMode);

              // Biomes are rebuilt for the new mode before anything is shown. If none are
              // unlocked, the biome selector and mission panel stay hidden and an error is logged.
              RefreshBiomeSelector();
              if (biomeSelector.Options.Count > 0)
              {
                biomeSelector.Show(true);
                missionInfoPanel.Show(true);
                // Keeps the previous biome if the new mode offers it. Otherwise it forces
                // selection 0 and records Suburbs as the current biome.
                if(!biomeSelector.TryForceSelection((int)currentBiome))
                {
                  biomeSelector.TryForceSelection(0);
                  currentBiome = Biome.Suburbs;
                }
                RefreshSelectedMission();
              }
              else 
                Debug.LogError("No Biomes available for mission"); 
            }
          })
        ));

        buttonCounter++;
      } 
    }
    // Biome options depend on currentMode, so they are rebuilt after the mode list.
    RefreshBiomeSelector();
  }

  private void RefreshBiomeSelector()
  {
    biomeSelector.Clear();
    // Checks biome values 0 to 3. Each biome gets at most one option, added by the first mission
    // that matches currentMode and that biome, and only if its Easy variant is unlocked.
    for (int i = 0; i < 4; i++)
    {
      for (int j = 0; j < availableMissions.Length; j++)
      {
        if(availableMissions[j] == null)
        { 
          Debug.LogError($"NULL MISSION DATA FOUND. idx {j}", this);
          continue;
        }
        // Search for first mission in list of the correct Biome and GameMode
        if (availableMissions[j].gameMode != currentMode || ((int)availableMissions[j].Biome) != i)
          continue;

        // Only add if the base (Easy) Mission Variant is unlocked for this Game Mode and Biome
        if(SLM.SaveDataGame.IsArcadeMissionUnlocked(currentMode, (Biome)i, Difficulty.Easy) == false)
          continue;     

        Util.ConditionalDebugLog("ADDING BIOME " + ((Biome)i).ToString() + currentMode.ToString(), null);

        // Stays null when no biome data exists, so the option has no image.
        Sprite icon = null;
        if(CommonBase<CommonGraphics>.Inst.TryGetBiomeData((Biome)i, out CommonGraphics.BiomeData biomeData))
          icon = biomeData.image;

        biomeSelector.AddOption(UISelectorPanel.Option.Create(
          i,
          LCM.Inst.GetBiomeNameKey((Biome)i),
          -1,
          icon,
          (System.Action)(() =>
          {
            // Picking a biome moves focus to the mission panel's default button.
            if(missionInfoPanel.TryGetDefaultButton(out UIButton defaultButton))
              UIM.Inst.SetSelectedButton(defaultButton);       
          })
        )); 

        // Moves on to the next biome once one option exists for it.
        break;
      }
    }
    biomeSelector.PopulateImageButtons();
  }
  
  /// <summary>
  /// Takes the first non-null mission matching currentMode and currentBiome, and pushes it into
  /// missionInfoPanel and refreshes it. If none matches, selectedMission keeps its old value and
  /// the panel is not touched.
  /// </summary>
  private void RefreshSelectedMission()
  { 
    foreach (MissionData missionData in availableMissions)
    { 
      if(missionData == null || missionData.gameMode != currentMode || missionData.Biome != currentBiome)
        continue;
 
      selectedMission = missionData;
      if(selectedMission == null)
        break;

      UpdateMissionUnlockStatus(true);

      missionInfoPanel.SetCurrentMissionData(selectedMission);
      missionInfoPanel.RefreshMissionInfo();

      break;
    }
  }

  private void UpdateMissionUnlockStatus(bool difficultyChanged = true)
  {
    SLM.SaveDataGame.IsArcadeMissionUnlocked(currentMode, selectedMission.Biome, GM.Inst.currentDifficulty);
  }

  // Returns wether the Game Mode, Biome and Difficulty combo are unlocked
  private bool CanChangeDifficulty(Difficulty difficulty)
  {
    // Used both as the panel's difficulty gate and by the step-down loop in the biome callback.
    return SLM.SaveDataGame.IsArcadeMissionUnlocked(currentMode, currentBiome, difficulty);
  }

  public override bool TryGetDefaultButton(out UIButton defaultButton)
  { 
    // Focus goes to the mission panel only when it is visible and the previous menu is not
    // StartMenu; otherwise it goes to the first mode button.
    if(missionInfoPanel.IsShown 
    && UIM.Inst.TryGetPreviousMenu(out UIMenu previousMenu) 
    && previousMenu != UIMenu.StartMenu 
    && missionInfoPanel.TryGetDefaultButton(out defaultButton))
      return defaultButton != null;
 
    defaultButton = modeSelector.GetRootButton(); 
    return defaultButton != null;
  }

  public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
  {  
    if(show && IsShown == false)
    {
      // Checks for DLC before rebuilding, so a newly unlocked Cube mode appears in the list.
      SLM.Inst.CheckForNewDLCPurchases(true);
      RefreshGameModeSelector();
    }

    // Reset process
    if(UIM.Inst.TryGetPreviousMenu(out UIMenu prevMenu))
      if(prevMenu == UIMenu.ArcadePlayersMenu || prevMenu == UIMenu.StartMenu)
        ResetSelectionProcess();

    return base.Show(show, immediate, delay);
  }

  protected override void OnBackPressed()
  { 
    if(!backBtn.CanBeUsed())
      return;

    // If selecting Biomes, return selection process to select the mode
    if(UIM.Inst.SelectedButton == biomeSelector.GetRootButton())
    {
      ResetSelectionProcess();
      return;
    }

    // If selecting GameMode, return to Main Menu
    if(modeSelector.ContainsButton(UIM.Inst.SelectedButton))
    {
      // From a mode button, back leaves the menu through the back button's click handler.
      backBtn.Invoke();
      return;
    }
 
    // From anywhere else, such as the mission panel, focus returns to the current biome and the
    // mission is refreshed.
    biomeSelector.TryForceSelection((int)currentBiome);
    UIM.Inst.SetSelectedButton((biomeSelector.GetRootButton()));
    RefreshSelectedMission();
  }
  /// <summary>
  /// Returns to step one. The mode selector waits and gets focus, and the other two panels hide.
  /// Biome options and the selected mission are then rebuilt for the unchanged currentMode and
  /// currentBiome.
  /// </summary>
  public void ResetSelectionProcess()
  {   
    modeSelector.WaitForSelection();
    UIM.Inst.SetSelectedButton(modeSelector.GetRootButton(), false); 
    missionInfoPanel.Show(false);
    biomeSelector.Show(false);
    RefreshBiomeSelector();
    RefreshSelectedMission();
  }
}
