// Stand-in for the Unity engine (UnityEngine): Instantiate's copying (GameObject trees, ScriptableObjects, other assets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Tuple<Vector3, Quaternion> placement)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject || original is Component)
            {
                return CloneGameObject(original, parent, worldSpace, placement);
            }
            Object clone;
            if (original is ScriptableObject)
            {
                clone = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, clone, new Dictionary<Object, Object>(), 0);
            }
            else
            {
                // Objects that are neither GameObjects, components nor ScriptableObjects get a
                // shallow memberwise copy here, so their reference fields point at the same
                // objects as the original's; Unity gives an independent copy.
                clone = (Object)MemberwiseCloneOf(original);
                clone.m_InstanceID = Object.NextId();
                clone.m_DestroyPending = false;
            }
            clone.name = original.name + "(Clone)";
            if (clone is ScriptableObject so)
            {
                Engine.OnScriptableObjectCreated(so);
            }
            return clone;
        }

        private static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object MemberwiseCloneOf(object value)
        {
            return s_MemberwiseClone.Invoke(value, null);
        }

        private static Object CloneGameObject(Object original, Transform parent, bool worldSpace, Tuple<Vector3, Quaternion> placement)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<GameObject> clones = new List<GameObject>();
            GameObject clone = CloneTree(source, map, clones);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map, 0);
                    if (pair.Key is Behaviour sourceBehaviour)
                    {
                        ((Behaviour)pair.Value).m_Enabled = sourceBehaviour.m_Enabled;
                    }
                }
            }
            clone.name = source.name + "(Clone)";
            Engine.BeginLoading();
            try
            {
                foreach (GameObject go in clones)
                {
                    Engine.RegisterClone(go);
                }
                Transform t = clone.m_Transform;
                if (parent != null)
                {
                    t.m_Parent = parent;
                    parent.m_Children.Add(t);
                }
                else
                {
                    SceneManagement.SceneManager.AddRoot(clone, clone.m_IsAsset ? null : SceneManagement.SceneManager.SceneForNewObject());
                }
                if (placement != null)
                {
                    t.position = placement.Item1;
                    t.rotation = placement.Item2;
                }
                else if (worldSpace || parent == null && source.m_Transform.m_Parent != null)
                {
                    t.position = source.m_Transform.position;
                    t.rotation = source.m_Transform.rotation;
                }
                Engine.RefreshActive(clone);
            }
            finally
            {
                Engine.EndLoading();
            }
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<GameObject> clones)
        {
            GameObject clone = new GameObject(source.name, source.m_Transform.GetType(), Engine.BuildingPrefab);
            clones.Add(clone);
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            map[source] = clone;
            Transform from = source.m_Transform;
            Transform to = clone.m_Transform;
            map[from] = to;
            to.m_LocalPosition = from.m_LocalPosition;
            to.m_LocalRotation = from.m_LocalRotation;
            to.m_LocalScale = from.m_LocalScale;
            if (from is RectTransform fromRect)
            {
                RectTransform toRect = (RectTransform)to;
                toRect.pivot = fromRect.pivot;
                toRect.sizeDelta = fromRect.sizeDelta;
            }
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed)
                {
                    continue;
                }
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.m_GameObject = clone;
                clone.m_Components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in from.m_Children)
            {
                GameObject childClone = CloneTree(child.m_GameObject, map, clones);
                childClone.m_Transform.m_Parent = to;
                to.m_Children.Add(childClone.m_Transform);
            }
            return clone;
        }

        // Engine-side state (ids, lifecycle flags, hierarchy) is never copied; Instantiate sets it itself.
        private static bool IsCoreType(Type type)
        {
            return type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)
                || type == typeof(ScriptableObject) || type == typeof(Transform) || type == typeof(RectTransform) || type == typeof(GameObject);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] fields;
            if (s_Fields.TryGetValue(type, out fields))
            {
                return fields;
            }
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && !IsCoreType(t); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in t.GetFields(InstanceFields))
                {
                    if (NotSerialized(field) || field.IsInitOnly && !engineType)
                    {
                        continue;
                    }
                    if (engineType || IsSerialized(field))
                    {
                        list.Add(field);
                    }
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        internal static bool NotSerialized(FieldInfo field)
        {
            return field.IsDefined(typeof(NonSerializedAttribute), false);
        }

        // Unity's rule: public or [SerializeField] fields of a type it can serialize.
        internal static bool IsSerialized(FieldInfo field)
        {
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false))
            {
                return false;
            }
            return IsSerializableType(field.FieldType);
        }

        internal static bool IsSerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            // Arrays of arrays, and lists of arrays or lists, count as serializable here through
            // the recursion; Unity's serializer skips such nested collections.
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType());
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(type.GetGenericArguments()[0]);
            }
            if (type.Assembly == typeof(object).Assembly || type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            return type.Assembly == typeof(Object).Assembly || type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in FieldsOf(from.GetType()))
            {
                field.SetValue(to, CopyValue(field.GetValue(from), map, depth));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a serializable class type stays null in the clone; Unity's
            // serializer fills such a field with a new instance.
            if (value == null)
            {
                return null;
            }
            Object obj = value as Object;
            if (obj is not null)
            {
                Object mapped;
                return map.TryGetValue(obj, out mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || depth > 10)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1));
                }
                return list;
            }
            if (!IsSerializableType(type))
            {
                return value;
            }
            object clone = type.IsValueType ? value : CreateBlank(type);
            if (type.IsValueType)
            {
                clone = MemberwiseCloneOf(value);
            }
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }

        private static object CreateBlank(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
