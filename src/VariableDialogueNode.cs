/*
 * Speaks one cutscene line whose speaker depends on which actor currently fills a dialogue role.
 * dialogueInfos holds one entry per actor able to fill the role, built from the shared role table.
 * At run time the entry for the resolved actor supplies the name key, dialogue key and emotion.
 * DialogueRoutine shows and enlarges the portrait, plays voice and dialogue, then shrinks and
 * hides it, while the running flag and the two Routine objects let Skip cut it short.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syvebex.Common;
using NaughtyAttributes;
using RoboRyanTron.SearchableEnum;
using UnityEngine;

[Serializable]
public class VariableDialogueNode : CutsceneNode
{
    /// <summary>
    /// Drives DialogueRoutine; DisplayDialogue returns its WaitWhile so RunNode yields until the
    /// routine ends.
    /// </summary>
    Routine dialogueRoutine  = new Routine();
    protected Routine scalePortraitRoutine = new Routine();
    private CutscenePosition overridePosition;

    /// <summary>
    /// Changing the role in the inspector rebuilds dialogueInfos, discarding any dialogue keys
    /// already entered.
    /// </summary>
    [OnValueChanged("UpdateRole")]
    public DialogueRole role;

    /// <summary>
    /// Skip reads this to choose between hiding the dialogue and showing the portrait.
    /// </summary>
    protected bool running = false;

    [Serializable]
    public struct VariableDialogueInfo
    {
        [SerializeField, ReadOnly] public string _editorName;
#pragma warning disable 0649
        [SearchableEnum] public PoolableActorType actorType;
#pragma warning restore 0649
        public DisplayString name;
        public DisplayString dialogue;
        public CutsceneEmotion emotion;
    }

    public List<VariableDialogueInfo> dialogueInfos = new List<VariableDialogueInfo>();

    protected UIActorPortraitPanel portrait;

    protected override IEnumerator RunNode()
    {
        yield return DisplayDialogue();
    }

    protected WaitWhile DisplayDialogue()
    {
        return dialogueRoutine.Start(DialogueRoutine());
    }

    private void UpdateRole()
    {
        // Rebuilt from scratch: one entry per role-table row whose roles include this role, each
        // with dialogue key -1 until filled in.
        dialogueInfos.Clear();
        foreach (CommonMission.DialogueRoleData rd in CommonMission.Inst.dialogueRoles)
        {
            CommonMission.DialogueRoleData roleData = rd;
            if (Util.Is(roleData.roles, role))
            {
                VariableDialogueInfo dialogueInfo = new VariableDialogueInfo
                {
                    _editorName = roleData.actor.ToString(),
                    actorType = roleData.actor,
                    name = new DisplayString(roleData.characterNameKey),
                    dialogue = new DisplayString(-1)
                };
                dialogueInfos.Add(dialogueInfo);
            }
        }
    }
    
    public void FixDialogueNode()
    {
        // Only a list of exactly four entries is repaired; any other count is logged and left
        // unchanged.
        if (dialogueInfos.Count == 4)
        {
            // Loading dialogue nodes from city scenes can reshuffle the list of dialogue infos.
            // We first check that at least one actor is role-based (so we know the dialogue
            // array was sorted incorrectly) and back up the dialogue keys.
            // Because UpdateRole rebuilds the dialogue infos, we run it before restoring
            // the keys onto the role-based list.

            bool hasRoles = false;
            List<int> keepNames = new List<int>();

            for (int i = 0; i < dialogueInfos.Count; i++)
            {
                var info = dialogueInfos[i];
                if (info.dialogue != null)
                    keepNames.Add(info.dialogue.LocalisationKey);
                else
                    keepNames.Add(-1);

                //check if actor set
                if (info.actorType == PoolableActorType.Role1 || info.actorType == PoolableActorType.Role2 || info.actorType == PoolableActorType.Role3)
                {
                    hasRoles = true;
                }
            }

            // With no Role1 to Role3 actor the list is kept as is; otherwise it is rebuilt and the
            // saved keys are copied back by index.
            if (hasRoles)
            {
                UpdateRole();

                for (int i = 0; i < dialogueInfos.Count; i++)
                {
                    dialogueInfos[i].dialogue.ChangeKey(keepNames[i]);
                }
            }
        }
        else
            Debug.LogError("There are not 4 dialogue infos in a variable dialogue node. Get a programmer!");
    }

    IEnumerator DialogueRoutine()
    {
        running = true;

        ShowPortrait();

        scalePortraitRoutine.Start(ScalePortrait(1.2f));

        if (CommonVO.Inst == null)
        {
            CommonVO.LoadCommonAssetInstance();
        }

        // A default struct has a null dialogue, which marks that no entry matched the resolved
        // actor.
        VariableDialogueInfo info = new VariableDialogueInfo();

        if (CM.Inst.TryGetActorForRole(role, out PoolableActorType actor))
        {
            foreach (VariableDialogueInfo di in dialogueInfos)
            {
                if (di.actorType == actor)
                {
                    info = di;
                    break;
                }
            }
        }

        if (info.dialogue == null)
        {
            Debug.LogError("Could not find an Actor for Role " + actor + " in a Variable Dialoge in Cutscene " + CM.Inst.CurrentCutscene);
            // With no dialogue to show, the routine still waits about 1.2 seconds of frame time
            // before shrinking the portrait.
            float timer = 1.2f;
            while (timer > 0)
            {
                timer -= Time.deltaTime;
                yield return null;
            }
        }
        else
        {
            CommonVO.Inst.TryPlayVOClip(info.dialogue.LocalisationKey);
            yield return CM.Inst.DisplayDialogue(overridePosition, info.name.LocalisationKey, info.dialogue.LocalisationKey);
        }

        // The enlarge animation may still be running if the dialogue ended within its 0.2 seconds;
        // stopping it keeps two animations from writing the same scale.
        if (scalePortraitRoutine.IsRunning)
        {
            scalePortraitRoutine.Stop();
        }
        yield return scalePortraitRoutine.Start(ScalePortrait(1f));

        HidePortrait();

        yield return null;
        running = false;
    }

    protected IEnumerator ScalePortrait(float scale)
    {
        if (portrait != null)
        {
            // Eases over 0.2 seconds: at 0.1 seconds, timer/time is 0.5 and the curve picks the
            // blend. The name label follows the same scale each frame.
            float timer = 0, time = 0.2f;
            Vector3 startScale = portrait.RectTransform.localScale;
            Vector3 endScale = new Vector3(scale, scale, scale);
            while (timer < time)
            {
                timer += Time.deltaTime;
                Vector3 scaleVector = Vector3.Lerp(startScale, endScale, MathfX.EaseInOutCurve(timer / time));
                portrait.RectTransform.localScale = scaleVector;
                CM.Inst.SetNameLabelScale(scaleVector, overridePosition);
                yield return null;
            }
            // The last frame's timer can pass time, so the exact target scale is set afterwards.
            portrait.RectTransform.localScale = endScale;
        }
    }

    public override void Skip()
    {
        // During dialogue the dialogue is hidden; otherwise the portrait is shown so the skipped
        // node still leaves its actor on screen.
        if (running)
            CM.Inst.HideDialogue();
        else
            ShowPortrait();

        if (scalePortraitRoutine.IsRunning)
        {
            scalePortraitRoutine.Stop();
        }

        if (portrait != null)
        {
            // Clears any partial scale left by a stopped animation.
            portrait.RectTransform.localScale = Vector3.one;
        }

        running = false;
    }

    public void ShowPortrait()
    {
        CutscenePositionData positionData = CM.Inst.GetPositionData(overridePosition);
        CM.Inst.TryGetActorForRole(role, out PoolableActorType a);
        // The portrait is placed and shown only if one exists for the resolved actor.
        if (CM.Inst.TryGetPortrait(a, out portrait))
        {
            portrait.RectTransform.position = positionData.Position;
            portrait.Show(true, false, 0);
            CM.Inst.SetActorInPosition(a, overridePosition);

            VariableDialogueInfo info = new VariableDialogueInfo();

            foreach (VariableDialogueInfo di in dialogueInfos)
            {
                if (di.actorType == a)
                {
                    info = di;
                    break;
                }
            }

            // If no entry matches the actor, the default emotion value is used.
            CM.Inst.ChangeEmotion(info.emotion);
        }
    }

    public void HidePortrait()
    {
        if (portrait != null)
        {
            CM.Inst.RemoveActorInPosition(overridePosition);

            portrait.Show(false, false, 0);
        }
    }


    #region EDITOR ONLY

    private void OnValidate()
    {
        // Refreshes each entry's editor label and name key from the first role-table row whose
        // actor matches.
        List<CommonMission.DialogueRoleData> roles = CommonMission.Inst.dialogueRoles;
        for (int i = 0; i < dialogueInfos.Count; ++i)
        {
            VariableDialogueInfo df = dialogueInfos[i];
            df._editorName = df.actorType.ToString();
            foreach (CommonMission.DialogueRoleData rd in roles)
            {
                if (rd.actor == df.actorType)
                {
                    df.name.ChangeKey(rd.characterNameKey);
                    break;
                }
            }
            // VariableDialogueInfo is a struct, so df is a copy and must be written back for the
            // label change to persist.
            dialogueInfos[i] = df;
        }
    }

    #endregion
}
