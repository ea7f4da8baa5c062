using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
/// <summary>
/// Marks a method as an Action Animation, and regenerates the AAnim enum and lookup from all marked methods.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ActionAnimAttribute : Attribute
{
	public ActionAnimAttribute()
	{
	}

	public static void RegenerateActionAnimEnum()
	{
		//	Find the methods with the custom attribute - assign them to currentAnimMethods list

		var currentAnimMethods = Assembly
		.GetExecutingAssembly()
		.GetTypes()
		.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
			.Where(methodInfo => methodInfo.GetCustomAttributes(typeof(ActionAnimAttribute), true).Length > 0),
			(type, method) => type.FullName + ":" + method.Name)
		.Distinct().ToList();

		Util.ConditionalDebugLog("Found AAnims:");
		foreach (var entry in currentAnimMethods)
			Util.ConditionalDebugLog(entry);

		//	Load Enum + Values - map lists
		AAnim[] currentEnums = (AAnim[])Enum.GetValues(typeof(AAnim));
		var savedEnumValue = currentEnums.Select(x => (int)x).ToList();
		var savedEnumName = currentEnums.Select(x => x.ToString()).ToList();
		var enumNameToValue = new Dictionary<string, int>();

		//	Generate new associations
		foreach (string key in currentAnimMethods)
		{
			string methodKey = key.Split(':')[1];
			int index = savedEnumName.IndexOf(methodKey);

			if (savedEnumName.IndexOf(methodKey) > -1)
				enumNameToValue.Add(methodKey, savedEnumValue[index]);
		}

		//	 next start index - replacement index
		int autoReplacementIndex = 0;
		while (savedEnumValue.Contains(autoReplacementIndex))
		{
			autoReplacementIndex++;
		}

		//	Write new enum file

		//	Setup Output lines
		List<string> outputLines = new List<string>();
		outputLines.Add("// ----------------------------------------- //");
		outputLines.Add("// === AUTO-GENERATED CLASS, DO NOT EDIT === //");
		outputLines.Add("// ----------------------------------------- //");
		outputLines.Add("using System.Collections.Generic;");
		outputLines.Add("public enum AAnim");
		outputLines.Add("{");

		foreach (string key in currentAnimMethods)
		{
			var keyName = key.Split(':')[1];

			int value = 0;
			if (!enumNameToValue.TryGetValue(keyName, out value))
			{
				value = autoReplacementIndex;
				savedEnumValue.Add(autoReplacementIndex);

				autoReplacementIndex = 0;
				while (savedEnumValue.Contains(autoReplacementIndex))
				{
					autoReplacementIndex++;
				}
			}
			outputLines.Add(keyName + "=" + value + ",");
		}

		outputLines.Add("}");
		outputLines.Add("public static class AAnimRef");
		outputLines.Add("{");
		outputLines.Add("public static Dictionary<AAnim, AAnims.IEnumActionStep> actionAnimMethods = new Dictionary<AAnim, AAnims.IEnumActionStep>();");
		outputLines.Add("public static void PopulateActionAnimMethods()");
		outputLines.Add("{");

		foreach (string key in currentAnimMethods)
		{
			var methodSplit = key.Split(':');
			outputLines.Add("actionAnimMethods.Add(AAnim." + methodSplit[1] + ", " + methodSplit[0] + "." + methodSplit[1] + ");");
		}

		outputLines.Add("}"); // End of method
		outputLines.Add("public static AAnims.IEnumActionStep GetAnimRef(AAnim anim)");
		outputLines.Add("{");
		outputLines.Add("return actionAnimMethods[anim];");
		outputLines.Add("}");
		outputLines.Add("}");

		string outPath = Application.dataPath + @"/_GameAssets/Scripts/AnimFX/ActionAnims/AAnimsRef.cs";
		File.WriteAllLines(outPath, outputLines.ToArray());
		Util.ConditionalDebugLog("Wrote " + outPath);
	}
}
