/*
 * Builds a scrolling credits roll from comma-separated lines and plays it when the panel is shown.
 * GenerateCredits reads creditsRaw line by line and creates copies of the text and separator
 * templates under content. It records each copy in creditGOs so that CleanUp can destroy them
 * before the next build. Show starts RunCreditsAndLoadMenu once. That routine fades out, starts
 * the music, builds the credits, scrolls content over creditsAnimTime seconds and finally removes
 * the Credits menu from the UI stack. Generation and cleanup can also be run from inspector
 * buttons outside play mode.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using System.Collections;
using NaughtyAttributes;

public class UICreditsPanel : UIPanel
{
    /// <summary>
    /// One pending name line; title is null or empty when no Title line came before its Name.
    /// </summary>
    private struct TitleNameTuple
    {
        public string title;
        public string name;
    }

    [SerializeField]
    private TextAsset creditsFile;
    [SerializeField]
    private float creditsAnimTime = 10f;
    [SerializeField]
    private float creditsHeight = 9359f;
    [SerializeField]
    private RectTransform content = null;
    [SerializeField]
    private TextMeshProUGUI companyTemplate = null;
    [SerializeField]
    private TextMeshProUGUI departmentTemplate = null;
    [SerializeField]
    private TextMeshProUGUI titleNameTemplate = null;
    [SerializeField]
    private TextMeshProUGUI infoTemplate = null;
    [SerializeField]
    private RectTransform seperatorTemplate = null;

    /// <summary>
    /// Serialized but hidden, so copies built from the inspector stay listed between editor
    /// sessions and CleanUp can still destroy them.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<GameObject> creditGOs = new List<GameObject>(400);
    [SerializeField, HideInInspector]
    private string[] creditsRaw;

    private Routine runCreditsAndLoadMenu = new Routine();

    /// <summary>
    /// Templates must be active while they are cloned so the copies start active, and are hidden
    /// afterwards so the templates themselves don't appear in the roll.
    /// </summary>
    void SetTemplatesActive(bool active)
    {
        seperatorTemplate.gameObject.SetActive(active);
        companyTemplate.gameObject.SetActive(active);
        departmentTemplate.gameObject.SetActive(active);
        titleNameTemplate.gameObject.SetActive(active);
        companyTemplate.gameObject.SetActive(active);
        infoTemplate.gameObject.SetActive(active);
    }

    [Button("Clean up generated Credits")]
    private void CleanUp()
    {
        Util.ConditionalDebugLog("Cleaning up Credits meshes");
        SetTemplatesActive(true);

        // Destroy is deferred and only usable in play mode; in the editor DestroyImmediate is
        // required.
        foreach (var go in creditGOs)
        {
            if (Application.isPlaying)
            {
                Destroy(go);
            }
            else
            {
                DestroyImmediate(go);
            }
        }
    }

    [Button("Generate Credits")]
    private void GenerateCredits()
    {
        CleanUp();

        Util.ConditionalDebugLog("Generating Credits meshes");

        List<TitleNameTuple> nameBlock = new List<TitleNameTuple>(16);
        string titleString = "";
        bool randomiseNameOrder = false;

        // Emits every queued name as a line and leaves nameBlock empty; while randomiseNameOrder
        // is false, index 0 is taken each pass, so file order is kept. Titled entries show the
        // title in bold italic, then three spaces, then the name.
        void GenerateNameBlock()
        {
            while (nameBlock.Count > 0)
            {
                int index = (randomiseNameOrder) ? Random.Range(0, nameBlock.Count) : 0;
                TitleNameTuple nameTuple = nameBlock[index];

                var titleText = Instantiate(titleNameTemplate, content);
                if (string.IsNullOrEmpty(nameTuple.title))
                {
                    titleText.text = nameTuple.name;
                }
                else
                {
                    titleText.text = "<b><i>" + nameTuple.title + "</i></b>   " + nameTuple.name;
                }
                creditGOs.Add(titleText.gameObject);

                nameBlock.RemoveAt(index);
            }
        }

        randomiseNameOrder = false;
        for (int lineIdx = 0; lineIdx < creditsRaw.Length; lineIdx++)
        {
            // Only the first two comma-separated fields are used, so a payload containing a comma
            // is cut at that comma, e.g. "Name,Jo,Smith" gives the name "Jo".
            var splitLine = creditsRaw[lineIdx].Split(',');

            if (splitLine.Length < 2)
            {
                //Invalid line - needs two columns. skip to the next one
                Debug.LogError("Line " + lineIdx + " is invalid");
                continue;
            }

            var header = splitLine[0];
            var payload = splitLine[1];

            // A line with both fields empty closes the current block of names and adds a
            // separator; the heading branches below also flush pending names first, so those names
            // appear before the heading.
            if (string.IsNullOrEmpty(header) && string.IsNullOrEmpty(payload))
            {
                GenerateNameBlock();

                creditGOs.Add(Instantiate(seperatorTemplate, content).gameObject);
            }
            else if(header == "Info")
            {
                GenerateNameBlock();

                var info = Instantiate(infoTemplate, content);
                info.text = payload;
                creditGOs.Add(info.gameObject);
            }
            else if (header == "Company")
            {
                GenerateNameBlock();

                var company = Instantiate(companyTemplate, content);
                company.text = payload;
                creditGOs.Add(company.gameObject);
            }
            else if (header == "Department")
            {
                GenerateNameBlock();

                var department = Instantiate(departmentTemplate, content);
                department.text = payload;

                creditGOs.Add(department.gameObject);
            }
            else if (header == "Title")
            {
                // Held until the next Name line; lines with unrecognised headers are ignored.
                titleString = payload;
            }
            else if (header == "Name")
            {
                //Ok, we have a name and title, have to put them somewhere
                nameBlock.Add(new TitleNameTuple() { title = titleString, name = payload });
                // Cleared so that a later Name without its own Title line gets no title.
                titleString = null;
            }
        }

        // Flushes names that follow the last heading or separator.
        GenerateNameBlock();

        SetTemplatesActive(false);
    }

    public override WaitWhile Show(bool show, bool immediate = false, float delay = 0)
    {
        // Skipping the start while the routine is running stops a second Show(true) from
        // restarting the roll.
        if (show && !runCreditsAndLoadMenu.IsRunning)
            runCreditsAndLoadMenu.Start(RunCreditsAndLoadMenu());
        return base.Show(show, immediate, delay);
    }

    IEnumerator RunCreditsAndLoadMenu()
    {
        UIM.Inst.UICameraFade.FadeToColor(0);
        yield return runCreditsAndLoadMenu.WaitForSeconds(UIPANEL_TRANSITION_TIME);
        GM.Inst.SM.PlayCreditsMusic();
        yield return runCreditsAndLoadMenu.WaitForSeconds(2);

        // The credits are built behind the faded screen; ForceUpdateCanvases lays out the new
        // texts before the first scroll frame.
        GenerateCredits();
        Canvas.ForceUpdateCanvases();

        UIM.Inst.UICameraFade.FadeToClear(5);
        Vector2 startPos = new Vector2(0, creditsHeight);
        Vector2 endPos = new Vector2(0, -1200);
        float creditsTimer = creditsAnimTime;

        // t = creditsTimer / creditsAnimTime runs from 1 down to 0, so content moves from endPos
        // up to startPos; Vector2.Lerp clamps t, so the last, negative timer lands exactly on
        // startPos. With 10 s and the default height, after 5 s y = 9359 - 0.5 × 10559 = 4079.5.
        while (creditsTimer >= 0)
        {
            creditsTimer -= Time.deltaTime;
            content.anchoredPosition = Vector2.Lerp(startPos, endPos, creditsTimer / (creditsAnimTime));
            yield return null;
        }
        // Reached only after the roll has arrived at startPos; the panel then removes its own menu
        // from the UI stack.
        UIM.Inst.RemoveFromStack(UIMenu.Credits);
    }
}
