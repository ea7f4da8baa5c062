/*
 * Deactivates its own GameObject on Awake; requires a Text component.
 */
using TMPro;
using NaughtyAttributes;
using UnityEngine.UI;
using UnityEngine;

[RequireComponent(typeof(Text))]
public class FPS : MonoBehaviour
{
	void Awake()
	{
		gameObject.SetActive(false);
	}
}
