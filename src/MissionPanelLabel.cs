/// <summary>
/// Localisation keys of the horde mission panel labels.
/// </summary>
public static class MissionPanelLabel
{
    public const int HORDE = 3003;
    public const int Horde_Description = 3004;
    public const int Horde_Mission = 3005;
}
