/*
 * Builds engine objects in code and gives their serialized fields the values a scene or asset load
 * would, all by reflection. Asset, Item and Add create an object, run Fill to replace null
 * strings, one-dimensional arrays, lists and serializable data with empty instances, and apply
 * name/value pairs. Add also runs Wire on each newly added game component, which gives every
 * still-empty object reference slot a value. It then gives selectables an image and texts the
 * shared Font, so Font must be set before Add for texts to get one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// The host's stand-in for the engine's scene and asset files: objects are made in code, and their
// serialized fields get values the way the engine's loader gives them (by reflection).
public static class Build
{
    /// <summary>
    /// DeclaredOnly makes each GetField call see one class only; the loops walk BaseType themselves
    /// so private fields declared in base classes are still found.
    /// </summary>
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Limits how many nested levels of new child objects Wire may create for missing references;
    /// past it a missing reference stays null, which ends chains such as two types that reference
    /// each other.
    /// </summary>
    private const int MaxWireDepth = 4;

    // The font every text is given (the language data lists it).
    public static TMP_FontAsset Font;

    // Sets a (usually private, [SerializeField]) field, as the engine does when it loads a scene.
    public static void Set(object obj, string field, object value)
    {
        // Starts at the runtime type and goes up; the first class declaring the name wins, so a
        // field a derived class redeclares is set there and the base's is left alone.
        for (Type type = obj.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, InstanceFields);
            if (info != null)
            {
                info.SetValue(obj, value);
                return;
            }
        }
        // Reached when no class in the hierarchy declares the field, so a misspelled name fails at
        // once.
        throw new MissingFieldException(obj.GetType().Name, field);
    }

    public static T Get<T>(object obj, string field)
    {
        for (Type type = obj.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, InstanceFields);
            if (info != null)
            {
                // The cast throws if the stored value is not a T.
                return (T)info.GetValue(obj);
            }
        }
        throw new MissingFieldException(obj.GetType().Name, field);
    }

    // A data asset as the engine loads it: serialized lists, arrays, strings and nested data never
    // null; fields are name/value pairs; OnValidate has run.
    public static T Asset<T>(string name = null, params object[] fields) where T : ScriptableObject
    {
        T asset = ScriptableObject.CreateInstance<T>();
        asset.name = name ?? typeof(T).Name;
        Fill(asset, 0);
        // Pairs are applied after Fill, so given values replace the empty defaults; a pair with a
        // null value leaves that field null.
        SetFields(asset, fields);
        // The editor's check that shaped the saved asset (lists sized to their enums, labels).
        MethodInfo validate = typeof(T).GetMethod("OnValidate", InstanceFields & ~BindingFlags.DeclaredOnly);
        if (validate != null)
        {
            validate.Invoke(asset, null);
        }
        return asset;
    }

    // Appends an element (name/value pairs) to a serialized list or array field of owner.
    public static object Item(object owner, string listField, params object[] fields)
    {
        object list = Get<object>(owner, listField);
        Type type = list.GetType();
        // The field must hold an array or a generic list, whose element type is taken from the
        // first generic argument.
        Type itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
        // Passing true allows a non-public parameterless constructor; the element is filled at
        // depth 1.
        object item = Activator.CreateInstance(itemType, true);
        Fill(item, 1);
        SetFields(item, fields);
        if (list is Array array)
        {
            // Arrays cannot grow, so a copy one longer is stored back; a 2-element array becomes 3
            // with the new item at index 2, while a list is appended in place.
            Array grown = Array.CreateInstance(itemType, array.Length + 1);
            array.CopyTo(grown, 0);
            grown.SetValue(item, array.Length);
            Set(owner, listField, grown);
        }
        else
        {
            ((IList)list).Add(item);
        }
        return item;
    }

    private static HashSet<string> SetFields(object obj, object[] fields)
    {
        HashSet<string> none = new HashSet<string>();
        // Reads pairs two at a time, ignoring a trailing name without a value; the returned set
        // names fields given null, which Wire then leaves empty.
        for (int i = 0; i + 1 < fields.Length; i += 2)
        {
            Set(obj, (string)fields[i], fields[i + 1]);
            if (fields[i + 1] == null)
            {
                none.Add((string)fields[i]);
            }
        }
        return none;
    }

    public static GameObject Go(string name, Transform parent = null, bool ui = true)
    {
        // A UI object gets a RectTransform in place of a plain Transform; SetParent with false
        // keeps local position, rotation and scale.
        GameObject go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }
        return go;
    }

    // A component as a scene or prefab holds it: the given fields (name/value pairs; a null value
    // leaves that slot empty), data filled, and each other empty object reference slot given an
    // object of its type (an engine component of itself, a game component of an ancestor, else a
    // new child).
    public static T Add<T>(GameObject go, params object[] fields) where T : Component
    {
        return (T)Add(go, typeof(T), 0, fields);
    }

    public static Component Add(GameObject go, Type type, params object[] fields)
    {
        return Add(go, type, 0, fields);
    }

    public static T Child<T>(Transform parent, string name = null, params object[] fields) where T : Component
    {
        return (T)Add(Go(name ?? typeof(T).Name, parent), typeof(T), 0, fields);
    }

    private static Component Add(GameObject go, Type type, int depth, object[] fields)
    {
        // The snapshot lets the loop find components that were just added, including ones pulled
        // in as requirements; a component already on go is reused but neither filled nor wired
        // again.
        List<Component> before = new List<Component>(go.GetComponents<Component>());
        Component component = go.GetComponent(type) ?? go.AddComponent(type);
        HashSet<string> none = SetFields(component, fields);
        // The component and the ones it required.
        foreach (Component added in go.GetComponents<Component>())
        {
            if (!before.Contains(added) && IsGameType(added.GetType()))
            {
                Fill(added, 0);
                // Only the requested component honours the null names; its required companions get
                // an empty set.
                Wire(added, depth, added == component ? none : new HashSet<string>());
            }
        }
        // A button as the engine's menu makes it: with an image to draw it.
        foreach (Selectable selectable in go.GetComponents<Selectable>())
        {
            if (selectable.targetGraphic == null)
            {
                // An Image already on the object is reused before one is added.
                selectable.targetGraphic = go.GetComponent<Image>() ?? go.AddComponent<Image>();
            }
        }
        foreach (TMP_Text text in go.GetComponents<TMP_Text>())
        {
            if (text.font == null)
            {
                text.font = Font;
            }
        }
        return component;
    }

    private static bool IsGameType(Type type)
    {
        // Counts a type as a game type when it comes from neither the assembly declaring
        // UnityEngine.Object nor the one declaring System.Object.
        return type.Assembly != typeof(Object).Assembly && type.Assembly != typeof(object).Assembly;
    }

    private static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        for (Type t = type; t != null && IsGameType(t); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(InstanceFields))
            {
                // Follows the engine's serialization rules: public or SerializeField, not
                // readonly, not NonSerialized; the walk stops at the first base type that is not a
                // game type.
                if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false)
                    && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)))
                {
                    yield return field;
                }
            }
        }
    }

    private static void Wire(Component component, int depth, HashSet<string> none)
    {
        foreach (FieldInfo field in SerializedFields(component.GetType()))
        {
            Type type = field.FieldType;
            // The cast to Object uses the engine's null comparison, so a destroyed reference
            // counts as empty and gets replaced.
            if (none.Contains(field.Name) || !typeof(Object).IsAssignableFrom(type) || type.IsAbstract || (Object)field.GetValue(component) != null)
            {
                continue;
            }
            Object value = null;
            if (type == typeof(GameObject))
            {
                value = Go(field.Name, component.transform);
            }
            else if (typeof(Transform).IsAssignableFrom(type))
            {
                value = Go(field.Name, component.transform).transform;
            }
            else if (typeof(Component).IsAssignableFrom(type))
            {
                if (!IsGameType(type))
                {
                    // A component type that is not a game type is taken only from the same object.
                    value = component.GetComponent(type);
                }
                else
                {
                    // A game component is looked for on ancestors, nearest first.
                    for (Transform up = component.transform.parent; up != null && value == null; up = up.parent)
                    {
                        value = up.GetComponent(type);
                    }
                }
                if (value == null && depth < MaxWireDepth)
                {
                    // A new child named after the field; its own references are wired one level
                    // deeper.
                    value = Add(Go(field.Name, component.transform), type, depth + 1, new object[0]);
                }
            }
            else if (type == typeof(TMP_FontAsset))
            {
                value = Font;
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject asset = ScriptableObject.CreateInstance(type);
                asset.name = field.Name;
                Fill(asset, 0);
                value = asset;
            }
            else if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                value = (Object)Activator.CreateInstance(type, true);
                value.name = field.Name;
            }
            if (value != null)
            {
                field.SetValue(component, value);
            }
        }
    }

    // Unity's loader never leaves serialized strings, arrays, lists or nested serializable data null.
    public static void Fill(object obj, int depth)
    {
        // The depth cap ends recursion for data types that contain themselves.
        if (depth > 7)
        {
            return;
        }
        foreach (FieldInfo field in SerializedFields(obj.GetType()))
        {
            Type type = field.FieldType;
            object value = field.GetValue(obj);
            if (value == null)
            {
                if (type == typeof(string))
                {
                    field.SetValue(obj, string.Empty);
                }
                else if (type.IsArray && type.GetArrayRank() == 1)
                {
                    field.SetValue(obj, Array.CreateInstance(type.GetElementType(), 0));
                }
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    field.SetValue(obj, Activator.CreateInstance(type));
                }
                else if (IsData(type))
                {
                    value = Activator.CreateInstance(type, true);
                    Fill(value, depth + 1);
                    field.SetValue(obj, value);
                }
            }
            else if (IsData(type) || type.IsValueType && !type.IsPrimitive && !type.IsEnum && IsGameType(type))
            {
                Fill(value, depth + 1);
                field.SetValue(obj, value);
            }
            else if (value is IList list && !(value is Array array && array.Rank != 1))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    object item = list[i];
                    if (item != null && !(item is Object) && IsData(item.GetType()))
                    {
                        Fill(item, depth + 1);
                    }
                }
            }
        }
    }

    private static bool IsData(Type type)
    {
        // Accepts only non-abstract, non-generic classes with a parameterless constructor that are
        // neither engine objects, strings, delegates, arrays nor core-library types.
        if (!type.IsClass || type.IsAbstract || typeof(Object).IsAssignableFrom(type) || type == typeof(string)
            || type.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(type) || type.IsArray || type.IsGenericType
            || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
        {
            return false;
        }
        // A class from a game assembly must also be marked Serializable; classes from other
        // assemblies pass without it.
        return !IsGameType(type) || type.IsDefined(typeof(SerializableAttribute), false);
    }
}
