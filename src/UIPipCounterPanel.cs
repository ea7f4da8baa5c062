/*
 * Draws a row of pip images for an integer counter and highlights the pips a pending change would
 * add or remove. The first child is the template that every pip is cloned from. A pool of eight is
 * built on awake, and SetMaxValue grows it and switches on only the first maxValue pips. SetValue
 * fades pips in or out around the displayed value. SetPotentialMod and AddPotentialMod keep a list
 * of pip indexes, and each LateUpdate resets every pip and then pulses the listed ones along an
 * animation curve.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Syvebex.Common;

public class UIPipCounterPanel : UIPanel
{
	/// <summary>
	/// Only grows; SetMaxValue hides surplus pips rather than destroying them.
	/// </summary>
	protected List<UIPip> pipPool = new List<UIPip>(defaultNumPips);
	/// <summary>
	/// Pip indexes currently marked as a potential change, in the order they were added; toggling
	/// keeps each index at most once.
	/// </summary>
	protected List<int> modIndexes = new List<int>(defaultNumPips);
	private static int defaultNumPips = 8;

	public int CurrentDisplayedValue
	{
		get { return currentDisplayedValue; }
	}

	public int MaxValue { get; private set; }

	private HorizontalLayoutGroup layoutGroup;

	protected UIPip pipTemplate;

	/// <summary>
	/// Scans from the end for the last pip whose object is active and which passes IsActive,
	/// falling back to the panel's own position when none does.
	/// </summary>
	public Vector3 LastPipPos
	{
		get
		{
			for (int i = pipPool.Count - 1; i >= 0; i--)
			{
				if (pipPool[i].gameObject.activeSelf && pipPool[i].IsActive())
				{
					return pipPool[i].transform.position;
				}
			}
			return transform.position;
		}
	}

	protected int currentDisplayedValue;

	public CommonUI.PipType pipType;

	private CommonUI.PipAnimationInfo pipAnimInfo;

	public Color modifiedPipColor;

	/// <summary>
	/// The template must be read before OnCounterAwake clones it, and the pool must hold at least
	/// one pip by the time modifiedPipColor is read from pipPool[0].
	/// </summary>
	public override void OnLMAwake()
	{
		pipAnimInfo = CommonBase<CommonUI>.Inst.GetPipAnimInfo(pipType);
		layoutGroup = GetComponent<HorizontalLayoutGroup>();
		pipTemplate = transform.GetChild(0).GetComponent<UIPip>();
		OnCounterAwake();
		modifiedPipColor = pipPool[0].Pip.color;
		base.OnLMAwake();
	}

	/// <summary>
	/// Clears the pool, clones defaultNumPips pips from the template, then hides the template so
	/// that only the clones show.
	/// </summary>
	protected virtual void OnCounterAwake()
	{
		pipPool.Clear();

		for (int i = 0; i < defaultNumPips; i++)
		{
			UIPip pip = Instantiate(pipTemplate, transform);
			pip.Initialise();
			pipPool.Add(pip);
		}
		pipTemplate.gameObject.SetActive(false);
	}

	protected override void LateUpdate()
	{
		base.LateUpdate();

		OnLateUpdate();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		layoutGroup = null;

		for (int i = pipPool.Count - 1; i >= 0; i--)
		{
			UIPip pip = pipPool[i];
			pipPool.RemoveAt(i);
			Destroy(pip);
		}
		pipPool.Clear();
		pipPool = null;

		modIndexes.Clear();
		modIndexes.Clear();

		Destroy(pipTemplate);
		pipTemplate = null;
	}

	/// <summary>
	/// Every frame, each pip is first reset to scale 1 and to full or zero alpha from
	/// currentDisplayedValue, so that marked pips never keep pulse values once they leave
	/// modIndexes.
	/// </summary>
	protected virtual void OnLateUpdate()
	{
		if (pipPool != null && pipPool.Count > 0)
		{
			for (int i = 0; i < pipPool.Count; i++)
			{
				pipPool[i].SetScaleMod(1f);
				pipPool[i].ColRepA(i < currentDisplayedValue ? 1f : 0);
			}
		}

		if (modIndexes.Count > 0)
		{
			// When the first marked index lies above the displayed value, the phase delay counts
			// down from the list length; otherwise it counts up from 0. With three indexes this
			// gives delays 3,2,1 or 0,1,2, so the pulse ripples along the marked pips.
			bool negative = modIndexes[0] > currentDisplayedValue;
			int delay = negative ? modIndexes.Count : 0;
			foreach (int idx in modIndexes)
			{
				// Mathf.Repeat wraps the delayed time into 0..1 before the curve is sampled, and
				// the same sample drives both alpha and scale through the configured multipliers
				// and offsets.
				float sinValue = pipAnimInfo.curve.Evaluate(Mathf.Repeat(Time.timeSinceLevelLoad * pipAnimInfo.timeMult - delay * pipAnimInfo.sinDelay, 1f));
				pipPool[idx].ColRepA(sinValue * pipAnimInfo.alphaMult + pipAnimInfo.alphaMod);
				pipPool[idx].SetScaleMod(sinValue * pipAnimInfo.scaleMult + pipAnimInfo.scaleMod);

				if (negative)
				{
					delay--;
				}
				else
				{
					delay++;
				}
			}
		}
	}

	/// <summary>
	/// Clones extra pips only when maxValue exceeds the pool, activates exactly the first maxValue,
	/// and then reapplies currentValue.
	/// </summary>
	public virtual void SetMaxValue(int maxValue, int currentValue)
	{
		MaxValue = maxValue;
		if (maxValue > pipPool.Count)
		{
			for (int i = pipPool.Count; i < maxValue; i++)
			{
				UIPip pip = Instantiate(pipTemplate, transform);
				pip.Initialise();
				pipPool.Add(pip);
			}
			// Grows the index list's capacity to the pool size, since toggling never stores more
			// distinct indexes than there are pips.
			modIndexes.Capacity = pipPool.Count;
		}

		for (int i = 0; i < pipPool.Count; i++)
		{
			pipPool[i].gameObject.SetActive(i < maxValue);
		}
		SetValue(currentValue);
	}

	public virtual void SetValue(int value)
	{
		currentDisplayedValue = value;

		for (int i = 0; i < pipPool.Count; i++)
		{
			pipPool[i].ColRepA(i < value ? 1 : 0);
		}
	}

	/// <summary>
	/// Same as the single-argument overload, but the caller picks the alphas used below and at or
	/// above the value.
	/// </summary>
	public virtual void SetValue(int value, float belowValueAlpha, float aboveValueAlpha)
	{
		currentDisplayedValue = value;

		for (int i = 0; i < pipPool.Count; i++)
		{
			pipPool[i].ColRepA(i < value ? belowValueAlpha : aboveValueAlpha);
		}
	}

	/// <summary>
	/// Replaces any marked pips: a positive mod marks pips from the displayed value upward, for
	/// example value 5, mod +2 marks 5 and 6, while a negative mod marks downward from value-1, for
	/// example mod -2 marks 4 and 3. A mod of 0 leaves nothing marked.
	/// </summary>
	public virtual void SetPotentialMod(int mod)
	{
		modIndexes.Clear();

		SetValue(currentDisplayedValue);

		if (mod > 0)
		{
			int idx = currentDisplayedValue;
			AddModIdxs(mod, idx);
		}
		else
		{
			int idx = currentDisplayedValue - 1;
			AddModIdxs(mod, idx);
		}
	}

	/// <summary>
	/// Continues from the last marked index. If the new mod runs back toward the displayed value,
	/// it starts on that last index so the toggle removes it. Example: value 5, marks 5,6, then
	/// AddPotentialMod(-1) starts at 6 and unmarks it, leaving 5.
	/// </summary>
	public virtual void AddPotentialMod(int mod)
	{
		if (modIndexes.Count == 0)
		{
			SetPotentialMod(mod);
			return;
		}

		int prevMod = modIndexes[modIndexes.Count - 1];
		int idx = mod > 0 ? prevMod + 1 : prevMod - 1;

		if ((prevMod >= currentDisplayedValue && mod < 0) ||
			prevMod < currentDisplayedValue && mod > 0)
		{
			idx = prevMod;
		}

		AddModIdxs(mod, idx);
	}

	/// <summary>
	/// Walks |mod| steps up or down from idx, toggling each index in or out of the list. It stops
	/// early at either end of the pool, so out-of-range steps are dropped.
	/// </summary>
	protected void AddModIdxs(int mod, int idx)
	{
		while (mod > 0 && idx < pipPool.Count)
		{
			if (modIndexes.Contains(idx))
			{
				modIndexes.Remove(idx);
			}
			else
			{
				modIndexes.Add(idx);
			}
			idx++;
			mod--;
		}

		while (mod < 0 && idx >= 0)
		{
			if (modIndexes.Contains(idx))
			{
				modIndexes.Remove(idx);
			}
			else
			{
				modIndexes.Add(idx);
			}
			idx--;
			mod++;
		}
	}

	public virtual void SetPipColor(Color color)
	{
		foreach (var pip in pipPool)
		{
			pip.ColKeepA(color);
		}
	}

	/// <summary>
	/// The template is updated too, so pips cloned later by SetMaxValue get the same sprite.
	/// </summary>
	public void SetPipSprite(Sprite sprite)
	{
		pipTemplate.Pip.sprite = sprite;
		foreach (var pip in pipPool)
		{
			pip.Pip.sprite = sprite;
		}
	}

	public void SetBackgroundSprite(Sprite sprite)
	{
		pipTemplate.Background.sprite = sprite;
		foreach (var pip in pipPool)
		{
			pip.Background.sprite = sprite;
		}
	}
}
