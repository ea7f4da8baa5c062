/*
 * A mission step that completes when inspect mode is entered or left, depending on
 * waitingForEnter. Starting it turns on inspection. In enter mode it shows the sub-objective and
 * points at and outlines the target actor; in exit mode it shows the inspect-mode auto-tutorial
 * instead. While it runs, it can limit inspection to one actor type and block every ability, and
 * completing it hides the pointer.
 */
using System.Collections.Generic;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

//Steps that use a PoolableActorType target should not use Inspect Mode
public class InspectModeStep : MissionStep
{
    [Tooltip("True to wait for Enter, False to wait for Exit")]
    [SerializeField] private bool waitingForEnter = true;

    [SerializeField] private bool blockAbilities = true;
    [SerializeField, SearchableEnum] private PoolableActorType actorToInspect = PoolableActorType.None;

    private Actor inspectedActor;
    [SerializeField] private ActorSearchData targetActor;

    /// <summary>
    /// Reused single-entry map passed to DrawPerimeter, keyed with Util.V3ICOMPARER.
    /// </summary>
    private Dictionary<Vector3Int, CoordTargetInfo> destinationArea = new Dictionary<Vector3Int, CoordTargetInfo>(Util.V3ICOMPARER);

    // ===---===---=== MissionStep Methods ===---===---=== //
    public override bool IsBlocking() => false;

    protected override void OnLevelStartInternal()
    {
        // Set at level start so TryGetSubObjective reports this step's sub-objective.
        subObjective.subObjective = SubObjective.InspectMode;
    }

    protected override void SkipInternal() { }

    protected override void StartInternal()
    {
        MissionData.EnableInspection();

        if (waitingForEnter)
        {
            UIM.Inst.UIMissionPanel.SetNewSubObjective(subObjective);
            // On failure inspectedActor stays null, so DrawMissionAreas draws nothing.
            if (targetActor.TryGetActor(out inspectedActor))
            {
                UIM.Inst.Pointer.Show(inspectedActor.GetState().coord, CommonGraphic.MissionDestination);
            }
            else
            {
                Debug.LogError($"Failed to find Actor {targetActor.ToString()} for Inspect Mode Tutorial");
            }
        }
        else
        {
            GM.Inst.AutoTutorial.TryShowTutorial(AutoTutorials.Tutorial.InspectMode);
        }
    }

    /// <summary>
    /// None allows any actor, and this replaces the base check on MissionData.InspectionEnabled.
    /// </summary>
    public override bool CanActorBeInspected(Actor actor) => actorToInspect == PoolableActorType.None || actor.PoolableActorType == actorToInspect;

    public override void OnEnterInspectMode()
    {
        if (waitingForEnter)
        {
            OnComplete();
        }
    }

    public override void OnExitInspectMode()
    {
        if (!waitingForEnter)
        {
            OnComplete();
            UIM.Inst.UIMissionPanel.OnObjectiveComplete(subObjective);
        }
    }

    public override void DrawMissionAreas()
    {
        // The Unity object test is false for a null or destroyed actor.
        if (inspectedActor && waitingForEnter)
        {
            destinationArea.Clear();
            // The perimeter outlines just the inspected actor's one coordinate.
            destinationArea.Add(inspectedActor.GetState().coord, default(CoordTargetInfo));
            UIDrawPerimeter.DrawPerimeter(destinationArea, CommonGraphic.MissionDestination, 1.0f, 3, true, IconEffect.Pulse);
        }
    }

    /// <summary>
    /// When blockAbilities is set, every ability is refused during this step.
    /// </summary>
    public override bool CanUseAbility(Ability ability) => !blockAbilities;
    protected override void OnComplete()
    {
        UIM.Inst.Pointer.Hide();
        base.OnComplete();
    }

    // ===---===---=== Object Overrides ===---===---=== //

    public override string ToString()
    {
        return $"Wait until Inspect Mode is {(waitingForEnter ? "Entered" : "Exited")}";
    }
}
