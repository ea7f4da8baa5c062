/*
 * Holds a Minor or Major detail level plus focus and enabled flags.
 */
using UnityEngine;

public class DetailStub : MonoBehaviour
{
	public enum Detail
	{
		Minor,
		Major
	}

	public Detail detail;
	public bool inFocus = true;
	public bool detailEnabled = true;

}
