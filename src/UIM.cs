/*
 * Builds and runs the game's screen UI. OnLMAwake instantiates the menu panel prefabs whose names
 * parse to a UIMenu into a lookup, wires up the HUD sub-panels found under the HUD panel, and
 * exposes them as properties for other systems. A list of panels acts as a menu stack: push,
 * remove, pop and clear edit it, and RefreshStack then shows the top panel plus any panel that
 * always renders. Each frame Update drives joypad navigation of the selected button, while
 * UpdateAllUI fans a selection result out to the HUD panels, overhead panels and grid icons.
 * OnLMAwake must run before anything else here, since it sets Inst and fills the panel references.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.Rendering;
using System.Collections;
using System.Diagnostics;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using NaughtyAttributes;
using Debug = UnityEngine.Debug;

public class UIM : MonoBehaviour {

    /// <summary>
    /// Assigned only at the start of OnLMAwake, so it is null until that call has run.
    /// </summary>
    public static UIM Inst { get; private set; }

    /// <summary>
    /// Per-axis limit under which Update counts the left stick as at rest. Navigation itself needs
    /// more than 0.1 on an axis, so readings between 0.05 and 0.1 neither re-arm navigation nor
    /// navigate.
    /// </summary>
    public const float DEADZONE = 0.05f;

    /// <summary>
    /// Bits tested with HasFlag against uiOverrideFlags. All is the OR of the five flags (value
    /// 31), and OnLevelStart restores it.
    /// </summary>
    [Flags]
    public enum WorldUI {
        OverheadUI = 1, //i.e. DDM and action preview
        GridIcons = 2, //i.e. both movement and targeting icons
        WorldCursor = 4,
        CharacterNameLabel = 8,
        ActorOnPathTeleporter = 16,
        All = OverheadUI | GridIcons | WorldCursor | CharacterNameLabel | ActorOnPathTeleporter
    }

    /// <summary>
    /// Bits stored in hideHudValues; RefreshUIForTeam hides each matching HUD element while its bit
    /// is set. OnLevelStart resets the value to zero, which hides nothing.
    /// </summary>
    [Flags]
    public enum HideHUD {
        Portraits = 1 << 0,
        Energon = 1 << 1,
        ActionBar = 1 << 2,
        ActorOverview = 1 << 3,
        MissionPanel = 1 << 4,
        InputPrompts = 1 << 5,
        EndTurn = 1 << 6,
        OffscreenActors = 1 << 7
    }

    /// <summary>
    /// One bit per scalable HUD element, with None as zero; the highest, ApPips, is 1 &lt;&lt; 8 =
    /// 256.
    /// </summary>
    [Flags]
    public enum ScaleElement {
        None = 0,
        EnergonBar = 1 << 0,
        ActionBar = 1 << 1,
        ClassAttack = 1 << 2,
        TierAttack1 = 1 << 3,
        TierAttack2 = 1 << 4,
        TierAttack3 = 1 << 5,
        Ultimate1 = 1 << 6,
        Ultimate2 = 1 << 7,
        ApPips = 1 << 8
    }

    public enum UIButtonInput {
        None,
        ActivateAbility,
        MAX,
    }

    /// <summary>
    /// Exposed as Cursor. OnLMAwake, OnLevelStart and both OnLevelEnd overloads forward to it.
    /// </summary>
    [SerializeField] private UIWorldCursor cursor;

    /// <summary>
    /// -1 means no simulated input. SimulateInput stores an action id, and UpdateAllUI sets it back
    /// to -1 when it runs to its end, so a simulated id lasts until the next complete UI update.
    /// </summary>
    public int LastSimulatedInput { get; private set; } = -1;

    /// <summary>
    /// Starts with no particle and no property block; Show creates both on first use.
    /// </summary>
    private UIPointer _pointer = UIPointer.Create();

    /// <summary>
    /// Holds one instance per UIMenu whose prefab name parsed in OnLMAwake. Menus with no matching
    /// prefab have no entry here.
    /// </summary>
    private Dictionary<UIMenu, UIPanel> menuPanels = new Dictionary<UIMenu, UIPanel>();
    /// <summary>
    /// Ordered bottom to top, so the last element is the top menu. PushToStack removes a panel
    /// before re-adding it, so pushes keep each panel in the list at most once.
    /// </summary>
    [SerializeField, ReadOnly]  private List<UIPanel> menuStack = new List<UIPanel>();

    [SerializeField] private Image autosaveIcon;

    /// <summary>
    /// Starts as All. Only SetUIFlags changes it, and ShowCursor and SetOverheadUIShown read it to
    /// veto showing the cursor and the overheads.
    /// </summary>
    private WorldUI uiOverrideFlags = WorldUI.All;
    private float targetVignetteIntensity = 0.7f;

    /// <summary>
    /// Recomputed on each RefreshUIForTeam call. While it is false, UpdateAllUI clears the dirty
    /// grid icons and returns before any panel update.
    /// </summary>
    private bool shouldUpdateUI = true;
    /// <summary>
    /// Written by SetOverheadUIShown; it is false only after a hide-all call, and
    /// UpdateAllOverheadActorUI and UpdateOverheadActorUI do nothing while it is false.
    /// </summary>
    private bool shouldUpdateOverheadUI = true;
    /// <summary>
    /// While true, RefreshUIForTeam keeps the tutorial panel hidden whatever else it decides.
    /// </summary>
    [NonSerialized] public bool hideTutorialPanel = true;
    
    private Canvas canvas;
    private RectTransform canvasRectTransform;
    /// <summary>
    /// Filled through AddScalingUIPanel; the UIScale setter and SetUIScale set each entry's local
    /// scale.
    /// </summary>
    private List<UIPanel> scalableUIPanels = new List<UIPanel>();

    /// <summary>
    /// The one Routine that DisplayAutosaveIcon starts the spin coroutine on.
    /// </summary>
    private Routine autosaveIconRoutine = new Routine(false);

    /// <summary>
    /// Pool of path drawers: an active GameObject means the path is in use, and an inactive one
    /// means it is free to hand out.
    /// </summary>
    private List<UIDrawPath>         drawPaths;
    private UIDrawPath               drawPathPrefab;
    /// <summary>
    /// Updated by PushToStack, RemoveFromStack, PopFromStack and ClearStack to the panel that was
    /// on top before the change; TryGetPreviousMenu maps it back to a UIMenu.
    /// </summary>
    private UIPanel                  previousMenuPanel;
    [SerializeField] private CachedMenus cachedMenus;

    /// <summary>
    /// Scratch list refilled on each class-attack range check instead of being allocated each time.
    /// </summary>
    private List<Actor> actorsInThreatRange = new List<Actor>();
    /// <summary>
    /// One-element list reused so the single-actor overhead methods can pass an actor to
    /// SetOverheadUIShown without allocating a new list per call.
    /// </summary>
    private List<Actor> showOverheadUIActorSingle = new List<Actor>(capacity: 1);

    /// <summary>
    /// Set after each stick navigation step. Update then ignores the stick until both axes return
    /// inside DEADZONE, so a held stick moves the selection once.
    /// </summary>
    private bool requireRest;
    /// <summary>
    /// Last result of TryGetHighlightedUI, returned again when no new lookup is made.
    /// </summary>
    private GameObject lastHighlightedUI;

    public void SimulateInput(int actionId) {
        LastSimulatedInput = actionId;
    }

    public UIWorldCursor Cursor => cursor;
    
    /// <summary>
    /// Set true in every LateUpdate. TryGetHighlightedUI raycasts for the mouse only while this is
    /// true.
    /// </summary>
    private bool highlightedUIDirty = true;
    /// <summary>
    /// Reused buffer for the EventSystem raycast in TryGetHighlightedUI.
    /// </summary>
    private List<RaycastResult> mousePointerResults = new List<RaycastResult>();

    public UIPointer Pointer => _pointer;

    /// <summary>
    /// Size of the root canvas rect, the canvas-space side of the conversions in GetUIScreenPos and
    /// GetUILocalPos.
    /// </summary>
    public Vector2 CanvasSize => canvasRectTransform.sizeDelta;

    public UIAbilityDescriptionPanel UIActiveAbility { get; private set; }
    public UIActionBarPanel          UIActionBar { get; private set; }
    public UIPortraitsPanel          UIPortraitsPanel { get; private set; }
    public UIActorOverviewPanel      UIActorOverviewPanel { get; private set; }
    public UIContextSensitiveInputPanel UIContextSensitiveInput { get; private set; }
    public UIAuxInputOptionsPanel    UIAuxInputOptions { get; private set; }
    public UIGridIcons               UIGridIcons { get; private set; }
    public UIMissionPanel            UIMissionPanel { get; private set; }
    public UIOffScreenActorsPanel    UIOffScreenActorsPanel { get; private set; }
    public UIInspectionPanel         UIInspectionPanel { get; private set; }
    public UIActorInspectionPanel    UIActorInspectionPanel { get; private set; }
    public UITutorialPanel           UITutorialPanel { get; private set; }
    public UIControllerDisconnectPanel UIControllerDisconnectPanel { get; private set; }
    public UICameraFade              UICameraFade { get; private set; }
    public UICountdown               UICountdown { get; private set; }

    public DrawSelection             DrawSelection { get; private set; }
    public static UITextPinger       UITextPinger { get; private set; }

    public UIAchievementPopupPanel AchievementPopupPanel { get; private set; }

    private UIGridIcons.IconRenderer selectedActorIcon;

    public WorldUI UIOverrideFlags => uiOverrideFlags;
    public bool ShouldUpdateUI => shouldUpdateUI;
    public bool ShouldUpdateOverheadUI => shouldUpdateOverheadUI;

    /// <summary>
    /// False when no Confirm menu is registered; otherwise it reads the result stored on the
    /// confirmation panel.
    /// </summary>
    public bool ConfirmationResult 
        => TryGetMenuPanel<UIConfirmationPanel>(UIMenu.Confirm, out UIConfirmationPanel p) && p.ConfirmationResult;

    /// <summary>
    /// HideHUD bits; the two properties below test single bits of it.
    /// </summary>
    [NonSerialized] public HideHUD hideHudValues;
    public bool EndTurnDisabled => (hideHudValues & HideHUD.EndTurn) != 0;
    public bool EnergonDisabled => (hideHudValues & HideHUD.Energon) != 0;

    private float uiScale;

    /// <summary>
    /// Setting it writes to save settings only when SLM.Inst exists, then gives every registered
    /// scalable panel a uniform local scale; for example, 1.2 yields (1.2, 1.2, 1.2).
    /// </summary>
    public float UIScale {
        get { return uiScale;}
        set {
            if (SLM.Inst != null) {
                SLM.SaveDataSettings.uiScale = value;    
            }
            uiScale = value;
            Vector3 scale = new Vector3(uiScale, uiScale, uiScale);
            foreach (UIPanel menuPanel in scalableUIPanels) {
                menuPanel.RectTransform.localScale = scale;
            }
        }
    }

    private UIButton _selectedButton;
    public UIButton SelectedButton => _selectedButton;

    /// <summary>
    /// Each entry gets its OnLMAwake call during UIM.OnLMAwake, which builds its display string.
    /// </summary>
    [SerializeField] private Resolution[] resolutions;
    public Resolution[] Resolutions => resolutions;
    
    /// <summary>
    /// Any out-of-range index falls back to the first entry; for example, -1 or resolutions.Length
    /// both return resolutions[0].
    /// </summary>
    public Resolution GetCurrentResolutionData(int index) {
        
        if (index < 0 || index >= resolutions.Length) {
            return resolutions[0];
        }
        
        return resolutions[index];
    }

    // Only called by the UIButtons themselves
    public void SetSelectedButton(UIButton value, bool playSelectSFX = true) {
        
        // The old button is told it lost highlight only when the selection really changes, so
        // reselecting the same button does not unhighlight it.
        if (_selectedButton != null && _selectedButton != value) {
            
            _selectedButton.OnUnhighlighted();
        }
        
        // Keeps the Unity EventSystem selection in step with ours; passing null clears it.
        EventSystem.current.SetSelectedGameObject(value?.gameObject);
        
        // The highlight callback fires only under joypad control and only for a newly selected
        // button, so selecting the same button twice plays the select sound once.
        if (IM.CurrentControllerType == InputControllerType.Joypad) {
            if (value != null && _selectedButton != value) {
                value.OnHighlighted(playSelectSFX);
            }
        }
        
        _selectedButton = value;
    }

    /// <summary>
    /// One selectable display mode. A windowed entry carries its own size; other modes use the
    /// monitor's current resolution at the moment they are applied or printed.
    /// </summary>
    [Serializable]
    public class Resolution {
        public DisplayString DisplayString { get; private set; } = new DisplayString();
        [SerializeField] private FullScreenMode screenMode = FullScreenMode.Windowed;
        [SerializeField] private Vector2Int resolution;

        /// <summary>
        /// Windowed entries get a key plus width and height as Value0 and Value1. Other modes get
        /// one of two keys chosen by whether the mode is FullScreenWindow.
        /// </summary>
        public void OnLMAwake() {
            if (screenMode == FullScreenMode.Windowed) {
                DisplayString.ChangeKey(7028);
                DisplayString.Value0 = resolution.x.ToString();
                DisplayString.Value1 = resolution.y.ToString();
            } else {
                DisplayString.ChangeKey(screenMode == FullScreenMode.FullScreenWindow ? 7030 : 7029);
            }
        }

        /// <summary>
        /// IM is told before the screen changes. Windowed entries set their stored size; other
        /// modes reuse Screen.currentResolution, so they run at the monitor's size in the chosen
        /// mode.
        /// </summary>
        public void Apply() {
            IM.Inst.OnWillChangeResolution();
            Util.ConditionalDebugLog("Setting Resolution to " + ToString());
            if (screenMode == FullScreenMode.Windowed) {
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
            } else {
                var nativeRes = Screen.currentResolution;
                Screen.SetResolution(nativeRes.width, nativeRes.height, screenMode);
            }
        }

        /// <summary>
        /// For example, a windowed 1920×1080 entry prints "Windowed: (1920, 1080)", while a
        /// fullscreen entry prints the monitor's current size.
        /// </summary>
        public override string ToString() {
            
            if (screenMode == FullScreenMode.Windowed) {
                return screenMode + ": " + resolution;
            }

            var native = Screen.currentResolution;
            return screenMode + ": " + new Vector2Int(native.width, native.height);
        }
    }

    /// <summary>
    /// Wraps a single pointer particle effect; at most one is live because Show hides the previous
    /// one first.
    /// </summary>
    public class UIPointer {

        [SerializeField] private ParticlePrefab pointerParticle;
        private MaterialPropertyBlock propBlock;

        /// <summary>
        /// False both when no particle is held and when the held one is paused, as after
        /// HideAndRetain.
        /// </summary>
        public bool IsShown => pointerParticle != null && pointerParticle.isPlaying;		

	    public static UIPointer Create() {
	        return new UIPointer {
	            pointerParticle = null, 
                propBlock       = null, 
            };
	    }

        /// <summary>
        /// Hides the previous particle, spawns a new one at pos, and sets its glow colour through a
        /// property block that is allocated once and cleared before each reuse.
        /// </summary>
        public void Show(Vector3 pos, CommonGraphic col) {

            Hide();
            pointerParticle = PSM.Inst.PlayAt(ParticleType.VFXHandler_Pointer, pos);
            
            if (propBlock == null) {
                propBlock = new MaterialPropertyBlock();
            }

            propBlock.Clear();
            propBlock.SetColor(ShaderPID._GlowColour, col.ToColor());
            pointerParticle.SetPropertyBlock(propBlock);
        }

        /// <summary>
        /// Does nothing when no particle is held. Otherwise it stops and clears the particles and
        /// drops the reference, so a later Refresh cannot bring them back.
        /// </summary>
        public void Hide() {
            
            if (pointerParticle == null) {
                return;
            }
            
            pointerParticle.StopParticles(delay: -1, clear: true);
            pointerParticle = null;
        }

        /// <summary>
        /// Pauses and clears but keeps the reference, so Refresh can restart the same particle.
        /// Unlike Hide it has no null check, so it needs a prior Show.
        /// </summary>
        public void HideAndRetain() {
            pointerParticle.PauseParticles();
            pointerParticle.ClearParticles();
        }

        /// <summary>
        /// Replays only a held particle that is not playing, such as one paused by HideAndRetain.
        /// </summary>
        public void Refresh() {
            if (pointerParticle != null && !pointerParticle.isPlaying) {
                pointerParticle.PlayParticles();
            }
        }
    }

    public void OnLMAwake() {
        
        // Inst is assigned before any child is woken, so the children woken below can already
        // reach UIM.Inst.
        Inst         = this;
        // Loads the saved scale into the field; it is applied to panels at the end through
        // SetUIScale.
        uiScale      = SLM.SaveDataSettings.uiScale;
        UITextPinger = GetComponentInChildren<UITextPinger>();
        UITextPinger.OnLMAwake();

        foreach (var resolution in resolutions) {
            resolution.OnLMAwake();
        }
        
        // Menu instances are parented under this child, so their sibling order decides which draws
        // on top.
        var menuStackTrans = transform.Find("MenuStack");
        
        foreach (UIPanel prefab in cachedMenus.menuPrefabs) {
            // The first two characters of the prefab name are dropped and the rest must match a
            // UIMenu name; for example, "P_Confirm" maps to UIMenu.Confirm. A second prefab
            // mapping to the same menu makes Dictionary.Add throw.
            if (prefab.name.Length > 2 && Enum.TryParse(prefab.name.Substring(2, prefab.name.Length - 2),
                    out UIMenu prefabEnum)) {
                var inst = Instantiate(prefab, menuStackTrans);
                menuPanels.Add(prefabEnum, inst);
                inst.OnLMAwake();
                // Each menu starts hidden at once and is shown only through the stack methods.
                inst.Show(show: false, immediate: true);
            } else {
                Debug.LogError("Failed to find Enum for Menu Panel " + prefab.name, prefab.gameObject);
            }
        }
        
        AchievementPopupPanel = GetComponentInChildren<UIAchievementPopupPanel>(includeInactive: true);
        AchievementPopupPanel.OnLMAwake();
        AchievementPopupPanel.Show(show: false, immediate: true);

        shouldUpdateUI   = true;

        DrawSelection = new DrawSelection();
        DrawSelection.OnLMAwake();
        
        // The pool is seeded with a single path (the loop runs once), and RequestDrawPath grows it
        // when every path is in use.
        drawPathPrefab = Resources.Load<UIDrawPath>("P_DrawPath");
        drawPaths      = new List<UIDrawPath>();
        
        for (int i = 0; i < 1; ++i) {
            
            UIDrawPath instance = Instantiate(drawPathPrefab);
            instance.OnLMAwake();
            instance.gameObject.SetActive(false);
            
            drawPaths.Add(instance);
            instance.transform.SetParent(transform);
        }
        
        canvas              = GetComponent<Canvas>();
        canvasRectTransform = canvas.GetComponent<RectTransform>();

        Cursor.OnLMAwake();

        // The indexer throws if no HUD prefab was registered above, and every HUD sub-panel below
        // is searched for under it, inactive children included.
        var hudPanel = menuPanels[UIMenu.HUD];
        UIActionBar = hudPanel.GetComponentInChildren<UIActionBarPanel>(includeInactive: true);
        UIActionBar.OnLMAwake();

        UIPortraitsPanel = hudPanel.GetComponentInChildren<UIPortraitsPanel>(includeInactive: true);
        UIPortraitsPanel.OnLMAwake();
        
        UIActorOverviewPanel = hudPanel.GetComponentInChildren<UIActorOverviewPanel>(includeInactive: true);
        UIActorOverviewPanel.OnLMAwake();
        
        UIActiveAbility = hudPanel.GetComponentInChildren<UIAbilityDescriptionPanel>(includeInactive: true);
        UIActiveAbility.OnLMAwake();

        // Found anywhere in the scene, not under the HUD panel.
        UIGridIcons = FindObjectOfType<UIGridIcons>();
        UIGridIcons.OnLMAwake();

        UIContextSensitiveInput = hudPanel.GetComponentInChildren<UIContextSensitiveInputPanel>(includeInactive: true);
        UIContextSensitiveInput.OnLMAwake();

        UIMissionPanel = hudPanel.GetComponentInChildren<UIMissionPanel>(includeInactive: true);
        UIMissionPanel.OnLMAwake();

        UIOffScreenActorsPanel = hudPanel.GetComponentInChildren<UIOffScreenActorsPanel>(includeInactive: true);
        UIOffScreenActorsPanel.OnLMAwake();

        UIAuxInputOptions = hudPanel.GetComponentInChildren<UIAuxInputOptionsPanel>(includeInactive: true);
        UIAuxInputOptions.OnLMAwake();

        UIInspectionPanel = hudPanel.GetComponentInChildren<UIInspectionPanel>(includeInactive: true);
        UIInspectionPanel.OnLMAwake();

        UIActorInspectionPanel = hudPanel.GetComponentInChildren<UIActorInspectionPanel>(includeInactive: true);
        UIActorInspectionPanel.OnLMAwake();
        
        UITutorialPanel = hudPanel.GetComponentInChildren<UITutorialPanel>(includeInactive: true);
        UITutorialPanel.OnLMAwake();

        UICameraFade = GetComponentInChildren<UICameraFade>(includeInactive: true);
        UICameraFade.OnLMAwake();
        
        UIControllerDisconnectPanel = GetComponentInChildren<UIControllerDisconnectPanel>(includeInactive: true);
        UIControllerDisconnectPanel.OnLMAwake();
        
        UICountdown = GetComponentInChildren<UICountdown>(includeInactive: true); 
        UICountdown.OnLMAwake();
        
        //Workaround for SwitchIconsArray being referenced in OnLMAwake
        var buttonPrompts = GetComponentsInChildren<UIButtonPrompt>(includeInactive: true);
        foreach (var buttonPrompt in buttonPrompts) {
            buttonPrompt.OnLMAwake();
        }

        var localisedTextBox = GetComponentsInChildren<UILocalisedTextBox>(includeInactive: true);
        foreach (var textBox in localisedTextBox) {
            //this shouldn't be needed since we dont use localised text boxes, but in case we decide to
            //suffer down the road, this will keep people from spamming "Awake() execution order is not guaranteed"
            textBox.OnLMAwake();
        }

        var locTmpTextBoxes = GetComponentsInChildren<UILocalisedTMPTextBox>(includeInactive: true);
        foreach (var tmpTextBox in locTmpTextBoxes) {
            tmpTextBox.OnLMAwake();
        }

        var tmpMultiTextBoxes = GetComponentsInChildren<UILocalisedTMPMultiTextBox>(includeInactive: true);
        foreach (var tmpTextBox in tmpMultiTextBoxes) {
            tmpTextBox.OnLMAwake();
        }
        
        // Applies the loaded scale to the panels registered so far and writes it back through the
        // UIScale setter.
        SetUIScale(UIScale);

        // Handle runs on each controller change; the return keeps execution from falling into the
        // local function.
        IM.Inst.RegisterForInputChanged(Handle);
        return;

        // Switching to mouse and keyboard clears the selection. Switching to a joypad selects the
        // top menu's default button, or null when the stack is empty or that menu has none.
        void Handle() {
            if (IM.CurrentControllerType == InputControllerType.KBM) {
                SetSelectedButton(null);
            }

            if (IM.CurrentControllerType == InputControllerType.Joypad) {
                SetSelectedButton(
                    TryGetTopOfStack(out UIMenu topOfStack)
                    && TryGetMenuPanel(topOfStack, out UIPanel panel)
                    && panel.TryGetDefaultButton(out UIButton defaultButton)
                        ? defaultButton
                        : null);
            }
        }
    }

    public void OnLevelStart() {
        Cursor.OnLevelStart();
        
        //begin the level with the HUD as the active menu, since it's constantly being rendered
        //(unless an n-type has been selected, which his handled further down)
        ClearStack();
        PushToStack(UIMenu.HUD);
        
        //at the end of the level, there are grid icons that weren't hidden because we don't want
        //them hid when the level ends, and in the editor, when using PlayLevel, restoring state
        //has fun clearing them before they can be rendered, which leaves us with a few frames of
        //old (but still rendering) grid icons at the start of a level
        UIGridIcons.OnLevelStart();
        
        // A fresh icon is drawn, because OnLevelEnd hides the previous one for good. It is hidden
        // at once, and NULL_V3I leaves its position untouched.
        ResetSelectedActorIcon();
        UpdateSelectedActorIcon(hide: true, coord: Util.NULL_V3I);
        
        // Clears every HideHUD bit, and SetUIFlags with the default updateUnchanged forces the
        // overheads and cursor to be re-evaluated even if the flags were already All.
        hideHudValues = 0;
        SetUIFlags(WorldUI.All, immediate: true);
        
        UIPortraitsPanel.SetEnergonBarScaling(scale: false);
        UIActorOverviewPanel.SetAPBarScaling(scale: false);
        UIActionBar.SetScaling(0);
    }

    /// <summary>
    /// True when previousUIPanel sits directly below thisUIPanel in the stack. For stack [A, B],
    /// (B, A) is true and (A, B) is false; (A, null) is true, because the bottom panel is compared
    /// against null.
    /// </summary>
    public bool IsPreviousUIPanel(UIPanel thisUIPanel, UIPanel previousUIPanel) {

        UIPanel lastPanelChecked = null;
        foreach (var uiPanel in menuStack) {
            if (uiPanel == thisUIPanel && lastPanelChecked == previousUIPanel) {
                return true;
            }
            lastPanelChecked = uiPanel;
        }
        return false;
    }
    
    /// <summary>
    /// The icon is anchored at the node nearest the world origin until UpdateSelectedActorIcon
    /// moves it, and it loops a fade animation.
    /// </summary>
    public void ResetSelectedActorIcon() {
        selectedActorIcon = Inst.UIGridIcons.DrawIcon(
            coord:      GM.Inst.Grid.GetNearestNode(Vector3.zero).Coord, 
            icon:       Icon.SelectedActor, 
            renderOrder: 30,
            immediate:  false,
            color:      CommonGraphic.Default,
            alpha:      1f,
            fadeTime:   0.15f,
            animData:   new UIGridIcons.IconAnimData {
                iconAnim    = UIGridIcons.IconAnim.FadeInOut,
                floatArg0   = 1f,
                floatArg1   = 1f, 
                floatArg2   = 0.1f,
                isLooping   = true
            });
    }

    /// <summary>
    /// Toggles visibility while keeping the instance; NULL_V3I means only the visibility changes
    /// and the icon stays where it is.
    /// </summary>
    public void UpdateSelectedActorIcon(bool hide, Vector3Int coord) {
        selectedActorIcon.HideAndKeepInstance(hide, fadeTime: 0.15f);
        
        if (coord != Util.NULL_V3I) {
            selectedActorIcon.SetCoord(coord);
        }
    }

    /// <summary>
    /// Fully hides the selected-actor icon, unlike HideAndKeepInstance, which is why OnLevelStart
    /// draws a new one.
    /// </summary>
    public void OnLevelEnd(Team winningTeam) {
        selectedActorIcon.Hide(fadeTime: 0.15f);
        Cursor.OnLevelEnd();
        UIActiveAbility.Show(show: false, immediate: false);
    }

    public void OnLevelEnd() {
        Cursor.OnLevelEnd();
    }

    void Update() {
        DrawSelection.Update();
        UICameraFade.UpdateFade();

        // The custom navigation below runs only while a button is selected.
        if (_selectedButton) {

            // HUD, EndTurn and Confirm as top menu skip this handling unless the
            // controller-disconnect panel is showing over them.
            if (TryGetTopOfStack(out UIMenu topMenu) && (topMenu == UIMenu.HUD || topMenu == UIMenu.EndTurn || topMenu == UIMenu.Confirm) && !UIControllerDisconnectPanel.IsShown) {
                return;
            }
            // No input goes to a top panel that is still animating or not interactable. With an
            // empty stack topMenu is MAX, which has no panel, so this check passes.
            if (TryGetMenuPanel(topMenu, out UIPanel panel) && (panel.IsAnimating || !panel.IsInteractable)) {
                return;
            }

            //if down is simulated (i.e. for bug reports) propagate that down "very" naturally
            if (IM.Inst.IsInput(RewiredConsts.Action.UISelect, InputState.Down)) {
                // A press selects and a release deselects the button; each returns at once, so no
                // stick navigation happens in the same frame.
                BaseEventData data = new BaseEventData(EventSystem.current);
                SelectedButton.Select(data);
                return;
            }

            if (IM.Inst.IsInput(RewiredConsts.Action.UISelect, InputState.Up)) {
                BaseEventData data = new BaseEventData(EventSystem.current);
                SelectedButton.Deselect(data);
                return;
            }

            //because the event system requires the analogue stick to be at rest before it
            //will work with input again, we roll our own input handling implementation here
            //more in line with how the U.I is meant to work (navigate as if it were a dpad)

            if (requireRest) {
                Vector2 leftStick = IM.Inst.GetAxis2D(RewiredConsts.Action.UISelectAxisX, RewiredConsts.Action.UISelectAxisY);
                // Rest is reached only when both axes are inside the deadzone; for example, (0.03,
                // -0.02) clears requireRest and (0.08, 0) keeps it.
                requireRest &= !(leftStick.y < DEADZONE && leftStick.y > -DEADZONE
                                && leftStick.x < DEADZONE && leftStick.x > -DEADZONE);
                // Returning even when rest was just reached means the next move can happen on the
                // following frame at the earliest.
                return;
            }

            //if not at rest, and it's time to navigate, navigate on a dpad one-shot
            if (!requireRest) {
                Vector2 leftStick = IM.Inst.GetAxis2D(RewiredConsts.Action.UISelectAxisX, RewiredConsts.Action.UISelectAxisY);
                var axisEventData = new AxisEventData(EventSystem.current);

                // The vertical axis wins over the horizontal one; for example, (0.9, 0.2) moves
                // Up, and only a stick with |y| at or below 0.1 can move left or right.
                if (leftStick.y > 0.1) {
                    axisEventData.moveDir = MoveDirection.Up;
                } else if (leftStick.y < -0.1) {
                    axisEventData.moveDir = MoveDirection.Down;
                } else if (leftStick.x > 0.1) {
                    axisEventData.moveDir = MoveDirection.Right;
                } else if (leftStick.x < -0.1) {
                    axisEventData.moveDir = MoveDirection.Left;
                } else {
                    axisEventData.moveDir = MoveDirection.None;
                }

                if (axisEventData.moveDir != MoveDirection.None) {
                    // Setting requireRest here makes each tilt of the stick a single step.
                    requireRest = true;
                    SelectedButton.NavigateToNextButton(axisEventData);
                } 
            }
        }
    }

    private void LateUpdate() {
        // Runs after every Update, so the next frame's first highlight query always raycasts
        // again.
        highlightedUIDirty = true;
    }

    public void DisplayAutosaveIcon() {
        autosaveIconRoutine.Start(AutosaveIconRoutine());
    }

    private IEnumerator AutosaveIconRoutine() {

        // The speed is in degrees per second and uses unscaled time, so the icon keeps spinning
        // while the game is paused.
        int rotateSpeed = 360;
        autosaveIcon.gameObject.SetActive(true);
		
        // Spins for as long as SLM reports a save in progress, then for about half a second more
        // before the icon is hidden.
        while (SLM.Inst.IsSaving) {            
            autosaveIcon.transform.Rotate(0f, 0f, rotateSpeed * Time.unscaledDeltaTime);
            yield return null;
        }
        
        float hangTime = 0.5f;
        
        while (hangTime >= 0) {
            hangTime -= Time.unscaledDeltaTime;
            autosaveIcon.transform.Rotate(0f, 0f, rotateSpeed * Time.unscaledDeltaTime);   
            yield return null;         
        }
        
        autosaveIcon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Registered panels take the current scale only on the next UIScale or SetUIScale set, not
    /// when they are added.
    /// </summary>
    public void AddScalingUIPanel(UIPanel panel) {
        scalableUIPanels.Add(panel);
    }

    public void SetUIScale(float scale) {
        
        UIScale    = scale; //unity object references out the ass on start, so, use property
        var scale3 = new Vector3(scale, scale, scale);
        
        foreach(var menuPanel in scalableUIPanels) {
            menuPanel.RectTransform.localScale = scale3;
        }
    }
    
    /// <summary>
    /// Scales canvas-space coordinates to screen pixels by the ratio of the two sizes; with a
    /// 1920×1080 canvas on a 3840×2160 screen, (960, 540) becomes (1920, 1080).
    /// </summary>
    public Vector2 GetUIScreenPos(Vector2 canvasPosLS) {
        return new Vector2(
            //it takes the ratio of our canvas size and canvas UI elements
            Screen.width  * canvasPosLS.x / CanvasSize.x, 
            Screen.height * canvasPosLS.y / CanvasSize.y);
    }

    public Vector2 GetUILocalPos(Vector3 posWS) {
        // World position to screen pixels, then to canvas space. Mathf.Lerp clamps its t to 0..1,
        // so points off screen land on the canvas edge, and the depth is lost in the Vector2
        // return.
        Vector3 pos = CamM.Inst.WorldToScreenPoint(posWS);
        pos.x = Mathf.Lerp(0, CanvasSize.x, pos.x / Screen.width);
        pos.y = Mathf.Lerp(0, CanvasSize.y, pos.y / Screen.height);
        return pos;
    }

    #region DrawPaths
    
    //returns a reference to a disabled Gameobject with a cleared UIDrawPath attached.
    //it asserts that one will be available when called, newing one up if one has somehow
    //avoided being returned:
    public UIDrawPath RequestDrawPath() {
        
        //find a disabled gameobject in the pool:
        foreach (UIDrawPath drawPath in drawPaths) {

            // An inactive path is a free one; it is activated and cleared before being handed out.
            if (!drawPath.gameObject.activeSelf) {
                
                var disabledDrawPathGO = drawPath;
                disabledDrawPathGO.gameObject.SetActive(true);
                disabledDrawPathGO.ClearPath();
                return disabledDrawPathGO;
            }
        }
        
        // The extra path stays in the pool afterwards, so the pool only grows.
        Debug.LogError("Ran out of Draw Paths! Newing one up");
        UIDrawPath newDrawPath = Instantiate(drawPathPrefab);
        newDrawPath.OnLMAwake();
        newDrawPath.gameObject.SetActive(true);
        drawPaths.Add(newDrawPath);
        newDrawPath.transform.SetParent(transform);
        return newDrawPath;
    }

    //sets the attached UIDrawPath's draw lines to disabled and sets the GO disabled to be returned to the pool
    public void ReturnDrawPath(UIDrawPath drawPath) {
        drawPath.ClearPath();
        drawPath.gameObject.SetActive(false);
    }

    public void ClearDrawPaths() {

        // Returns every in-use path to the pool; RefreshUIForTeam calls this on each refresh.
        foreach (UIDrawPath drawPath in drawPaths) {
            if (drawPath.gameObject.activeSelf) {
                ReturnDrawPath(drawPath);
            }
        }
    }
    #endregion

    #region OverheadUI
    
    public void UpdateAllOverheadActorUI(Vector3Int selectedCoord, List<Actor> forceExpandForActors = null) {
        
        if (!ShouldUpdateOverheadUI) {
            return;
        }
        
        // The current actor is looked up once and passed down, so each actor's update does not
        // repeat the lookup.
        GM.Inst.TryGetCurrentActor(out Actor currentActor);
        
        foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active)) {
            UpdateOverheadActorUI(selectedCoord, actor, false, currentActor, forceExpandForActors != null
                                                                             && forceExpandForActors.Contains(actor));
        }
    }


    public void UpdateOverheadActorUI(Vector3Int selectedCoord, Actor actor, bool retainCurrentOpacity = false, Actor currentActor = null, bool forceExpand = false) {

        if (!ShouldUpdateOverheadUI || !actor.TryGetOverheadUI(out UIOverheadPanel overheadPanel )) {
            return;
        }
        
        // Callers may omit the current actor; it is then fetched here.
        if (currentActor == null) {
            GM.Inst.TryGetCurrentActor(out currentActor);
        }
        
        bool isCurrentActor     = actor == currentActor;
        bool isActorOnSelection = actor.ActiveState.coord == selectedCoord;
        // By default a panel expands for the current actor or the actor standing on the selected
        // coord. retainCurrentOpacity keeps the panel's present expanded state, and forceExpand
        // makes it expanded either way.
        bool shouldBeExpanded   = isCurrentActor || isActorOnSelection;
        
        if (retainCurrentOpacity || forceExpand) {
            shouldBeExpanded    = overheadPanel.Expanded || forceExpand;
        }
        
        // The displayed HP is passed back unchanged, so only the expansion and selection state
        // change here.
        overheadPanel.UpdateUI(shouldBeExpanded, overheadPanel.DisplayedHP, selectedCoord);
        overheadPanel.UpdateCurrentActorIndicator(isCurrentActor);
    }
    #endregion

    #region Team UI
    public void RefreshTeamUI(Actor currentActor) {

        // Points the three team panels at the same actor, which may be null.
        UIActionBar.SetActor(currentActor);
        UIActorOverviewPanel.SetActor(currentActor);
        UIPortraitsPanel.SetActor(currentActor);
    }

    public void SetContextSensitiveInputShown(bool isShown) {
        UIContextSensitiveInput.Show(isShown);
    }

    public void UpdateAllUI(
        Vector3Int selectedCoord, 
        Selector.SelectionResult selectionResult, 
        Selector.SelectionModeIndex selectionModeIndex) {

        // The selection-phase icons are marked dirty first, and ClearDirtyIcons runs on both exit
        // paths below, so the two calls are always paired.
        UIGridIcons.SetIconsDirty(UIGridIcons.LifeSpan.SelectionPhase);
        Cursor.SetNodeSelectionImageCoord(selectedCoord);
        UpdateActorsInRangeOfClassAttack(selectionResult, selectionModeIndex);

        // With no current actor, the team UI refreshes for Team.None.
        if (GM.Inst.TryGetCurrentActor(out Actor currentActor)) {
            RefreshUIForTeam(currentActor.Team);
        } else {
            RefreshUIForTeam(Team.None);
        }

        // RefreshUIForTeam above has just set shouldUpdateUI, so this early exit reflects the team
        // whose turn it is.
        if (!shouldUpdateUI || currentActor == null) {
            UIGridIcons.ClearDirtyIcons(UIGridIcons.LifeSpan.SelectionPhase);
            return;
        }
        UIActiveAbility.DisplayAbility(selectionResult.ability);
        UIActorInspectionPanel.Show(selectionResult.ability == null && GM.Inst.IsInspecting);

        
        UIActionBar.UpdateUI(selectionModeIndex, selectionResult);
        UIPortraitsPanel.UpdateUI(selectionModeIndex, selectionResult);
        UIAuxInputOptions.UpdateUI(selectionModeIndex, selectionResult);
        UIActorOverviewPanel.UpdateUI(selectionModeIndex, selectionResult);
        UpdateAllOverheadActorUI(selectedCoord);

        // An ability that needs no target hides the context prompt; otherwise the prompt is
        // refreshed against the cursor's coord.
        if (GM.Inst.IsSelectingAbilityWithNoTargettingMode()) {
            UIContextSensitiveInput.Show(show: false);
        } else {
            UIContextSensitiveInput.Show(show: true);
            UIContextSensitiveInput.UpdateUI(selectionResult, Cursor.CurrentCoordSelection);
        }
        
        // The selection, mission areas and ability UI are drawn only when AI is off or the current
        // actor's team has the Player bit.
        if (!GM.Inst.AIEnabled || (currentActor.Team & Team.Player) != 0) {
            DrawSelection.DrawSelectionResult(currentActor, selectionResult, selectionModeIndex.mode, selectedCoord);
            GM.Inst.CurrentStep.DrawMissionAreas();
            GM.Inst.UpdateAbilityUI();
        }

        UIGridIcons.ClearDirtyIcons(UIGridIcons.LifeSpan.SelectionPhase);

        // Clears the simulated input only after a complete update; the early return above leaves
        // it set.
        LastSimulatedInput = -1;
    }

    //deliberately no no-player team functionality here
    //this function is for cases where the player needs to be aware that a class attack 
    //would hit one of its units
    private void UpdateActorsInRangeOfClassAttack(
        Selector.SelectionResult selectionResult, 
        Selector.SelectionModeIndex selectionModeIndex) {

        // Checks run only on a non-AI turn and only when the current actor's default attack has
        // Close, Middle or Long range.
        if (!GM.Inst.IsAITurn && GM.Inst.TryGetCurrentTeam(out TeamData currentTeam)
                              && GM.Inst.TryGetCurrentActor(out Actor currentActor)
                              && currentActor.TryGetDefaultAttackAbility(out Ability defaultAttack)
                              //if it's a ranged attack who cares:
                              && defaultAttack.TryGetStat(Ability.Stat.AbilityRange, out AbilityRange range)
                              && (range == AbilityRange.Close
                                  || range == AbilityRange.Middle
                                  || range == AbilityRange.Long)) {

            //also who cares if it's not ActorsOnly
            if (defaultAttack.TryGetStat(Ability.Stat.TargettingMode, out TargetMode targetMode)
                && targetMode == TargetMode.ActorsOnly
                && selectionModeIndex.mode == Selector.SelectionMode.Movement
                && selectionResult.context == Selector.CoordContext.TargetableByAttackActor

                //if it's class going to overwatch who cares
                && selectionResult.action != null
                && selectionResult.action.HasV3IStep(V3IStep.VoluntaryMovement, currentActor)) {
                
                // Starts from the actor's current coord and projects it through the pending move,
                // so the range below is measured from where the actor would stand after moving.
                Vector3Int selectionCoord = currentActor.ActiveState.coord;
                selectionResult.action.GetActorCoordAfterAction(currentActor, 
                    ref selectionCoord, currStep: null);
                Dictionary<Vector3Int, CoordTargetInfo> fakeSelectionRange 
                    = defaultAttack.GetRange(selectionCoord);

                // An attack with a positive Heal or AltHeal counts as a healer, which lets
                // friendly actors count as targets.
                bool isHealer = false;
                if (defaultAttack.TryGetStat(Ability.Stat.Heal, out int healAmount) && healAmount > 0
                    || defaultAttack.TryGetStat(Ability.Stat.AltHeal, out healAmount) && healAmount > 0
                    ) {
                    isHealer = true;
                }

                // Refilled from scratch on each check so earlier selections leave nothing behind.
                actorsInThreatRange.Clear();
                
                foreach (Vector3Int coord in fakeSelectionRange.Keys) {
                    if (GM.Inst.Grid.TryGetNodeAtCoord(coord, out Node node)) {
                        foreach (Actor actor in node.GetActors(State.Active)) {
                            // A targetable actor in range is added unless it is a friend of the
                            // current team and the attack does not heal.
                            if (actor.IsTargetable(State.Active)
                                && (!Util.IsFriend(actor.Team, currentTeam.team)||isHealer)) { 
                                //Don't bother highlighting teammates as valid targets; that requires an extra menu choice
                                actorsInThreatRange.Add(actor);
                            }
                        }
                    }
                }
                
                
                // Every actor with an overhead panel is updated. The current actor, and friends
                // for a non-healer, are never marked; everyone else is marked out of range unless
                // they were collected above.
                foreach (TeamData team in GM.Inst.ReadOnlyTeams) {
                    foreach (Actor enemy in team.Actors) {

                        if (enemy.TryGetOverheadUI(out UIActorOverheadPanel enemyOverhead)) {
                            
                            if (enemy == currentActor || 
                                Util.IsFriend(enemy.Team, currentTeam.team) && !isHealer) {
                                //Don't bother highlighting teammates as valid targets; that requires an extra menu choice
                                enemyOverhead.ShowOutOfRange(false);
                            } else {
                                enemyOverhead.ShowOutOfRange(!actorsInThreatRange.Contains(enemy));
                            }
                        }
                    }
                }
                
                return;
            }
        }

        // Any failed condition falls through to here, which clears the out-of-range mark on every
        // actor.
        foreach (TeamData team in GM.Inst.ReadOnlyTeams) {
            foreach (Actor enemy in team.Actors) {

                if (enemy.TryGetOverheadUI(out UIActorOverheadPanel enemyOverhead)) {
                    enemyOverhead.ShowOutOfRange(false);
                }
            }
        }
    }
    #endregion

    public void OnActionEnd(ActionData action) {

        //ensure DDM health is in sync with attribute HP
        foreach (ActionStep step in action.steps) {
            // Only steps that change HP are checked. A mismatch is logged and corrected from the
            // attribute only when both values are above zero, so a zero on either side is left
            // alone.
            if (step.visualStep == VisualStep.DrawModifyHP || step.intStep == IntStep.ModifyHP) {
                if (step.actorValue != null && step.actorValue.TryGetAttribute(out AtHP atHP)
                    && step.actorValue.TryGetOverheadUI(out UIOverheadPanel overheadPanel) 
                    && atHP.HP != overheadPanel.DisplayedHP
                    && atHP.HP > 0 && overheadPanel.DisplayedHP > 0) {
                    Debug.LogError(
                        $"Action {action} results in {atHP.HP} HP for Actor {step.actorValue.name}" +
                        $" but displays {overheadPanel.DisplayedHP} HP", step.actorValue);
                    overheadPanel.ResetHealthUI(atHP.maxHp, atHP.HP);
                }
            }
        }
    }

    public void ShowCursor(bool show) {
        // Showing needs both the request and the WorldCursor flag; anything else disables the
        // cursor.
        if (show && uiOverrideFlags.HasFlag(WorldUI.WorldCursor)) {
            Cursor.Enable();
        } else {
            Cursor.Disable();
        }
    }

    public void RefreshUIForTeam(Team team, bool forceUpdate = false) {
        
        // UI updates run when forced, when the team has any Transformers bit, or when AI is
        // disabled.
        shouldUpdateUI        = forceUpdate || (team & Team.Transformers) != 0 || !GM.Inst.AIEnabled;
        // Team panels are shown while inspecting, when AI is off, or on a team with the Player
        // bit.
        bool showTeamUI       = GM.Inst.IsInspecting || !GM.Inst.AIEnabled || (team & Team.Player) != 0;

        // The cursor also needs a level in play, CM not playing and an empty skip group in LM.
        ShowCursor(showTeamUI && GM.Inst.IsPlayingLevel && !CM.Inst.IsPlaying && string.IsNullOrEmpty(LM.Inst.SkipGroup));
        ClearDrawPaths();

        UIAuxInputOptions.ShowEndTurn((hideHudValues & HideHUD.EndTurn) == 0);
        UIAuxInputOptions.ShowTeamUI(isPlayable: showTeamUI, 
            hideAll: (hideHudValues & HideHUD.InputPrompts) != 0);
        UIActionBar.Show(show: showTeamUI && (hideHudValues & HideHUD.ActionBar) == 0);
        UIActorOverviewPanel.Show(show: showTeamUI && (hideHudValues & HideHUD.ActorOverview) == 0);
        UIPortraitsPanel.Show(    show: showTeamUI && (hideHudValues & HideHUD.Portraits) == 0);
        
        if (GM.Inst.TryGetTeamData(team, out TeamData teamData)) {
            UIPortraitsPanel.RefreshEnergonBar(teamData);
        }
        
        UIContextSensitiveInput.Show(show: showTeamUI);
        UIMissionPanel.Show(show: showTeamUI && UIMissionPanel.AnyObjectiveActive() 
                                  && (hideHudValues & HideHUD.MissionPanel) == 0);
        UIOffScreenActorsPanel.Show(show: showTeamUI && (hideHudValues & HideHUD.OffscreenActors) == 0);
        UITutorialPanel.Show(show: showTeamUI && !hideTutorialPanel && UITutorialPanel.ShouldShow);
        // While the TurnSwitch menu is on top, the inspection panel stays hidden.
        bool inTurnSwitch = TryGetTopOfStack(out UIMenu topOfStack) && topOfStack == UIMenu.TurnSwitch;
        // Outside the Game camera mode the panel is hidden. In it, the panel shows for a
        // player-controlled team on a two-player mission, for a non-player team, or while
        // inspecting.
        UIInspectionPanel.Show(!inTurnSwitch && (CamM.Inst.CameraMode == CamM.CamMode.Game ? 
                                                     (LM.Inst.Mission.SupportingTwoPlayers && 
                                                        team.Is(Team.PlayerControlled))
                                                     || team.Is(Team.NonPlayer)
                                                     || GM.Inst.IsInspecting : false), immediate: true);
    }
    
    public WaitWhile Confirm(DisplayString header, DisplayString text, bool showCancel, 
        DisplayString[] options = null, Sprite sprite = null, bool showBackground = false) {
        
        // The caller waits on the returned WaitWhile. With no Confirm menu, WaitNone lets the
        // caller go on at once, and the error notes that this counts as confirmed.
        if (TryGetMenuPanel(UIMenu.Confirm, out UIConfirmationPanel conf)) {
            return conf.ShowConfirmationDialog(header, text, showCancel, options, sprite, showBackground);    
        }
        
        Debug.LogError("No confirmation box found, auto confirming");
        return Routine.WaitNone;
    }

    public void SetUIFlags(WorldUI flags, bool immediate, bool updateUnchanged = true) {
        
        // Overheads are re-evaluated when the flags change or when updateUnchanged is set.
        bool shouldUpdateOverheads = uiOverrideFlags != flags || updateUnchanged;
        
        // The XOR is nonzero unless the old flags were exactly WorldCursor on its own, so the
        // cursor is re-evaluated in every other case.
        bool shouldUpdateCursor = (uiOverrideFlags ^ WorldUI.WorldCursor) != 0 || updateUnchanged;

        uiOverrideFlags = flags;
        // The global shader value is 0 when grid icons are allowed and 1 when they are hidden.
        Shader.SetGlobalFloat(ShaderPID._HideGridIcons, flags.HasFlag(WorldUI.GridIcons) ? 0 : 1);
        
        if (shouldUpdateOverheads) {
            bool showOverheads = flags.HasFlag(WorldUI.OverheadUI);
            foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active)) {
                if (actor.TryGetOverheadUI(out UIOverheadPanel overheadPanel)) {
                    // The flag can only hide overheads: a panel that is already hidden stays
                    // hidden when OverheadUI is set again.
                    overheadPanel.Show(overheadPanel.IsShown && showOverheads);
                }
            }
        }

        if (shouldUpdateCursor) {
            ShowCursor(flags.HasFlag(WorldUI.WorldCursor));
        }
    }

    public void AddToUIFlags(WorldUI flagsToAdd, bool immediate, bool updateUnchanged = true) {
        // ORs the new bits into the current flags; for example, OverheadUI | GridIcons plus
        // WorldCursor gives 7.
        SetUIFlags(uiOverrideFlags | flagsToAdd, immediate);
    }
    
    public void RemoveFromUIFlags(WorldUI flagsToRemove, bool immediate, bool updateUnchanged = true) {
        // Masks the bits out of the current flags; for example, All minus GridIcons gives 29.
        SetUIFlags(uiOverrideFlags & ~flagsToRemove, immediate);
    }

    public void ShowAllOverheadUI(bool show, bool forceDuringCutscene = false) {
        // A null actor list means every active actor takes the show value.
        SetOverheadUIShown(show, null, forceDuringCutscene);
    }

    public void ShowOverheadUIOnlyOnActor(Actor actor, bool forceDuringCutscene = false) {
        // Reuses the one-element list; the target actor shows its overhead and every other actor
        // hides theirs.
        showOverheadUIActorSingle.Clear();
        showOverheadUIActorSingle.Add(actor);
        SetOverheadUIShown(true, showOverheadUIActorSingle, forceDuringCutscene);
    }

    public void ShowOverheadUIOnAllExceptActor(Actor actor, bool forceDuringCutscene = false) {
        // The same list with the values reversed: the listed actor hides its overhead and the
        // others show theirs.
        showOverheadUIActorSingle.Clear();
        showOverheadUIActorSingle.Add(actor);
        SetOverheadUIShown(false, showOverheadUIActorSingle, forceDuringCutscene);
    }

    public void ShowOverheadUIOnlyOnActors(List<Actor> actors, bool forceDuringCutscene = false) {
        SetOverheadUIShown(true, actors, forceDuringCutscene);
    }

    public void ShowOverheadUIOnAllExceptActors(List<Actor> actors, bool forceDuringCutscene = false) {
        SetOverheadUIShown(false, actors, forceDuringCutscene);
    }

    private void SetOverheadUIShown(bool show, List<Actor> forActors = null, bool forceDuringCutscene = false) {

        // During a cutscene every panel is hidden unless the caller forces it.
        bool hideForCutscene   = CM.Inst.IsPlaying && !forceDuringCutscene;
        // Overhead updates stop only on a hide-all call, where show is false and there is no list.
        shouldUpdateOverheadUI = show || forActors != null;

        foreach (Actor actor in GM.Inst.Grid.GetActors(State.Active)) {
            if (actor.TryGetOverheadUI(out UIOverheadPanel overheadPanel)) {
                // Listed actors take show and unlisted ones take its opposite; with no list, every
                // actor takes show.
                bool showPanel = forActors == null || forActors.Contains(actor) ? show : !show;
                if (hideForCutscene || !uiOverrideFlags.HasFlag(WorldUI.OverheadUI)) {
                    showPanel = false;
                }
                overheadPanel.Show(showPanel);
            }
        }

        // Parsed as show || (list && !cutscene). The listed actors are passed to be force-expanded
        // only when showing.
        if (show || forActors != null && !hideForCutscene) {
            UpdateAllOverheadActorUI(Util.NULL_V3I, show ? forActors : null);
        }
    }
    
    public bool TryGetHighlightedUI(out GameObject highlightedUI) {
        
        // Under joypad control the highlight is the EventSystem selection, read on every call.
        if (IM.CurrentControllerType == InputControllerType.Joypad) {
            lastHighlightedUI = EventSystem.current.currentSelectedGameObject;
        } else if (highlightedUIDirty) {
            // With the mouse, the topmost raycast hit under the pointer counts, since the
            // EventSystem sorts RaycastAll results. When not dirty, the cached object is returned.
            PointerEventData eventData = new UnityEngine.EventSystems.PointerEventData(EventSystem.current) {
                pointerId = -1
            };
            eventData.position = Input.mousePosition;
            EventSystem.current.RaycastAll(eventData, mousePointerResults);
            lastHighlightedUI = mousePointerResults.Count > 0 ? mousePointerResults[0].gameObject : null;
        }

        highlightedUI = lastHighlightedUI;
        return highlightedUI != null;
    }

    public void DisplayAchievmentPopup(string code) {
        // Unknown codes are ignored. A known one is queued, and the panel is shown only if it is
        // not already up.
        if (CommonAchievement.Inst.TryGetAchievementData(code, out AchievementLocData achievementLoc)) {
            AchievementPopupPanel.QueueAchievementData(achievementLoc);
            if (!AchievementPopupPanel.IsShown) {
                AchievementPopupPanel.Show(true, true);
            }
        }
    }

    #region Menu Stack

    public bool TryGetPreviousMenu(out UIMenu uiMenu) {
        // Reverse lookup of previousMenuPanel. False and MAX when nothing was recorded or the
        // panel is not in the lookup.
        foreach (var kvp in menuPanels) {
            if (kvp.Value == previousMenuPanel) {
                uiMenu = kvp.Key;
                return true;
            }
        }

        uiMenu = UIMenu.MAX;
        return false;
    }

    public bool TryGetTopOfStack(out UIMenu uiMenu) {
        // MAX stands for no menu when the stack is empty or the top panel matches no UIMenu below
        // MAX.
        uiMenu = UIMenu.MAX;
        if (menuStack.Count == 0) {
            return false;
        }
        var topUiPanel = menuStack[^1];
        for (int i = 0; i < (int) UIMenu.MAX; i++) {
            if (topUiPanel == menuPanels[(UIMenu) i]) {
                uiMenu = (UIMenu) i;
                return true;
            }
        }

        return false;
    }

    public bool TryGetTopOfStack(out UIPanel uiMenuPanel) {
        if (menuStack.Count == 0) {
            uiMenuPanel = null;
            return false;
        }

        // menuStack[^1] is the last element, the top of the stack.
        uiMenuPanel = menuStack[^1];
        return true;
    }

    public bool TryGetMenuPanel<T>(UIMenu menu, out T menuInst) where T : UIPanel {
        // True means the menu is registered; menuInst is null when that panel is not a T.
        if (menuPanels.TryGetValue(menu, out UIPanel _menuInst)) {
            menuInst = _menuInst as T;
            return true;
        }

        menuInst = null;
        return false;
    }

    /// <summary>
    /// Returns true if the stack contains the menu panel of UIMenu.
    /// </summary>
    /// <param name="uiMenu"></param>
    /// <returns></returns>
    public bool StackContains(UIMenu uiMenu) {
        // False both for an unregistered menu and for one that is registered but not on the stack.
        return menuPanels.TryGetValue(uiMenu, out UIPanel panel) && menuStack.Contains(panel);
    }

    /// <summary>
    /// Currently, stacked UIPanels will not reveal themselves automatically by being higher on the stack. If you push/pop panels directly to the stack, be sure to call RefreshStack.
    /// </summary>
    /// <param name="uiMenu"></param>
    /// <param name="immediate"></param>
    public void PushToStack(UIMenu uiMenu, bool immediate = false) {
        if (menuPanels.TryGetValue(uiMenu, out UIPanel menuPanel)) {
            // The old top is recorded before the change, so TryGetPreviousMenu refers to the menu
            // being covered.
            if (menuStack.Count > 0) {
                previousMenuPanel = menuStack.Last();
            }

            // A menu already on the stack moves to the top instead of appearing twice.
            if (menuStack.Contains(menuPanel)) {
                menuStack.Remove(menuPanel);
            }
            menuStack.Add(menuPanel);
            
            // The last sibling is drawn last, so the pushed menu renders above the others under
            // MenuStack.
            menuPanel.transform.SetAsLastSibling();
            RefreshStack(immediate);
        
            // Only a registered menu reaches this notice; pushing an unregistered menu changes
            // nothing.
            GM.Inst.SM.OnMenuChange(uiMenu);
        }
    }

    public void RemoveFromStack(UIMenu uiMenu, bool immediate = false) {
        if (menuPanels.TryGetValue(uiMenu, out UIPanel menuPanel) && menuStack.Contains(menuPanel)) {
            // The previous menu is updated only when the removed menu was on top; RefreshStack
            // runs even if the menu was not found.
            if (menuStack.Last() == menuPanel) {
                previousMenuPanel = menuPanel;
            }
            menuStack.Remove(menuPanel);
            menuPanel.Show(false, immediate);
        }
        RefreshStack(immediate);
    }

    public void PopFromStack(bool immediate = false) {
        if (menuStack.Count > 0) {
            // The popped panel becomes the previous menu and is hidden before it is removed.
            previousMenuPanel = menuStack.Last();
            menuStack.Last().Show(false, immediate);
            menuStack.RemoveAt(menuStack.Count - 1);
        }
        RefreshStack(immediate);
    }

    public void ClearStack(bool immediate = false) {
        if (menuStack.Count > 0) {
            // Hides every panel and empties the list; no RefreshStack or menu-change notice
            // follows, so the next push sets things up.
            previousMenuPanel = menuStack.Last();            
        }
        
        foreach (UIPanel menuPanel in menuStack) {
            menuPanel.Show(false, immediate);
        }
        
        menuStack.Clear();
    }

    private void RefreshStack(bool immediate = false) {
        for (int i = 0; i < menuStack.Count; ++i) {
            // For stack [A, B, C], C is shown, and A and B are shown only if they always render on
            // the stack.
            menuStack[i].Show(i == menuStack.Count - 1 || menuStack[i].AlwaysRendersOnStack, immediate);
        }
    }

    public bool IsStackAnimating() {
        // True while any panel on the stack, visible or not, is mid-animation.
        for (int i = 0; i < menuStack.Count; ++i) {
            if (menuStack[i].IsAnimating) {
                return true;
            }
        }

        return false;
    }

    #endregion
}
