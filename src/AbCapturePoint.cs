/*
 * Runs a grid capture point. After each action it counts active actors on the neighbouring nodes
 * of the owner's node and decides which side is capturing, ignoring the owner's own side. When a
 * turn completes for Player_2 or Computer_2, it lowers that side's counter by its unit count. When
 * a counter reaches zero, OnCapture passes ownership, swaps team buffs on the owner, queues debuff
 * removal for nearby actors and switches particles. RefreshCaptureIcon turns this shared state
 * into an overhead icon, outline material and emission colour, and delayingIconRefresh holds
 * refreshes back while a capture animation is queued.
 */
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;

[CreateAssetMenu(fileName = "CapturePoint", menuName = "RID/Abilities/Environmental/CapturePoint")]
public class AbCapturePoint : Ability
{
    [Header("Custom")]
    [SerializeField] private int captureTurnCount = 3;
    /// <summary>
    /// Amount subtracted from the capturing side's counter on each completed turn. OnActionEnd sets
    /// it to that side's unit count, so with captureTurnCount 3 and two units the counter goes 3,
    /// 1, 0 and capture takes two turns.
    /// </summary>
    private int captureOffset = 1;
    /// <summary>
    /// OnCapture adds the new owning side's buff to the owner actor and removes the other one.
    /// </summary>
    [SerializeField] private Ability autobotBuff, decepticonBuff;
    /// <summary>
    /// Each entry is added to non-owner actors beside the point and removed again as they leave or
    /// when the point is captured.
    /// </summary>
    [SerializeField] private Ability[] debuffs;
    /// <summary>
    /// Per-point copy of the mesh material, so emission colour changes do not alter other renderers
    /// that use the shared material.
    /// </summary>
    private Material materialInst;
    private MeshRenderer meshRenderer;

    /// <summary>
    /// Remaining turns before capture for each side; OnTurnComplete lowers them and OnCapture runs
    /// when one reaches zero.
    /// </summary>
    private int autobotCaptureCounter;
    private int decepticonCaptureCounter;
    /// <summary>
    /// Units of each side on the neighbouring nodes. They are recounted on every OnActionEnd and
    /// used as divisors for the turns shown on the icon.
    /// </summary>
    private int numAutobots;
    private int numDecepticons;

    private List<Vector3Int> captureCoords = new List<Vector3Int>();
    /// <summary>
    /// True while any side, including both at once, is capturing.
    /// </summary>
    public bool IsBeingActedOn { get { return capturingTeam != Team.None; } }

    private Routine refreshIconRoutine = new Routine();
    /// <summary>
    /// Set while a capture animation is queued. Ordinary refreshes return early until a call with
    /// isDelayedRefresh true clears it.
    /// </summary>
    private bool delayingIconRefresh;
    /// <summary>
    /// capturingTeam is the side now taking the point, and teamOwner is the side that last captured
    /// it; Team.None in either means nobody.
    /// </summary>
    private Team capturingTeam;
    private Team teamOwner;
    /// <summary>
    /// Colour the emission fades to. It stays the disabled colour until RefreshCaptureIcon finds an
    /// owner.
    /// </summary>
    private Color teamEnergonColor;
    public Team CapturingTeam { get { return capturingTeam; } }
    public Team TeamOwner { get { return teamOwner; } }
    /// <summary>
    /// Heights above the tile for the pointer and for the counter icon; their gap of 1.4 sets the
    /// pointer's scale in ShowOwnerIcon.
    /// </summary>
    private const float CAPTURE_POINT_HEIGHT = 1.1f;
    private const float DEFAULT_ICON_HEIGHT = 2.5f;
    private UIGridIcons.IconRenderer activeIcon;
    private UIGridIcons.IconRenderer pointerIcon;
    private ParticlePrefab activePFX;
    private ParticlePrefab inactivePFX;
    private ParticlePrefab capturePFX;

    public override bool IsGlobalAbility { get { return true; } }


    #region Global overrrides

    public override void CopyAbility ( Ability abil )
    {
        // The cast throws if the source is not a capture point. Only these five fields are copied;
        // counters, unit counts and visual references are left as they are.
        var ab = (AbCapturePoint)abil;

        captureTurnCount = ab.captureTurnCount;
        capturingTeam = ab.capturingTeam;
        captureOffset = ab.captureOffset;
        teamOwner = ab.teamOwner;
        delayingIconRefresh = ab.delayingIconRefresh;
    }

    public override void OnOwnerAddedToGrid(State state)
    {
        base.OnOwnerAddedToGrid(state);

        // Visuals and neighbour setup happen only for the active state, not for planned states.
        if (state != State.Active)
            return;

        // Slot 1 of sharedMaterials holds the team outline that RefreshSharedMats overwrites, so a
        // neutral outline is appended when the mesh has fewer than two materials.
        meshRenderer = Owner.Avatar.GetComponentInChildren<MeshRenderer>();

        // Original team is neutral
        if ( meshRenderer.sharedMaterials.Length < 2 )
            meshRenderer.sharedMaterials = new Material[] { meshRenderer.sharedMaterial, CommonBase<CommonGraphics>.Inst.neutralOutline };

        // Assigning the copy through material keeps later SetColor calls local to this point.
        materialInst = Object.Instantiate(meshRenderer.sharedMaterial);
        meshRenderer.material = materialInst;

        // Starts in the disabled colour; RefreshIconAnim fades from here to white and then to
        // teamEnergonColor.
        teamEnergonColor = CommonGraphic.DisabledEnergon.ToColor();
        materialInst.SetColor(ShaderPID._EmissionColor, teamEnergonColor);

        // Runs the fade once, so the starting icon and outline match the initial state.
        refreshIconRoutine.Start(RefreshIconAnim());

        if (GM.Inst.Grid.TryGetNodeAtCoord(Owner.ActiveState.coord, out var node))
        {
            captureCoords.Clear();
            foreach (Node neighbour in node.Neighbours)
            {
                captureCoords.Add(neighbour.Coord);
            }
        }

        // OnCapture stops the inactive effect and plays the active one in its place.
        inactivePFX = PSM.Inst.Play(ParticleType.VFXHandler_EnergonOreInactive, this.Owner.transform);
        capturePFX = PSM.Inst.Play(ParticleType.VFXHandler_CrossGlow, this.Owner.transform);
    }

    public override void Initialize(Actor owner)
    {
        base.Initialize(owner);

        // Both sides start a full captureTurnCount away from capturing, and the point starts
        // unowned with nobody capturing.
        decepticonCaptureCounter = captureTurnCount;
        autobotCaptureCounter = captureTurnCount;
        capturingTeam = teamOwner = Team.None;
    }


    public override void OnTurnStart(Team team)
    {
        base.OnTurnStart(team);

        // Refreshes the icon, then queues the debuffs again for every active actor beside the
        // point. AddRemoveDebuffs skips actors on the owning side, and since no action is passed,
        // each debuff goes into its own injected action.
        RefreshCaptureIcon();

        if (GM.Inst.Grid.TryGetNodeAtCoord(Owner.ActiveState.coord, out var node))
        {
            foreach (Node neighbour in node.Neighbours)
            {
                var actors = neighbour.GetActors(State.Active);
                if (actors.Count > 0)
                {
                    for (int i = 0; i < actors.Count; i++)
                    {
                        AddRemoveDebuffs(actors[i], true, null, null);
                    }
                }
            }
        }
    }


    public override void OnActionEnd(ActionData action)
    {
        // Update the capture icon when players enter or leave the zone
        // We need to use Move if it's specified at the end of the action
        Team friendTeam = Team.None;
        // Without the point's node nothing can be counted, so the method logs an error and leaves
        // all state unchanged.
        if (!GM.Inst.Grid.TryGetNodeAtCoord(Owner.ActiveState.coord, out var node))
        {
            Debug.LogError("Failed to get node at coord for CapturePoint", this.Owner.gameObject);
            return;
        }

        // Counts are rebuilt from zero. friendTeam gains the Player flag for any Player-friendly
        // actor and the Computer flag for any Computer-friendly one, so having both sides present
        // sets both flags.
        numAutobots = 0;
        numDecepticons = 0;

        // Check W, E, N, S
        foreach (Node neighbour in node.Neighbours)
        {
            var actors = neighbour.GetActors(State.Active);
            if (actors.Count > 0)
            {
                for (int i = 0; i < actors.Count; i++)
                {
                    Actor friend = actors[i];
                    if (Util.IsFriend(friend.Team, Team.Player))
                    {
                        friendTeam |= Team.Player;
                        numAutobots++;
                    }
                    else if (Util.IsFriend(friend.Team, Team.Computer))
                    {
                        friendTeam |= Team.Computer;
                        numDecepticons++;
                    }
                }
            }
        }

        // If we're neutralizing a point, we need to backtrack the capture turns
        if (friendTeam == teamOwner)
        {
            // The owner's units alone do not capture. For example, an owner of Player with only
            // Player units nearby gives Team.None, which then resets the Player counter below.
            friendTeam = Team.None;
        }

        // Barks are chosen only when the capturing side changes, so units that stay on the point
        // replay nothing.
        if (friendTeam != capturingTeam)
        {
            // A new Player capture. The first Player move step that ends orthogonally next to the
            // point and has a capture-start bark plays it; squared distance 1 means one orthogonal
            // tile, while a diagonal gives 2.
            if (capturingTeam == Team.None && friendTeam == Team.Player)
            {
                foreach (ActionStep step in action.steps)
                {
                    if (Util.Is(step.v3iStep, V3IStep.Movement) && Util.Is(step.actorValue.Team, Team.Player))
                    {
                        if ((step.GetLastV3I() - Owner.ActiveState.coord).sqrMagnitude == 1)
                        {
                            if (BM.Inst.TryGetBarkForActor(step.actorValue, BarkType.Objective, (int)ObjectiveBarkType.Capture_Start, out int voID))
                            {
                                CommonBase<CommonVO>.Inst.TryPlayBark(voID, step.actorValue, false);
                                break;
                            }
                        }
                    }
                }
            }
            else if (friendTeam == Team.Transformers)
            {
                // Now contested. If the Player side was capturing or owns the point, a
                // Player-friendly actor beside it speaks: Capture_Enemy_Near if the Player side
                // was capturing, Capture_Missed if it only owned the point. The outer loop stops
                // after the first bark.
                if (Util.Is(capturingTeam, Team.Player) || Util.Is(teamOwner, Team.Player))
                {
                    bool hasPlayedVO = false;
                    ObjectiveBarkType objectiveBarkType = Util.Is(capturingTeam, Team.Player) ?
                        ObjectiveBarkType.Capture_Enemy_Near : ObjectiveBarkType.Capture_Missed;

                    foreach (Node neighbour in node.Neighbours)
                    {
                        var actors = neighbour.GetActors(State.Active);
                        if (actors.Count > 0)
                        {
                            for (int i = 0; i < actors.Count; i++)
                            {
                                Actor friend = actors[i];
                                if (Util.IsFriend(friend.Team, Team.Player) && BM.Inst.TryGetBarkForActor(friend, BarkType.Objective, (int)objectiveBarkType, out int voID))
                                {
                                    CommonBase<CommonVO>.Inst.TryPlayBark(voID, friend, false);
                                    hasPlayedVO = true;
                                    break;
                                }
                            }
                            if (hasPlayedVO)
                                break;
                        }
                    }
                }
                else
                {
                    // Contested after the Computer side was capturing, or after nobody was: a
                    // Player mover arriving next to the point plays Capture_Missed.
                    foreach (ActionStep step in action.steps)
                    {
                        if (Util.Is(step.v3iStep, V3IStep.Movement) && Util.Is(step.actorValue.Team, Team.Player))
                        {
                            if ((step.GetLastV3I() - Owner.ActiveState.coord).sqrMagnitude == 1)
                            {
                                if (BM.Inst.TryGetBarkForActor(step.actorValue, BarkType.Objective, (int)ObjectiveBarkType.Capture_Missed, out int voID))
                                {
                                    CommonBase<CommonVO>.Inst.TryPlayBark(voID, step.actorValue, false);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // The log labels Team.Transformers as contested.
            capturingTeam = friendTeam;
            string teamString = capturingTeam == Team.Transformers ? "Contested" : capturingTeam.ToString();
            Util.ConditionalDebugLog("New capture team for point: " + teamString);
        }

        // A side that is not in the capturing value loses its progress, and captureOffset becomes
        // the other side's unit count. For example, with the Computer capturing with two units,
        // the Player counter returns to captureTurnCount and the offset becomes 2. When contested,
        // both flags are set, neither branch runs and both counters are kept.
        if ((capturingTeam & Team.Player) == 0)
        {
            autobotCaptureCounter = captureTurnCount;
            captureOffset = numDecepticons;
        }
        else if ((capturingTeam & Team.Computer) == 0)
        {
            decepticonCaptureCounter = captureTurnCount;
            captureOffset = numAutobots;
        }

        RefreshCaptureIcon();
    }


    public void RefreshCaptureIcon(bool isDelayedRefresh = false, bool animate = false)
    { 
        // While a capture animation is queued, only the delayed call from RefreshIconAnim gets
        // through, and that call clears the flag.
        if (delayingIconRefresh && !isDelayedRefresh)
            return;
        delayingIconRefresh = false;

        // With animate set, the coroutine does the refresh halfway through its fade, so this call
        // returns before touching the icon or materials.
        if (animate)
        {
            refreshIconRoutine.Start(RefreshIconAnim());
            return;
        }
        else if (capturingTeam == Team.Transformers)
        {
            // Contested: the icon takes the Computer colour when the Computer counter is higher,
            // or equal while the Computer side owns the point, and the Player colour otherwise.
            // For example, Computer 3 and Player 1 shows the Computer colour.
            var barCol = CommonGraphic.Autobot;
            if (decepticonCaptureCounter > autobotCaptureCounter ||
                (decepticonCaptureCounter == autobotCaptureCounter && Util.Is(teamOwner, Team.Computer)))
            {
                barCol = CommonGraphic.Decepticon;
            }
            ShowOwnerIcon(Icon.Contested, barCol);
        }
        else if (!Util.Is(capturingTeam, teamOwner) && capturingTeam != Team.None && (numAutobots > 0 || numDecepticons > 0))
        {
            // A non-owning side is capturing with units present. The icon shows turns left as the
            // counter divided by that side's unit count, rounded up, so counter 3 with two units
            // shows 2.
            if (Util.Is(capturingTeam, Team.Player) && autobotCaptureCounter <= captureTurnCount)
            {
                ShowOwnerIcon(GetIconForNumber(Mathf.CeilToInt((float)autobotCaptureCounter / numAutobots)), CommonGraphic.Autobot);
            }
            else if (decepticonCaptureCounter <= captureTurnCount)
            {
                ShowOwnerIcon(GetIconForNumber(Mathf.CeilToInt((float)decepticonCaptureCounter / numDecepticons)), CommonGraphic.Decepticon);
            }
        }
        else if (Util.Is(teamOwner, Team.Player))
        {
            // Owned and not being taken: the owner's icon shows, and teamEnergonColor changes so
            // the next fade ends in the owner's colour.
            ShowOwnerIcon(Icon.Autobot, CommonGraphic.Autobot);
            teamEnergonColor = CommonGraphic.AutobotEnergon.ToColor();
        }
        else if (Util.Is(teamOwner, Team.Computer))
        {
            ShowOwnerIcon(Icon.Decepticon, CommonGraphic.Decepticon);
            teamEnergonColor = CommonGraphic.DecepticonEnergon.ToColor();
        }
        else
        {
            // Unowned and with nobody capturing: no icon.
            HideOwnerIcon();
        }

        // The outline follows teamOwner on every refresh that is not animated.
        RefreshSharedMats();
    }

    /// <summary>
    /// Hides the current icon and lerps emission to white over 0.15 s. At the white peak it
    /// refreshes the icon and outline, then lerps to teamEnergonColor, which that refresh may just
    /// have changed. Color.Lerp clamps, so a final t/animTime above 1 still lands on the end
    /// colour.
    /// </summary>
    private IEnumerator RefreshIconAnim()
    {
        float animTime = 0.15f;
        if (activeIcon != null)
        {
            activeIcon.flaggedForRemoval = true;
            activeIcon.Hide(animTime, false);
        }

        float t = 0f;
        var startColor = materialInst.GetColor(ShaderPID._EmissionColor);
        var endColor = Color.white;
        while (t < animTime)
        {
            t += Time.deltaTime;
            materialInst.SetColor(ShaderPID._EmissionColor, Color.Lerp(startColor, endColor, t / animTime));
            yield return null;
        }

        // isDelayedRefresh true lets this call through even while delayingIconRefresh is set, and
        // animate false keeps it from restarting this routine.
        RefreshCaptureIcon(true, false);

        startColor = Color.white;
        endColor = teamEnergonColor;
        t = 0f;
        RefreshSharedMats();

        while (t < animTime)
        {
            t += Time.deltaTime;
            materialInst.SetColor(ShaderPID._EmissionColor, Color.Lerp(startColor, endColor, t / animTime));
            yield return null;
        }

        t = 0f;
        while (t > 0f)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Only slot 1 is written, and OnOwnerAddedToGrid makes sure it exists. The array read from
    /// sharedMaterials is a copy, so it must be assigned back for the outline to change.
    /// </summary>
    private void RefreshSharedMats()
    {
        var mats = meshRenderer.sharedMaterials;
        if (Util.Is(TeamOwner, Team.Player))
            mats[1] = CommonBase<CommonGraphics>.Inst.playerOutline;
        else if (Util.Is(TeamOwner, Team.Computer))
            mats[1] = CommonBase<CommonGraphics>.Inst.computerOutline;
        else
            mats[1] = CommonBase<CommonGraphics>.Inst.neutralOutline;

        meshRenderer.sharedMaterials = mats;
    }


    public override void OnTurnComplete(Team team)
    {
        // Counters move only when a turn completes for Player_2 or Computer_2. A contested point
        // keeps both counters frozen, and a point with nobody capturing resets both.
        if (team == Team.Player_2 || team == Team.Computer_2)
        {
            Util.ConditionalDebugLog("Turn complete!");

            if ((capturingTeam & Team.Transformers) == Team.Transformers)
            {
                return;
            }
            else if (capturingTeam == Team.None)
            {
                decepticonCaptureCounter = captureTurnCount;
                autobotCaptureCounter = captureTurnCount;
                return;
            }

            UpdateCaptureCounter(team, Team.Computer, ref decepticonCaptureCounter);
            UpdateCaptureCounter(team, Team.Player, ref autobotCaptureCounter);
        }
    }

    /// <summary>
    /// Lowers the counter only when baseTeam does not own the point, the completing team is
    /// friendly to baseTeam, and baseTeam is capturing. Clamping at zero means an offset larger
    /// than the counter still captures: counter 1 with offset 2 gives 0 and runs OnCapture.
    /// </summary>
    private void UpdateCaptureCounter(Team currentTeam, Team baseTeam, ref int counter)
    {
        if ((teamOwner & baseTeam) != baseTeam && Util.IsFriend(currentTeam, baseTeam) && (capturingTeam & baseTeam) == baseTeam)
        {
            counter = counter - captureOffset;
            counter = Mathf.Max(counter, 0);

            if (counter == 0)
            {
                OnCapture();
            }
            else
            {
                RefreshCaptureIcon();
                Util.ConditionalDebugLog($"Autobot turn remaining: {counter}");
            }
        }
    }


    /// <summary>
    /// When an actor is added to the action steps, see if we need to remove or apply a an ability
    /// </summary>
    /// <param name="action"></param>
    /// <param name="step"></param>
    public override void PostPathAdded(ActionData action, ActionStep step)
    {
        // The last path entry is taken as old and the first as cur. The point's planned CalcState
        // coordinate is used here rather than ActiveState.
        if (step.v3iValue?.Count > 0)
        {
            var old = step.v3iValue[step.v3iValue.Count - 1];
            var cur = step.v3iValue[0];

            if (!GM.Inst.Grid.TryGetNodeAtCoord(Owner.CalcState.coord, out var node))
            {
                Debug.LogError("Failed to get node at coord for CapturePoint", this.Owner.gameObject);
                return;
            }

            // Check W, E, N, S
            foreach (Node neighbour in node.Neighbours)
            {
                // A neighbour matching the last path coordinate queues adding the debuffs after
                // this step, and one matching the first queues removing them; both can happen for
                // the same step.
                if (neighbour.Coord == old)
                    AddRemoveDebuffs(step.actorValue, true, action, step);
                else if (neighbour.Coord == cur)
                    AddRemoveDebuffs(step.actorValue, false, action, step);
            }
        }
    }

    /// <summary>
    /// immediate skips the sting and the visual step and refreshes the icon at once; ForceCapture
    /// passes true.
    /// </summary>
    private void OnCapture(bool immediate = false)
    {
        if (activeIcon != null)
            activeIcon.flaggedForRemoval = true;
        // Ownership passes to the capturing value, which is then cleared so the owner's units no
        // longer count as capturing.
        teamOwner = capturingTeam;

        if (!immediate)
            GM.Inst.SM.PlayCapturePointCapturedSting(Util.Is(TeamOwner, Team.Player));

        // Reset the "capturing" team
        capturingTeam = Team.None;

        // Upgrade the abilities
        if ((teamOwner & Team.Player) == Team.Player)
            AddRemoveBuff(decepticonBuff, autobotBuff);
        else
            AddRemoveBuff(autobotBuff, decepticonBuff);

        // Refresh the icon after all animations are complete
        if (!immediate)
        {
            // A CapturePointChangeTeam visual step is queued with abilityValue set to this point.
            // While that action is pending, delayingIconRefresh blocks ordinary refreshes. If the
            // step is stopped before being added, the icon refreshes at once instead.
            ActionData action = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
            ActionStep step = ActionStep.CreateVisualStep(Owner, VisualStep.CapturePointChangeTeam, Owner.ActiveState.coord,
                Icon.AccessibleArea, CommonGraphic.Default, UIGridIcons.LifeSpan.PreSelectionPhase, 1f, null, AAnim.CapturePoint);
            step.animArgs.vector3Arg0 = Owner.ActiveState.coord;
            step.abilityValue = this;

            if (action.TryAddNextStep(null, step) != StepAddResult.StoppedPreAdd)
            {
                delayingIconRefresh = true;
                GM.Inst.InjectAction(action);
            }
            else
            {
                RefreshCaptureIcon();
            }
        }
        else
        {
            RefreshCaptureIcon();
        }

        // The current step is notified of every capture, immediate or not.
        GM.Inst.CurrentStep.OnZoneCaptured();

        // Check W, E, N, S
        if (!GM.Inst.Grid.TryGetNodeAtCoord(Owner.ActiveState.coord, out var node))
        {
            Debug.LogError("Failed to get node at coord for CapturePoint", this.Owner.gameObject);
            return;
        }

        // When the Computer side owns the point, this starts true, so no bark plays for its
        // captures. Otherwise the first nearby actor with a Capture_Enemy_Near bark speaks once.
        bool hasPlayedVO = Util.Is(teamOwner, Team.Computer);

        foreach (Node neighbour in node.Neighbours)
        {
            var actors = neighbour.GetActors(State.Active);
            if (actors.Count > 0)
            {
                for (int i = 0; i < actors.Count; i++)
                {
                    // Remove all buffs
                    var actor = actors[i];
                    // Removal is not filtered by side, so every nearby actor gets debuff-removal
                    // steps.
                    AddRemoveDebuffs(actor, false, null, null);

                    if (!hasPlayedVO && BM.Inst.TryGetBarkForActor(actor, BarkType.Objective, (int)ObjectiveBarkType.Capture_Enemy_Near, out int voID))
                    {
                        CommonBase<CommonVO>.Inst.TryPlayBark(voID, actor, false);
                        hasPlayedVO = true;
                    }
                }
            }
        }

        // The inactive effect is swapped for the active one only while the inactive effect is
        // still playing.
        if (inactivePFX && inactivePFX.isPlaying)
        {
            inactivePFX.StopParticles();
            activePFX = PSM.Inst.Play(ParticleType.VFXHandler_EnergonOre, this.Owner.transform);
        }
    }

    private void ShowOwnerIcon(Icon icon, CommonGraphic color)
    {
        // Redraws only when the icon or colour differs, so repeated refreshes with the same result
        // keep the running bounce.
        if (activeIcon == null || activeIcon.Icon != icon || activeIcon.targetColor != color.ToColor())
        {
            HideOwnerIcon();

            float iconHeight = DEFAULT_ICON_HEIGHT;
            // The bounce is centred DEFAULT_ICON_HEIGHT above the tile.
            var pos = Owner.ActiveState.coord + Vector3.up * iconHeight;
            var anim = new UIGridIcons.IconAnimData()
            {
                isLooping = true,
                floatArg0 = 3f,
                v3Arg0 = pos,
                v3Arg1 = new Vector3(0f, 0.3f, 0f),
                iconAnim = UIGridIcons.IconAnim.Bounce,
                billboard = UIGridIcons.Billboard.ToCamera,
            };

            activeIcon = UIM.Inst.UIGridIcons.DrawOverheadIcon(Owner.ActiveState.coord, icon, null, iconHeight,
                0.5f, 90f, 20, false, null, color, 1f, 0.15f, UIGridIcons.LifeSpan.Infinite, anim);

            var pointerAnim = new UIGridIcons.IconAnimData()
            {
                isLooping = true,
                floatArg0 = 1f,
                floatArg1 = 0.5f,
                floatArg2 = 1f,
                iconAnim = UIGridIcons.IconAnim.FadePulse,
                billboard = UIGridIcons.Billboard.Vertical,
            };
            // The pointer sits at CAPTURE_POINT_HEIGHT, and its scale comes from the 1.4 gap up to
            // the counter icon.
            pointerIcon = UIM.Inst.UIGridIcons.DrawOverheadIcon(Owner.ActiveState.coord, Icon.HighlightPointUp,
            null, CAPTURE_POINT_HEIGHT, 0.5f, 0f, 20, false, null, color, 1f, 0.15f, UIGridIcons.LifeSpan.Infinite, pointerAnim);
            pointerIcon.Transform.localScale = Vector3.one.RepY(iconHeight - CAPTURE_POINT_HEIGHT);
        }
    }

    private void HideOwnerIcon()
    {
        // ShowOwnerIcon draws pointerIcon together with activeIcon, so both are hidden and cleared
        // together.
        if (activeIcon != null)
        {
            activeIcon.flaggedForRemoval = true;
            activeIcon.Hide(0.15f, false);

            pointerIcon.flaggedForRemoval = true;
            pointerIcon.Hide(0.15f, false);

            activeIcon = null;
            pointerIcon = null;
        }
    }

    private Icon GetIconForNumber(int value)
    {
        // Counts 1 to 3 have icons; any other value, including 0 or 4 and above, falls back to
        // AccessibleArea.
        switch (value)
        {
            case 1:
                return Icon.CountOne;
            case 2:
                return Icon.CountTwo;
            case 3:
                return Icon.CountThree;
        }
        return Icon.AccessibleArea;
    }


    /// <summary>
    /// Force set this point to a friend team without the debuffs
    /// </summary>
    /// <param name="friendTeam"></param>
    public void ForceCapture( Team friendTeam )
    {
        // Captures at once with no sting, visual step or counter change; nearby actors still get
        // debuff-removal steps.
        capturingTeam = friendTeam;
        OnCapture(true);
    }

    /// <summary>
    /// Whenever a friendly enters the capture zone and is not in an action, apply a status to it.
    /// If it leaves the zone and there is no path into the zone, remove the debuff
    /// </summary>
    private void AddRemoveDebuffs(Actor actor, bool add, ActionData action, ActionStep currStep)
    {
        // Adding skips actors that share any team flag with the owner, so the owner's units are
        // never debuffed; removal has no such check.
        if (add && (actor.Team & TeamOwner) != 0)
            return;

        for (int i = 0; i < debuffs.Length; i++)
        {
            AbilityStep abilityStep = add ? AbilityStep.AddAnInstanceToActor : AbilityStep.RemoveAnInstanceFromActor;
            ActionStep debuffStep = ActionStep.CreateAbility(actor, abilityStep, debuffs[i],
                null, AAnim.None, default, null, TargetType.All);

            // With an action, each debuff step is chained after currStep in that action; without
            // one, each debuff is injected as a separate new action.
            if (action != null)
            {
                action.TryAddNextStep(currStep, debuffStep);
            }
            else
            {
                ActionData newAction = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
                newAction.TryAddNextStep(null, debuffStep);
                GM.Inst.InjectAction(newAction);
            }
        }
    }

    /// <summary>
    /// Queues one injected action. It removes abilityToRemove only if the owner currently has it,
    /// then adds abilityToAdd chained after that removal, or with no parent when no removal was
    /// added. Nothing happens when the owner's ability data is missing.
    /// </summary>
    private void AddRemoveBuff(Ability abilityToRemove, Ability abilityToAdd)
    {
        if (GM.Inst.TryGetActorAbilityData(Owner, State.Active, out var aaData))
        {
            ActionData newAction = ActionData.Create(Owner, Vector3Int.zero, Vector3Int.zero);
            ActionStep removeAbilityStep = null;
            if (Util.HasAbilityInList(aaData.allAbilities[State.Active], abilityToRemove.AbilityIdentifier))
            {
                ActionStep abilityStep = ActionStep.CreateAbility(Owner, AbilityStep.RemoveAnInstanceFromActor, abilityToRemove,
                null, AAnim.None, default, null, TargetType.All);

                if (newAction.TryAddNextStep(null, abilityStep) == StepAddResult.Added)
                    removeAbilityStep = abilityStep;
            }

            ActionStep addAbilityStep = ActionStep.CreateAbility(Owner, AbilityStep.AddAnInstanceToActor, abilityToAdd,
                null, AAnim.None, default, null, TargetType.All);

            newAction.TryAddNextStep(removeAbilityStep, addAbilityStep);

            GM.Inst.InjectAction(newAction);
        }
    }

    /// <summary>
    /// Clears both overhead icons when this object is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        HideOwnerIcon();
    }

    #endregion
}
