/// <summary>
/// Actor shader effects; NONE is 0, Weaken is 1 and MAX is 2.
/// </summary>
public enum ActorShaderEffect {
	NONE,
	Weaken,
	MAX
}
