/// <summary>
/// Actor classes, five base and three Named variants; MAX equals 8.
/// </summary>
public enum ActorClass {
	Brawler = 0,
	Scout = 1,
	Support = 2,
	Commander = 3,
	Seeker = 4,
	Named_Brawler = 5,
	Named_Scout = 6,
	Named_Seeker = 7,
	MAX
}
