/*
 * Shows the credits menu as a cutscene step and blocks until that menu leaves the UI stack.
 * Running finds the scene's CrManager and starts its scroll. It then switches to the cutscene
 * camera and cuts it to the credits camera anchor, copying the anchor's position, rotation and
 * field of view. Skip only removes the menu, which also ends the wait in a running node.
 */
using UnityEngine;

[System.Serializable]
public class CreditsNode : CutsceneNode
{
    private CrManager autoScroller;

    protected override void OnNodeEnter(CutsceneNode nodeEntered)
    {
        base.OnNodeEnter(nodeEntered);
    }

    public override void Skip()
    {
        if (UIM.Inst.StackContains(UIMenu.Credits))
        {
            UIM.Inst.RemoveFromStack(UIMenu.Credits);
        }
    }

    protected override System.Collections.IEnumerator RunNode()
    {
        autoScroller = Object.FindObjectOfType<CrManager>();
        autoScroller.OnCreditsStart();

        UIM.Inst.PushToStack(UIMenu.Credits);
        CamM.Inst.SetCamMode(CamM.CamMode.Cutscene);

        CutsceneCam cutsceneCamera;
        if (CamM.TryGetCamera(CamM.CamMode.Cutscene, out cutsceneCamera))
        {
            cutsceneCamera.CutTo(autoScroller.cameraAnchor.transform.position, autoScroller.cameraAnchor.transform.rotation);
            CamM.Inst.FOV = autoScroller.cameraAnchor.fieldOfView;
        }
        yield return null;

        while (UIM.Inst.StackContains(UIMenu.Credits))
            yield return null;
    }

    public override string LocalToString()
    {
        return "Display Credits";
    }
}
