/*
 * A non-blocking mission step that completes once every player-1 actor is either dead or standing
 * on a coordinate of the named destination area. At level start, the area is found by name in
 * GM.Inst.DestinationAreas and its coordinates are copied into goalArea. The optional marker
 * centre is worked out and spawners are set up for the mission's scene. Each evaluation recounts
 * the actors in place and updates the A-to-B panel. Turn hooks run queued spawns and a one-time
 * threat-level change, and movement hooks play barks when units enter or can reach the area.
 */
using Syvebex.Common;
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mission step which requires the player to place all units
/// inside a named destination area.
/// </summary>
public class ReachDestinationStep : MissionStep {
    [SerializeField]
    private DisplayString stepDescription = new DisplayString(1539);

    /// <summary>
    /// Built with Util.V3ICOMPARER; every membership test in this class is a ContainsKey lookup
    /// here. It stays empty when no area matches destinationName, and then only dead actors count
    /// as in place.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> goalArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);
    /// <summary>
    /// Compared by name against GM.Inst.DestinationAreas at level start; the first match is used.
    /// </summary>
    [SerializeField, Dropdown("destinationValues")]
    string destinationName;
    DestinationArea destinationArea;
    NaughtyAttributes.DropdownList<string> destinationValues = new NaughtyAttributes.DropdownList<string>();
    /// <summary>
    /// Highlight on the hovered goal tile; the old one is stopped before a new one is played, so at
    /// most one is held.
    /// </summary>
    ParticlePrefab activeSelectedDestinationParticle;
    /// <summary>
    /// Used to act only when the cursor's coordinate changes, so particles and the highlight sound
    /// are not redone every draw.
    /// </summary>
    Vector3Int lastSelectedPosition;

    [HideInInspector]
    public InfiniteSpawnData infiniteSpawnData = new InfiniteSpawnData();
    /// <summary>
    /// Actors that are already inside or have already had the "can reach" bark. It is cleared at
    /// each Player_1 turn start, so each actor barks at most once per turn.
    /// </summary>
    private HashSet<Actor> closeBarkActors = new HashSet<Actor>();

    [Header("Mission Marker")]
    [HideInInspector]
    public bool useMarker = false;
    [HideInInspector]
    public bool centreMarker = false;
    [HideInInspector]
    public Vector3Int markerCoord = new Vector3Int();
    /// <summary>
    /// Mean of all goal coordinates; e.g. tiles (0,0,0) and (2,0,0) give (1,0,0). Only computed
    /// when centreMarker is set.
    /// </summary>
    Vector3 centralPos;

    [SerializeField, HideInInspector]
    private bool changeThreatLevel;
    [SerializeField, HideInInspector]
    private float newThreatLevel;
    /// <summary>
    /// Makes ChangeThreatLevel act at most once per start; reset in StartInternal.
    /// </summary>
    bool threatLevelChanged = false;
    /// <summary>
    /// Player_1 turns counted since the step started or since the retreat tutorial was last shown.
    /// </summary>
    int tutorialTurnCount = 0;

    protected override void SkipInternal()
    {
        // Skipping still applies the one-time threat-level change and stops the highlight and area
        // particles.
        ChangeThreatLevel();
        CleanUpParticles();
    }

    protected override void OnLevelStartInternal() {
        subObjective.subObjective = SubObjective.ReachDestination;
        foreach (DestinationArea loadedDestinationArea in GM.Inst.DestinationAreas)
            if (loadedDestinationArea.name == destinationName)
            {
                destinationArea = loadedDestinationArea;
                goalArea = destinationArea.GetArea();
                Util.ConditionalDebugLog("Using DestinationArea: " + destinationArea.name);
                break;
            }
        if (destinationArea == null)
        {
            Debug.LogError("DestinationArea '" + destinationName + "' not found, mission will be impossible!");
        }

        centralPos = Vector3.zero;
        if (centreMarker)
        {
            foreach (KeyValuePair<Vector3Int, CoordTargetInfo> pair in goalArea)
                centralPos += (Vector3)pair.Key;
            // An empty goalArea makes this a float division by zero, so every component becomes
            // NaN.
            centralPos /= goalArea.Count;
        }

        // Spawner coordinates come only from the loaded scene named after the mission's scene; the
        // early return skips the error below.
        for(int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            if(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name == missionData.SceneName)
            {
                infiniteSpawnData.SetUpSpawnerCoords(UnityEngine.SceneManagement.SceneManager.GetSceneAt(i));
                return;
            }
        }
        Debug.LogError("Failed to setup Spawning for scene " + missionData.SceneName, missionData);
    }

    protected override void StartInternal()
    {
        UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);
        UIM.Inst.UIMissionPanel.SetMissionDescription(stepDescription.LocalisationKey);
        // The pointer goes to the area's mean position or to the fixed markerCoord, the same
        // choice used in TryGetMissionAreaUIData and OnTurnStart.
        if (useMarker)
            UIM.Inst.Pointer.Show(centreMarker ? centralPos : (Vector3)markerCoord, CommonGraphic.MissionDestination);

        infiniteSpawnData.SetUp();
        infiniteSpawnData.SetUpNextSpawns();
        tutorialTurnCount = 0;

        TeamData playerData;
        // The opening objective bark is only tried when Player_1 team data exists.
        if (GM.Inst.TryGetTeamData(Team.Player_1, out playerData))
            BM.Inst.TryPlayBarkFromRandomActor(playerData.Actors, BarkType.Objective, 4);

        // Re-arms the one-time threat change each time the step starts.
        threatLevelChanged = false;
    }

    protected override void EvaluateInternal()  {
        TeamData playerTeamData;
        if (GM.Inst.TryGetTeamData(Team.Player_1, out playerTeamData)){
            // Nothing is counted unless the team reports alive in the active state, so a wiped-out
            // team never completes the step here.
            if (playerTeamData.IsAlive(State.Active))
            {
                List<Actor> actorsToCheck = playerTeamData.Actors;
                int actorsInPlace = 0;
                foreach (Actor member in actorsToCheck)
                {
                    UIM.Inst.UIMissionPanel.UpdateAToBStep(member);
                    // Dead actors count as in place and are shown at the aToBAlpha value. For
                    // example, with three actors where one is dead and two are inside, the count
                    // is 3, which equals 3, so the step completes.
                    if (!member.IsAlive(State.Active))
                    {
                        actorsInPlace++;
                        UIM.Inst.UIMissionPanel.UpdateAToBStep(member, alpha: CommonBase<CommonUI>.Inst.aToBAlpha);
                    }
                    else
                    {
                        // Only an exact coordinate match counts as inside.
                        if (goalArea.ContainsKey(member.ActiveState.coord))
                        {
                            actorsInPlace++;
                            UIM.Inst.UIMissionPanel.UpdateAToBStep(member, true);
                        }
                    }
                }

                //we have completed the step if atleast one actor is alive and all live actors are in the correct place
                if (actorsInPlace == actorsToCheck.Count)
                {
                    OnComplete();
                }
            }
        }
    }

    protected override void OnComplete()
    {
        infiniteSpawnData.OnStepComplete();
        if (useMarker)
        {
            UIM.Inst.Pointer.Hide();

            //Added in empty action to force a check on the 'restart' button
            ActionData dummyAction = ActionData.Create(null, default, default);
            GM.Inst.InjectAction(dummyAction, true);
        }
        CleanUpParticles();
        subObjective.complete = true;
        // base.OnComplete runs last, after spawns are stopped, the marker is hidden and particles
        // are cleaned up.
        base.OnComplete();
    }

    public override void DrawMissionAreas()
    {
        // Runs on each draw; the perimeter and area particles are redrawn, and the hover highlight
        // is updated from the cursor.
        UIDrawPerimeter.DrawPerimeter(destinationArea.GetArea(),
            CommonGraphic.MissionDestination, 1, 3, true, IconEffect.Pulse);
        destinationArea.PlayAreaParticles();
        UpdateSelectedParticle();
    }

    void UpdateSelectedParticle()
    {
        Vector3Int pos = UIM.Inst.Cursor.GetCursorPosition().ToVector3Int();
        // The cursor position is converted to a grid coordinate and compared with the last one, so
        // nothing is done while it stays on the same tile.
        if (pos != lastSelectedPosition)
        {
            if (goalArea.ContainsKey(pos))
            {
                // The highlight sound plays only when the cursor enters the area from outside, not
                // when it moves between goal tiles.
                if (!goalArea.ContainsKey(lastSelectedPosition))
                    CommonBase<CommonSounds>.Inst.highlightDestination.TryPlay(float.NegativeInfinity, null);

                if (activeSelectedDestinationParticle != null)
                {
                    activeSelectedDestinationParticle.StopParticles();
                    activeSelectedDestinationParticle = null;
                }
                activeSelectedDestinationParticle = PSM.Inst.PlayAt(ParticleType.VFXHandler_DestinationAreaSelection, pos, true);
                // Parented to the area's transform, so the highlight follows that object.
                activeSelectedDestinationParticle.transform.parent = destinationArea.transform;
            }
            else if (activeSelectedDestinationParticle != null &&
                activeSelectedDestinationParticle.isPlaying &&
                !activeSelectedDestinationParticle.isAnimating())
            {
                // On leaving the area, the highlight is stopped only if it is playing and not
                // animating; otherwise the reference is kept for a later change or cleanup.
                activeSelectedDestinationParticle.StopParticles();
                activeSelectedDestinationParticle = null;
            }
            lastSelectedPosition = pos;
        }
    }

    public override bool TryGetMissionAreaUIData(out Vector3 position, out Sprite sprite)
    {
        sprite = CommonBase<CommonGraphics>.Inst.destinationAreaSprite;
        if (useMarker)
        {
            position = centreMarker ? centralPos : (Vector3)markerCoord;
            return true;
        }
        else
        {
            // With no marker, the method returns false and gives Util.NULL_V3I as the position.
            position = Util.NULL_V3I;
            return false;
        }
    }
    public override void OnLevelEnd() 
    {
        UIM.Inst.UIGridIcons.ClearAllIcons(UIGridIcons.LifeSpan.MAX);
    }

    public override bool IsBlocking()
    {
        return false;
    }

    public override void OnTurnStart(Team team)
    {
        CleanUpParticles();

        if (team == Team.Player_1)
        {
            tutorialTurnCount++;
            // A turnUntilRetreatPrompt of zero or less turns the prompt off. With 3, the tutorial
            // is tried from the fourth player turn onward, and the counter resets only when the
            // tutorial was actually shown.
            if (CommonBase<CommonMission>.Inst.turnUntilRetreatPrompt > 0 && 
                tutorialTurnCount > CommonBase<CommonMission>.Inst.turnUntilRetreatPrompt &&
                GM.Inst.AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.ReachDestination, false)) {
                tutorialTurnCount = 0;
            }
            closeBarkActors.Clear();
        }

        if(useMarker)
        {
            // The pointer is visible only during turns of a Player team and is hidden during other
            // teams' turns.
            if(team.Is(Team.Player))
            {
                UIM.Inst.Pointer.Show(centreMarker ? centralPos : (Vector3)markerCoord, CommonGraphic.MissionDestination);
            }
            else
            {
                UIM.Inst.Pointer.Hide();
            }
        }
    }
    public override void OnTurnEnd(Team turnTeam)
    {
        infiniteSpawnData.OnTurnEnd(turnTeam);
        // The spawn data's turn end always runs, but queued units spawn and the threat level
        // changes only when spawn infos exist.
        if (infiniteSpawnData.SpawnData.SpawnInfos.Count > 0)
        {
            infiniteSpawnData.SpawnQueuedUnits();
            ChangeThreatLevel();
        }
    }

    public override void OnActorDamaged(Actor actor, bool killed, DamageSource source)
    {
        if(killed && actor.Team.Is(Team.Player))
        {
            UIM.Inst.UIMissionPanel.UpdateAToBStep(actor, alpha: CommonBase<CommonUI>.Inst.aToBAlpha);
        }
    }

    public override void OnActionEnd(ActionData action)
    {
        foreach (ActionStep step in action.steps)
        {
            if (step.actorValue && step.actorValue.Team.Is(Team.Player_1))
            {
                // Counts only a move whose first coordinate is outside the goal area and whose
                // last is inside, so moves within the area are ignored.
                if (step.v3iStep.Is(V3IStep.Movement) && step.v3iValue != null && !goalArea.ContainsKey(step.v3iValue[0]) && goalArea.ContainsKey(step.GetLastV3I()))
                {
                    if (GM.Inst.TryGetTeamData(Team.Player_1, out TeamData playerData))
                    {
                        // played successfully
                        if (step.v3iStep.Is(V3IStep.InvoluntaryMovement) && step.Action.abilitySource && step.Action.TryGetCaster(out Actor dragger) && dragger.Team.Is(Team.Player))
                            AM.Inst.ImmediateAchievementUnlock("ShoveIntoDestination");
                        List<Actor> actorsToCheck = playerData.Actors;
                        // With a single actor there is no one else to check, so no bark is tried.
                        if (actorsToCheck.Count > 1)
                        {
                            // See if there are any other units to talk back
                            int targetsInPlace = 0;
                            foreach (Actor member in actorsToCheck)
                                if (member != step.actorValue && (goalArea.ContainsKey(member.ActiveState.coord) || !member.IsAlive(State.Active)))
                                    targetsInPlace++;
                            // A bark is tried only while some other actor is alive and outside.
                            // For example, with three actors and the two others inside, the count
                            // is 2, which is not less than 2, so there is no bark.
                            if (targetsInPlace < actorsToCheck.Count - 1 && BM.Inst.TryGetBarkForActor(step.actorValue, BarkType.Objective, 7, out int barkId))
                                CommonBase<CommonVO>.Inst.TryPlayBark(barkId, step.actorValue);
                        }
                    }
                }
            }
        }   
    }

    public override void OnUnitChanged(Actor actor)
    {
        // If a unit can reach the destination but isn't in it yet, give a callout
        if (actor.Team.Is(Team.Player_1) && !closeBarkActors.Contains(actor))
        {
            // An actor already inside is marked so it gets no "can reach" bark.
            if (goalArea.ContainsKey(actor.ActiveState.coord))
            {
                closeBarkActors.Add(actor);
            }
            else
            {
                // Scans the actor's reachable coordinates for any goal tile; the actor is marked
                // only when a bark was found, so without one it is checked again on later changes.
                foreach (KeyValuePair<Vector3Int, CoordTargetInfo> pair in actor.ActiveState.accessibleArea)
                    if (goalArea.ContainsKey(pair.Key) && BM.Inst.TryGetBarkForActor(actor, BarkType.Objective, 6, out int barkId))
                    {
                        CommonBase<CommonVO>.Inst.TryPlayBark(barkId, actor);
                        closeBarkActors.Add(actor);
                    }
            }
        }
    }

    void CleanUpParticles()
    {
        if (activeSelectedDestinationParticle != null &&
            activeSelectedDestinationParticle.isPlaying &&
            !activeSelectedDestinationParticle.isAnimating())
        {
            activeSelectedDestinationParticle.StopParticles();
            activeSelectedDestinationParticle = null;
        }
        // Area particles are stopped on every call, whether or not a highlight was active.
        destinationArea.StopAreaParticles();
    }

    private void ChangeThreatLevel()
    {
        if (changeThreatLevel && !threatLevelChanged)
        {
            // Sets the music ThreatLevel parameter once; later calls do nothing until
            // StartInternal resets the flag.
            GM.Inst.SM.SetTrackParameter(EventParameter.ThreatLevel, newThreatLevel, TrackType.MUSIC);
            threatLevelChanged = true;
        }
    }

    public override string ToString() {
        return "Wait for Player to reach " + destinationName;
    }
}
