using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class IM : MonoBehaviour
{
    /// <summary>
    /// used for mapping button prompt icons to button actions
    /// can't use a dictionary here, it isn't able to be serialized for some reason that I don't have time to figure out
    /// </summary>
    [System.Serializable]
    private struct ButtonPromptData
    {
        [System.Serializable]
        public class ActionSpritePair
        {
            public Sprite actionImage;
            public int[] actionIDs;
        }

        public List<ActionSpritePair> prompts;
        public InputConfiguration inputConfig;
    }

    public Sprite GetPromptSprite(int actionID)
    {
        // Returns null when the current config has no sprite for the action, so callers must
        // handle a missing prompt.
        if (promptSprites.ContainsKey(CurrentConfig))
        {
            if (promptSprites[CurrentConfig].ContainsKey(actionID))
            {
                return promptSprites[CurrentConfig][actionID];
            }
        }
        Util.ConditionalDebugLog(string.Format("Prompt data does not exist for {0}", actionID));
        return null;
    }
}
