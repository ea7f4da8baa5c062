/*
 * Shows short floating text messages that stack upward and fade out. On awake, twelve text objects
 * are cloned from the first child text mesh into a pool, and the template is hidden. Showing a
 * message takes a free pooled entry, or the oldest shown one if none is free, and inserts it at
 * the front of the stack. Every shown entry is then slid to its slot, while Update ages each
 * entry, fades it after its lifetime and hides it once the fade time has passed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UITextStackPanel : MonoBehaviour
{
	private const float ANIM_TIME = 0.15f;
	private const float LIFE_TIME = 3f;

	private List<StackableText> pool = new List<StackableText>(12);
	private List<StackableText> stack = new List<StackableText>(12);

	private TextMeshProUGUI textMeshTemplate;

	/// <summary>
	/// One pooled text: its objects plus the position and alpha animations whose callbacks write
	/// straight into the text mesh.
	/// </summary>
	public class StackableText
	{
		public RectTransform rectTransform;
		public TextMeshProUGUI textMesh;
		public UILocalisedTMPTextBox localisedText;
		public AnimValue<Vector3> posLSAnim;
		public AnimValue<float> alphaAnim;
		public float lifeTime;

		/// <summary>
		/// Active state of the text mesh's object, which also marks whether the entry is free in
		/// the pool.
		/// </summary>
		public bool IsActive
		{
			get { return textMesh.gameObject.activeSelf; }
			set { textMesh.gameObject.SetActive(value); }
		}

		public Vector3 LocalPosition
		{
			get { return textMesh.transform.localPosition; }
			set { textMesh.transform.localPosition = value; }
		}
	}

	public void OnLMAwake()
	{
		textMeshTemplate = GetComponentInChildren<TextMeshProUGUI>();

		// The list was created with capacity 12 and is still empty here, so this builds exactly
		// twelve entries.
		for (int i = 0; i < pool.Capacity; i++)
		{
			var newText = new StackableText();
			newText.textMesh = Instantiate(textMeshTemplate, textMeshTemplate.transform.parent);
			newText.rectTransform = newText.textMesh.GetComponent<RectTransform>();
			newText.localisedText = newText.textMesh.GetComponent<UILocalisedTMPTextBox>();
			newText.localisedText.OnLMAwake();
			newText.posLSAnim = new AnimValue<Vector3>(newPosLS =>
			{
				newText.LocalPosition = newPosLS;
			});
			newText.alphaAnim = new AnimValue<float>(alpha =>
			{
				newText.textMesh.alpha = alpha;
			});
			newText.IsActive = false;
			pool.Add(newText);
		}

		textMeshTemplate.gameObject.SetActive(false);
	}

	void Update()
	{
		// Iterating backwards lets entries be removed with RemoveAt without skipping any.
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			var text = stack[i];

			AnimValue<Vector3>.Update(text.posLSAnim);
			AnimValue<float>.Update(text.alphaAnim);

			text.lifeTime -= Time.deltaTime;
			// After LIFE_TIME seconds the alpha fades to 0 over ANIM_TIME, and once lifeTime
			// reaches -ANIM_TIME the fade is done and the entry is hidden, which frees it for
			// reuse.
			if (text.lifeTime <= 0f && !text.alphaAnim.IsAnimating)
			{
				text.alphaAnim.Play(0f, ANIM_TIME);
			}

			if (text.lifeTime <= -ANIM_TIME)
			{
				text.IsActive = false;
				stack.RemoveAt(i);
			}
		}
	}

	void OnDestroy()
	{
		for (int i = pool.Count - 1; i >= 0; i--)
		{
			var text = pool[i];
			pool.RemoveAt(i);

			text.rectTransform = null;
			Destroy(text.textMesh);
			text.textMesh = null;
			text.posLSAnim = null;
			text.alphaAnim = null;
		}
		pool.Clear();

		for (int i = stack.Count - 1; i >= 0; i--)
		{
			var text = stack[i];
			stack.RemoveAt(i);
			text.rectTransform = null;
			Destroy(text.textMesh);
			text.textMesh = null;
			text.posLSAnim = null;
			text.alphaAnim = null;
		}
		stack.Clear();
	}

	public void ShowOverheadText(DisplayString text)
	{
		InternalShowOverheadText(text.ToString(), text);
	}

	/// <summary>
	/// Calls to this overload are compiled out unless CS_DEBUG or CS_TESTING is defined.
	/// </summary>
	[System.Diagnostics.Conditional("CS_DEBUG")]
	[System.Diagnostics.Conditional("CS_TESTING")]
	public void ShowOverheadText(string text)
	{
		InternalShowOverheadText(text);
	}

	private void InternalShowOverheadText(string text, DisplayString displayString = null)
	{
		StackableText instance = null;
		foreach (var text2 in pool)
		{
			if (!text2.IsActive)
			{
				instance = text2;
				break;
			}
		}

		// The last stack entry is the oldest; it is pulled out and made transparent at once so it
		// can be reused as the newest.
		if (instance == null)
		{
			Debug.LogWarning("Ran out of Stackable Text instances, starting from the bottom", gameObject);
			instance = stack[stack.Count - 1];
			stack.RemoveAt(stack.Count - 1);
			instance.alphaAnim.Play(0f, 0f);
		}

		// Localised messages change the key on the text box, and the plain text argument is used
		// only when no DisplayString is given.
		if(displayString != null)
		{
			instance.localisedText.DisplayString.ChangeKey(displayString.LocalisationKey);
		}else
		{
			instance.textMesh.SetText(text);
		}
		instance.IsActive = true;
		instance.alphaAnim.Play(0f, 1f, ANIM_TIME);
		instance.lifeTime = LIFE_TIME;

		// The new entry starts one text height below the template's position and slides up into
		// slot 0.
		var startPos = textMeshTemplate.transform.localPosition;
		startPos.y -= instance.rectTransform.sizeDelta.y;
		instance.LocalPosition = startPos;
		stack.Insert(0, instance);

		// Entry i slides to the template position plus i text heights. With a height of 30, slots
		// sit at y, y+30, y+60, and so on, so each new message pushes the older ones up.
		for (int i = 0; i < stack.Count; i++)
		{
			var endPos = textMeshTemplate.transform.localPosition;
			endPos.y += stack[i].rectTransform.sizeDelta.y * i;
			stack[i].posLSAnim.Play(stack[i].LocalPosition, endPos, ANIM_TIME);
		}
	}
}
