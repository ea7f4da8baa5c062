/// <summary>
/// Which sound track an SM parameter or event targets.
/// </summary>
public enum TrackType
{
    NONE,
    MUSIC,
    AMBIENCE
}
