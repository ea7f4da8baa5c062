/// <summary>
/// Lists cutscene emotions with explicit values from 0 to 15, so MAX, declared without a value,
/// comes to 16.
/// </summary>
public enum CutsceneEmotion
{
	Neutral = 0,
	Happy = 1,
	Sad = 2,
	Smug = 3,
	Scared = 4,
	Menacing = 5,
	Shocked = 6,
	Angry = 7,
	Excited = 8,
	Suave = 9,
	Surprised = 10,
	Embarrassed = 11,
	Perplexed = 12,
	Stern = 13,
	DinoAngry = 14,
	DinoHappy = 15,
	MAX
}
