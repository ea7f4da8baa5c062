using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Mission HUD: story objectives, arcade-mode scores and counters, and a pool of reward notices.
/// Every panel starts hidden and each level start resets it before the level's own objectives are
/// shown.
/// </summary>
public class UIMissionPanel : UIPanel
{
	[SerializeField]
	private UILocalisedTMPTextBox missionHeader;

	// Sets the larger background for the mission panel.
	[SerializeField]
	private UnityEngine.UI.Image largeBacking;

	// Sets the smaller background for the mission panel.
	[SerializeField]
	private UnityEngine.UI.Image smallBacking;

	[Header("Objectives")]
	// Holds the root panels for each objective type.
	[SerializeField]
	private Transform objectiveRoot;
	
	// Sets the progress bar that displays the number of units left for the ClearArea objective.
	[SerializeField]
	private UIClearAreaPanel clearAreaPanel;
	private int enemiesToClear;

	// Sets the number of turns a player has remaining for the Survive objective.
	[SerializeField]
	private UILocalisedTMPTextBox survivalCounter;
	private int surviveTurnsRemain;

	// Assigns an objective to an objective panel.
	private Dictionary<SubObjective, Transform> objectiveXforms;

	// Rolling list of destination portraits
	private List<UIActorPortraitPanel> destinationPortraits = new List<UIActorPortraitPanel>();

	// UI element for assigning a destination portrait to the destination panel.
	[SerializeField]
	private UIActorPortraitPanel destinationPortaitTemplate;

	// Rolling list of defend portraits
	private List<UIActorPortraitPanel> defendPortraits = new List<UIActorPortraitPanel>();

	// UI element for assigning a defend portrait to the defend panel.
	[SerializeField]
	private UIActorPortraitPanel defendPortaitTemplate;

	// Icon of the ability the player needs to use.
	[SerializeField]
	private Image abilityIcon;

	// Displays the name of the ability the player needs to use.
	[SerializeField]
	private UILocalisedTMPTextBox abilityInstuction;

	[Header("Arcade")]
	// Holds the game objects with the data for Arcade mode.
	[SerializeField]
	private GameObject arcadeRoot;
	[SerializeField]
	private UILocalisedTMPTextBox modeDescription;

	// Holds the objects for the Survival Timer.
	[SerializeField]
	private GameObject timedBack;
	// Displays the number of turns remaining.
	[SerializeField]
	private UILocalisedTMPTextBox turnsRemaining;

	// Holds the panels for the Cube turn information.
	[SerializeField]
	private GameObject cubeBack;
	// Assigns the scores for each side.
	[SerializeField]
	private UILocalisedTMPTextBox cubePlayerScore, cubeComputerScore;
	// Labels the number and total of rounds.
	[SerializeField]
	private UILocalisedTMPTextBox cubeRoundCounter;

	[SerializeField]
	private UILocalisedTMPTextBox currentScore;

	[SerializeField]
	private UIPointsScored pointTemplate;
	private List<UIPointsScored> recentPoints = new List<UIPointsScored>();

	// Holds the game objects for Capture the Flag mode.
	[SerializeField]
	private UIClearAreaPanel clearAreaArcade;
	[SerializeField]
	private GameObject flagBack;
	// Present the number of flags left to be captured.
	[SerializeField]
	private UIScoreCountPanel scorePanelAutobotsLeft, scorePanelDecepticonsLeft;

	// Holds the game objects for Energon Capture mode.
	[SerializeField]
	private GameObject oreBack;
	[SerializeField]
	private UIScoreCountPanel scorePanelOre;

	// Counts the mission turns for Energon Capture mode.
	[SerializeField]
	private UILocalisedTMPTextBox oreTurnsRemaining;
	
	private bool isDefaultLevelBackingLarge;

	private Ability useAbility;
	private bool isArcade;

	public GameObject FlagBack { get { return flagBack; } }
	public UIScoreCountPanel ScorePanelAutobotsLeft { get { return scorePanelAutobotsLeft; } }
	public UIScoreCountPanel ScorePanelDecepticonsLeft { get { return scorePanelDecepticonsLeft; } }

	public GameObject OreBack { get { return oreBack; } }
	public UIScoreCountPanel ScorePanelOre { get { return scorePanelOre; } }

	public override void OnLMAwake ()
	{
		oreTurnsRemaining.OnLMAwake();
		turnsRemaining.OnLMAwake();
		currentScore.OnLMAwake();
		missionHeader.OnLMAwake();

		timedBack.SetActive(false);

		// Four destination portraits are pooled, so a team larger than four is cut off in
		// SetNewAToBStep.
		Util.PopulateListWithPanels(destinationPortraits, destinationPortaitTemplate, destinationPortaitTemplate.transform.parent, 4, true, true);
		foreach (UIActorPortraitPanel portrait in destinationPortraits)
			portrait.gameObject.SetActive(false);

		Util.PopulateListWithPanels(defendPortraits, defendPortaitTemplate, defendPortaitTemplate.transform.parent, 4, true, true);
		foreach (UIActorPortraitPanel portrait in defendPortraits)
			portrait.gameObject.SetActive(false);

		// Set up Cube status panel.
		Util.PopulateListWithPanels(recentPoints, pointTemplate, pointTemplate.transform.parent, 5, true, false);
		pointTemplate.gameObject.SetActive(false);
		foreach (UIPointsScored points in recentPoints)
			points.gameObject.SetActive(false);

		// The total number of rounds goes in Value2 once here; SetCubeRound fills Value1 and
		// SetCubeSet fills Value0.
		cubeRoundCounter.DisplayString.Value2 = CommonBase<CommonMission>.Inst.RoundsPerSet.ToString();
		cubeRoundCounter.gameObject.SetActive(false);
		cubeBack.gameObject.SetActive(false);

		// Oversees arcade components.
		clearAreaPanel.OnLMAwake();
		clearAreaArcade.OnLMAwake();
		clearAreaArcade.Show(false, true, 0f);

		flagBack.SetActive(false);
		scorePanelAutobotsLeft.OnLMAwake();
		scorePanelDecepticonsLeft.OnLMAwake();

		oreBack.SetActive(false);
		scorePanelOre.OnLMAwake();

		modeDescription.gameObject.SetActive(false);
		largeBacking.gameObject.SetActive(false);
		smallBacking.gameObject.SetActive(false);

		LCM.Inst.RegisterLanguageChangedCallback(UpdateAbility);

		// Organise and hide Objective panels.
		if (objectiveRoot != null)
		{
			// Child order under objectiveRoot must match this mapping: indices 0 to 5 are read by
			// position, so reordering the children in the scene changes which panel each objective
			// shows.
			objectiveXforms = new Dictionary<SubObjective, Transform>
			{
				{ SubObjective.ClearArea, objectiveRoot.GetChild(0) },
				{ SubObjective.ReachDestination, objectiveRoot.GetChild(1) },
				{ SubObjective.Survive, objectiveRoot.GetChild(2) },
				{ SubObjective.UseAbility, objectiveRoot.GetChild(3) },
				{ SubObjective.InspectMode, objectiveRoot.GetChild(4) },
				{ SubObjective.Defend, objectiveRoot.GetChild(5) }
			};

			// All objective panels start hidden; SetObjectiveActive turns on only the ones the
			// mission asks for.
			foreach (Transform child in objectiveRoot)
				child.gameObject.SetActive(false);

			// Passing true also wakes text boxes under inactive objects, which is needed because
			// every objective panel is hidden just above.
			UILocalisedTMPTextBox[] localisedTextBoxes = objectiveRoot.gameObject.GetComponentsInChildren<UILocalisedTMPTextBox>(true);
			foreach (UILocalisedTMPTextBox textBox in localisedTextBoxes)
				textBox.OnLMAwake();
		}

		// Base wake runs after the child widgets are prepared, and the panel then starts hidden.
		base.OnLMAwake ();
		Show (false, false, 0f);
	}

	// Initialises all the panels for the mission type specified.
	public void OnLevelStart(MissionData missionData)
	{
		// Every game mode except Story counts as arcade.
		isArcade = missionData.gameMode != GameMode.Campaign;
		cubeRoundCounter.gameObject.SetActive(false);
		cubeBack.gameObject.SetActive(false);
		clearAreaArcade.Show(false, true, 0f);
		flagBack.SetActive(false);
		oreBack.SetActive(false);
		modeDescription.gameObject.SetActive(false);

        foreach (KeyValuePair<SubObjective, Transform> kvp in objectiveXforms)
			kvp.Value.gameObject.SetActive(false);

		// Default to larger mission panel if Arcade, otherwise use defaults.
		isDefaultLevelBackingLarge = isArcade;

		SetBackingLarge(isDefaultLevelBackingLarge);
		arcadeRoot.SetActive(isArcade);
		objectiveRoot.gameObject.SetActive(!isArcade);
        // Cube shows its own player and computer scores, so the single score line is hidden for
        // that mode.
        currentScore.gameObject.SetActive(isArcade && missionData.gameMode != GameMode.Cube);
		SetCurrentScore(0);
		// Tracks the header key given by the mission data, so the header is replaced on every
		// level start.
		SetMissionHeader(missionData.DisplayObjective.LocalisationKey);

		// Reinitialise reward display.
		for (int i = 0; i < recentPoints.Count; ++i)
			recentPoints[i].Clear();
	}

	/// <summary>
	/// Gives the wider game access to the current round in CUBE.
	/// </summary>
	/// <param name="round">Current round of the match</param>
	public void SetCubeRound(int round)
	{
		cubeRoundCounter.gameObject.SetActive(true);
		cubeRoundCounter.DisplayString.Value1 = round.ToString();
	}

	/// <summary>
	/// Gives the wider game access to the current set in CUBE.
	/// </summary>
	/// <param name="set">Current set in this match</param>
	public void SetCubeSet(int set)
	{
		// Stays -1 for any set other than 1 or 2; that -1 is still passed to the text lookup after
		// the error is logged.
		int setString = -1;

		switch(set)
		{
			case 1:
				setString = 2563;	// First set
				break;


			case 2:
				setString = 2564;	// Second set
				break;

			default:
				Debug.LogError(string.Format("No valid string for set {0}", set));
				break;
		}

		cubeBack.SetActive(true);
		cubeRoundCounter.DisplayString.Value0 = LCM.Inst.GetLocalisedText(setString) + " - ";
	}

	public void SetCubeScores(int playerScore, int computerScore)
	{
		cubePlayerScore.DisplayString.Value0 = playerScore.ToString();
		cubeComputerScore.DisplayString.Value0 = computerScore.ToString();
	}
		
	/// <summary>
	/// Counts turns remaining in a limited time level.
	/// </summary>
	/// <param name="turns">Turns remaining (-1 if unset.</param>
	public void SetTurnsRemaining(int turns)
	{
		// Energon Capture shows turns in the ore panel and keeps the timed panel hidden. Other
		// modes show the timed panel only for turns of 0 or more, so -1 hides it.
		if(LM.Inst.Mission.gameMode == GameMode.EnergonCapture)
		{
			timedBack.SetActive(false);
			oreTurnsRemaining.DisplayString.Value0 = turns.ToString();
		}

		else
		{
			timedBack.SetActive(turns >= 0);
			turnsRemaining.DisplayString.Value0 = turns.ToString();
		}

	}

	/// <summary>
	/// Updates the player's score.
	/// </summary>
	/// <param name="score"></param>
	public void SetCurrentScore(int score)
	{
		currentScore.DisplayString.Value0 = score.ToString();
	}

	/// <summary>
	/// Reuses the notice with the least time left. A notice that is idle (time 0 or less) ends the
	/// search at once. Example: with times 3.2, 0 and 4.1, the second notice is used.
	/// </summary>
	public void ShowReward(MissionReward reward)
	{
		// Find oldest entry.
		int index = 0;
		float time = float.MaxValue;
		for (int i = 0; i < recentPoints.Count; ++i)
		{
			if (recentPoints[i].time < time)
			{
				index = i;
				time = recentPoints[i].time;

				if (time <= 0)
					break;
			}
		}

		// Apply data.
		recentPoints[index].Show(reward);
	}

	/// <summary>
	/// Sets the header of the mission panel with the specified locKey;
	/// </summary>
	/// <param name="locKey">Locale text ID</param>
	public void SetMissionHeader(int locKey)
	{
		missionHeader.DisplayString.ChangeKey(locKey);

		// A -1 key never hides the header here; UpdateMissionStep is what hides it.
		if (locKey != -1)
			missionHeader.gameObject.SetActive(true);
	}

	/// <summary>
	/// Sets the mission type descriptor under the header.
	/// </summary>
	/// <param name="locKey">Locale text ID</param>
	public void SetMissionDescription(int locKey)
	{
		modeDescription.DisplayString.ChangeKey(locKey);
		// A key of -1 hides the description line.
		modeDescription.gameObject.SetActive(locKey != -1);
	}

	public void SetMissionDescriptionValue(string str)
	{
		modeDescription.DisplayString.Value0 = str;
	}

	/// <summary>
	/// Sets the Clear Area (Arcade) label to the specified locale key.
	/// </summary>
	/// <param name="locKey">Locale ID.</param>
	public void SetClearAreaArcadeLabel(int locKey)
	{
		clearAreaArcade.SetLabelKey(locKey);
	}	

	public void SetClearAreaArcadeLabelValue(string str)
	{
		clearAreaArcade.SetLabelValue0(str);
	}

	public void UpdateMissionStep()
	{
		// Forward mission panel visibility to current status.
		bool panelActive = (missionHeader.DisplayString.LocalisationKey == -1) ? false : true;

		missionHeader.gameObject.SetActive(panelActive);
	}

	public void SetNewSubObjective(SubObjectiveData data)
	{
		// The backing stays large while a Defend objective is still showing, even when the new
		// objective would fit in the small one.
		SetBackingLarge(isDefaultLevelBackingLarge || IsObjectiveActive(SubObjective.Defend));

		switch (data.subObjective)
		{
		case SubObjective.ClearArea:
			SetNewClearAreaObj(data.max);
			break;

		case SubObjective.ReachDestination:
			SetNewAToBStep();
			break;

		case SubObjective.Survive:
			SetNewSurvialStep(data.max);
			break;

		case SubObjective.Defend:
			SetNewDefendStep(data);
			break;

		case SubObjective.DecepticonGrudge:
			SetNewGrudgeObj(data.max);
			break;

		case SubObjective.UseAbility:
			SetNewUseAbilityStep(data.ability);
			break;

		case SubObjective.InspectMode:
			SetObjectiveActive(data.subObjective);
			break;

		default:
			SetObjectiveActive(SubObjective.None);
			break;
		}
	}

	public void UpdateSubObjective(SubObjectiveData data)
	{
		switch (data.subObjective)
		{
		case SubObjective.ClearArea:
			UpdateClearAreaObj(data.max);
			break;

		case SubObjective.Survive:
			// Remaining turns = max - count. Example: max 5 and count 2 show 3.
			UpdateSurvivalStep(data.max - data.count);
			break;

		case SubObjective.DecepticonGrudge:
			UpdateGrudgeObj(data.max);
			break;

		case SubObjective.Defend:
			UpdateDefendStep(data.actor);
			break;

		case SubObjective.ReachDestination:
			break;
		}
	}

	/// <summary>
	/// Moves the finished panel's transform past the active panels that follow it, so the active
	/// objectives stay listed first. The whole mission panel hides once none is left, except in
	/// arcade.
	/// </summary>
	public void OnObjectiveComplete(SubObjectiveData data)
	{
		if(data.subObjective == SubObjective.None)
			return;

		if(objectiveXforms.ContainsKey(data.subObjective))
		{
			Transform xform = objectiveXforms[data.subObjective];
			xform.gameObject.SetActive(false);

			int rootChildIdx = xform.GetSiblingIndex();
			while(rootChildIdx != objectiveRoot.childCount - 1 && objectiveRoot.GetChild(rootChildIdx + 1).gameObject.activeInHierarchy)
			{
				rootChildIdx++;
				xform.SetSiblingIndex(rootChildIdx);
			}

			GM.Inst.AutoTutorial.TryDismissAnyTutorial();
		}

		Show(AnyObjectiveActive(), false, 0f);
	}

	public bool AnyObjectiveActive()
	{
		foreach(KeyValuePair<SubObjective, Transform> kvp in objectiveXforms)
		{
			if(kvp.Value.gameObject.activeSelf)
				return true;
		}

		// Arcade keeps the panel visible even with no story objective showing.
		return isArcade;
	}

	public bool IsObjectiveActive(SubObjective objective)
	{
		Transform xform;
		if(objectiveXforms.TryGetValue(objective, out xform))
			return xform.gameObject.activeSelf;

		return false;
	}

	/// <summary>
	/// Only turns the matching panel on. Other objectives stay visible, and None or an unmapped
	/// objective changes nothing.
	/// </summary>
	private void SetObjectiveActive(SubObjective objective)
	{
		Util.ConditionalDebugLog(string.Format("Starting objective: {0}", objective), null);

		foreach(KeyValuePair<SubObjective, Transform> kvp in objectiveXforms)
		{
			if(kvp.Key == objective)
			{
				kvp.Value.gameObject.SetActive(true);
				break;
			}
		}
	}

	/// <summary>
	/// Displays the Clear Area - TexTXTTY objective
	/// </summary>
	/// <param name="enemiesToClear">How many bots to beat level</param>
	private void SetNewClearAreaObj(int enemiesToClear)
	{
		this.enemiesToClear = enemiesToClear;
		clearAreaPanel.SetMaxPipValue(enemiesToClear, enemiesToClear);
		SetObjectiveActive(SubObjective.ClearArea);

		// Check if backing panel must be expanded.
		if (enemiesToClear > 7)
			SetBackingLarge(true);
	}

	/// <summary>
	/// Display the Grudge Match objective.
	/// </summary>
	/// <param name="enemiesToClear">How many Autobots to defeat to beat level</param>
	private void SetNewGrudgeObj(int enemiesToClear)
	{
		this.enemiesToClear = enemiesToClear;
		clearAreaArcade.SetDisplayTeam(DisplayTeam.Autobot);
		// Grudge uses the arcade clear-area bar and counts Autobots, not the story bar.
		SetGrudgePipMax(enemiesToClear);
	}

	/// <summary>
	/// Updates the Clear Area - TexTXTTY objective.
	/// </summary>
	/// <param name="remainingEnemies">Enemies remaining in this level.</param>
	public void UpdateClearAreaObj(int remainingEnemies)
	{
		clearAreaPanel.SetMaxPipValue(remainingEnemies, remainingEnemies);
	}

	public void UpdateGrudgeObj(int remainingEnemies)
	{
		clearAreaArcade.SetMaxPipValue(remainingEnemies, remainingEnemies);
	}
	
	public void SetGrudgePipMax(int enemiesToClear)
	{
		clearAreaArcade.SetMaxPipValue(enemiesToClear, enemiesToClear);
		clearAreaArcade.Show(true, true, 0f);
	}

	/// <summary>
	/// Updates the Survive - TexTXTTY objective.
	/// </summary>
	/// <param name="remainingTurns">Turns remaining in this level</param>
	private void UpdateSurvivalStep(int remainingTurns)
	{
		// Once the counter reaches zero, later updates are ignored until SetNewSurvialStep sets it
		// again.
		if (surviveTurnsRemain <= 0)
			return;
		
		// Values below zero are shown as 0.
		surviveTurnsRemain = remainingTurns >= 0 ? remainingTurns : 0;

		survivalCounter.DisplayString.Value0 = surviveTurnsRemain.ToString();
	}

	/// <summary>
	/// Displays the Survive - TexTXTTY objective.
	/// </summary>
	/// <param name="turnsToSurvive">The number of turns the player needs to survive to clear this objective</param>
	private void SetNewSurvialStep(int turnsToSurvive)
	{
		surviveTurnsRemain = turnsToSurvive;
		survivalCounter.DisplayString.Value0 = turnsToSurvive.ToString();
		SetObjectiveActive(SubObjective.Survive);

	}

	/// <summary>
	/// Sets the a destination actor to defend.
	/// </summary>
	private void SetNewDefendStep(SubObjectiveData data)
	{
		SetObjectiveActive(SubObjective.Defend);
		ClearDefendPortraits();
		UpdateDefendStep(data.actor);
		SetBackingLarge(true);
	}

	/// <summary>
	/// Displays the Use-Ability - TexTXTTY objective.
	/// </summary>
	/// <param name="ability">The ability the player needs to use to clear this objective</param>
	private void SetNewUseAbilityStep(Ability ability)
	{
		useAbility = ability;
		UpdateAbility();
		SetObjectiveActive(SubObjective.UseAbility);
	}

    /// <summary>
    /// Registered as the language-change callback, so the ability name is fetched again in the new
    /// language.
    /// </summary>
    private void UpdateAbility()
    {
	    if (useAbility != null)
	    {
		    abilityInstuction.DisplayString.Value0 = LCM.Inst.GetLocalisedText(useAbility.displayName.LocalisationKey);
		    abilityIcon.sprite = useAbility.AbilityIcon;
	    }
    }
	
	/// <summary>
	/// Clears the defend portraits.
	/// </summary>
	private void ClearDefendPortraits()
	{
		for (int i = 0; i < defendPortraits.Count; i++)
			defendPortraits[i].gameObject.SetActive(false);
	}

	/// <summary>
	/// Shows the portrait of the actor to defend in the next free slot.
	/// </summary>
	private void UpdateDefendStep(PoolableActorType poolableActorType)
	{
		Actor actor;
		if (GM.Inst.TryGetActorFromPoolableType(poolableActorType, out actor))
		{
			for (int i = 0; i < defendPortraits.Count; i++)
			{
				if (!defendPortraits[i].gameObject.activeSelf)
				{
					defendPortraits[i].SetPortrait(actor);
					defendPortraits[i].gameObject.SetActive(true);
					break;
				}
			}
		} 
	}

    /// <summary>
    /// Displays the A-B - TexTXTTY objective.
    /// Shows all of the players present.
    /// </summary>
    private void SetNewAToBStep() {
	    
	    SetObjectiveActive(SubObjective.ReachDestination);

	    // Cycle through previously used destination portraits
	    foreach (UIActorPortraitPanel portrait in destinationPortraits)
		    portrait.gameObject.SetActive(false);

	    TeamData teamData;
	    if (GM.Inst.TryGetTeamData(Team.Player_1, out teamData))
	    {
		    List<Actor> actors = teamData.Actors;
		    for (int i = 0; i < actors.Count; i++)
		    {
			    // Make sure we have enough UI panels
			    if (i < destinationPortraits.Count)
			    {
				    UIActorPortraitPanel portrait = destinationPortraits[i];
				    portrait.gameObject.SetActive(true);
				    portrait.SetPortrait(actors[i]);
				    portrait.SetAlpha(CommonBase<CommonUI>.Inst.aToBAlpha, false);
			    }
			    else
			    {
				    Util.ConditionalDebugLog("Not enough portraits to display team", null);
				    break;
			    }
		    }
	    }
    }

	/// <summary>
	/// Updates the A-B - TexTXTTY objective.
	/// </summary>
	/// <param name="actor">Actor that has reached its destination.</param>
	public void UpdateAToBStep(Actor actor, bool onDestination = false, float alpha = 1f)
	{
		// Loop through each active portrait and check for a portrait and actor match
		foreach (UIActorPortraitPanel portrait in destinationPortraits)
		{
			// Panels are matched to actors by portrait sprite, so two actors sharing a sprite
			// match whichever panel comes first.
			if (portrait.gameObject.activeSelf && portrait.image.sprite == actor.portrait)
			{
				portrait.SetAlpha(alpha, false);
				portrait.SetTicked(onDestination);
				// Zero alpha removes the portrait from the row entirely.
				if (alpha <= 0)
					portrait.gameObject.SetActive(false);
				break;
			}
		}
	}
		
	private void SetBackingLarge(bool large)
	{
		largeBacking.gameObject.SetActive(large);
		smallBacking.gameObject.SetActive(!large);
	}
}
