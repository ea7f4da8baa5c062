/*
 * Serializable pairing of an achievement code with an icon and three integer localisation keys.
 */
using System;
using UnityEngine;

[Serializable]
public struct AchievementLocData {
	public string achCode;
	public Sprite icon;
	[LocalisationKey]
	public int nameKey;
	[LocalisationKey]
	public int descKey;
	[LocalisationKey]
	public int compKey;
}
