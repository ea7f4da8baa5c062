// Stand-in for the Unity engine (UnityEngine): JsonUtility by Unity's rules (public and [SerializeField] fields, no properties).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            JsonWriterOptions options = new JsonWriterOptions();
            options.Indented = prettyPrint;
            options.IndentSize = 4;
            options.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            options.SkipValidation = true;
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
                {
                    WriteObject(writer, obj, obj.GetType(), 0);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // For a MonoBehaviour or ScriptableObject type this stub builds an instance and fills
            // it, unlike Unity, which throws an ArgumentException because such objects can't be
            // created from JSON.
            object result = Blank(type);
            FromJsonOverwrite(json, result);
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            // Malformed text throws System.Text.Json's JsonException in this stub, unlike Unity,
            // which throws an ArgumentException for a JSON parse error.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                ReadFields(document.RootElement, objectToOverwrite, 0);
            }
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!ObjectCloner.NotSerialized(field) && !field.IsInitOnly && ObjectCloner.IsSerialized(field))
                    {
                        yield return field;
                    }
                }
            }
        }

        private static object Blank(Type type)
        {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, true);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            if (depth <= MaxDepth)
            {
                foreach (FieldInfo field in Fields(type))
                {
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.GetValue(obj), field.FieldType, depth + 1);
                }
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type.IsEnum)
            {
                writer.WriteNumberValue(Convert.ToInt64(value));
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                writer.WriteRawValue(((float)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture), true);
            }
            else if (type == typeof(double))
            {
                writer.WriteRawValue(((double)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture), true);
            }
            else if (type == typeof(ulong))
            {
                writer.WriteNumberValue((ulong)value);
            }
            else if (type.IsPrimitive)
            {
                writer.WriteNumberValue(Convert.ToInt64(value));
            }
            else if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? string.Empty);
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", value is Object obj && obj ? obj.GetInstanceID() : 0);
                writer.WriteEndObject();
            }
            else if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value)
                    {
                        WriteValue(writer, item, element, depth + 1);
                    }
                }
                writer.WriteEndArray();
            }
            else
            {
                WriteObject(writer, value ?? Blank(type), type, depth);
            }
        }

        private static void ReadFields(JsonElement element, object target, int depth)
        {
            if (element.ValueKind != JsonValueKind.Object || depth > MaxDepth)
            {
                return;
            }
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                JsonElement property;
                if (element.TryGetProperty(field.Name, out property))
                {
                    field.SetValue(target, ReadValue(property, field.FieldType, field.GetValue(target), depth + 1));
                }
            }
        }

        private static object ReadValue(JsonElement element, Type type, object existing, int depth)
        {
            if (type.IsEnum)
            {
                return element.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, element.GetInt64()) : existing;
            }
            if (type == typeof(bool))
            {
                return element.ValueKind == JsonValueKind.True;
            }
            if (type == typeof(string))
            {
                return element.ValueKind == JsonValueKind.String ? element.GetString() : existing;
            }
            if (type.IsPrimitive)
            {
                if (element.ValueKind != JsonValueKind.Number)
                {
                    return existing;
                }
                if (type == typeof(float) || type == typeof(double))
                {
                    return Convert.ChangeType(element.GetDouble(), type);
                }
                if (type == typeof(ulong))
                {
                    return element.GetUInt64();
                }
                return Convert.ChangeType(element.GetInt64(), type);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return existing;
            }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (element.ValueKind != JsonValueKind.Array)
                {
                    return existing;
                }
                Type itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                List<object> items = new List<object>();
                foreach (JsonElement item in element.EnumerateArray())
                {
                    items.Add(ReadValue(item, itemType, itemType.IsValueType ? Activator.CreateInstance(itemType) : null, depth + 1));
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(itemType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    return array;
                }
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in items)
                {
                    list.Add(item);
                }
                return list;
            }
            object target = existing ?? Blank(type);
            ReadFields(element, target, depth);
            return target;
        }
    }
}
