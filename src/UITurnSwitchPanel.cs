/*
 * Plays the turn-change animation: the outgoing team's logo and name leave, then the incoming
 * team's logo and name arrive. SetupAnimation maps each Team and DisplayTeam pair to a logo Image
 * and a localisation key for the name text, and picks the turn-start sound from the incoming
 * display team. PlayNextTurnAnimation runs one of two coroutines through a single Routine and
 * returns its WaitWhile, so the caller can wait for it to finish. The spinTransition setting
 * chooses between a scale-and-flip effect and a spin effect. Each coroutine ends with every logo
 * inactive again.
 */
using Syvebex.Common;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UITurnSwitchPanel : UIPanel
{
    [SerializeField]
    Image autobotLogo;
    [SerializeField]
    Image decepticonLogo;
    [SerializeField]
    Image cubeLogo;
    [SerializeField]
    UILocalisedTMPTextBox teamName;
    [SerializeField]
    bool spinTransition;

    /// <summary>
    /// Localisation keys for the name text during the outgoing and incoming phases. They start at
    /// -1 and are set by SetupAnimation.
    /// </summary>
    int currentTeamKey = -1;
    int nextTeamKey = -1;
    Image currentTeamLogo;
    Image nextTeamLogo;
    
    private bool isArcade;

    /// <summary>
    /// Turn-start sound chosen by SetupAnimation from the incoming display team and played at the
    /// start of either animation.
    /// </summary>
    private FMODSoundAsset nextTurnSoundAsset;
    
    Routine animateLogoRoutine = new Routine(false);

    public override void OnLMAwake()
    {
        // All three logos start hidden, so only the logos an animation activates are visible.
        base.OnLMAwake();
        autobotLogo.gameObject.SetActive(false);
        decepticonLogo.gameObject.SetActive(false);
        cubeLogo.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Must run before either coroutine, because both read the logos, keys and sound it sets.
    /// Arcade mode gives each human player a key of their own; otherwise the key follows the
    /// display team.
    /// </summary>
    void SetupAnimation(Team fromTeam, DisplayTeam fromDisplayTeam, Team toTeam, DisplayTeam toDisplayTeam)
    {
        GameMode gameMode;
        isArcade = LM.Inst.TryGetCurrentGameMode(out gameMode) && Util.IsArcade(gameMode);

        switch(fromDisplayTeam)
        {
            case DisplayTeam.Decepticon:
                currentTeamLogo = decepticonLogo;
                break;
            case DisplayTeam.Autobot:
                currentTeamLogo = autobotLogo;
                break;
            case DisplayTeam.Cube:
                currentTeamLogo = cubeLogo;
                break;
            // An unknown display team falls back to the autobot logo, so currentTeamLogo is still
            // set and the SetActive calls at the end of this method can run.
            default:
                currentTeamLogo = autobotLogo;
                Debug.LogError(" turn anim not set up for fromTeam " + fromDisplayTeam.ToString());
                break;
        }

        switch (fromTeam)
        {
            case Team.Player_1:
                currentTeamKey = isArcade ? 1890 : (fromDisplayTeam == DisplayTeam.Autobot ? 1892 : 1893);
                break;
            case Team.Player_2:
                currentTeamKey = isArcade ? 1891 : (fromDisplayTeam == DisplayTeam.Autobot ? 1892 : 1893);
                break;
            case Team.Computer_1:
            case Team.Computer_2:
                currentTeamKey = fromDisplayTeam == DisplayTeam.Autobot ? 1892 : 1893;
                break;
            // The cube team uses one fixed key, whatever its display team.
            case Team.Cube:
                currentTeamKey = 1894;
                break;
            default:
                Debug.LogError(" turn anim not set up for fromTeam " + fromTeam.ToString());
                break;
        }

        switch (toDisplayTeam)
        {
            case DisplayTeam.Decepticon:
                nextTeamLogo = decepticonLogo;
                nextTurnSoundAsset = CommonSounds.Inst.decpticonTurnStart;
                break;
            case DisplayTeam.Autobot:
                nextTeamLogo = autobotLogo;
                nextTurnSoundAsset = CommonSounds.Inst.autobotTurnStart;
                break;
            // The cube display team uses the same turn-start sound as the autobot display team.
            case DisplayTeam.Cube:
                nextTeamLogo = cubeLogo;
                nextTurnSoundAsset = CommonSounds.Inst.autobotTurnStart;
                break;
            default:
                nextTeamLogo = autobotLogo;
                Debug.LogError(" turn anim not set up for toTeam " + toDisplayTeam.ToString());
                break;
        }
        switch (toTeam)
        {
            case Team.Player_1:
                nextTeamKey = isArcade ? 1890 : (toDisplayTeam == DisplayTeam.Autobot ? 1892 : 1893);
                break;
            case Team.Player_2:
                nextTeamKey = isArcade ? 1891 : (toDisplayTeam == DisplayTeam.Autobot ? 1892 : 1893);
                break;
            case Team.Computer_1:
            case Team.Computer_2:
                nextTeamKey = toDisplayTeam == DisplayTeam.Autobot ? 1892 : 1893;
                break;
            case Team.Cube:
                nextTeamKey = 1894;
                break;
            default:
                Debug.LogError(" turn anim not set up for toTeam " + toTeam.ToString());
                break;
        }

        // Both logos are activated here; each coroutine then hides whichever one it isn't
        // animating yet.
        nextTeamLogo.gameObject.SetActive(true);
        currentTeamLogo.gameObject.SetActive(true);
    }

    public WaitWhile PlayNextTurnAnimation(Team fromTeam, DisplayTeam fromDisplayTeam, Team toTeam, DisplayTeam toDisplayTeam)
    {
        SetupAnimation(fromTeam, fromDisplayTeam, toTeam, toDisplayTeam);

        if (spinTransition)
        {
            return animateLogoRoutine.Start (AnimateSpinLogoRoutine());
        }
        return animateLogoRoutine.Start(AnimateLogoRoutine());
    }

    /// <summary>
    /// Two phases of scaleTime seconds. In the first, the outgoing logo shrinks from full to half
    /// size while its alpha climbs with alphaT. In the last flipTime seconds its X scale also
    /// collapses, so it turns edge-on. In the second phase the incoming logo grows back to full
    /// size, unflips over flipTime and fades out over the last alphaTime seconds. The name text
    /// copies the logo's scale and colour throughout.
    /// </summary>
    IEnumerator AnimateLogoRoutine()
    {
        Vector3 maxSize = Vector3.one;
        Vector3 minSize = Vector3.one * 0.5f;

        nextTeamLogo.gameObject.SetActive(false);
        currentTeamLogo.gameObject.SetActive(true);
        teamName.DisplayString.ChangeKey(currentTeamKey);
        nextTurnSoundAsset.TryPlay();

        float scaleTime = 0.5f;
        float flipTime = UIPANEL_TRANSITION_TIME;
        float alphaTime = UIPANEL_TRANSITION_TIME;

        float scaleT = 0f;
        float flipT = 0f;
        float alphaT = 0f;

        while (scaleT < scaleTime)
        {
            scaleT += Time.deltaTime;
            alphaT += Time.deltaTime;
            // The flip covers only the end of the first phase. If flipTime were 0.2, flipT would
            // start counting once scaleT passed 0.3.
            if (scaleT > scaleTime - flipTime)
            {
                flipT += Time.deltaTime;
            }

            Vector3 logoScale = Vector3.Lerp(maxSize, minSize, MathfX.EaseOutCurve(scaleT / scaleTime));
            logoScale.x *= MathfX.EaseInCurve(1f - flipT / flipTime);
            currentTeamLogo.transform.localScale = logoScale;
            teamName.transform.localScale = logoScale;

            Color newColor = currentTeamLogo.color.RepA(MathfX.EaseInOutCurve(alphaT / alphaTime));
            currentTeamLogo.color = newColor;
            teamName.SetTextColor(newColor);
            yield return null;
        }

        // Swaps logo and name text at the edge-on midpoint, so the change of team is hidden by the
        // flip.
        currentTeamLogo.gameObject.SetActive(false);
        nextTeamLogo.gameObject.SetActive(true);
        teamName.DisplayString.ChangeKey(nextTeamKey);

        scaleT = 0;
        flipT = 0;
        alphaT = 0;
        
        while (scaleT < scaleTime)
        {
            scaleT += Time.deltaTime;
            flipT += Time.deltaTime;
            // The fade-out uses only the last alphaTime seconds of the second phase.
            if (scaleT > scaleTime - alphaTime)
            {
                alphaT += Time.deltaTime;
            }

            Vector3 logoScale = Vector3.Lerp(minSize, maxSize, MathfX.EaseInCurve(scaleT / scaleTime));
            logoScale.x *= MathfX.EaseOutCurve(flipT / flipTime);
            nextTeamLogo.transform.localScale = logoScale;
            teamName.transform.localScale = logoScale;

            Color newColor = nextTeamLogo.color.RepA(1f - MathfX.EaseInOutCurve(alphaT / alphaTime));
            nextTeamLogo.color = newColor;
            teamName.SetTextColor(newColor);
            yield return null;
        }

        nextTeamLogo.gameObject.SetActive(false);
    }

    /// <summary>
    /// Waits for any panel show or hide transition to finish, then spins the outgoing logo while it
    /// shrinks to nothing, then spins the incoming logo while it grows to full size. It holds for
    /// another half second and then hides the incoming logo.
    /// </summary>
    IEnumerator AnimateSpinLogoRoutine()
    {
        nextTeamLogo.gameObject.SetActive(false);
        currentTeamLogo.gameObject.SetActive(true);
        nextTurnSoundAsset.TryPlay();

        while (IsAnimating)
        {
            yield return null;
        }

        float t = 0;
        float animTime = 0.5f;

        int rotations = 3;
        Vector3 rot = new Vector3(0, 0, 0);

        while (t <= animTime)
        {
            // Three full turns over animTime. At t = 0.25 of 0.5 seconds, the rotation is 3 × 180
            // = 540 degrees.
            rot.z = rotations * (360 * t / animTime);
            currentTeamLogo.transform.localRotation = Quaternion.Euler(rot);
            currentTeamLogo.transform.localScale = Vector3.Lerp(Vector3.one, Vector3.zero, MathfX.EaseInCurve(t / animTime));

            t += Time.deltaTime;
            yield return null;
        }

        // Leaves the outgoing logo at half scale rather than zero before it is deactivated.
        currentTeamLogo.transform.localScale = Vector3.one * 0.5f;
        currentTeamLogo.gameObject.SetActive(false);
        nextTeamLogo.gameObject.SetActive(true);

        t = 0;

        while (t <= animTime)
        {
            rot.z = rotations * (360 * t / animTime);
            nextTeamLogo.transform.localRotation = Quaternion.Euler(rot);
            nextTeamLogo.transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, MathfX.EaseOutCurve(t / animTime));

            t += Time.deltaTime;
            yield return null;
        }

        // Snaps the incoming logo to exact full scale with no rotation, since the loop's last
        // frame may stop short of t = animTime.
        nextTeamLogo.transform.localScale = Vector3.one;
        nextTeamLogo.transform.localRotation = Quaternion.identity;

        t = 0;
        while (t < animTime)
        {
            t += Time.deltaTime; 
            yield return null;
        }

        nextTeamLogo.gameObject.SetActive(false);
    }
}
