using UnityEngine;

// Spin a game object at an angular velocity while active //
public class SpinGO : MonoBehaviour
{
	[SerializeField] private Vector3 angularVelocity;

	/// <summary>
	/// Scaled by deltaTime, so angularVelocity is measured in degrees per second.
	/// </summary>
	private void Update()
	{
		transform.Rotate(angularVelocity * Time.deltaTime);
	}
}
