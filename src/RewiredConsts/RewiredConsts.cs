/*
 * Integer ids for input actions, action categories and players, with attributes giving each action
 * and player id a category name and a readable label. Callers pass these ints instead of literal
 * numbers when they ask the input system about an action or player. Because the ids are const,
 * their values are copied into every assembly that references them at compile time, so changing
 * one means recompiling those callers.
 */
namespace RewiredConsts
{
	/// <summary>
	/// Thirty-eight action ids. The values are not in declaration order and skip 4, 5, 16, 20, 24
	/// and 26, so the highest id, 43, is not a count. The compiler does not reject two constants
	/// that share a value, so each new id must be checked for uniqueness by hand.
	/// </summary>
	public static class Action
	{
		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Selection Button")]
		public const int SelectWorld = 0;

		/// <summary>
		/// Declared next to SelectWorld but numbered 35, so where an id sits in this file says
		/// nothing about its numeric order.
		/// </summary>
		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Selection from a none input source (like the HUD)")]
		public const int SelectExternal = 35;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Undo Button")]
		public const int Undo = 1;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Previous Action")]
		public const int PreviousAction = 2;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Next Action")]
		public const int NextAction = 3;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Previous Actor")]
		public const int PreviousActor = 6;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Next Actor")]
		public const int NextActor = 7;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Pause")]
		public const int Pause = 8;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "End Turn")]
		public const int EndTurn = 9;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Reset Camera")]
		public const int ResetCam = 10;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Toggle Debug")]
		public const int ToggleDebug = 11;

		/// <summary>
		/// The selection, camera and UI navigation axes come as X/Y pairs. Their ids are adjacent
		/// for selection (12, 13) and camera (14, 15) but not for the mouse camera axes (25, 27) or
		/// UI navigation (19, 21), so a Y id cannot be computed as the X id plus one.
		/// </summary>
		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Selection Axis X")]
		public const int SelectAxisX = 12;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Selection Axis Y")]
		public const int SelectAxisY = 13;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Camera Axis X")]
		public const int CameraAxisX = 14;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Camera Axis X on Mouse")]
		public const int CameraAxisMouseX = 25;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Camera Axis Y")]
		public const int CameraAxisY = 15;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Camera Axis Y on Mouse")]
		public const int CameraAxisMouseY = 27;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Debug Save")]
		public const int DebugSave = 22;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Ability Info")]
		public const int Info = 23;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Allow mouse camera rotation")]
		public const int EnableMouseRotate = 28;

		/// <summary>
		/// The six ability selectors run without gaps from 29 to 34, so AbilitySelect1 + (n - 1)
		/// gives the nth one; for example, n = 4 yields 32.
		/// </summary>
		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Select Ability 1")]
		public const int AbilitySelect1 = 29;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Select Ability 2")]
		public const int AbilitySelect2 = 30;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Select Ability 3")]
		public const int AbilitySelect3 = 31;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Select Ability 4")]
		public const int AbilitySelect4 = 32;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Select Ability 5")]
		public const int AbilitySelect5 = 33;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Select Ability 6")]
		public const int AbilitySelect6 = 34;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "Select UI")]
		public const int UISelect = 17;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "Go to previous Menu State")]
		public const int UIBack = 18;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "Navigate UI in X axis")]
		public const int UISelectAxisX = 19;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "Navigate UI in Y axis")]
		public const int UISelectAxisY = 21;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "UI Tab Left")]
		public const int UITabLeft = 36;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "UI Tab Right")]
		public const int UITabRight = 37;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "UI and Menu Navigation Actions", friendlyName = "Change User")]
		public const int UIChangeUser = 38;

		/// <summary>
		/// Its attribute gives the game category even though it is declared among the UI actions.
		/// </summary>
		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Game Input Actions", friendlyName = "Fast Forward")]
		public const int FastForward = 39;

		/// <summary>
		/// The four debug camera actions take the last ids, 40 to 43.
		/// </summary>
		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Debug Camera Actions", friendlyName = "Camera Speed Down")]
		public const int CameraSpeedDown = 40;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Debug Camera Actions", friendlyName = "Camera Speed Up")]
		public const int CameraSpeedUp = 41;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Debug Camera Actions", friendlyName = "Camera Backward")]
		public const int CameraBackward = 42;

		[Rewired.Dev.ActionIdFieldInfo(categoryName = "Debug Camera Actions", friendlyName = "Camera Forward")]
		public const int CameraForward = 43;
	}

	/// <summary>
	/// Category ids 0 to 2. The category names in the action attributes above are strings, and no
	/// code here ties them to these values.
	/// </summary>
	public static class Category
	{
		public const int Default = 0;
		public const int Game = 1;
		public const int UI = 2;
	}

	public static class Player
	{
		/// <summary>
		/// System uses 9999999, far outside the 0 and 1 given to the two regular players, so it
		/// cannot collide with them.
		/// </summary>
		[Rewired.Dev.PlayerIdFieldInfo(friendlyName = "System")]
		public const int System = 9999999;

		[Rewired.Dev.PlayerIdFieldInfo(friendlyName = "The main player.")]
		public const int Player_1 = 0;

		[Rewired.Dev.PlayerIdFieldInfo(friendlyName = "The second player.")]
		public const int Player_2 = 1;
	}
}
