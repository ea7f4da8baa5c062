using UnityEngine;

[CreateAssetMenu(fileName = "Marked", menuName = "RID/Abilities/Commander/MarkTarget/Marked")]
public class AbMarked : TemporaryAbility
{
    /// <summary>
    /// There is a single marked actor across all instances. A new mark replaces the previous one.
    /// </summary>
    static public Actor MarkedActor { get; private set; } = null;

    [Header("Custom")]
    [SerializeField, RoboRyanTron.SearchableEnum.SearchableEnum]
    private Icon markedIcon;

    // tracker to make sure the debuff icon goes away
    UIGridIcons.IconRenderer activeIcon;

    public override bool IsDebuff => true;

    public override void OnAbilityAdded()
    {
        UIGridIcons.IconAnimData flashPulseData = new UIGridIcons.IconAnimData()
        {
            isLooping = true,
            floatArg0 = 3f,
            floatArg1 = 1f,
            floatArg2 = .2f,
            iconAnim = UIGridIcons.IconAnim.FadePulse,
            billboard = UIGridIcons.Billboard.ToCamera,
        };

        // draw marked icon
        activeIcon = UIM.Inst.UIGridIcons.DrawOverheadIcon(Owner.ActiveState.coord, markedIcon, Owner.Avatar.transform, 2.1f, 0.5f, 90f, 10, false, null, CommonGraphic.Danger, 1f, 0.15f, animData: flashPulseData);

        MarkedActor = Owner;
    }

    public override void OnAbilityRemoved()
    {
        // Clearing only the flag lets a newer mark on another unit stay set.
        activeIcon.flaggedForRemoval = true;
        activeIcon.Hide();

        // only remove if this is the same actor that was marked
        // in case this removal happens after another unit marked (which would cause this marked to overwrite the next units marked)
        if (MarkedActor == Owner)
        {
            MarkedActor = null;
        }
    }
}
