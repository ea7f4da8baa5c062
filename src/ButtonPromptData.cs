/*
 * Pairs lists of Rewired action IDs with the sprite shown as their button prompt. OnValidate fills
 * null ID lists and labels each entry with its sprite name or "UNASSIGNED". Because
 * ActionSpritePair is a struct, each element is copied, edited and written back at prompts[i];
 * without that write-back the edits would be lost.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Rewired;

[CreateAssetMenu(fileName = "ButtonPromptData", menuName = "RID/Tools/Button Prompt Data", order = 1)]
public class ButtonPromptData : ScriptableObject
{
	[System.Serializable]
	public struct ActionSpritePair
	{
		[HideInInspector]
		public string _editorName;
		[ActionIdProperty(typeof(RewiredConsts.Action))]
		public List<int> actionIDs;
		public Sprite actionImage;
	}

	public InputConfiguration inputConfig;
	public List<ActionSpritePair> prompts = new List<ActionSpritePair>();

	void OnValidate()
	{
		for(int i = 0; i < prompts.Count; i++)
		{
			ActionSpritePair aSP = prompts[i];
			if(aSP.actionIDs == null)
			{
				aSP.actionIDs = new List<int>();
			}
			aSP._editorName = aSP.actionImage != null ? aSP.actionImage.name : "UNASSIGNED";
			prompts[i] = aSP;
		}
	}
}
