/*
 * Shows one icon slot per autobot. An unlocked actor gets its portrait and a locked one gets the
 * padlock sprite. Slots are cloned from a template in OnLMAwake, which must run before AddActor,
 * and AddActor fills them in the order it is called. UpdateActors re-checks unlock state for the
 * actors already added. Changing the selection moves the chosen icon to sibling index 0, and
 * ResizeIcons makes that sibling large and all the others small.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIActorCarousel : MonoBehaviour
{
	public Image					iconTemplate;

	[SerializeField] Image			padlock;
	[SerializeField] Color			lockedCol = new Color(0.3f,0.3f, 0.3f);
	[SerializeField] Vector2			largeSize = new Vector2(250, 250);
	[SerializeField] Vector2			smallSize = new Vector2(200, 200);

	private List<Image>               icons = new List<Image>(6);
	private int                       selected = -1;
	
	private List<PoolableActorType>                       actors = new List<PoolableActorType>();

	private int						numUnlocked;

	public void OnLMAwake()
	{
		// Counts down once per autobot, so 4 autobots give 4 clones.
		for (int i = CommonBase<CommonProgressionData>.Inst.allAutobots.Count; i-- > 0;)
		{
			icons.Add(Instantiate(iconTemplate, iconTemplate.transform.parent));
		}

		iconTemplate.gameObject.SetActive(false);
		padlock.gameObject.SetActive(false);
		ResizeIcons();
	}

	public void AddActor(PoolableActorType actorType)
	{
		// An actor type that cannot be resolved is neither added nor given a slot.
		if (GM.Inst.TryGetActorFromPoolableType(actorType, out Actor actor))
		{
			actors.Add(actorType);

			bool unlocked = SLM.SaveDataGame.IsActorUnlocked(actorType);

			// The actor is added before this capacity check, so an overflowing entry stays in the
			// list but gets no sprite.
			if (actors.Count > icons.Count)
			{
				Debug.LogError("Attempting to add too many actors to carousel");
				return;
			}

			//asign actor sprite or padlock if locked
			if (unlocked)
			{
				icons[actors.Count - 1].sprite = actor.portrait;
			}

			else
			{
				icons[actors.Count - 1].sprite = padlock.sprite;
			}
		}
	}

	public void UpdateActors()
	{
		for (int i = 0; i < actors.Count; i++)
		{
			if (GM.Inst.TryGetActorFromPoolableType(actors[i], out Actor actor))
			{
				if (SLM.SaveDataGame.IsActorUnlocked(actors[i]))
				{
					icons[i].sprite = actor.portrait;
				}
				else
				{
					icons[i].sprite = padlock.sprite;
				}
			}
		}
	}

	private void ResizeIcons()
	{
		for (int i = 0; i < icons.Count; i++)
		{
			RectTransform rect = icons[i].rectTransform;
			// Size is chosen by sibling position, not by list index.
			if (rect.transform.GetSiblingIndex() == 0)
			{
				rect.sizeDelta = largeSize;
			}
			else
			{
				rect.sizeDelta = smallSize;
			}
		}
	}

	public int GetNextSelection(bool forward)
	{
		// selected starts at -1, so the first forward call gives 0. With 4 icons, moving forward
		// from 3 gives 4, which wraps to 0.
		int nextSelection = selected + ((forward) ? 1 : -1);

		if (nextSelection < 0)
		{
			nextSelection = icons.Count - 1;
		}

		// Wrapping uses icons.Count, one slot per autobot, not the number of actors added.
		if (nextSelection >= icons.Count)
		{
			nextSelection = 0;
		}

		icons[nextSelection].transform.SetSiblingIndex(0);
		ResizeIcons();

		selected = nextSelection;
		return nextSelection;
	}
}
