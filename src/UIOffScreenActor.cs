/*
 * Places one off-screen marker at a world point, sets its sprite, and turns the arrow while
 * keeping the portrait upright.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIOffScreenActor : MonoBehaviour
{
	[SerializeField]
	private RectTransform arrow;

	[SerializeField]
	private Image portrait;

	private Vector3 rotAxis = new Vector3(0f, 0f, 1f);

	public void UpdateOffscreenActor(Vector3 positionWS, float arrowRotation, Sprite sprite)
	{
		transform.position = positionWS;
		portrait.sprite = sprite;
		// Reset first because Rotate adds to the current rotation.
		arrow.transform.rotation = Quaternion.identity;
		arrow.Rotate(rotAxis, arrowRotation);
		portrait.transform.rotation = Quaternion.identity;
	}
}
