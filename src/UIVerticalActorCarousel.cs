/*
 * Shows three icons over a wrapping list of actors taken from the autobot progression list. The
 * middle icon is the selection and the outer two show its neighbours while also acting as up and
 * down buttons. Up or down moves the selection by one and redraws the icons through SetUpIcon,
 * which shows an actor's portrait if it is unlocked and a padlock otherwise. Clicking the middle
 * icon runs the close actions registered through AddCloseAction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIVerticalActorCarousel : UIPanel
{
	private const int NUM_ICONS = 3;

	private const int SELECTION_IDX = 1;

	public Image iconTemplate;

	private List<Image> icons = new List<Image>(NUM_ICONS);

	private UIButton upButton;

	private UIButton downButton;

	private UIButton selectButton;

	private List<Sprite> sprites = new List<Sprite>();

	private List<int> currentVisible = new List<int>(NUM_ICONS);

	[SerializeField]
	private Sprite padlock;

	[SerializeField]
	private Color lockedCol = new Color(0.3f, 0.3f, 0.3f);

	[SerializeField]
	private Vector2 largeSize = new Vector2(250f, 250f);

	[SerializeField]
	private Vector2 smallSize = new Vector2(200f, 200f);

	private List<PoolableActorType> actors = new List<PoolableActorType>();

	private Action TryCloseCarousel;

	private int numUnlocked;

	public int selected;

	public override void OnLMAwake()
	{
		base.OnLMAwake();
		Show(false, false, 0f);
		// AddActor skips types with no pooled Actor, so indices follow actors rather than
		// allAutobots.
		List<PoolableActorType> allAutobots = CommonBase<CommonProgressionData>.Inst.allAutobots;
		for (int i = 0; i < allAutobots.Count; i++)
		{
			this.AddActor(allAutobots[i]);
		}
		for (int j = 0; j < NUM_ICONS; j++)
		{
			// The icons are clones of iconTemplate under the same parent; the template itself is
			// hidden afterwards.
			this.icons.Add(UnityEngine.Object.Instantiate<Image>(this.iconTemplate, this.iconTemplate.transform.parent));
		}
		this.upButton = this.icons[0].gameObject.GetComponent<UIButton>();
		this.upButton.OnLMAwake();
		this.downButton = this.icons[this.icons.Count - 1].gameObject.GetComponent<UIButton>();
		this.downButton.OnLMAwake();
		this.selectButton = this.icons[SELECTION_IDX].gameObject.GetComponent<UIButton>();
		this.selectButton.OnLMAwake();
		this.upButton.AssignOnClick(delegate()
		{
			this.selected = this.GetNextSelection(true);
		});
		this.downButton.AssignOnClick(delegate()
		{
			this.selected = this.GetNextSelection(false);
		});
		this.selectButton.AssignOnClick(delegate()
		{
			this.Confirm();
		});
		this.iconTemplate.gameObject.SetActive(false);
		this.ResizeIcons();
	}

	public void AddCloseAction(Action action)
	{
		// Removing before adding keeps the same delegate from being registered twice.
		this.TryCloseCarousel -= action;
		this.TryCloseCarousel += action;
	}

	public void AddActor(PoolableActorType actorType)
	{
		Actor actor;
		if (GM.Inst.TryGetActorFromPoolableType(actorType, out actor))
		{
			this.actors.Add(actorType);
			this.sprites.Add(actor.portrait);
		}
	}

	public void UpdateActors()
	{
		SaveDataGame saveDataGame = SLM.SaveDataGame;
		// Icon 1 gets the selected actor and icon 2 the next one, then icon 0 gets the previous
		// one. With 5 actors and selected 0, the icons show actors 4, 0, 1.
		for (int i = SELECTION_IDX; i < NUM_ICONS; i++)
		{
			this.SetUpIcon(this.selected + (i - SELECTION_IDX), i);
		}
		for (int j = 0; j >= 0; j--)
		{
			this.SetUpIcon(this.selected + (j - SELECTION_IDX), j);
		}
	}

	private void SetUpIcon(int actorIdx, int iconIdx)
	{
		// The actor index wraps at actors.Count, so neighbours follow the actual actor list.
		actorIdx = this.Wrap(actorIdx, this.actors.Count);
		iconIdx = this.Wrap(iconIdx, NUM_ICONS);
		bool isUnlocked = SLM.SaveDataGame.IsActorUnlocked(this.actors[actorIdx]);
		this.icons[iconIdx].sprite = (isUnlocked ? this.sprites[actorIdx] : this.padlock);
	}

	/// <summary>
	/// Wraps by one step only: -1 becomes max-1 and max becomes 0, while values further out pass
	/// through unchanged (with max 5, 7 stays 7).
	/// </summary>
	private int Wrap(int idx, int max)
	{
		if (idx < 0)
		{
			return max - 1;
		}
		if (idx >= max)
		{
			return 0;
		}
		return idx;
	}

	private void ResizeIcons()
	{
		for (int i = 0; i < this.icons.Count; i++)
		{
			RectTransform rectTransform = this.icons[i].rectTransform;
			// The icon that is first among its siblings gets largeSize, so its place in the
			// hierarchy decides its size, not its slot in icons.
			if (rectTransform.GetSiblingIndex() == 0)
			{
				rectTransform.sizeDelta = this.largeSize;
			}
			else
			{
				rectTransform.sizeDelta = this.smallSize;
			}
		}
	}

	private void SetSelected(int idx)
	{
		this.selected = idx;
		this.UpdateActors();
	}

	public int GetNextSelection(bool forward)
	{
		// Steps one place with wrapping. With 5 actors, moving forward from 4 gives 0.
		this.selected = this.Wrap(this.selected + ((!forward) ? -1 : 1), this.actors.Count);
		this.SetSelected(this.selected);
		return this.selected;
	}

	/// <summary>
	/// Leaves selected unchanged if the type is not in actors.
	/// </summary>
	public void SetInitialSelection(PoolableActorType actorType)
	{
		for (int i = 0; i < this.actors.Count; i++)
		{
			if (this.actors[i] == actorType)
			{
				this.SetSelected(i);
				break;
			}
		}
	}

	public PoolableActorType GetSelectedActor()
	{
		return this.actors[this.selected];
	}

	/// <summary>
	/// Does nothing when no close action has been added.
	/// </summary>
	public void Confirm()
	{
		Action tryCloseCarousel = this.TryCloseCarousel;
		if (tryCloseCarousel == null)
		{
			return;
		}
		tryCloseCarousel();
	}
}
