/*
 * Shows a video clip on the shared video panel as a cutscene step, with optional dialogue running
 * alongside. Depending on the loop and skip settings, the player can end playback with input;
 * otherwise the node waits until the panel stops playing. Skip and the normal end of RunNode both
 * hide the panel.
 */
using System.Collections;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// A node that is used to play a video clip
/// </summary>
public class PlayVideoNode : DialogueNode
{
    [Header("Video Settings")]
    [SerializeField] private VideoClip videoClip;
    [SerializeField][Tooltip("Loop the video? (enables skipping)")] private bool loop;
    [SerializeField][HideIf("loop")][Tooltip("Allow skipping of non-looping clips. (Skipping can't be disabled for looping clips, since we'd get stuck otherwise")] private bool canClickToSkip;
    [SerializeField][Tooltip("Forces the player to watch the video once before allowing them to skip")] private bool forceSinglePlaythrough;
    [SerializeField] private bool showDialogue;



    protected override IEnumerator RunNode()
    {
        var videoPanel = CM.Inst.videoPanel;

        yield return videoPanel.Setup(videoClip, loop);

        videoPanel.Show(true);
        videoPanel.Play();

        if (showDialogue)
            DisplayDialogue();//note this is not awaited since we await it over video playback

        if (loop)
        {
            if (forceSinglePlaythrough)
            {
                double elapsed = 0;
                // For a looping clip, input is ignored until one clip length of frame time has
                // passed or the panel stops playing.
                while (elapsed < videoClip.length && videoPanel.isPlaying)
                {
                    elapsed += UnityEngine.Time.deltaTime;
                    yield return null;
                }

            }

        }


        //skip only on settings and loop

        var saveDataSettings = SLM.Inst.GetSettingsSaveData();
        // True only when settings exist and cutscenesWaitForInput is false.
        bool waitForClick = saveDataSettings != null ? !saveDataSettings.cutscenesWaitForInput : false;
        // Because | binds tighter than &&, the prompt shows when looping or skipping is allowed
        // and either dialogue is hidden or waitForClick is true.
        videoPanel.ShowPrompt((loop || canClickToSkip) && !showDialogue | waitForClick);

        while (videoPanel.isPlaying)
        {
            // Input ends playback only for looping or skippable clips; other clips run until the
            // panel stops playing.
            if ((canClickToSkip || loop) && IM.Inst.IsInput(0, InputState.Down))
            {
                break;
            }
            yield return null;
        }

        videoPanel.Show(false);
    }

    public override void Skip()
    {
        base.Skip();
        CM.Inst.videoPanel.Show(false);
    }

    public override string LocalToString()
    {
        return $"Play Video {videoClip?.name} {(loop ? "on loop" : "once")}";
    }
}
