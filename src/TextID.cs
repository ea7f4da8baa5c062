/// <summary>
/// Localisation keys of mission texts that code names directly; each value is the key of the
/// text in the localisation table.
/// </summary>
public enum TextID
{
    Text_Game_MissionZone = 3001,
    Text_Game_MissionZoneDescription = 3002
}
