/*
 * Draws the on-grid preview of what the current selection would do: ability range and area
 * outlines, threatened cells, the reachable movement area with cover shields, and an animated walk
 * through the chosen action's steps. DrawSelectionResult clears everything, draws according to the
 * selection mode, sets the cursor state and then hands the action's first step to an idle
 * DrawActionStep from a fixed pool. Each pooled animator, when its animation ends, hands every
 * following step to other idle animators, so a branching chain of steps spreads across the pool.
 * OnLMAwake must fill the pool before use, and Update must run every frame for the timed
 * animations to advance and chain.
 */
using System;
using System.Collections.Generic;
using Syvebex.Common;
using UnityEngine;

public class DrawSelection {
    /// <summary>
    /// Base sort order for selection drawings: the ability range outline uses one less (-10), the
    /// accessible area uses this value and drawn area-of-effect steps use one more (-8).
    /// </summary>
    private const int renderOrder = -9;
    Dictionary<ActionStep, UIDrawPath> drawPaths = new Dictionary<ActionStep, UIDrawPath>();
    /// <summary>
    /// Every pooled animator keeps a reference to this same list so it can find idle animators for
    /// the steps that follow its own.
    /// </summary>
    List<DrawActionStep> drawActionStepPool = new List<DrawActionStep>();

    Dictionary<Actor, int> potentialActorHPs = new Dictionary<Actor, int>();
    Dictionary<Actor, List<Vector3Int>> potentialActorMoves = new Dictionary<Actor, List<Vector3Int>>();
    List<Vector3Int> potentialTargetNodes = new List<Vector3Int>();

    readonly List<Dir> allDirs = new List<Dir>() { Dir.Up, Dir.Down, Dir.Left, Dir.Right };
    /// <summary>
    /// Scratch list that is refilled on each DrawAccessibleAreas call instead of being allocated
    /// anew.
    /// </summary>
    readonly List<Dir> inaccessableDirs = new List<Dir>(4);

    const int COVER_ICON_DISTANCE = 4;

    /// <summary>
    /// Creates 256 animators; if all of them are busy, any further steps of an action are not
    /// drawn.
    /// </summary>
    public void OnLMAwake() {
        for (int i = 0; i < 256; i++) {
            drawActionStepPool.Add(new DrawActionStep(drawActionStepPool));
        }
    }

    /// <summary>
    /// Advances each animator's value; without this, timed steps never reach their finish callback
    /// and never pass control on to their next steps.
    /// </summary>
    public void Update() {
        foreach (var item in drawActionStepPool) {
            item.Update();
        }
    }

    /// <summary>
    /// Hides each animator's icons and releases its step so IsAnimating turns false again; this is
    /// the only place an animator becomes free for reuse.
    /// </summary>
    public void Clear() {
        foreach (var item in drawActionStepPool) {
            item.Clear();
        }

        UIM.Inst.ClearDrawPaths();
    }

    public void DrawSelectionResult(Actor actorSource, Selector.SelectionResult selectionResult, Selector.SelectionMode selectionMode, Vector3Int selectedCoord) {
        // When UI updates are off, the previous drawing stays on screen untouched.
        if (!UIM.Inst.ShouldUpdateUI) {
            return;
        }

        // Clearing first frees the whole pool so the new action can start from its first step.
        Clear();

        switch (selectionMode) {
            case Selector.SelectionMode.Attack:
            case Selector.SelectionMode.Ultimate:
            if (selectionResult.ability == null) {
                Debug.LogError("Trying to display selection result of an Ability that doesn't exist");
                break;
            }

            // The range is shown in normal colour if the owner can both use and afford the
            // ability, or at any time while inspecting; otherwise it is shown as disabled.
            bool abilityUsableByOwner = (selectionResult.ability.CanOwnerUseAbility && selectionResult.ability.CanOwnerAffordAPCost) || GM.Inst.IsInspecting;
            int rangeStat;
            // drawRange is false only when the ability has a range stat equal to 1, for example a
            // range-1 ability gets an unfilled outline while range 3 or a missing stat gives a
            // filled one.
            bool drawRange = !(selectionResult.ability.TryGetStat(Ability.Stat.AbilityRange, out rangeStat) && rangeStat == 1);

            DrawAreaOfEffect(selectionResult.threatRange, abilityUsableByOwner ? CommonGraphic.Default : CommonGraphic.Disabled, 1f, DrawSelection.renderOrder - 1, drawRange, IconEffect.None);

            // The threatened area is drawn only for an action that has steps, and it uses the
            // pre-selection lifespan.
            if (selectionResult.action != null && selectionResult.action.steps.Count > 0) {
                if (selectionResult.action.areaOfEffect != null) {
                    var iconEffect = IconEffect.ScrollStripes;
                    DrawThreatenedAreas(selectionResult.action.areaOfEffect, iconEffect, UIGridIcons.LifeSpan.PreSelectionPhase);
                }
            }

            UIM.Inst.Cursor.SetNodeSelectionState(UIWorldCursor.NodeSelectionState.Attackable);
            UIM.Inst.Cursor.SetCursorType(UIWorldCursor.CursorType.Crosshair);
            break;
            // Outside attack and ultimate modes, the cursor look depends on what lies under the
            // selected coordinate.
            default:
            switch (selectionResult.context) {
                case Selector.CoordContext.FriendlyActorWithAP:
                UIM.Inst.Cursor.SetNodeSelectionState(UIWorldCursor.NodeSelectionState.SelectableAlly);
                UIM.Inst.Cursor.SetCursorType(UIWorldCursor.CursorType.Standard);
                break;
                case Selector.CoordContext.TargetableByAttackActor:
                UIM.Inst.Cursor.SetNodeSelectionState(UIWorldCursor.NodeSelectionState.Attackable);
                UIM.Inst.Cursor.SetCursorType(UIWorldCursor.CursorType.Crosshair);
                break;
                default:
                // The node counts as accessible only when a non-empty action reaches it.
                UIM.Inst.Cursor.SetNodeSelectionState(selectionResult.action != null && selectionResult.action.steps.Count > 0 ? UIWorldCursor.NodeSelectionState.Accessible : UIWorldCursor.NodeSelectionState.Inaccessible);
                UIM.Inst.Cursor.SetCursorType(UIWorldCursor.CursorType.Standard);
                // The movement area is drawn only when the current step allows abilities in
                // general, which is checked by passing null.
                if (GM.Inst.CurrentStep.CanUseAbility(null)) {
                    var iconEffect = IconEffect.None;
                    DrawAccessibleAreas(actorSource, selectedCoord, selectionResult.action != null && selectionResult.action.steps.Count > 0, iconEffect);
                }
                break;
            }
            break;
        }

        // Any action with steps is previewed, whatever mode produced it.
        if (selectionResult.action != null && selectionResult.action.steps.Count > 0) {
            if (selectionResult.context == Selector.CoordContext.TargetableByAttackActor || selectionMode == Selector.SelectionMode.Attack || selectionMode == Selector.SelectionMode.Ultimate) {
                // The target actor is played only when the cursor position lies on a grid node;
                // the node itself is not used further.
                if (GM.Inst.Grid.TryGetNodeAtCoord(UIM.Inst.Cursor.transform.position.ToVector3Int(), out Node node)) {
                    GM.Inst.SM.TryPlayTargetActor(selectionResult.selectedActor);
                }
            }

            // Only the first step is started here; later steps start from each animator's finish
            // callback.
            foreach (var item in drawActionStepPool) {
                if (!item.IsAnimating) {
                    item.Play(selectionResult.action.steps[0]);
                    break;
                }
            }
        }
    }

    public void DrawThreatenedAreas(Dictionary<Vector3Int, CoordTargetInfo> threatenedArea, IconEffect iconEffect = IconEffect.None, UIGridIcons.LifeSpan lifeSpan = UIGridIcons.LifeSpan.SelectionPhase) {
        // Threatened cells are drawn as filled danger-coloured icons at order -10.
        UIM.Inst.UIGridIcons.DrawNodeIcons(threatenedArea, Icon.AccessibleArea, -10, true, CommonGraphic.Danger, lifeSpan: lifeSpan, iconEffect: iconEffect);
    }

    public void DrawAreaOfEffect(Dictionary<Vector3Int, CoordTargetInfo> areaOfEffect, CommonGraphic color, float alpha, int renderOrder = -10, bool filled = true, IconEffect iconEffect = IconEffect.None) {
        UIDrawPerimeter.DrawPerimeter(areaOfEffect, color, alpha, renderOrder, filled, iconEffect);
    }

    /// <summary>
    /// Draws the actor's reachable area and, if the target cell can be reached, a shield on each
    /// side of it where a neighbouring node gives cover.
    /// </summary>
    public void DrawAccessibleAreas(Actor actor, Vector3Int targetCoord, bool targetAccessible, IconEffect iconEffect = IconEffect.None) {
        // When the actor cannot move, nothing is drawn, unless inspecting.
        if (!GM.Inst.IsInspecting && !actor.CanMove) {
            return;
        }

        // The area is filled only for the actor currently being inspected and is drawn as an
        // outline otherwise.
        UIDrawPerimeter.DrawPerimeterOfAccessibleArea(targetCoord, actor, color: CommonGraphic.Default, fill: actor == GM.Inst.InspectedActor, renderOrder: DrawSelection.renderOrder);

        if (targetAccessible) {
            inaccessableDirs.Clear();
            inaccessableDirs.AddRange(allDirs);

            // Each of the four neighbours is checked; for example, a covering node at target plus
            // Up gives a shield drawn 0.3 units from the target towards Up.
            for (int i = inaccessableDirs.Count - 1; i >= 0; i--) {
                var targetCoordinate = Util.Plus(targetCoord, inaccessableDirs[i]);

                // An actor with no active team attribute gets no shields, because cover is judged
                // against its team.
                if (GM.Inst.Grid.TryGetNodeAtCoord(targetCoordinate, out var node) && actor.TryGetAttribute(out AtTeam team, State.Active) && node.CanProvideCover(State.Active, team.team, actor)) {
                    var normalizedDir = inaccessableDirs[i].ToVector3();
                    UIM.Inst.UIGridIcons.DrawUprightIcon(targetCoord, Icon.Shield, normalizedDir, distance: 0.3f, renderOrder: 10, CommonGraphic.Default, UIGridIcons.LifeSpan.SelectionPhase);
                }
            }
        }
    }

    bool IsCoordAccessible(Actor actor, Vector3Int coordToCheck, float maxDist = float.MaxValue) {
        if (actor.ActiveState.accessibleArea.TryGetValue(coordToCheck, out var ally) && ally.weight <= maxDist) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// One animator in the pool that previews a single action step and then passes each of that
    /// step's next steps on to other idle animators.
    /// </summary>
    public class DrawActionStep {
        Action onAnimFinished;
        ActionStep actionStep;
        UIGridIcons.IconRenderer iconRendererA;
        UIGridIcons.IconRenderer iconRendererB;
        Action<float> drawVoluntaryMovement;
        Action<float> drawShoveMovement;
        Action<float> drawModifyHP;

        /// <summary>
        /// actionStep is set in Play and only reset in Clear, so an animator stays busy after its
        /// animation ends and is used for at most one step per selection.
        /// </summary>
        public bool IsAnimating => drawAnim.IsAnimating || actionStep != null;

        public void Update() {
            AnimValue<float>.Update(drawAnim);
        }

        public void Clear() {
            iconRendererA?.Hide();
            iconRendererB?.Hide();
            drawAnim.Stop(false);
            actionStep = null;
        }

        AnimValue<float> drawAnim = new AnimValue<float>();

        public DrawActionStep(List<DrawActionStep> drawActionStepPool) {
            // Each next step goes to the first animator that is not busy; if none is free, that
            // step is skipped.
            onAnimFinished = () => {
                foreach (var step in actionStep.nextSteps) {
                    foreach (var item in drawActionStepPool) {
                        if (item.IsAnimating) {
                            continue;
                        }

                        item.Play(step);
                        break;
                    }
                }
            };

            // The method groups are turned into delegates once here, so Play does not need to
            // create a new one on each call.
            drawVoluntaryMovement = DrawVoluntaryMovement;
            drawShoveMovement = DrawShoveMovement;
            drawModifyHP = DrawModifyHP;
        }

        /// <summary>
        /// Picks the first matching visual in this order: voluntary path, shove arrow, HP change,
        /// area outline, icons; starts a 0-to-1 animation if the visual needs one.
        /// </summary>
        public WaitWhile Play(ActionStep step) {
            actionStep = step;
            float duration = 0.25f;
            Action<float> onUpdate = null;

            var actor = step.actorValue;
            actor.TryGetAttribute(out AtHP hp, State.Calc);

            bool hasOverheadPanel = step.actorValue.TryGetOverheadUI(out UIOverheadPanel overheadPanel);
            if (hasOverheadPanel) {
                overheadPanel.SetUIVisibilityMode(true, false);
            }

            if (step.visualStep != VisualStep.IgnoreVisualStep) {
                // A walk path uses a zero-length animation, so the path is drawn by the update
                // callback and the chain goes on at once.
                if ((step.v3iStep & V3IStep.VoluntaryMovement) != 0 && step.v3iValue?.Count > 0) {
                    onUpdate = drawVoluntaryMovement;
                    duration = 0f;
                }
                else if ((step.v3iStep & V3IStep.InvoluntaryMovement) != 0 && step.v3iValue?.Count > 0) {
                    iconRendererA = UIM.Inst.UIGridIcons.DrawIcon(step.v3iValue[0], Icon.ArrowMid, renderOrder: 0, lifeSpan: UIGridIcons.LifeSpan.SelectionPhase);
                    iconRendererB = UIM.Inst.UIGridIcons.DrawIcon(step.v3iValue[0], Icon.ArrowEnd, renderOrder: 1, lifeSpan: UIGridIcons.LifeSpan.SelectionPhase);
                    // Both arrow parts start one unit below the origin until the first update puts
                    // them in place.
                    iconRendererA.Transform.position = new Vector3(0f, -1f, 0f);
                    iconRendererB.Transform.position = new Vector3(0f, -1f, 0f);
                    onUpdate = drawShoveMovement;
                    // A shove lasts 0.1 s per coordinate, so a 5-cell shove animates for 0.5 s.
                    duration = 0.1f * step.v3iValue.Count;
                }
                else if ((step.intStep == IntStep.ModifyHP || step.visualStep == VisualStep.DrawModifyHP) && step.intValue != 0) {
                    // The HP change is marked at the step's first coordinate, or at the actor's
                    // coordinate at this step when the step has none.
                    var modifierCoordA = step.v3iValue != null && step.v3iValue.Count > 0 ? step.v3iValue[0] : step.Action.GetActorCoordAtStep(step.actorValue, step);
                    // Only impact damage draws an attack icon; the HP preview on the panels is
                    // shown in every case.
                    if (step.damageSource == DamageSource.Impact) {
                        iconRendererA = UIM.Inst.UIGridIcons.DrawIcon(modifierCoordA, Icon.Attack, renderOrder: -1, lifeSpan: UIGridIcons.LifeSpan.SelectionPhase, color: CommonGraphic.Danger);
                    }

                    if (iconRendererA != null) {
                        // Starting at zero scale lets DrawModifyHP grow the icon with the bounce
                        // curve.
                        iconRendererA.Transform.localScale = Vector3.zero;
                        onUpdate = drawModifyHP;
                        duration = 0.15f;
                    }

                    if (hasOverheadPanel) {
                        overheadPanel.ShowPotentialHPMod(step.intValue);
                    }

                    if (UIM.Inst.UIActorOverviewPanel.DisplayedActor == step.actorValue) {
                        UIM.Inst.UIActorOverviewPanel.ShowPotentialHPMod(step.intValue);
                    }
                }
                else if (step.visualStep == VisualStep.DrawCalcAoE && step.v3iValue?.Count > 0) {
                    UIDrawPerimeter.DrawPerimeter(step.v3iValue, CommonGraphic.Danger, 1f, DrawSelection.renderOrder + 1, true, lifespan : UIGridIcons.LifeSpan.PreSelectionPhase);
                }
                else if (step.visualStep == VisualStep.DrawCalcIcon && step.v3iValue?.Count > 0) {
                    for (int i = 0; i < step.v3iValue.Count; i++) {
                        var coord = step.v3iValue[i];
                        UIM.Inst.UIGridIcons.DrawIcon(coord, step.iconValue, 0, false, alpha: step.floatValue, lifeSpan: step.iconLifespanValue, color: step.colorValue);
                    }
                }
            }

            // A step without an animated visual moves its next steps on straight away, so unseen
            // steps still pass the chain along.
            if (onUpdate != null) {
                return drawAnim.Play(0f, 1f, duration, AnimValue<float>.Curve.Linear, onUpdate, onAnimFinished);
            }
            else {
                onAnimFinished();
            }


            return Routine.WaitNone;
        }

        bool TryGetAbility<T>(Actor actor, out T ability) where T : Ability {
            if (!GM.Inst.TryGetActorAbilityData(actor, State.Calc, out var abilityData)) {
                ability = null;
                return false;
            }

            if (!Util.HasAbilityInList(abilityData.allAbilities[State.Calc], out AbExplodeOnDeath explodeAbility)) {
                ability = null;
                return false;
            }

            ability = explodeAbility as T;
            return ability != null;
        }

        void DrawVoluntaryMovement(float normalT) {
            // Draws the whole walk path on each update call.
            UIM.Inst.RequestDrawPath().DrawPath(actionStep.v3iValue, Util.ToColor(CommonGraphic.Default));
        }

        /// <summary>
        /// Draws an arrow from the first to the last shoved cell: the head moves along an eased
        /// curve, and the shaft reaches from the start to half a unit behind the head. For a shove
        /// from z=0 to z=4 at t=1, the head is at 4, and the shaft is centred at 1.75 with a length
        /// of 3.5.
        /// </summary>
        void DrawShoveMovement(float normalT) {
            var posA = (Vector3)actionStep.v3iValue[0];
            var posB = (Vector3)actionStep.v3iValue[actionStep.v3iValue.Count - 1];

            var dir = (posB - posA).normalized;
            // With forward set to world up, each icon's up axis points along the push direction.
            var rot = Quaternion.LookRotation(Vector3.up, posB - posA);

            posB = Vector3.Lerp(posA, posB, MathfX.EaseInOutCurve(normalT));

            posA.y += CommonBase<CommonGraphics>.Inst.IconYOffset;
            posB.y += CommonBase<CommonGraphics>.Inst.IconYOffset;
            iconRendererA.Transform.rotation = rot;
            iconRendererB.Transform.rotation = rot;
            iconRendererB.Transform.position = posB;
            posB -= dir * 0.5f;
            iconRendererA.Transform.position = Vector3.Lerp(posA, posB, 0.5f);
            iconRendererA.Transform.localScale = new Vector3(1f, Vector3.Distance(posA, posB), 1f);
        }

        void DrawModifyHP(float normalT) {
            // The icon scale follows the bounce curve from 0 as the animation runs from 0 to 1.
            iconRendererA.Transform.localScale = Vector3.one * MathfX.BounceCurve(normalT);
        }
    }
}
