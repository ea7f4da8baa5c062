/// <summary>
/// Achievement codes kept as string constants, where each constant's name is its value in capitals.
/// Because they are const fields, the strings are copied into the code that reads them, so changing
/// a value means rebuilding that code.
/// </summary>
public static class AchievementInformation {
	/// <summary>
	/// One code for each completed act, from the first to the fourth.
	/// </summary>
	public const string COMPLETEACT1 = "CompleteAct1";
	public const string COMPLETEACT2 = "CompleteAct2";
	public const string COMPLETEACT3 = "CompleteAct3";
	public const string COMPLETEACT4 = "CompleteAct4";
	/// <summary>
	/// One code for each difficulty completed: easy, medium and hard.
	/// </summary>
	public const string EASYCOMPLETE = "EasyComplete";
	public const string MEDIUMCOMPLETE = "MediumComplete";
	public const string HARDCOMPLETE = "HardComplete";
	public const string ENEMYINTOENEMY = "EnemyIntoEnemy";
	public const string THROWBACKTHURSDAY = "ThrowbackThursday";
	public const string SHOVEINTODESTINATION = "ShoveIntoDestination";
	public const string ULTIMATES50 = "Ultimates50";
	public const string HOTDOGSTANDS = "HotDogStands";
	public const string ARCEEHEALWHEELJACK = "ArceeHealWheeljack";
	public const string WHEELJACKHEALARCEE = "WheeljackHealArcee";
	public const string MEGATRONDAMAGEM8 = "MegatronDamageM8";
	public const string ENERGONCONTAINERTEAM = "EnergonContainerTeam";
	public const string SHOVEDINTOSTORM = "ShovedIntoStorm";
	public const string EXPLODEAUTOBOTANDDECEPTICON = "ExplodeAutobotAndDecepticon";
	public const string HEAL1HPALLY = "Heal1HPAlly";
	public const string ARCEEBLACKHOLE = "ArceeBlackHole";
}
