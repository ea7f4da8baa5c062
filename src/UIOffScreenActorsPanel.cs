using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pool of twelve edge markers, refilled each refresh from index 0. Markers that go unused are
/// hidden afterwards.
/// </summary>
public class UIOffScreenActorsPanel : UIPanel
{
	[SerializeField]
	private UIOffScreenActor templateActor;
    private List<UIOffScreenActor> offscreenIcons = new List<UIOffScreenActor>();
    private Vector3 rotAxis = new Vector3(0f, 0f, 1f);

	private int nextIdx = 0;

	public override void OnLMAwake ()
	{
		base.OnLMAwake ();

		for(int i = 0; i < 12; ++i)
		{
			UIOffScreenActor offScreenIcon = Instantiate<UIOffScreenActor>(templateActor, templateActor.transform.parent);
			offScreenIcon.gameObject.SetActive(false);
			offscreenIcons.Add(offScreenIcon);
		}

		templateActor.gameObject.SetActive(false);
	}

	public void RefreshOffscreenActors(List<Actor> actors)
	{
		// Restarting at 0 reuses the markers in order; the loop at the end hides any left over
		// from the last refresh.
		nextIdx = 0;
		Actor cur;

		for(int i = 0; i < actors.Count; ++i)
		{
			cur = actors[i];

			if(cur == null)
			{
				Util.ConditionalDebugLog("Found null offscreen actor", null);
				continue;
			}

			Vector3 curPos = cur.transform.position;
			if(ShouldDrawOffScreen(curPos))
				DrawIcon(curPos, cur.portrait);
		}

		Vector3 defendPos;
		Sprite defendSprite;
		// The mission-area marker is drawn after the actors, so it is skipped when all twelve
		// markers are already in use.
		if(GM.Inst.CurrentStep != null && GM.Inst.CurrentStep.TryGetMissionAreaUIData(out defendPos, out defendSprite) && ShouldDrawOffScreen(defendPos))
		{
			DrawIcon(defendPos, defendSprite);
		}

		for(int i = nextIdx; i < offscreenIcons.Count; ++i)
		{
			offscreenIcons[i].gameObject.SetActive(false);
		}
	}

	// Defines how close to the edge of the screen must be before actor is counted as offscreen.
	float OffscreenBounds { get { return Screen.height * 0.35f; } }

	#region Offscreen Pointers
	// Returns true if an actor is offscreen, false if just below the surface.
	private bool ShouldDrawOffScreen(Vector3 pos)
	{
		if((CamM.Inst.WorldToScreenPoint(pos) - base.transform.position).magnitude > OffscreenBounds)
			return true;
		
		return false;
	}

	// Displays a marker at the previously gathered coordinates of the actor.
	private void DrawIcon (Vector3 pos, Sprite icon)
	{
		if(nextIdx < offscreenIcons.Count)
		{
	        // Grab screen space coordinates for unit.
	        Vector3 SSActorPos = CamM.Inst.WorldToScreenPoint(pos);
	        // A point behind the camera gets a negative z; mirroring it about the panel centre makes
	        // the marker point toward the mirrored side.
	        if (SSActorPos.z < 0)
	            SSActorPos = base.transform.position * 2f - SSActorPos;
	        Vector3 pointer = SSActorPos - base.transform.position;

	        // Only show offscreen arrow if actor is offscreen.
	        float scaleAmount = (pointer.magnitude - OffscreenBounds) / OffscreenBounds;
	        scaleAmount = Mathf.Clamp01(scaleAmount);
	        if (scaleAmount < 0.5f)
	            scaleAmount = 0;

	        // calculate the pointer angle and set it on the pointer rect
	        Vector3 pointerNorm = pointer.normalized;

	        // Markers sit on a circle of that radius around the panel, in the direction of the
	        // target.
	        Vector3 newPos = base.transform.position + pointerNorm * OffscreenBounds;
	        
	        // Angle is measured from screen up around the z axis, which is the same axis
	        // UIOffScreenActor rotates the arrow about.
	        float angleToTarget = Vector3.SignedAngle(Vector3.up, pointerNorm, rotAxis);

			// Show the icon with the given data
			offscreenIcons[nextIdx].gameObject.SetActive(true);
			offscreenIcons[nextIdx].transform.localScale = new Vector3(scaleAmount, scaleAmount, scaleAmount);
			offscreenIcons[nextIdx].UpdateOffscreenActor(newPos, angleToTarget, icon);
			nextIdx++;
		}
		else
		{
			Debug.LogError("Not enough offscreen actor panels");
		}
	}
	#endregion Offscreen Pointers
}
