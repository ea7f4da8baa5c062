/*
 * Runs the startup intro. Awake stores the singleton and, only when LM.Inst is null, initializes
 * CPM, waits for it, and plays the intro logos. It then loads SC_Global additively, advancing the
 * logos every frame until the load finishes. TryPlayIntroLogos keeps each logo up for at least
 * INTRO_LOGO_DISPLAY_TIME seconds before starting AnimateToNextLogoRoutine. That routine fades the
 * current logo out and the next one in, and once every logo is shown it fades in the bumblerun
 * image. Stop ends both animations, marks all logos as shown, and hides the intro objects.
 */
using Syvebex.Common;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class UIIntroScrawl : MonoBehaviour
{
    private static UIIntroScrawl _inst;
    
    [SerializeField]
    private Sprite[] defaultIntroLogos = new Sprite[0];

    [SerializeField]
    private Sprite[] koreanSwitchIntroLogos = new Sprite[0];

    [SerializeField]
    private Image introLogoRenderer;
    
    [SerializeField]
    private CPM corePlatformManager;

    [SerializeField]
    private Camera tempCamera;

    [SerializeField]
    private Canvas parentCanvas;

    [SerializeField]
    private Image bumblerun;

    private Color white = Color.white;

    private const float INTRO_LOGO_DISPLAY_TIME = 3f;
    /// <summary>
    /// -1 means no logo is shown yet, so the first advance skips the fade-out and lands on index 0.
    /// </summary>
    private int introLogoIdx = -1;
    /// <summary>
    /// float.MinValue makes Time.time minus this value far exceed 3, so the first TryPlayIntroLogos
    /// call starts a logo at once.
    /// </summary>
    private float showIntroLogoTimeStamp = float.MinValue;

    private Routine startLoadingGlobalRoutine = new Routine(true);
    private Routine animateLoadingRunner = new Routine(true);
    private Routine animateToNextLogoRoutine = new Routine(true);
    
    public static UIIntroScrawl Inst
    {
        get
        {
            return _inst;
        }
    }

    public Sprite[] IntroLogos
    {
        get
        {
            return defaultIntroLogos;
        }
    }

    public void Awake()
    {
        _inst = this;    

        // When LM.Inst already exists, the intro visuals are hidden and no loading starts.
        if (LM.Inst != null)
        {
            introLogoRenderer.gameObject.SetActive(false);
            tempCamera.gameObject.SetActive(false);
            parentCanvas.gameObject.SetActive(false);
        }
        else
        {
            // Called before any Routine here is started.
            Util.SetupRoutineRunner();
            ResetIntroScrawl();
            startLoadingGlobalRoutine.Start(StartLoadingGlobalRoutine());
        }
    }

    private IEnumerator StartLoadingGlobalRoutine()
    {
        introLogoRenderer.gameObject.SetActive(false);

        // The loading image starts fully transparent so that ShowLoadingRun fades it from clear to
        // white.
        bumblerun.color = Color.clear;

        // Without a CPM reference, an error is logged and the intro goes straight to the logos.
        if (corePlatformManager == null)
        {
            Debug.LogError("Why is there no Core Platform Manager?!", this);
        }
        else
        {
            Util.ConditionalDebugLog("INIT: Initializing CPM");
            corePlatformManager.OnLMAwake();

            // Wait until CPM initialization
            while (CPM.Inst.IsInitialized == false)
                yield return null;

            Util.ConditionalDebugLog("INIT: CPM Initialized!");
        }

        yield return TryPlayIntroLogos();
        
        AsyncOperation asyncGlobalLoad = SceneManager.LoadSceneAsync("SC_Global", LoadSceneMode.Additive);

        // Each frame of the scene load yields TryPlayIntroLogos, so the logos keep advancing while
        // SC_Global loads.
        while (asyncGlobalLoad.isDone == false)
            yield return TryPlayIntroLogos();
    }

    public void ResetIntroScrawl()
    {
        introLogoIdx = -1;
        showIntroLogoTimeStamp = float.MinValue;
    }

    public void Stop()
    {
        animateToNextLogoRoutine.Stop(true);
        animateLoadingRunner.Stop(true);
        // Setting the index to the array length makes ShownAllLogos true, so any later advance
        // bails out early.
        introLogoIdx = IntroLogos.Length;
        introLogoRenderer.gameObject.SetActive(false);
        tempCamera.gameObject.SetActive(false);
        parentCanvas.gameObject.SetActive(false);
    }

    public bool ShownAllLogos
    {
        get
        {
            return introLogoIdx >= IntroLogos.Length;
        }
    }

    public WaitWhile TryPlayIntroLogos()
    {
        // A logo started at Time.time 5 blocks new advances until 8, and calls before then return
        // Routine.WaitNone.
        if (Time.time - showIntroLogoTimeStamp <= INTRO_LOGO_DISPLAY_TIME)
            return Routine.WaitNone;

        // While a fade is still running, callers wait on it instead of starting another.
        if (!animateToNextLogoRoutine.IsRunning)
        {
            showIntroLogoTimeStamp = Time.time;
            return animateToNextLogoRoutine.Start(AnimateToNextLogoRoutine());
        }
        else
        {
            return animateToNextLogoRoutine.WaitWhileRunning;
        }
    }

    private IEnumerator AnimateLoadingRunner(Color color)
    {
        var current = bumblerun.color;
        var end = color;

        // Already at the target colour, so no fade is needed.
        if(current == end)
        {
            yield break;
        }

        float timer = 0;
        float time = 0.5f;

        // Lerps from the starting colour to the target over 0.5 seconds.
        while(timer < time)
        {
            timer += Time.deltaTime;
            bumblerun.color = Color.Lerp(current, end, timer/time);
            yield return null;
        }

        bumblerun.color = end;
    }

    private void ShowLoadingRun()
    {
        // Starts the fade only if it is not already running and the image is not yet white, so
        // repeated calls each frame do not restart it.
        if (!animateLoadingRunner.IsRunning && bumblerun.color != white)
        {
            Util.ConditionalDebugLog("Showing running Bee");

            animateLoadingRunner.Start(AnimateLoadingRunner(white));
        }
    }

    // Fades out the current intro logo and fades in the next one
    private IEnumerator AnimateToNextLogoRoutine()
    {
        if (ShownAllLogos)
        {
            Util.ConditionalDebugLog("Shown all Logos, bailing early");
            ShowLoadingRun();
            yield break;
        }

        Util.ConditionalDebugLog("Hiding Logo...");

        float t = 0f;
        float animTime = 0.25f;

        // A 0.25-second fade-out; for example, at t = 0.1 the alpha is 1 - 0.4 = 0.6.
        if (introLogoIdx >= 0)
        {
            while (t < animTime)
            {
                t += Time.deltaTime;
                introLogoRenderer.color = introLogoRenderer.color.RepA(Mathf.Clamp01(1f - t / animTime));
                yield return null;
            }
        }

        introLogoIdx++;

        if (ShownAllLogos)
        {
            Util.ConditionalDebugLog("Shown all Logos, bailing late");
            ShowLoadingRun();
            yield break;
        }

        // Guards the array index before it is used; on failure the intro stops.
        if (introLogoIdx < 0 || introLogoIdx >= IntroLogos.Length)
        {
            Debug.LogError("introLogoIdx is out of range");

            Stop();
            yield break;
        }

        t = 0f;
        introLogoRenderer.sprite = IntroLogos[introLogoIdx];
        introLogoRenderer.gameObject.SetActive(true);
        Util.ConditionalDebugLog("Showing Logo " + introLogoRenderer.sprite.name);

        // Fades the new logo's alpha from 0 to 1 over the same 0.25 seconds.
        while (t < animTime)
        {
            t += Time.deltaTime;
            introLogoRenderer.color = introLogoRenderer.color.RepA(Mathf.Clamp01(t / animTime));
            yield return null;
        }
    }
}
