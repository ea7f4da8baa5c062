/// <summary>
/// What a pooled-actor ActionStep does. None (0) and MAX mean the step has no pooled-actor part.
/// </summary>
public enum PooledActorStep
{
    None = 0,
    AddToGrid,
    Add,
    SpawnActorData,
    SpawnAndGetActor,
    MAX
}
