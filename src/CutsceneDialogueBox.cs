/*
 * Shows one line of cutscene dialogue with a typing effect, then waits before continuing.
 * OnCMAwake must run first: it initialises the child text and panel components, finds the button
 * prompt and hides everything. DisplayDialogue starts DisplayText, which types the text. It then
 * either waits for input while blinking the prompt, or, when voice-over is valid and input waiting
 * is off, ends as soon as the voice-over stops. Stop cancels a running display and hides the box.
 */
using System.Collections;
using UnityEngine;

public class CutsceneDialogueBox : MonoBehaviour
{
    public UILocalisedTMPTextBox nameTextLeft;
    public UILocalisedTMPTextBox dialogueText;
    public UIPanel namePanelLeft;

    private GameObject buttonPrompt;
    private Routine displayRoutine = new Routine(false);

    public void OnCMAwake()
    {
        nameTextLeft.OnLMAwake();
        dialogueText.OnLMAwake();
        namePanelLeft.OnLMAwake();

        namePanelLeft.Show(false, true, 0.0f);

        // The prompt is searched for among inactive children too; it stays hidden until
        // DisplayText blinks it.
        var buttonPromptUI = GetComponentInChildren<UIButtonPrompt>(true);
        buttonPromptUI.OnLMAwake();
        buttonPrompt = buttonPromptUI.gameObject;
        buttonPrompt.SetActive(false);
        gameObject.SetActive(false);

        if (CommonGraphics.Inst == null)
        {
            CommonGraphics.LoadCommonAssetInstance();
        }
    }

    /// <summary>
    /// The returned WaitWhile lasts while the typing and continue routine runs. The name panel is
    /// shown only for position Left.
    /// </summary>
    public WaitWhile DisplayDialogue(CutscenePosition pos, int nameKey, int dialogueKey)
    {
        if(pos == CutscenePosition.Left)
        {
            namePanelLeft.Show(true, false, 0.0f);
            nameTextLeft.DisplayString.ChangeKey(nameKey);
        }
        dialogueText.DisplayString.ChangeKey(dialogueKey);
        gameObject.SetActive(true);
        return displayRoutine.Start(DisplayText());
    }

    /// <summary>
    /// When no display is running, only the name panel is hidden.
    /// </summary>
    public void Stop()
    {
            if (displayRoutine.IsRunning)
            {
                displayRoutine.Stop(true);
                gameObject.SetActive(false);
                buttonPrompt.SetActive(false);
                namePanelLeft.Show(false, false, 0.0f);
            }
            else
            {
                namePanelLeft.Show(false, true, 0.0f);
            }
    }

    private IEnumerator DisplayText()
    {
        float timer = 0f;
        // Typing takes 0.025 s per unit of TextLength; a length of 80 types in 2 s.
        float time = 0.025f * dialogueText.TextLength();

        while (timer < time)
        {
            timer += Time.deltaTime;
            dialogueText.UpdateTypingEffect(timer / time);

            // A press while the game is not paused finishes the typing at once by moving the timer
            // to its end.
            if(IM.Inst.IsInput(0, InputState.Down) && !GM.Inst.IsPaused)
            {
                timer = time;
            }

            yield return null;
        }

        dialogueText.ResetTypingEffect();
        yield return displayRoutine.WaitForSeconds(0.1f);

        bool buttonPressed = false;
        float continueFlashTimer = 0.0f;
        float continueFlashTime = 0.75f;
        // Waiting for input is forced when voice-over is not valid, because there is then no
        // voice-over end to wait for.
        bool shouldWait = SLM.SaveDataSettings.cutscenesWaitForInput || !CommonVO.Inst.IsVOValid();
        while (!buttonPressed)
        {
            // In voice-over mode the loop ends when the clip stops, though a press can still end
            // it earlier.
            if (!shouldWait && !CommonVO.Inst.IsCurrentVOPlaying())
            {
                break;
            }

            if(shouldWait)
            {
                continueFlashTimer += Time.deltaTime;

                if (continueFlashTimer > continueFlashTime)
                {
                    // The prompt toggles every 0.75 s, so it blinks only while waiting for input.
                    buttonPrompt.SetActive(!buttonPrompt.activeSelf);
                    continueFlashTimer = 0f;
                }
            }

            if (!GM.Inst.IsPaused)
            {
                buttonPressed = IM.Inst.IsInput(0, InputState.Down);
            }
            yield return null;
        }

        gameObject.SetActive(false);
        buttonPrompt.SetActive(false);
    }
}
