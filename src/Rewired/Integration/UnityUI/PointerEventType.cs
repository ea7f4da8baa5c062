/*
 * Distinguishes mouse pointer events (0) from touch pointer events (1).
 */
namespace Rewired.Integration.UnityUI
{
	public enum PointerEventType
	{
		Mouse = 0,
		Touch = 1
	}
}
