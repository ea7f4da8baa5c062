/// <summary>
/// Tag put on a spawned pooled actor so cutscene nodes and mission steps can find that actor again.
/// Untagged (0) is the default; the other tags come from mission data.
/// </summary>
public enum SpawnTag
{
    Untagged = 0
}
