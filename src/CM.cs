/*
 * Runs cutscenes as a scene-wide singleton. Awake builds lookup tables of stage positions,
 * per-actor portrait panels and emotion sprites. PlayCutscene hides HUD and world UI, switches the
 * camera to cutscene mode and starts playCutsceneRoutine, which runs the cutscene's nodes in order
 * and waits on blocking ones. Update turns a held skip input into SkipCutscene. ResetScene undoes
 * the presentation, but only at the end of a step group and only when no cutscene follows.
 * Dialogue roles map to player-team actors and are assigned on the first lookup if none exist yet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CM : MonoBehaviour
{
	[SerializeField] private UIActorPortraitPanel templateCutscenePortrait = null;

	[SerializeField] private List<CutscenePortraitData> cutscenePortaitDatas = new List<CutscenePortraitData>();

	[SerializeField] private UIPanel skipPanel = null;
	[SerializeField] private Image skipFill = null;
	[SerializeField] private Image shotGuide = null;
	/// <summary>
	/// Listens for a press of any listed input action; Update reuses the same action list with the
	/// Held state to fill the skip bar.
	/// </summary>
	IM.InputListener showSkipInputs = new IM.InputListener(
	   InputState.Down,
	   new int[]
	   {
		   1,2,3,6,7,9,23,29,30,31,32,33,34
	   }
	   );

	public static CM Inst { get; private set; }

	bool willShowShotGuideInCutscenes;
	/// <summary>
	/// The setter applies visibility at once but only shows the guide while a cutscene plays; the
	/// playback enumerator reapplies the stored value when a cutscene starts.
	/// </summary>
	public bool WillShowShotGuideInCutscenes
	{
		get
		{
			return willShowShotGuideInCutscenes;
		}
		set
		{
			willShowShotGuideInCutscenes = value;
			shotGuide.gameObject.SetActive(value && IsPlaying);
		}
	}

	Dictionary<CutscenePosition, CutscenePositionData> cutscenePositions;
	/// <summary>
	/// Maps each registered position to the actor standing there, with PoolableActorType.None
	/// meaning empty.
	/// </summary>
	Dictionary<CutscenePosition, PoolableActorType> occupiedCutscenePosition;
	/// <summary>
	/// Per actor, the sprite for each emotion; the emotion key is the sprite's index in its
	/// CutscenePortraitData list.
	/// </summary>
	Dictionary<PoolableActorType, Dictionary<CutsceneEmotion, Sprite>> portraitSprites;
	Dictionary<PoolableActorType, UIActorPortraitPanel> portraitUI;
	CutsceneDialogueBox dialogueBox;
	[HideInInspector] public UIVideoPanel videoPanel;

	public Cutscene CurrentCutscene { get; private set; }
	public bool IsPlaying => playCutsceneRoutine.IsRunning;
	public bool IsSkippingCutscenes => skippingCutscenes;
	public bool ResetAtGroupEnd => resetAtGroupEnd;
	public int CurrentIdx => currentIdx;

	/// <summary>
	/// Invoked around every node the playback loop runs, but not for nodes skipped before startIdx.
	/// </summary>
	System.Action<CutsceneNode> OnNodeEnter;
	System.Action<CutsceneNode> OnNodeExit;
	/// <summary>
	/// Nodes below this index are fast-forwarded with Skip instead of being run.
	/// </summary>
	int startIdx;
	Dictionary<DialogueRole, PoolableActorType> dialogueRoles = new Dictionary<DialogueRole, PoolableActorType>();
	/// <summary>
	/// Player-team actors not yet given a role; each assignment removes its actor so no actor fills
	/// two roles.
	/// </summary>
	List<PoolableActorType> actorsToProcess = new List<PoolableActorType>();
	bool skippingCutscenes;
	bool resetAtGroupEnd;
	int currentIdx;
	Routine playCutsceneRoutine = new Routine();

	private void Awake()
	{
		Inst = this;
		CurrentCutscene = null;
		startIdx = 0;
		dialogueRoles.Clear();

		shotGuide.color = Color.white;
		shotGuide.gameObject.SetActive(willShowShotGuideInCutscenes && IsPlaying);

		foreach (UILocalisedTMPTextBox t in GetComponentsInChildren<UILocalisedTMPTextBox>(true))
		{
			t.OnLMAwake();
		}

		foreach (UIButtonPrompt t in GetComponentsInChildren<UIButtonPrompt>(true))
		{
			t.OnLMAwake();
		}

		// Unlike the two loops above, this call omits includeInactive, so only active child panels
		// are initialised.
		foreach (UIPanel t in GetComponentsInChildren<UIPanel>())
		{
			t.OnLMAwake();
		}

		occupiedCutscenePosition = new Dictionary<CutscenePosition, PoolableActorType>();
		CutscenePositionData[] allPositions = GetComponentsInChildren<CutscenePositionData>(true);
		cutscenePositions = new Dictionary<CutscenePosition, CutscenePositionData>(allPositions.Length);
		foreach (CutscenePositionData positionData in allPositions)
		{
			// The first component for a position wins; later duplicates are logged and ignored,
			// and every kept position starts unoccupied.
			if (cutscenePositions.ContainsKey(positionData.CutscenePosition))
			{
				Debug.LogError("Duplicate CutscenePosition found: " + positionData.CutscenePosition);
			}
			else
			{
				cutscenePositions.Add(positionData.CutscenePosition, positionData);
				occupiedCutscenePosition.Add(positionData.CutscenePosition, PoolableActorType.None);
			}
		}

		portraitSprites = new Dictionary<PoolableActorType, Dictionary<CutsceneEmotion, Sprite>>();
		portraitUI = new Dictionary<PoolableActorType, UIActorPortraitPanel>();
		Canvas canvasInScene = GetComponentInChildren<Canvas>();
		foreach (CutscenePortraitData pair in cutscenePortaitDatas)
		{
			// Several entries for one actor share a single panel; only the first entry creates it.
			if (!portraitSprites.ContainsKey(pair.Actor))
			{
				portraitSprites.Add(pair.Actor, new Dictionary<CutsceneEmotion, Sprite>());

				// Each panel is cloned from the template under the first Canvas found among the
				// children.
				UIActorPortraitPanel newPortrait = Instantiate(templateCutscenePortrait, canvasInScene.transform);
				newPortrait.OnLMAwake();
				newPortrait.name = pair.Actor.ToString() + "Portrait";
				portraitUI.Add(pair.Actor, newPortrait);
				newPortrait.Show(false, immediate: true);
			}

			for (int i = 0; i < pair.Sprites.Count; i++)
			{
				if (i == 0)
				{
					portraitUI[pair.Actor].SetPortrait(pair.Sprites[i]);
				}
				// Dictionary.Add throws if two entries for the same actor both supply an index, so
				// indices must be unique per actor.
				portraitSprites[pair.Actor].Add((CutsceneEmotion)i, pair.Sprites[i]);
			}
		}

		dialogueBox = GetComponentInChildren<CutsceneDialogueBox>(true);
		dialogueBox.OnCMAwake();

		videoPanel = GetComponentInChildren<UIVideoPanel>(true);
		videoPanel.OnLMAwake();
		videoPanel.Show(false);

		skipPanel.OnLMAwake();
		skipPanel.Show(false, true);
	}

	/// <summary>
	/// While a cutscene plays, a skip input brings up the skip panel; holding one fills it over a
	/// second, and a full fill skips the cutscene.
	/// </summary>
	private void Update()
	{
		if (!IsPlaying)
			return;
		if (showSkipInputs.IsInput())
			skipPanel.Show(true);
		// The fill grows by the frame time only while the panel is shown and a skip input is held;
		// releasing it drops the fill straight back to 0 rather than pausing it.
		skipFill.fillAmount = skipPanel.IsShown && IM.Inst.AreInputs(out _, InputState.Held, showSkipInputs.inputActions) ? skipFill.fillAmount + Time.deltaTime : 0f;
		if (skipFill.fillAmount >= 1f)
			SkipCutscene();
	}

	public void OnLevelStart()
	{
		ResetScene();
	}

	public void OnLevelEnd()
	{
		actorsToProcess.Clear();
	}

	public void ClearCutscene()
	{
		CurrentCutscene = null;
	}

	public void ClearDialogueRoles()
	{
		dialogueRoles.Clear();
	}

	/// <summary>
	/// Mission-specific roles are assigned first, then the shared role table in order. Each table
	/// entry fills at most one role, preferring Role1, then Role2, then Role3. For example, if
	/// actor A allows Role1 and Role2 and comes before actor B, which allows only Role1, A takes
	/// Role1 and B gets nothing.
	/// </summary>
	public void AssignCutsceneDialogueRoles(List<PoolableActorType> playerTeam, MissionData mission)
	{
		dialogueRoles.Clear();
		actorsToProcess.Clear();
		actorsToProcess.AddRange(playerTeam);
		var roleDatas = CommonBase<CommonMission>.Inst.dialogueRoles;

		// try to assign mission specific roles first
		foreach (MissionData.MissionSpecificDialogueRole role in mission.MissionSpecificRoles)
		{
			// if an actor has already been assigned to that role, or that actor is not going to be in a cutscene, ignore it
			if (dialogueRoles.ContainsKey(role.role) || !actorsToProcess.Contains(role.actor))
				continue;

			actorsToProcess.Remove(role.actor);
			dialogueRoles.Add(role.role, role.actor);
		}

		foreach (CommonMission.DialogueRoleData roleDataGroup in roleDatas)
		{
			if (!dialogueRoles.ContainsKey(DialogueRole.Role1) && roleDataGroup.roles.Is(DialogueRole.Role1) && actorsToProcess.Contains(roleDataGroup.actor))
			{
				actorsToProcess.Remove(roleDataGroup.actor);
				dialogueRoles.Add(DialogueRole.Role1, roleDataGroup.actor);
			}
			else if (!dialogueRoles.ContainsKey(DialogueRole.Role2) && roleDataGroup.roles.Is(DialogueRole.Role2) && actorsToProcess.Contains(roleDataGroup.actor))
			{
				actorsToProcess.Remove(roleDataGroup.actor);
				dialogueRoles.Add(DialogueRole.Role2, roleDataGroup.actor);
			}
			else if (!dialogueRoles.ContainsKey(DialogueRole.Role3) && roleDataGroup.roles.Is(DialogueRole.Role3) && actorsToProcess.Contains(roleDataGroup.actor))
			{
				actorsToProcess.Remove(roleDataGroup.actor);

				dialogueRoles.Add(DialogueRole.Role3, roleDataGroup.actor);
			}
		}
	}

	public bool TryGetActorForRole(DialogueRole role, out PoolableActorType actorType)
	{
		// Roles are built lazily from Player_1's current actors only when none are assigned; if
		// that assignment yields no roles, the next call tries again.
		if (dialogueRoles.Count == 0 && GM.Inst.TryGetTeamData(Team.Player_1, out TeamData team))
		{
			Util.ConditionalDebugLog("Assigning Characters To Roles");
			List<PoolableActorType> actors = new List<PoolableActorType>();
			foreach (Actor actor in team.Actors)
			{
				actors.Add(actor.PoolableActorType);
			}
			AssignCutsceneDialogueRoles(actors, LM.Inst.Mission);
		}

		return dialogueRoles.TryGetValue(role, out actorType);
	}

	public void ResetScene()
	{
		// Outside the end of a step group this method does nothing, so mid-group cutscenes keep
		// their presentation.
		if (!GM.Inst.CurrentStep.isEndOfGroup)
			return;

		skippingCutscenes = false;
		// The skip flag is still cleared here, but portraits, camera and HUD stay in cutscene
		// state when another cutscene follows.
		if (LM.Inst.IsNextMissionStepCutscene())
			return;

		shotGuide.gameObject.SetActive(false);
		foreach (var portrait in portraitUI)
		{
			portrait.Value.Show(false, immediate: true);
			// Every actor with a portrait must have a Neutral sprite, or this indexer throws.
			Sprite neutralFace = portraitSprites[portrait.Key][CutsceneEmotion.Neutral];
			portrait.Value.SetPortrait(neutralFace);
		}
		dialogueBox.Stop();
		skipPanel.Show(false, false, 0f);
		if (GM.Inst.IsPlayingLevel)
		{
			UIM.Inst?.PushToStack(UIMenu.HUD);
			UIM.Inst?.SetUIFlags(UIM.WorldUI.All, true, true);
			UIM.Inst?.ShowAllOverheadUI(true);
		}

		// With no current cutscene, the camera always returns to Game mode.
		if (CurrentCutscene == null || !CurrentCutscene.suppressCamModeChange)
		{
			CamM.Inst?.SetCamMode(CamM.CamMode.Game);
		}

		foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
		{
			actor.Avatar.RefreshIdle(0f, null, false, false);
			actor.Avatar.PauseAuraEffect(false);
			actor.Avatar.SetSoundVolume(1f);
		}

		UIM.Inst?.UIGridIcons.PauseAllIcons(false, immediate: false);
		UIM.Inst.UIGridIcons.ClearAllIcons();
		UIM.Inst.ResetSelectedActorIcon();
		// Restores the value that PlayCutscene set to -1.
		Shader.SetGlobalFloat(ShaderPID._SilhouetteEnabled, 1.0f);
		GM.Inst.EM.FadeInLevelEdge();

		// Restore visibility of storms after a cutscene completes if they were hidden to start
		if (GM.Inst.CurrentMission.StormPattern != EnergonStormPattern.None &&
			GM.Inst.TryGetCurrentTeam(out TeamData currentTeam) && Util.Is(CommonBase<CommonMission>.Inst.StormShowBeforeTeam, currentTeam.team) &&
			GM.Inst.Grid.TryFindPooledActor(PoolableActorType.EnergonStormDirector, State.Active, out Actor stormDirector) &&
			stormDirector.TryGetAbilityOfType(out AbEnergonStormDirector stormDirectorAbility, State.Active))
		{
			stormDirectorAbility.DrawNextStorm();
		}

		resetAtGroupEnd = false;
	}

	public void SetActorInPosition(PoolableActorType actorType, CutscenePosition cutscenePosition)
	{
		occupiedCutscenePosition[cutscenePosition] = actorType;
	}

	public bool TryGetActorInPosition(CutscenePosition cutscenePosition, out PoolableActorType actor)
	{
		return occupiedCutscenePosition.TryGetValue(cutscenePosition, out actor);
	}

	public void RemoveActorInPosition(CutscenePosition cutscenePosition)
	{
		occupiedCutscenePosition[cutscenePosition] = PoolableActorType.None;
	}

	public CutscenePositionData GetPositionData(CutscenePosition cutscenePosition)
	{
		return cutscenePositions[cutscenePosition];
	}

	public bool TryGetPortrait(PoolableActorType actor, out UIActorPortraitPanel portrait)
	{
		return portraitUI.TryGetValue(actor, out portrait);
	}

	/// <summary>
	/// Acts only on the actor in the Left position; that actor must have a portrait panel, or the
	/// indexer throws.
	/// </summary>
	public void ChangeEmotion(CutsceneEmotion emotion)
	{
		PoolableActorType actor = occupiedCutscenePosition[CutscenePosition.Left];
		UIActorPortraitPanel portrait = portraitUI[actor];
		portraitSprites[actor].TryGetValue(emotion, out Sprite portraitSprite);
		// A missing sprite falls back to Neutral once; if Neutral is missing too, the recursion
		// stops and the portrait is left unchanged.
		if (portraitSprite == null)
		{
			if (emotion != CutsceneEmotion.Neutral)
			{
				ChangeEmotion(CutsceneEmotion.Neutral);
			}
		}
		else
		{
			portrait.SetPortrait(portraitSprite);
			portrait.Show(true);
		}
	}

	/// <summary>
	/// The returned WaitWhile lets a caller yield until playback ends.
	/// </summary>
	public WaitWhile PlayCutscene(Cutscene cutscene, bool hideHud = true, bool hideOverhead = true, int startIndex = 0)
	{
		Shader.SetGlobalFloat(ShaderPID._SilhouetteEnabled, -1.0f);
		GM.Inst.EM.FadeOutLevelEdge();
		CurrentCutscene = cutscene;
		startIdx = startIndex;
		if (hideHud)
		{
			UIM.Inst?.RemoveFromStack(UIMenu.HUD);
		}
		else
		{
			UIM.Inst?.PushToStack(UIMenu.HUD);
			UIM.Inst?.RefreshUIForTeam(Team.Player, forceUpdate: false);
		}
		// Overhead UI, name labels and teleporter markers are removed from the flags, and overhead
		// UI is added back when hideOverhead is false.
		UIM.WorldUI worldUIFlags = UIM.WorldUI.All & ~UIM.WorldUI.OverheadUI & ~UIM.WorldUI.CharacterNameLabel & ~UIM.WorldUI.ActorOnPathTeleporter;
		if (!hideOverhead)
		{
			worldUIFlags |= UIM.WorldUI.OverheadUI;
		}
		UIM.Inst?.SetUIFlags(worldUIFlags, true, false);
		UIM.Inst?.ShowAllOverheadUI(!hideOverhead, false);
		UIM.Inst?.ClearDrawPaths();
		CamM.Inst?.SetCamMode(CamM.CamMode.Cutscene);
		foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active))
		{
			actor.Avatar.PauseAuraEffect(true);
		}
		// Exposed through ResetAtGroupEnd and cleared again by ResetScene.
		resetAtGroupEnd = true;
		return playCutsceneRoutine.Start(PlayCutscene());
	}

	/// <summary>
	/// Tears down playback visuals only; unlike ResetScene it leaves the HUD, camera and
	/// silhouettes in cutscene state, and unlike SkipCutscene it does not set the skip flag.
	/// </summary>
	public void StopCutscene()
	{
		if (playCutsceneRoutine.IsRunning)
		{
			playCutsceneRoutine.Stop();
			foreach (CutsceneNode node in CurrentCutscene.CutsceneNodes)
			{
				node.Stop();
			}

			foreach (var portrait in portraitUI)
			{
				portrait.Value.Show(false, immediate: true);
				Sprite neutralFace = portraitSprites[portrait.Key][CutsceneEmotion.Neutral];
				portrait.Value.SetPortrait(neutralFace);
			}
			videoPanel.Stop();
			videoPanel.Show(false);

			dialogueBox.Stop();
			skipPanel.Show(false, false, 0f);
		}
	}

	public void SkipCutscene()
	{
		if (playCutsceneRoutine.IsRunning)
		{
			// While set, every later PlayCutscene in the group takes the skip branch at once,
			// until ResetScene clears it.
			skippingCutscenes = true;
			LM.Inst.SkipCurrentGroup();
			playCutsceneRoutine.Stop();
			// Move to the end of all the cutscentes
			foreach (CutsceneNode node in CurrentCutscene.CutsceneNodes)
			{
				node.Stop();
				node.Skip();
			}
		}
	}

	IEnumerator PlayCutscene()
	{
		if (GM.Inst.IsSkippingToCheckpoint || skippingCutscenes)
		{
			SkipCutscene();
		}
		else
		{
			shotGuide.gameObject.SetActive(willShowShotGuideInCutscenes);
			skipFill.fillAmount = 0;
			// Nodes before the start index get Skip so their end state applies without playing
			// them.
			for (int i = 0; i < startIdx; i++)
			{
				CurrentCutscene.CutsceneNodes[i].Skip();
			}
			currentIdx = startIdx;

			while (currentIdx < CurrentCutscene.CutsceneNodes.Count)
			{
				OnNodeEnter?.Invoke(CurrentCutscene.CutsceneNodes[currentIdx]);
				CurrentCutscene.CutsceneNodes[currentIdx].RunCutsceneNode();
				// A non-blocking node is left running while the loop moves on in the same frame,
				// so several nodes can overlap.
				while (CurrentCutscene.CutsceneNodes[currentIdx].isBlocking && CurrentCutscene.CutsceneNodes[currentIdx].IsRunning)
				{
					yield return null;
				}
				OnNodeExit?.Invoke(CurrentCutscene.CutsceneNodes[currentIdx]);
				currentIdx++;
			}

			// Ends any non-blocking nodes still running once the list is exhausted.
			foreach (CutsceneNode node in CurrentCutscene.CutsceneNodes)
			{
				node.Stop();
			}
		}

		// Runs after both the played and the skipped branch, so skipped cutscenes are checked too.
		foreach (Actor unit in GM.Inst.Grid.GetActors(State.Active))
		{
			if (unit.Avatar.Invisible)
			{
				Debug.LogError($"{unit.PoolableActorType}, {unit.SpawnTag} is still invisible after a cutscene!");
			}
		}
	}

	public WaitWhile DisplayDialogue(CutscenePosition pos, int nameKey, int dialogueKey)
	{
		return dialogueBox.DisplayDialogue(pos, nameKey, dialogueKey);
	}

	public void HideDialogue()
	{
		dialogueBox.Stop();
	}

	public void AddEnterCallback(System.Action<CutsceneNode> action)
	{
		OnNodeEnter += action;
	}

	public void RemoveEnterCallback(System.Action<CutsceneNode> action)
	{
		if (OnNodeEnter == null)
		{
			return;
		}
		OnNodeEnter -= action;
	}

	public void AddExitCallback(System.Action<CutsceneNode> action)
	{
		OnNodeExit += action;
	}

	public void RemoveExitCallback(System.Action<CutsceneNode> action)
	{
		if (OnNodeExit == null)
		{
			return;
		}
		OnNodeExit -= action;
	}

	public void ShowNameLabel(bool show, CutscenePosition position)
	{
		// Only the Left position has a name panel; other positions are ignored.
		if (position == CutscenePosition.Left)
		{
			dialogueBox.namePanelLeft.Show(show);
		}
	}

	/// <summary>
	/// As with ShowNameLabel, only the Left position is handled.
	/// </summary>
	public void SetNameLabelScale(Vector3 scale, CutscenePosition position)
	{
		if (position == CutscenePosition.Left)
		{
			dialogueBox.namePanelLeft.RectTransform.localScale = scale;
		}
	}

	/// <summary>
	/// Lets callers query playback without first checking that the singleton exists.
	/// </summary>
	public static bool ExistsAndIsPlaying()
	{
		if (Inst == null)
			return false;
		return Inst.IsPlaying;
	}
}
