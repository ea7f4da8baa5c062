/*
 * Declares a static relative folder path on the partial AnimationSet asset type.
 */
using UnityEngine;

public partial class AnimationSet : ScriptableObject
{
	static string folderPath = "Logs/AnimationSets/";
}
