/*
 * Makes hidden pooled actors visible as a cutscene step, and does the same work whether the node
 * runs or is skipped. Each entry in actorsToMakeVisible is matched by actor type and spawn tag
 * among active actors. Entries with no match are passed over without any message.
 */
using System.Collections;
using UnityEngine;

public class ActorVisibleNode : CutsceneNode
{
    [SerializeField]
    private ActorSearchData[] actorsToMakeVisible = new ActorSearchData[1];
    [SerializeField]
    private bool showOverheadUI;

    public override void Skip()
    {
        FindActorsAndMakeVisible();
    }

    protected override IEnumerator RunNode()
    {
        FindActorsAndMakeVisible();
        yield return null;
    }

    private void FindActorsAndMakeVisible()
    {
        for (int i = 0; i < actorsToMakeVisible.Length; i++)
        {
            ActorSearchData actor = actorsToMakeVisible[i];
            if (GM.Inst.Grid.TryFindPooledActor(actor.actorType, State.Active, out Actor cachedActor, actor.spawnTag))
            {
                cachedActor.Avatar.MakeVisible();
                // The overhead panel is shown only when showOverheadUI is set and the actor
                // actually has one.
                if(showOverheadUI && cachedActor.TryGetOverheadUI(out UIActorOverheadPanel overheadPanel))
                {
                    overheadPanel.Show(true, true, 0f);
                }
            }
        }
    }

    public override string LocalToString()
    {
        string text = "";
        for (int i = 0; i < actorsToMakeVisible.Length; i++)
        {
            // Every type is followed by ", ", so the resulting text keeps a trailing separator.
            text += $"{actorsToMakeVisible[i].actorType}, ";
        }

        return "Show hidden Actor " + text;
    }
}
