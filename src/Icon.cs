/*
 * Icon kinds numbered implicitly from zero, so each member's value is its position and inserting
 * or reordering shifts every later value, up to MAX at 35.
 */
using UnityEngine;

public enum Icon
{
    ThreatenedNode = 0,
    Attack,
    ArrowStart,
    ArrowMid,
    ArrowEnd,
    Bomb,
    DirectionalAttack,
    DestinationMarker,
    AccessibleArea,
    PerimeterCorner,
    PerimeterSingle,
    PerimeterThreeSide,
    PerimeterTwoSide,
    PerimeterInnerCorner,
    PerimeterEnclosed,
    PerimeterCornerFill,
    PerimeterSingleFill,
    PerimeterThreeSideFill,
    PerimeterTwoSideFill,
    PerimeterEnclosedFill,
    PerimeterFill,
    CountOne,
    CountTwo,
    Overwatch,
    Shield,
    Autobot,
    Decepticon,
    /// <summary>
    /// The count icons are not contiguous: CountThree is 27 and CountZero is 34, apart from
    /// CountOne and CountTwo.
    /// </summary>
    CountThree,
    Contested,
    Cube,
    Storm,
    Crosshair,
    HighlightPointUp,
    SelectedActor,
    CountZero,
    MAX
}
