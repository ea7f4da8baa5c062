/*
 * Decides when context-triggered tutorial prompts appear and disappear during a level.
 * OnLevelStart clears the counters and sets each tutorial's lock count from saved settings. Turn,
 * EP, ability and movement events then feed counters which, at thresholds read from the mission's
 * common data, call TryShowTutorial. A prompt shows only if settings allow it, the mission defines
 * it for the current game mode and the shared tutorial panel is not reserved; showing it reserves
 * the panel and records the tutorial, and TryDismissAnyTutorial releases both.
 */
using UnityEngine;

public class AutoTutorials
{
    /// <summary>
    /// MAX sizes lockCounts and also marks "nothing shown" in lastShownTutorial, so new entries
    /// belong before it.
    /// </summary>
    public enum Tutorial
    {
        SpendEnergonOnUltimates,

        ReachDestination,
        OneAttack,
        EndTurn,

        UltimatesRequireEnergon,
        OverwatchDanger,
        ChangeBot,
        MovementRange,
        ReturnToMovementMode,
        InspectMode,

        Horde_Commander,
        Horde_Wave,
        Horde_Fightback,
        Horde_NextWave,

        Cube_Grab,
        Cube_Keep,
        Cube_PassUsed,
        Cube_CubePossession,
        Cube_Tackled,
        Cube_HalfTime,
        Cube_StunGuard,
        Cube_Tackling,

        CTF_HoldingFlag,
        CTF_CapturingFlag,
        CTF_ReturningFlagDec,
        CTF_ReturningFlagAuto,
        CTF_Vulnerable,
        CTF_DestroyedEasy,
        CTF_DestroyedMedium,
        CTF_DestroyedHard,
        CTF_Safe,

        TacticalRetreat,
        CallToAction,
        Detonator,
        FusionMegashot,
        TargetLock,
        MarkTheTarget,

        MAX
    }

    /// <summary>
    /// A tutorial that has been counted this many times is locked in settings. The same number also
    /// sets how many consecutive single-AP moves bring up the MovementRange prompt.
    /// </summary>
    const int TUTORIAL_LOCK_COUNT = 3;

    int fullEnergonCounter;
    int repeatOverwatchDangerTurns;
    int repeatMovementModeTurns;

    int[] lockCounts = new int[(int)Tutorial.MAX];
    bool isShowingAutoTutorial;
    Tutorial lastShownTutorial = Tutorial.MAX;

    Actor singleAPMovementActor;
    int singleAPMovements;

    GameMode gameMode;

    public bool IsShowingAutoTutorial => isShowingAutoTutorial;

    public void OnShowDesignerTutorialPanel()
    {
        // This clears the flag without touching the panel, so TryDismissAnyTutorial will then
        // leave the designer's panel alone.
        isShowingAutoTutorial = false;
    }

    public void OnLevelStart()
    {
        fullEnergonCounter = 0;
        repeatOverwatchDangerTurns = 0;
        repeatMovementModeTurns = 0;
        singleAPMovementActor = null;
        singleAPMovements = 0;

        for (int i = 0; i < (int)Tutorial.MAX; ++i)
        {
            // Tutorials already disallowed in settings start fully locked, so they are not counted
            // again.
            lockCounts[i] = SLM.SaveDataSettings.IsAutoTutorialAllowed((Tutorial)i) ? 0 : TUTORIAL_LOCK_COUNT;
        }
        lastShownTutorial = Tutorial.MAX;

        gameMode = LM.Inst.Mission.gameMode;
    }

    public void IncrementTutorialLockCount(Tutorial tutorial)
    {
        int index = (int)tutorial;
        if (lockCounts[index] < TUTORIAL_LOCK_COUNT)
        {
            lockCounts[index]++;

            // Saving happens once, on the increment that reaches the limit.
            if (lockCounts[index] == TUTORIAL_LOCK_COUNT)
            {
                SLM.SaveDataSettings.LockAutoTutorial(tutorial);
                SLM.Inst.Save(SLM.SaveFiles.Settings);
            }
        }
    }

    public void OnTurnStart(TeamData currentTeam)
    {
        if (currentTeam.team == Team.Player_1)
        {
            int ep;
            // Counts consecutive Player_1 turns that start with EP exactly 100 while energon is
            // enabled. Any other Player_1 turn start resets the count.
            if (!UIM.Inst.EnergonDisabled
                && currentTeam.TryGetEp(out ep)
                && ep == 100)
            {
                ++fullEnergonCounter;

                // The counter resets only when the prompt is actually shown, so a refused show is
                // tried again on following turns.
                if (fullEnergonCounter >= CommonBase<CommonMission>.Inst.turnUntilUltimatePrompt
                   && TryShowTutorial(Tutorial.SpendEnergonOnUltimates))
                    fullEnergonCounter = 0;
            }
            else
            {
                fullEnergonCounter = 0;
            }

            // The overwatch cooldown only ticks down when a Player_1 turn starts.
            if (repeatOverwatchDangerTurns > 0)
                --repeatOverwatchDangerTurns;
        }
    }

    public void OnTurnEnd(Team team)
    {
        // An auto tutorial still on screen is dismissed only when a team matching Team.Player ends
        // its turn. The single-AP move run is cleared for every team.
        if (isShowingAutoTutorial && team.Is(Team.Player))
            TryDismissAnyTutorial();

        ClearSingleAPMovement();
    }

    public void OnTeamSpendEP(Team team)
    {
        if (team == Team.Player_1 && lastShownTutorial == Tutorial.SpendEnergonOnUltimates)
            TryDismissAnyTutorial();
    }

    public void OnAbilitySelected(Ability ability)
    {
        if (ability != null && !ability.IsUltimate() && lastShownTutorial == Tutorial.UltimatesRequireEnergon)
            TryDismissAnyTutorial();
    }

    public bool TryShowOverwatchDangerTutorial()
    {
        // Shows the prompt with incrementLockCount set, then blocks repeats for the configured
        // number of Player_1 turns.
        if (repeatOverwatchDangerTurns == 0 &&
           TryShowTutorial(Tutorial.OverwatchDanger, true))
        {
            repeatOverwatchDangerTurns = CommonBase<CommonMission>.Inst.turnsUntilRepeatOverwatchDanger;
            return true;
        }
        return false;
    }

    public bool TryShowMovementModeTutorial()
    {
        if (repeatMovementModeTurns == 0 &&
            TryShowTutorial(Tutorial.ReturnToMovementMode))
        {
            repeatMovementModeTurns = CommonBase<CommonMission>.Inst.turnsUntilRepeatMovementMode;
            return true;
        }
        return false;
    }

    public void RegisterSingleAPMovement(Actor actor)
    {
        // A different actor starts a new run at one move.
        if (actor != singleAPMovementActor)
        {
            singleAPMovementActor = actor;
            singleAPMovements = 1;
            return;
        }

        ++singleAPMovements;
        // The third consecutive move by the same actor tries the MovementRange prompt. The check
        // is for equality, so if that show fails, later moves in the same run do not try it again.
        if (singleAPMovements == TUTORIAL_LOCK_COUNT &&
           TryShowTutorial(Tutorial.MovementRange))
            singleAPMovements = 0;
    }

    public void ClearSingleAPMovement()
    {
        singleAPMovementActor = null;
        singleAPMovements = 0;
    }

    public bool TryDismissTutorial(Tutorial tutorial, bool incrementLockCount = false)
    {
        if (lastShownTutorial == tutorial)
        {
            TryDismissAnyTutorial();

            if (incrementLockCount)
                IncrementTutorialLockCount(tutorial);

            return true;
        }
        return false;
    }

    public bool TryShowTutorial(Tutorial tutorial, bool incrementLockCount = false)
    {
        // All four checks must pass, in this order. The last one claims the panel, so
        // lastShownTutorial and the lock count change only when a prompt is really shown.
        if (SLM.SaveDataSettings.IsAutoTutorialAllowed(tutorial)
           && CommonBase<CommonMission>.Inst.TryGetAutoTutorial(tutorial, out var autoTutorial)
           && autoTutorial.gameMode == gameMode
           && TryShowTutorial(autoTutorial.header, autoTutorial.prompt))
        {
            lastShownTutorial = tutorial;

            if (incrementLockCount)
                IncrementTutorialLockCount(tutorial);

            return true;
        }
        return false;
    }

    bool TryShowTutorial(DisplayString title, TutorialPrompt prompt)
    {
        // A reserved panel belongs to another prompt, so nothing is shown and no state changes.
        if (UIM.Inst.UITutorialPanel.IsReserved)
            return false;

        UIM.Inst.UITutorialPanel.SetTutorial(title, prompt, null, true, false, false, false);
        UIM.Inst.hideTutorialPanel = false;
        UIM.Inst.UITutorialPanel.Show(true, false);
        UIM.Inst.UITutorialPanel.ShouldShow = true;
        // Later show attempts check this reservation.
        UIM.Inst.UITutorialPanel.IsReserved = true;
        isShowingAutoTutorial = true;
        return true;
    }

    public bool TryDismissAnyTutorial()
    {
        // Does nothing unless an auto tutorial is flagged as showing. Releasing the panel and
        // setting lastShownTutorial back to MAX lets the next prompt through.
        if (isShowingAutoTutorial)
        {
            UIM.Inst.hideTutorialPanel = true;
            UIM.Inst.UITutorialPanel.Show(false);
            UIM.Inst.UITutorialPanel.ShouldShow = false;
            UIM.Inst.UITutorialPanel.IsReserved = false;
            isShowingAutoTutorial = false;
            lastShownTutorial = Tutorial.MAX;
            return true;
        }
        return false;
    }
}
