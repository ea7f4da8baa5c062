/// <summary>
/// Action camera shot kinds; with no explicit values they are 0, 1 and 2.
/// </summary>
public enum ActionCameraShot {
    Ranged,
    Melee,
    Movement
}
