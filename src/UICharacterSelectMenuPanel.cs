/*
 * Lets the players build teams for a given mission and then starts it. SetMissionData must be
 * called first. It stores the mission, builds the list of selectable actors with
 * FilterSelectableCharacters, and spreads them over up to six info panels (three top, three
 * bottom), then reads the initial teams back. The start callback reads each shown panel's actor
 * into playerOneTeam and playerTwoTeam again, passes the teams to the mission and the save data,
 * and loads the mission. When given a selectedActor, FilterSelectableCharacters lists the choices
 * for editing one slot and leaves out actors already shown in other panels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel displaying a mix of Scriptable and Procedural characters for selection. 
/// </summary>
public class UICharacterSelectMenuPanel : UIPanel
{
  [SerializeField]
  private UIButton backBtn = null;

  [SerializeField]
  private UIMissionInfoPanel missionInfoPanel = null;

  [SerializeField]
  private Transform topThreeCharactersparent = null;
  [SerializeField]
  private Transform bottomThreeCharactersParent = null;

  /// <summary>
  /// InitialiseInfoPanels fills the top and bottom lists to three panels each. allCharPanels holds
  /// all six, top ones first.
  /// </summary>
  private List<UICharacterSelectInfoPanel> topCharPanels = new List<UICharacterSelectInfoPanel>(6);
  private List<UICharacterSelectInfoPanel> bottomCharPanels = new List<UICharacterSelectInfoPanel>(6);
  private List<UICharacterSelectInfoPanel> allCharPanels = new List<UICharacterSelectInfoPanel>(6);

  /// <summary>
  /// The panel found under this object; clones are made from it, then it is disabled.
  /// </summary>
  private UICharacterSelectInfoPanel infoTemplate;

  /// <summary>
  /// Reused across missions. SetMissionData clears them before reading the panels.
  /// </summary>
  private List<PoolableActorType> playerOneTeam = new List<PoolableActorType>(3);
  private List<PoolableActorType> playerTwoTeam = new List<PoolableActorType>(3);
  private List<PoolableActorType> selectableCharacters = new List<PoolableActorType>(6);

  /// <summary>
  /// Any mode other than Campaign counts as arcade; selectedMission must be set.
  /// </summary>
  public bool IsMissionArcade()
  {
    return selectedMission.gameMode != GameMode.Campaign;
  }
  public bool IsSecondPlayerActive { get; private set; } = false;
  private MissionData selectedMission;
  private RectTransform rt;
  /// <summary>
  /// Set when SetMissionData gets comingFromMenu false. Back then unloads the mission instead of
  /// returning to the previous menu.
  /// </summary>
  private bool backButtonReturnsToHub; 

  public override void OnLMAwake()
  {
    backBtn.OnLMAwake();
    missionInfoPanel.OnLMAwake();
    missionInfoPanel.AssignOnClickStart(() => 
    {
      // While a scene transition is running, further clicks only log, so the mission is not
      // started twice.
      if(LM.Inst.IsTransitioningScene == false)
      {
        if(selectedMission == null)
        {
          Debug.LogError("Can't start mission, selectedMission is null");
          return;
        }
        // Panels are read again here because the player may have changed actors since
        // SetMissionData.
        UpdateTeamSelections();

        if (!AllUniqueActorsOnTeam(playerOneTeam)) 
        {
          Debug.LogError("Can't start mission, none-unique Actors on Team 1");
          return;
        }
        if (selectedMission.SupportingTwoPlayers && !AllUniqueActorsOnTeam(playerTwoTeam))
        {
          Debug.LogError("Can't start mission, none-unique Actors on Team 2");
          return;
        }


        // Logging
        string selectedActors = "";
        // Builds a string like ", A, B" from every shown panel for the log line.
        foreach (UICharacterSelectInfoPanel charPanel in allCharPanels)
          if (charPanel.IsShown)
            selectedActors += ", " + charPanel.selectedActor;
        Util.ConditionalDebugLog("Starting mission " + selectedMission.name + " with Characters" + selectedActors);

        GM.Inst.SM.StopMusic();

        // Teams go to the mission and to the cutscene roles before the mission is loaded.
        selectedMission.SetSelectedTeams(playerOneTeam, playerTwoTeam);
        CM.Inst.AssignCutsceneDialogueRoles(playerOneTeam, selectedMission);
        // Only Campaign missions replace checkpoint data with player one's team; arcade missions
        // leave it as it is.
        if (selectedMission.gameMode == GameMode.Campaign)
        { 
          SaveDataGame dataGame = SLM.SaveDataGame;
          if (dataGame != null)
          {
            // Clear and Write the team for Checkpoints
            dataGame.ClearCheckpointData();
            foreach (PoolableActorType actor in playerOneTeam)
              dataGame.AddCheckpointedActor(actor);
          }
        }
        LM.Inst.LoadMission(selectedMission); 
        // Panels are reset and the game file saved after LoadMission is called.
        ResetInfoPanels(); 
        SLM.Inst.Save(SLM.SaveFiles.Game);
        // Dont allow the mission to start multiple times!
      }
      else
      {
        Util.ConditionalDebugLog("Won't start mission, already transitioning to a new scene");
      }
    });
    backBtn.AssignOnClick(() => OnBackPressed());

    SaveDataGame dataGame = SLM.SaveDataGame;

    // Spawn templates from the infopanel template on the game object
    infoTemplate = GetComponentInChildren<UICharacterSelectInfoPanel>();  
    InitialiseInfoPanels(topCharPanels, topThreeCharactersparent);
    InitialiseInfoPanels(bottomCharPanels, bottomThreeCharactersParent);

    infoTemplate.OnLMAwake();  
    infoTemplate.gameObject.SetActive(false);

    rt = topThreeCharactersparent.GetComponent<RectTransform>();

    base.OnLMAwake();
  }

  private void InitialiseInfoPanels(List<UICharacterSelectInfoPanel> infoPanels, Transform parent)
  {
    // Display at most 3 team members at a time
    int maxTeamMembersDisplayed = 3;
    SaveDataGame dataGame = SLM.SaveDataGame; 

    // Tops the list up to three panels, so a second call adds none. Existing panels are hidden
    // either way.
    if (infoPanels.Count < maxTeamMembersDisplayed)
    {
      int panelsNeeded = maxTeamMembersDisplayed - infoPanels.Count;
      for (int i = 0; i < panelsNeeded; i++)
      {
        UICharacterSelectInfoPanel newMenu = Instantiate(infoTemplate, parent);
        newMenu.gameObject.SetActive(true);
        newMenu.OnLMAwake(); 

        infoPanels.Add(newMenu);
        allCharPanels.Add(newMenu);
      }
    }

    for (int i = 0; i < infoPanels.Count; i++)
      infoPanels[i].Show(false, false);
  }
 
  bool AllUniqueActorsOnTeam(List<PoolableActorType> team) { return true; }

  private void UpdateTeamSelections()
  {
    if(IsSecondPlayerActive)
    {
      UpdateTeamSelection(playerOneTeam, topCharPanels); 
      UpdateTeamSelection(playerTwoTeam, bottomCharPanels);
    }
    else
    { 
      // With one player, every panel is read in order, top row then bottom, into one team.
      UpdateTeamSelection(playerOneTeam, allCharPanels); 
    }
  }

  /// <summary>
  /// Writes the actor of each shown panel into the team at that panel's index, growing the list
  /// when needed. Hidden panels write nothing, so with panels 0 and 2 shown and an empty list,
  /// panel 2's actor is added at index 1.
  /// </summary>
  private void UpdateTeamSelection(List<PoolableActorType> team, List<UICharacterSelectInfoPanel> characterSelectUI)
  {
    for (int i = 0; i < characterSelectUI.Count; i++)
    {
      if (characterSelectUI[i].IsShown)
      {
        if(i >= team.Count)
          team.Add(characterSelectUI[i].selectedActor);
        else
          team[i] = characterSelectUI[i].selectedActor;
      }
    }
  }

  /// <param name="charPanels">The panels that we display for the players to select from</param>
  /// <param name="selectableCharacters">All the Actor Types the player has unlocked (and can select)</param>
  /// <param name="teamSize">The amount of actors on this team</param>
  private void SetupTeamSelection(List<UICharacterSelectInfoPanel> charPanels, List<PoolableActorType> selectableCharacters, int teamSize)
  {
    // Fill selectable characters first
    int firstUnrequiredIdx = 0;
    // Takes actors from the front of the shared list, so a second call for the bottom team gets
    // the next ones. With five selectable actors and team size 3, the top gets the first three and
    // the bottom gets two, and the shortage is logged.
    for (int thisTeamMember = 0; thisTeamMember < teamSize && selectableCharacters.Count > 0; thisTeamMember++)
    {
      // Passes whether the actor is optional (not in requiredCharacters) and whether the mission
      // is arcade.
      charPanels[firstUnrequiredIdx].SetActor(selectableCharacters[0], true, !selectedMission.requiredCharacters.Contains(selectableCharacters[0]), IsMissionArcade());
      firstUnrequiredIdx++;

      selectableCharacters.RemoveAt(0);
    }

    if(firstUnrequiredIdx != teamSize)
      Debug.LogError("Player has NOT unlocked enough Units to fill requested Team");

    // Shows only filled panels and links each filled panel to every other filled one as a team
    // selector. For example, with panels 0 to 2 filled, each gets the other two.
    for (int infoPanelIdx = 0; infoPanelIdx < charPanels.Count; infoPanelIdx++)
    {
      charPanels[infoPanelIdx].Show(infoPanelIdx < firstUnrequiredIdx, true);

      if (infoPanelIdx < firstUnrequiredIdx)
      {
        charPanels[infoPanelIdx].ClearTeamSelectors();
        for (int otherPanelIdx = 0; otherPanelIdx < firstUnrequiredIdx; otherPanelIdx++)
          if (infoPanelIdx != otherPanelIdx)
            charPanels[infoPanelIdx].AddTeamSelector(charPanels[otherPanelIdx]);
      }
    }
  }

  private void DisplayUpToSixCharacters(bool upToSix)
  {
    // The bottom row is hidden when false, and all panels are maximized when only three are shown.
    bottomThreeCharactersParent.gameObject.SetActive(upToSix); 
    foreach(UICharacterSelectInfoPanel panel in topCharPanels)
      panel.Maximize(upToSix == false);
    foreach (UICharacterSelectInfoPanel panel in bottomCharPanels)
      panel.Maximize(upToSix == false);
  }

  private void ResetInfoPanels() 
  {
    foreach (UICharacterSelectInfoPanel charPanel in topCharPanels)
      charPanel.ResetSelectionOnExit(); 
    foreach (UICharacterSelectInfoPanel charPanel in bottomCharPanels)
      charPanel.ResetSelectionOnExit();
  }

  public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
  { 
    return base.Show(show, immediate, delay);
  }

  public void SetMissionData(MissionData data, bool comingFromMenu = true)
  {
    // comingFromMenu false makes back return to the hub, and the back button's label key switches
    // with it.
    backButtonReturnsToHub = !comingFromMenu;
    backBtn.SetDisplayStringKey(backButtonReturnsToHub ? 214 : 204);

    selectedMission = data;
    IsSecondPlayerActive = data.SupportingTwoPlayers;
    // ignoreSelectedActors is true, so actors still shown in panels from an earlier setup are not
    // filtered out.
    FilterSelectableCharacters(PoolableActorType.None, ref selectableCharacters, true);

    SLM.Inst?.CheckForNewDLCPurchases(true);

    if(data.SupportingTwoPlayers)
    {
      DisplayUpToSixCharacters(true);
      // Set up team with smaller number 
      SetupTeamSelection(topCharPanels, selectableCharacters, Mathf.Clamp(data.TeamSize, 1, 3));
      SetupTeamSelection(bottomCharPanels, selectableCharacters, Mathf.Clamp(data.TeamSize, 1, 3));
    }
    else
    {
      // More than three members uses both rows, filled top first through allCharPanels.
      DisplayUpToSixCharacters(data.TeamSize > 3);
      SetupTeamSelection(allCharPanels, selectableCharacters, data.TeamSize);
    }
      
    // Actors left in the list were not placed in any panel, so a required one here was left out.
    foreach (PoolableActorType actor in selectableCharacters)
      if (data.requiredCharacters.Contains(actor))
        Debug.LogError("Failed to display required Character " + actor + ", increase Team Size");

    missionInfoPanel.SetCurrentMissionData(selectedMission);

    // Cleared so the teams hold only what the new panels show.
    playerOneTeam.Clear();
    playerTwoTeam.Clear();
    UpdateTeamSelections();
  }

  /// <param name="selectedActor">Actor to Ignore. Used to Edit this info panel when we already have the actor selected</param>
  public void FilterSelectableCharacters(PoolableActorType selectedActor, ref List<PoolableActorType> filteredCharacters, bool ignoreSelectedActors = false)
  {
    filteredCharacters.Clear();

    // We're editing this character's team slot, so return just this character 
    if (selectedMission.requiredCharacters.Contains(selectedActor))
    {
      filteredCharacters.Add(selectedActor);
      return;
    }

    SaveDataGame dataGame = SLM.SaveDataGame;

    if (selectedMission == null)
      Debug.LogError("SELECTED MISSION IS NULL");

    if (CommonBase<CommonActor>.Inst == null)
      Debug.LogError("COMMON ACTOR IS NULL");

    // Select all actors that can be used in this gamemode
    if (CommonBase<CommonActor>.Inst.TryGetAvailableActorsForMode(selectedMission.gameMode, out CommonActor.ActorsAvailableForMode actorsForMode))
    {
      filteredCharacters.Clear();
      filteredCharacters.AddRange(actorsForMode.actors);
    }
    // For Story Mode, default to the Actors Unlocked list in the save data
    else
      dataGame.GetUnlockedActors(ref filteredCharacters);


    // Removes the actors this mission bans; List.Remove drops only the first occurrence.
    for (int invalidIdx = 0; invalidIdx < selectedMission.invalidCharacters.Count; invalidIdx++)
      filteredCharacters.Remove(selectedMission.invalidCharacters[invalidIdx]);

    // Move the required Characters to the front of the list
    // We intentionally move them backwards, to preserve the order defined in the SO
    int insertIdx = 0;
    // Swaps each required actor that is present into the next front slot, in requiredCharacters
    // order; recommended actors that are not required follow. For example, list [A,B,C,D] with
    // required [C] gives [C,B,A,D]; recommended [A] then gives [C,A,B,D].
    for (int reqIdx = 0; reqIdx < selectedMission.requiredCharacters.Count; reqIdx++)
    {
      PoolableActorType reqActor = selectedMission.requiredCharacters[reqIdx];

      if (filteredCharacters.Contains(reqActor))
      {
        PoolableActorType swapActor = filteredCharacters[insertIdx];

        int swapIdx = filteredCharacters.IndexOf(reqActor);
        filteredCharacters[insertIdx] = reqActor;
        filteredCharacters[swapIdx] = swapActor;

        insertIdx++;
      }
    }

    for (int reqIdx = 0; reqIdx < selectedMission.recommendedCharacters.Count; reqIdx++)
    {
      PoolableActorType recActor = selectedMission.recommendedCharacters[reqIdx];

      if (filteredCharacters.Contains(recActor) && selectedMission.requiredCharacters.Contains(recActor) == false)
      {
        PoolableActorType swapActor = filteredCharacters[insertIdx];

        int swapIdx = filteredCharacters.IndexOf(recActor);
        filteredCharacters[insertIdx] = recActor;
        filteredCharacters[swapIdx] = swapActor;

        insertIdx++;
      }
    }

    // Walks backwards so RemoveAt does not shift items not yet visited. Drops every actor shown in
    // a visible panel except selectedActor.
    if (ignoreSelectedActors == false)
    {
      // Remove all the selected actors from the lists
      for (int i = filteredCharacters.Count - 1; i >= 0; i--)
      {
        // Don't remove an actor if were editing its slot
        if (filteredCharacters[i] != selectedActor)
        {
          foreach (UICharacterSelectInfoPanel charPanel in allCharPanels)
          {
            if (charPanel.IsShown && charPanel.selectedActor == filteredCharacters[i])
            {
              filteredCharacters.RemoveAt(i);
              break;
            }
          }
        }
      }
    }
  }

  public override bool TryGetDefaultButton(out UIButton defaultButton)
  {
    return missionInfoPanel.TryGetDefaultButton(out defaultButton);
  }

  protected override void OnBackPressed()
  {
    if(backBtn.CanBeUsed() == false)
      return;

    for (int i = 0; i < allCharPanels.Count; i++)
    { 
      // A panel that handles back itself (returns true) stops this menu from closing.
      if (allCharPanels[i].OnBackButtonPressed())
        return;
    }
    // Returning to the hub unloads the mission; otherwise panels are reset, the menu pops and the
    // game file is saved.
    if(backButtonReturnsToHub)
    {
      UIM.Inst.RemoveFromStack(UIMenu.CharacterSelectMenu);
      UIM.Inst.SetSelectedButton(null, false);
      LM.Inst.UnloadMission();
    }
    else
    {
      ResetInfoPanels();
      UIM.Inst.RemoveFromStack(UIMenu.CharacterSelectMenu);
      SLM.Inst.Save(SLM.SaveFiles.Game);
    }
  }
}
