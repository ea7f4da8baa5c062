using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Syvebex.Common;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Util
{
	public const string EMPTY_STRING = "";
	public const float ROOT2_ISH = 1.42f;

	public static readonly Vector3Int MAX_V3I = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue);
	public static readonly Vector3Int MIN_V3I = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);
	public static readonly Vector3Int NULL_V3I = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue);
	public static readonly Vector3 NULL_V3 = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
	public static readonly Vector3 V3_UP_3_QUARTERS = new Vector3(0.0f, 0.75f, 0.0f);

	public static readonly HashSet<Dir> ALL_DIRS = new HashSet<Dir>() {Dir.Up, Dir.Down, Dir.Left, Dir.Right};
	public static V3IComparer V3ICOMPARER = new V3IComparer();

	static readonly Vector3Int UpV3I = new Vector3Int(0, 0, 1);
	static readonly Vector3Int DownV3I = new Vector3Int(0, 0, -1);
	static readonly Vector3Int LeftV3I = new Vector3Int(-1, 0, 0);
	static readonly Vector3Int RightV3I = new Vector3Int(1, 0, 0);

	public static Color ToColor(this CommonGraphic graphic)
		=> CommonGraphics.Inst.GetData(graphic).baseColor;

	public static bool Approximately(this float num, float compare, float accuracy = 0.1f) => num < compare + accuracy && num > compare - accuracy;

	public static void LookAway(this Transform transform, Vector3 position, Vector3 up) => transform.rotation = Quaternion.LookRotation(transform.position - position, up);

	public static void LookAway(this Transform transform, Transform position, Vector3 up) => LookAway(transform, position.position, up);

	public static Vector3Int Plus(this Vector3Int vect, Dir dir)
	{
		switch (dir) {
			case Dir.Up: vect.z++; return vect;
			case Dir.Down: vect.z--; return vect;
			case Dir.Left: vect.x--; return vect;
			case Dir.Right: vect.x++; return vect;
			default: return vect;
		}
	}

	public static Vector3Int Minus(this Vector3Int vect, Dir dir)
	{
		switch (dir) {
			case Dir.Up: vect.z--; return vect;
			case Dir.Down: vect.z++; return vect;
			case Dir.Left: vect.x++; return vect;
			case Dir.Right: vect.x--; return vect;
			default: return vect;
		}
	}

	public static Vector3Int ToVector3Int(this Dir dir)
	{
		switch (dir) {
			case Dir.Up: return UpV3I;
			case Dir.Down: return DownV3I;
			case Dir.Left: return LeftV3I;
			case Dir.Right: return RightV3I;
			default: return NULL_V3I;
		}
	}

	public static Vector3 ToVector3(this Dir dir)
	{
		switch (dir) {
			case Dir.Up: return Vector3.forward;
			case Dir.Down: return Vector3.back;
			case Dir.Left: return Vector3.left;
			case Dir.Right: return Vector3.right;
			default: return Vector3.zero;
		}
	}

	public static Vector3Int Negative(this Vector3Int vect) => new Vector3Int(-vect.x, -vect.y, -vect.z);

	public static Vector3 ToNormalizedVector3(this Vector3Int vect) => ((Vector3)vect).normalized;

	/// <summary>
	///  Returns a direction vector with each component being -1, 0, or 1 based on the sign of ehc eomponent
	/// </summary>
	public static Vector3Int ToNormalDirection(this Vector3Int vect)
	{
		if (vect.x > 0)
			vect.x = 1;
		else if (vect.x < 0)
			vect.x = -1;
		else
			vect.x = 0;

		if (vect.y > 0)
			vect.y = 1;
		else if (vect.y < 0)
			vect.y = -1;
		else
			vect.y = 0;

		if (vect.z > 0)
			vect.z = 1;
		else if (vect.z < 0)
			vect.z = -1;
		else
			vect.z = 0;

		return vect;
	}

	public static Dir GetRelativeDir(this Vector3Int fromForward, Vector3Int toForward)
	{
		Vector3 from = fromForward;
		Vector3 to = toForward;
		float ang = Vector3.SignedAngle(from, to, new Vector3(0, 1, 0));

		if (ang == -90)
			return Dir.Left;
		else if (ang == 90) 
			return Dir.Right;
		else if (ang == 0) 
			return Dir.Up;
		else
			return Dir.Down;
	}

	public static Dir ToDir(this Vector3Int forward)
	{
		Dir ret = Dir.MAX;
		float highestDot = -1f;
		for (int i = 0; i < (int)Dir.MAX; ++i) {
			Dir dir = (Dir)i;
			float dot = Vector3.Dot(forward, dir.ToVector3Int());
			if (dot > highestDot) {
				ret = dir;
				highestDot = dot;
			}
		}
		return ret;
	}

	public static Vector3Int RotateByRelativeDir(this Vector3Int forward, Dir relativeDir)
	{
		Vector3 _forward = forward;
		switch (relativeDir) {
			case Dir.Right: _forward = Quaternion.Euler(0, 90, 0) * _forward; break;
			case Dir.Down: _forward = Quaternion.Euler(0, 180, 0) * _forward; break;
			case Dir.Left: _forward = Quaternion.Euler(0, -90, 0) * _forward; break;
		}
		return _forward.ToVector3Int();
	}

	public static bool IsInCardinalDirection(this Vector3Int vec, Vector3Int other, out Dir outDir)
	{
		outDir = Dir.MAX;
		Vector3 dirV3 = other - vec;
		dirV3 = dirV3.normalized;
		Vector3Int dir = new Vector3Int((int)dirV3.x, (int)dirV3.y, (int)dirV3.z);
		for (int i = 0; i < (int)Dir.MAX; ++i) {
			Dir d = (Dir)i;
			if (dir == d.ToVector3Int()) {
				outDir = d;
				return true;
			}
		}
		return false;
	}

	public static Dir GetClockwise(this Dir dir) => (Dir)(((int)dir + 1) % (int)Dir.MAX);

	public static Dir GetAntiClockwise(this Dir dir) => (Dir)(((int)dir + (int)Dir.MAX - 1) % (int)Dir.MAX);

	public static Dir Opposite(this Dir dir)
	{
		switch (dir) {
			case Dir.Up: return Dir.Down;
			case Dir.Down: return Dir.Up;
			case Dir.Left: return Dir.Right;
			case Dir.Right: return Dir.Left;
			default: return Dir.MAX;
		}
	}

	public static T Last<T>(this List<T> list) => list[list.Count - 1];

	//Consolidated Helper Functions
	public static bool HasAbilityInList(this List<Ability> abilities, int abilityIdentifier)
	{
		foreach (Ability ability in abilities)
		{
			if (ability.AbilityIdentifier == abilityIdentifier)
				return true;
		}

		return false;
	}

	public static bool HasAbilityInList(this List<Ability> abilities, int abilityIdentifier, out Ability returnValue)
	{
		foreach (Ability ability in abilities)
		{
			if (ability.AbilityIdentifier == abilityIdentifier)
			{
				returnValue = ability;
				return true;
			}
		}

		returnValue = null;
		return false;
	}

	public static bool HasNullAbilityInList(this List<Ability> abilities)
	{
		foreach (Ability ability in abilities)
		{
			if (ability == null)
				return true;
		}

		return false;
	}

	public static bool HasAbilityInList(this List<Ability> abilities, Type abilityType)
	{
		foreach (Ability ability in abilities)
		{
			if (ability.GetType() == abilityType)
				return true;
		}

		return false;
	}

	public static bool HasAbilityInList<T>(this List<Ability> abilities, out T returnValue) where T : Ability
	{
		foreach (Ability ability in abilities)
		{
			if (ability.GetType() == typeof(T))
			{
				returnValue = (T)ability;
				return true;
			}
		}

		returnValue = null;
		return false;
	}

	// Event wrappers
	public static void OnTurnStart(this List<Ability> abilities, Team team)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			abilities[i].OnTurnStart(team);
		}
	}

	public static void OnTurnComplete(this List<Ability> abilities, Team team)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			abilities[i].OnTurnComplete(team);
		}
	}

	public static void OnOwnerSelected(this List<Ability> abilities)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			abilities[i].OnOwnerSelected();
		}
	}

	//Returns if an ability has allowed the step or not
	public static bool PreActionStep(this List<Ability> abilities, ActionData action, ActionStep step)
	{
		//Backwards so we can safely remove items
		bool allowStep = true;

		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			if (!abilities[i].PreActionStep(action, step))
				allowStep = false;
		}

		return allowStep;
	}

	//Returns if an ability has allowed the step or not
	public static bool PostActionStep(this List<Ability> abilities, ActionData action, ActionStep step)
	{
		//Backwards so we can safely remove items
		bool allowStep = true;

		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			if (!abilities[i].PostActionStep(action, step))
				allowStep = false;
		}

		return allowStep;
	}

	public static void PostPathAdded(this List<Ability> abilities, ActionData action, ActionStep step)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			abilities[i].PostPathAdded(action, step);
		}
	}

	public static bool CanDamageCoord(this List<Ability> abilities, Vector3Int coord, Actor target)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			if (abilities[i].CanDamageCoord(coord, target))
				return true;
		}

		return false;
	}

	public static bool IsBlockingCoord(this List<Ability> abilities, Vector3Int coord, Actor actor, V3IStep moveContext)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			if (abilities[i].IsBlockingCoord(coord, actor, moveContext))
				return true;
		}

		return false;
	}

	public static void OnUpdateUI(this List<Ability> abilities)
	{
		//Backwards so we can safely remove items
		for (int i = abilities.Count - 1; i >= 0; i--)
		{
			abilities[i].OnUpdateUI();
		}
	}

	public static int Max(int a, int b) => a > b ? a : b;

	public static int Min(int a, int b) => a < b ? a : b;

	public static void SetupNavigationToWrapVertically(this List<UIButton> buttons)
	{
		void AssignUpAndDown(UIButton toButton, UIButton up, UIButton down)
		{
			var nav = UnityEngine.UI.Navigation.defaultNavigation;
			nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
			nav.selectOnUp = up.Selectable;
			nav.selectOnDown = down.Selectable;
			toButton.Navigation = nav;
		}

		if (buttons.Count < 2) {
			Debug.LogError($"Can't wrap {buttons.Count} buttons vertically");
			return;
		}
		
		foreach (var button in buttons)
			button.transform.SetAsLastSibling();

		for (var i = 1; i < buttons.Count - 1; i++)
			AssignUpAndDown(buttons[i], buttons[i-1], buttons[i+1]);

		AssignUpAndDown(buttons[0], buttons[buttons.Count-1], buttons[1]);
		AssignUpAndDown(buttons[buttons.Count-1], buttons[buttons.Count-2], buttons[0]);
	}

	// Assumes rows fill column by column
	public static void SetupNavigationForGrid(this List<UIButton> buttons, int columnCount)
	{
		int FindNextValidButtonIdx(int startIdx) {
			for (var i = startIdx+1; startIdx != i; i++) {
				if (i >= buttons.Count)
					i = 0; // index back to start if we've walked off the end

				if (buttons[i] != null)
					return i;
			}
			
			// Didn't find anything else so loop back. Potential infinite loops here if the input buttons isn't what we want
			return startIdx;
		}

		int FindLastValidButtonIdx(int startIdx) {
			for (var i = startIdx-1; startIdx != i; i--) {
				if (i < 0)
					i = buttons.Count - 1; // index to end if we've walked off the starting side

				if (buttons[i] != null)
					return i;
			}
			
			// Didn't find anything else so loop back. Potential infinite loops here if the input buttons isn't what we want
			return startIdx;
		}

		var curRowIdx = 0;
		for (var i = 0; i < buttons.Count; i++) {
			if (i != 0) {
				if (i % columnCount == 0)
					curRowIdx++;
			}
			
			if (buttons[i] == null)
				continue;

			var nav = buttons[i].Navigation;
			nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;

			var upIdx = i - columnCount;
			if (upIdx < 0 || buttons[upIdx] == null)
			{
				upIdx = FindLastValidButtonIdx((i - (i + 1) % columnCount));
			}
			nav.selectOnUp = buttons[upIdx].Selectable;

			var downIdx = i + columnCount;
			if (downIdx >= buttons.Count || buttons[downIdx] == null)
			{
				downIdx = FindNextValidButtonIdx((i + (columnCount - (i + 1) % columnCount)));
			}
			nav.selectOnDown = buttons[downIdx].Selectable;

			var leftIdx = i - 1;
			if (leftIdx < 0 || buttons[leftIdx] == null)
			{
				leftIdx = FindLastValidButtonIdx(leftIdx);
			}
			nav.selectOnLeft = buttons[leftIdx].Selectable;

			var rightIdx = i + 1;
			if (rightIdx >= buttons.Count || buttons[rightIdx] == null)
			{
				rightIdx = FindNextValidButtonIdx(rightIdx);
			}
			nav.selectOnRight = buttons[rightIdx].Selectable;

			buttons[i].Navigation = nav;
		}
	}

	public static List<Vector3Int> FindCoordsOnPerimeter(this Dictionary<Vector3Int, CoordTargetInfo> area)
	{
		List<Vector3Int> results = new List<Vector3Int>();
		foreach (KeyValuePair<Vector3Int, CoordTargetInfo> kvp in area)
		{
			if (kvp.Value.isPerimeter)
				results.Add(kvp.Key);
		}
		return results;
	}

	public static bool IsFriend(this Team me, Team other)
	{
		bool meIsPlayer = (me & Team.Player) != 0;
		bool otherIsPlayer = (other & Team.Player) != 0;
		bool playersAreFriends = meIsPlayer && otherIsPlayer;
		if(playersAreFriends) {
			return true;
		}
		
		bool meIsComputer = (me & Team.Computer) != 0;
		bool otherIsComputer = (other & Team.Computer) != 0;
		bool computersAreFriends = meIsComputer && otherIsComputer;
		if(computersAreFriends) {
			return true;
		}
		return false;
	}

	public static void PopulateList<T>(this List<T> list, T template, Transform parent, int count, bool clearList = true, bool includeTemplate = true)
		where T : Object
	{
		if (clearList)
			list.Clear();
		
		if (includeTemplate)
			list.Add(template);
		
		for (var i = includeTemplate ? 1 : 0; i < count; ++i)
			list.Add(Object.Instantiate(template, parent));
	}

	public static void PopulateListWithPanels<T>(this List<T> list, T template, Transform parent, int count, bool clearList = true, bool includeTemplate = true)
		where T : UIPanel
	{
		if (clearList)
			list.Clear();
		
		if (includeTemplate) {
			template.OnLMAwake(); // Not bothering generic way at the moment
			list.Add(template);
		}

		for (var i = includeTemplate ? 1 : 0; i < count; ++i) {
			T instance = Object.Instantiate(template, parent);
			instance.OnLMAwake();
			list.Add(instance);
		}
	}

	public static void PopulateListWithButtons<T>(this List<T> list, T template, Transform parent, int count, bool clearList = true, bool includeTemplate = true)
		where T : UIButton
	{
		if (clearList)
			list.Clear();
		
		if (includeTemplate) {
			template.OnLMAwake(); // Not bothering generic way at the moment
			list.Add(template);
		}

		for (var i = includeTemplate ? 1 : 0; i < count; ++i) {
			T instance = Object.Instantiate(template, parent);
			instance.OnLMAwake();
			list.Add(instance);
		}
	}

	//Cross-class utility
	public static RectTransformData GetRectTransformData(this RectTransform rectTransform)
	{
		RectTransformData targetRect = new RectTransformData();

		targetRect.rectTransform = rectTransform;
		targetRect.anchoredPos = rectTransform.anchoredPosition;
		targetRect.sizeDelta = rectTransform.sizeDelta;

		return targetRect;
	}

	public static string SplitCapitals(this string str) => Regex.Replace(str, "([a-z])([A-Z])", "$1 $2");

	public static string ListToBulletPoints(List<string> list)
	{
		string result = EMPTY_STRING;
		for (int i = 0; i < list.Count; i++)
		{
			string str = list[i];
			result += " - " + str + (i != list.Count - 1 ? "\n\n" : ""); //Next lines for each point except last one
		}

		return result;
	}

	public static bool IsMultiplayerTeamMember(this PoolableActorType actorType)
	{
		switch (actorType) {
			case PoolableActorType.MultiplayerMember1A:
			case PoolableActorType.MultiplayerMember1B:
			case PoolableActorType.MultiplayerMember2A:
			case PoolableActorType.MultiplayerMember2B:
			case PoolableActorType.MultiplayerMember3A:
			case PoolableActorType.MultiplayerMember3B:
				return true;
			default:
				return false;
		}
	}

	public static bool TryCastToDialogueRole(this PoolableActorType actorType, out DialogueRole role)
	{
		switch (actorType) {
			case PoolableActorType.Role1:
				role = DialogueRole.Role1;
				return true;
			case PoolableActorType.Role2:
				role = DialogueRole.Role2;
				return true;
			case PoolableActorType.Role3:
				role = DialogueRole.Role3;
				return true;
			default:
				role = DialogueRole.Role1;
				return false;
		}
	}

	public static bool TryFindLocObj(this List<LocalisationObject> locObjs, string keyStr, out LocalisationObject foundLocObj, bool contains = false)
	{
		foreach (var locObj in locObjs) {
			if (locObj.keyStr == keyStr || (contains && locObj.keyStr.Contains(keyStr))) {
				foundLocObj = locObj;
				return true;
			}
		}

		foundLocObj = default;
		return false;
	}
	public static bool TryFindLocObj(this List<LocalisationObject> locObjs, int key, out LocalisationObject foundLocObj)
	{
		foreach (var locObj in locObjs) {
			if (locObj.key == key) {
				foundLocObj = locObj;
				return true;
			}
		}

		foundLocObj = default;
		return false;
	}

	public static void ConditionalDebugLog(object message, Object context = null)
	{
	}
	public static void ConditionalDebugLogException(Exception e, Object context = null)
	{
	}

	public static bool Is<T>(this T me, T other) where T : Enum => (Convert.ToInt32(me) & Convert.ToInt32(other)) != 0;

	public static bool IsArcade(this GameMode me)
	{
		switch (me) {
			case GameMode.CaptureTheFlag:
			case GameMode.Cube:
			case GameMode.DecepticonGrudge:
			case GameMode.EnergonCapture:
			case GameMode.Horde:
			case GameMode.Timed:
				return true;
			default:
				return false;
		}
	}

	//Used to keep decel and accel from leaking into a different node
	public static Vector3 ClampVelocityToNode(Vector3 currentPos, Vector3 dir)
	{
		Node node = GM.Inst.Grid.GetNearestNode(currentPos);

		if (node != null)
		{
			float magnitude = dir.magnitude;

			Vector3 nodeCenter = node.Coord;
			float nodeSize = 0.71f;

			Vector3 pos = currentPos + dir;
			pos.x = Mathf.Clamp(pos.x, nodeCenter.x - nodeSize, nodeCenter.x + nodeSize);
			pos.z = Mathf.Clamp(pos.z, nodeCenter.z - nodeSize, nodeCenter.z + nodeSize);

			dir = pos - currentPos;
			
			dir = dir.normalized * magnitude; //Maintain original magnitude

			Vector3 goalPos = currentPos + dir;
			goalPos.x = Mathf.Clamp(goalPos.x, nodeCenter.x - nodeSize, nodeCenter.x + nodeSize);
			goalPos.z = Mathf.Clamp(goalPos.z, nodeCenter.z - nodeSize, nodeCenter.z + nodeSize);
			return goalPos;
		}

		return currentPos;
	}

	public static void GenerateEnum(string pathFromScripts, string enumName, string[] values)
	{
		List<string> lines = new List<string>();
		lines.Add("// ----------------------------------------- //");
		lines.Add("// === AUTO-GENERATED ENUM, DO NOT EDIT ===  //");
		lines.Add("// ----------------------------------------- //");
		lines.Add($"public enum {enumName}");
		lines.Add("{");
		lines.Add("None = -1,");
		foreach (var v in values)
			lines.Add($"{v} = {v.GetHashCode()},");
		lines.Add("}");

		var path = Application.dataPath + "/_GameAssets/Scripts/" + pathFromScripts;
		if (System.IO.File.Exists(path)) {
			System.IO.File.WriteAllLines(path, lines.ToArray());
			ConditionalDebugLog($"Create Enum {enumName} with {values.Length} entries at {path}");
			return;
		}

		System.IO.File.Create(path).Dispose();
		System.IO.File.WriteAllLines(path, lines.ToArray());
		ConditionalDebugLog($"Created Enum {enumName} with {values.Length} entries at {path}");
	}

	public static bool TryGetTransformFromPath(this UnityEngine.SceneManagement.Scene scene, string path, out Transform transform)
	{
		var pathNames = path.Split('/');
		transform = null;
		if (pathNames == null || pathNames.Length == 0)
			return false;

		// First name is always the root object, so cycle through them to find it
		foreach (var obj in scene.GetRootGameObjects()) {
			if (obj.name == pathNames[0]) {
				transform = obj.transform;
				break;
			}
		}
		
		if (transform == null)
			return false;

		// Iterate the transform hierarchy until we find the transform requested by the path
		for (var i = 1; i < pathNames.Length; ++i) {
			transform = transform.Find(pathNames[i]);
			if (transform == null)
				return false;
		}
		
		return true;
	}

	public static bool Contains(this ICollection<AttackGoal.InvalidActor> @this, Actor actor, Ability ability)
	{
		AttackGoal.InvalidActor invalid = new AttackGoal.InvalidActor() { actor = actor, ability = ability, direction = Vector3Int.zero };
		return @this.Contains(invalid);
	}

	public static bool Contains(this ICollection<AttackGoal.InvalidActor> @this, Actor actor, Vector3Int direction)
	{
		AttackGoal.InvalidActor invalid = new AttackGoal.InvalidActor() { actor = actor, ability = null, direction = direction };
		return @this.Contains(invalid);
	}

	public static void SetupRoutineRunner()
	{
		if(Routine.Host == null)
		{
			GameObject runnerObj = new GameObject("RoutineRunner");
			RoutineRunner runner = runnerObj.AddComponent<RoutineRunner>();
			GameObject.DontDestroyOnLoad(runnerObj);
			Routine.AssignHost(runner);
		}
	}
}

public static class JsonHelper
{
	[Serializable]
	private class JsonWrapper<T> { public T[] Items; }

	public static T[] FromJson<T>(string json) => UnityEngine.JsonUtility.FromJson<JsonWrapper<T>>(json).Items;

	public static string ToJson<T>(T[] array, bool prettyPrint = false) => JsonUtility.ToJson(new JsonWrapper<T>() { Items = array }, prettyPrint);

	public static string ToJson<T>(List<T> list, bool prettyPrint = false) => JsonUtility.ToJson(new JsonWrapper<T>() { Items = list.ToArray() }, prettyPrint);
}

public class EnumFlagsAttribute : PropertyAttribute { }
