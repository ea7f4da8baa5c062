/// <summary>
/// Makes the AI always take kill shots for the rest of the mission by clearing its unkillable-actor
/// list and setting the flag, then completes at once.
/// </summary>
public class DisableKillChanceStep : MissionStep
{
    public override bool IsBlocking() { return false; }

    protected override void SkipInternal() { }

    protected override void StartInternal()
    {
        GM.Inst.AIM.ClearUnkillableActors();
        CommonAI.Inst.SetAlwaysTakeKillShot(true);
        OnComplete();
    }

    public override string ToString()
    {
        return "Disabling AI Kill Shot Chance for rest of the mission";
    }
}
