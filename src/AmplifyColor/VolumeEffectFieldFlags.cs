/*
 * Stores a field's name, full type name and blend flag, taken either from reflection data or from
 * a VolumeEffectField.
 */
using System;
using System.Reflection;

namespace AmplifyColor
{
	[Serializable]
	public class VolumeEffectFieldFlags
	{
		public string fieldName;
		public string fieldType;
		public bool blendFlag;

		public VolumeEffectFieldFlags( FieldInfo pi )
		{
			fieldName = pi.Name;
			fieldType = pi.FieldType.FullName;
		}

		public VolumeEffectFieldFlags( VolumeEffectField field )
		{
			fieldName = field.fieldName;
			fieldType = field.fieldType;
			// Only this constructor sets the flag; the reflection constructor leaves it false.
			blendFlag = true;
		}
	}
}
