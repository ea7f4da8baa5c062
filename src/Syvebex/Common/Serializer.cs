/*
 * Turns a value into bytes and back by walking its declared type with reflection.
 * SerializeToMemory and DeserialiseFromMemory write or check the header, make the given or
 * registered IUnityObjectSerializer the active one for the current thread, and hand the root to
 * WriteValue or ReadValue. Those recurse through WriteContent or ReadContent and WriteFields or
 * ReadFields. The read path mirrors the write path step for step, so any change to one needs the
 * same change to the other, or older data will no longer line up. Field lists and resolved type
 * names are cached in static dictionaries, which PrecacheTypes can fill ahead of time. GameObjects
 * and Components go through the active interface, whose Default helpers here call back into
 * WriteValue and ReadValue, so they only work during a serialize or deserialize call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Syvebex.Common
{
    /// <summary>
    /// Binary serializer driven by reflection. The stream is a 4-byte tag and a version, then the
    /// root value. Each value is written as its declared type says: primitives and enums as their
    /// binary value; strings, arrays, lists, dictionaries and classes behind a marker byte (0 null,
    /// 1 the declared type, 2 another type whose full name follows); arrays, lists and dictionaries
    /// as a count and their items; classes and structs as their serialized fields in metadata
    /// order (public or [SerializeField], not [NonSerialized]). GameObjects and Components go
    /// through the IUnityObjectSerializer.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// An object that writes and reads its own members instead of having its fields walked.
        /// </summary>
        public interface ISelfComposer
        {
            void Decompose(IMemberSink members);
            void Recompose(IMemberSource members);
        }

        public interface IMemberSink
        {
        }

        public interface IMemberSource
        {
        }

        /// <summary>
        /// Writes and reads engine objects. The Default methods of Serializer are the plain way to
        /// do each step, for an implementation to call.
        /// </summary>
        public interface IUnityObjectSerializer
        {
            /// <summary>
            /// Called after WriteGameObject has written the kind byte and the resource path. The
            /// matching read gets the prefab already loaded from that path, and Resources.Load
            /// gives null when nothing is found there.
            /// </summary>
            void SerializePrefabInstance(BinaryWriter writer, Serializer_Prefab prefabInstance);
            GameObject DeserializePrefabInstance(BinaryReader reader, GameObject prefab);
            /// <summary>
            /// Used for objects without a Serializer_Prefab. Each Deserialize method must consume
            /// exactly the bytes its Serialize method wrote, or every value after it is misread.
            /// </summary>
            void SerializeGameObject(BinaryWriter writer, GameObject gameObject);
            GameObject DeserializeGameObject(BinaryReader reader);
            void SerializeComponent(BinaryWriter writer, Component component);
            /// <summary>
            /// type is the declared component type, or the type whose full name was recorded in the
            /// stream.
            /// </summary>
            Component DeserializeComponent(BinaryReader reader, Type type);
        }

        /// <summary>
        /// Written first in every stream. The reader decodes the same number of bytes and compares
        /// them with the same literal.
        /// </summary>
        private static readonly byte[] Tag = Encoding.ASCII.GetBytes("SVBS");
        /// <summary>
        /// Written as a 4-byte int right after the tag. A reader rejects any other value, so
        /// raising it makes data written under the old value unreadable.
        /// </summary>
        private const int Version = 1;

        /// <summary>
        /// One of these three bytes comes before every reference-type value. Structs, enums and
        /// primitives get no marker.
        /// </summary>
        private const byte NullMarker = 0;
        private const byte DeclaredTypeMarker = 1;
        private const byte OtherTypeMarker = 2;

        /// <summary>
        /// One of these two bytes comes before every GameObject. It decides whether a resource path
        /// follows.
        /// </summary>
        private const byte SceneObjectKind = 0;
        private const byte PrefabInstanceKind = 1;

        /// <summary>
        /// Filled lazily by GetFields or ahead of time by PrecacheTypes, and never cleared.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Maps a full type name to its type, for values written with OtherTypeMarker. Also holds
        /// the known types passed to PrecacheTypes.
        /// </summary>
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Searched before the assemblies loaded in the domain, in the order they were added.
        /// </summary>
        private static readonly List<Assembly> assemblies = new List<Assembly>();

        /// <summary>
        /// The fallback for calls that pass no unitySerializer. If it is not set, serializing an
        /// engine object throws a NullReferenceException.
        /// </summary>
        private static IUnityObjectSerializer unityObjectSerializer;
        /// <summary>
        /// Per thread, so a call on one thread does not swap the serializer used by another. It is
        /// saved and restored around each call, so nested calls get their own.
        /// </summary>
        [ThreadStatic]
        private static IUnityObjectSerializer activeUnityObjectSerializer;

        /// <summary>
        /// retainedStream is reused only while retain is on. The next call overwrites it.
        /// </summary>
        private static bool retain;
        private static MemoryStream retainedStream;

        /// <summary>
        /// With retain on, SerializeToMemory keeps its buffer between calls instead of allocating
        /// a new one each time.
        /// </summary>
        public static void Retain(bool retain)
        {
            Serializer.retain = retain;
            // Dropping the buffer lets it be collected. Turning retain back on starts a fresh one
            // on the next call.
            if (!retain)
            {
                retainedStream = null;
            }
        }

        public static void SetUnityObjectSerializer(IUnityObjectSerializer serializer)
        {
            unityObjectSerializer = serializer;
        }

        /// <summary>
        /// capacity is the starting buffer size (negative for the default). A non-null
        /// unitySerializer replaces the one set with SetUnityObjectSerializer for this call.
        /// </summary>
        public static byte[] SerializeToMemory<T>(T obj, int capacity, IUnityObjectSerializer unitySerializer)
        {
            // capacity applies only when a new stream is made. For example, -1 or 0 gives a
            // 256-byte starting buffer.
            MemoryStream stream = retain && retainedStream != null ? retainedStream : new MemoryStream(capacity > 0 ? capacity : 256);
            // Clearing the length also moves the position back to 0, so a reused buffer holds only
            // this call's bytes.
            stream.SetLength(0);
            if (retain)
            {
                retainedStream = stream;
            }
            // Saved so that a nested call, for example from inside an IUnityObjectSerializer, puts
            // the outer serializer back when it ends.
            IUnityObjectSerializer previous = activeUnityObjectSerializer;
            activeUnityObjectSerializer = unitySerializer ?? unityObjectSerializer;
            try
            {
                // leaveOpen is true, so disposing the writer does not close the stream. ToArray
                // still needs it, and it may be the retained buffer.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Tag);
                    writer.Write(Version);
                    // T is the declared type of the root. A root whose runtime type differs from T
                    // has its type name recorded after the marker.
                    WriteValue(writer, typeof(T), obj);
                }
                // ToArray returns a copy of the written bytes, so the result stays valid when the
                // retained buffer is reused.
                return stream.ToArray();
            }
            finally
            {
                activeUnityObjectSerializer = previous;
            }
        }

        /// <summary>
        /// Reads length bytes from offset (a negative length reads to the end). Data that does not
        /// start with the tag and version throws InvalidDataException.
        /// </summary>
        public static T DeserialiseFromMemory<T>(byte[] data, int offset, int length, IUnityObjectSerializer unitySerializer)
        {
            if (length < 0)
            {
                // For example, 100 bytes of data with offset 10 gives a length of 90.
                length = data.Length - offset;
            }
            IUnityObjectSerializer previous = activeUnityObjectSerializer;
            activeUnityObjectSerializer = unitySerializer ?? unityObjectSerializer;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data, offset, length, false), Encoding.UTF8))
                {
                    // ReadBytes returns fewer bytes when the data ends early. The length test
                    // catches short input before the text compare.
                    byte[] tag = reader.ReadBytes(Tag.Length);
                    if (tag.Length != Tag.Length || Encoding.ASCII.GetString(tag) != "SVBS" || reader.ReadInt32() != Version)
                    {
                        throw new InvalidDataException("Not a serialized " + typeof(T).Name);
                    }
                    // Reads with T as the declared type, matching the write. A reference type
                    // written as null comes back as null.
                    return (T)ReadValue(reader, typeof(T));
                }
            }
            finally
            {
                activeUnityObjectSerializer = previous;
            }
        }

        /// <summary>
        /// Builds the field lists of rootTypes ahead of use, registers knownTypes by name, and adds
        /// assemblies to those searched for a type name read back.
        /// </summary>
        public static void PrecacheTypes(List<Type> rootTypes, List<Type> knownTypes, List<Assembly> searchAssemblies)
        {
            foreach (Assembly assembly in searchAssemblies)
            {
                // Duplicates are skipped, and search order is kept.
                if (!assemblies.Contains(assembly))
                {
                    assemblies.Add(assembly);
                }
            }
            foreach (Type type in knownTypes)
            {
                // A later type with the same full name replaces an earlier one.
                typeCache[type.FullName] = type;
            }
            foreach (Type type in rootTypes)
            {
                GetFields(type);
            }
        }

        #region Engine objects

        /// <summary>
        /// Writes the instance's local position, rotation and scale; the resource path has
        /// already been written by the serializer.
        /// </summary>
        public static void SerializePrefabInstanceDefault(BinaryWriter writer, Serializer_Prefab prefabInstance)
        {
            Transform transform = prefabInstance.transform;
            // Vector3 and Quaternion are structs, so each is written as its fields with no marker.
            WriteValue(writer, typeof(Vector3), transform.localPosition);
            WriteValue(writer, typeof(Quaternion), transform.localRotation);
            WriteValue(writer, typeof(Vector3), transform.localScale);
        }

        /// <summary>
        /// Reads what SerializePrefabInstanceDefault wrote. A null instance is made from prefab;
        /// restoreTransform applies the saved local position, rotation and scale to it.
        /// </summary>
        public static GameObject DeserializePrefabInstanceDefault(BinaryReader reader, GameObject prefab, bool restoreTransform, GameObject instance)
        {
            // The three values are read before the instance is made, so the stream stays aligned
            // even when restoreTransform is false.
            var position = (Vector3)ReadValue(reader, typeof(Vector3));
            var rotation = (Quaternion)ReadValue(reader, typeof(Quaternion));
            var scale = (Vector3)ReadValue(reader, typeof(Vector3));
            if (instance == null)
            {
                instance = Object.Instantiate(prefab);
            }
            if (restoreTransform)
            {
                // Local values, so the result depends on the parent the instance has at this
                // point.
                instance.transform.localPosition = position;
                instance.transform.localRotation = rotation;
                instance.transform.localScale = scale;
            }
            return instance;
        }

        /// <summary>
        /// Writes the object's path in the hierarchy, root name first.
        /// </summary>
        public static void SerializeGameObjectDefault(BinaryWriter writer, GameObject gameObject)
        {
            var names = new List<string>();
            // The walk runs from the object up to its root, so the names are collected leaf first.
            // They are written back to front: Root/Arm/Hand gives 3, then "Root", "Arm" and
            // "Hand".
            for (Transform transform = gameObject.transform; transform != null; transform = transform.parent)
            {
                names.Add(transform.name);
            }
            writer.Write(names.Count);
            for (int i = names.Count - 1; i >= 0; i--)
            {
                writer.Write(names[i]);
            }
        }

        /// <summary>
        /// Finds the object at the path SerializeGameObjectDefault wrote; null when it is gone.
        /// </summary>
        public static GameObject DeserializeGameObjectDefault(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // GameObject.Find returns only active objects, so an inactive root reads back as null.
            GameObject root = GameObject.Find(reader.ReadString());
            Transform transform = root != null ? root.transform : null;
            // Starts at 1 because the root name was already read. Every name is still read after a
            // broken link, so the stream stays aligned for the next value.
            for (int i = 1; i < count; i++)
            {
                string name = reader.ReadString();
                // Transform.Find looks for a direct child by name. Among same-named siblings it
                // returns one match, which need not be the one that was saved.
                transform = transform != null ? transform.Find(name) : null;
            }
            return transform != null ? transform.gameObject : null;
        }

        /// <summary>
        /// Writes the component's GameObject and its index among that object's components of
        /// the same type.
        /// </summary>
        public static void SerializeComponentDefault(BinaryWriter writer, Component component)
        {
            // Goes through WriteValue, so the GameObject gets its own marker and kind byte before
            // the index.
            WriteValue(writer, typeof(GameObject), component.gameObject);
            // GetComponents also returns subclasses of the type. The index counts them, so adding
            // or removing such components before load shifts the result.
            writer.Write(Array.IndexOf(component.gameObject.GetComponents(component.GetType()), component));
        }

        public static Component DeserializeComponentDefault(BinaryReader reader, Type type)
        {
            var gameObject = (GameObject)ReadValue(reader, typeof(GameObject));
            // The index is read even when the object is missing, to keep the stream aligned.
            int index = reader.ReadInt32();
            if (gameObject == null)
            {
                return null;
            }
            Component[] components = gameObject.GetComponents(type);
            // An index outside the current components, for example after one was removed, gives
            // null.
            return index >= 0 && index < components.Length ? components[index] : null;
        }

        private static void WriteGameObject(BinaryWriter writer, GameObject gameObject)
        {
            // The presence of a Serializer_Prefab decides the kind. Such objects are rebuilt from
            // their resource path, not found by their hierarchy path.
            var prefabInstance = gameObject.GetComponent<Serializer_Prefab>();
            if (prefabInstance != null)
            {
                writer.Write(PrefabInstanceKind);
                writer.Write(prefabInstance.resourcePath);
                activeUnityObjectSerializer.SerializePrefabInstance(writer, prefabInstance);
            }
            else
            {
                writer.Write(SceneObjectKind);
                activeUnityObjectSerializer.SerializeGameObject(writer, gameObject);
            }
        }

        private static GameObject ReadGameObject(BinaryReader reader)
        {
            // Any byte other than PrefabInstanceKind is read as a scene object.
            if (reader.ReadByte() == PrefabInstanceKind)
            {
                var prefab = Resources.Load<GameObject>(reader.ReadString());
                return activeUnityObjectSerializer.DeserializePrefabInstance(reader, prefab);
            }
            return activeUnityObjectSerializer.DeserializeGameObject(reader);
        }

        #endregion

        #region Values

        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            // An enum is written as its underlying integer. The boxed enum converts through
            // IConvertible in WritePrimitive.
            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
            }
            // decimal is not a primitive type, so it is listed explicitly.
            if (type.IsPrimitive || type == typeof(decimal))
            {
                WritePrimitive(writer, type, value);
                return;
            }
            if (type.IsValueType)
            {
                // A nullable struct writes a presence bool and then the inner value. A boxed empty
                // nullable is null.
                Type nullableOf = Nullable.GetUnderlyingType(type);
                if (nullableOf != null)
                {
                    writer.Write(value != null);
                    if (value != null)
                    {
                        WriteValue(writer, nullableOf, value);
                    }
                    return;
                }
                // Other structs are written field by field. Nested structs recurse the same way,
                // with no marker.
                WriteFields(writer, type, value);
                return;
            }

            // Reference types: a destroyed engine object counts as null, as it does in the engine.
            if (value == null || (value is Object engineObject && engineObject == null))
            {
                writer.Write(NullMarker);
                return;
            }
            Type actualType = value.GetType();
            // Only an exact match gets DeclaredTypeMarker. For example, a string held in a field
            // declared as object is written as marker 2, then "System.String", then the string.
            if (actualType == type)
            {
                writer.Write(DeclaredTypeMarker);
            }
            else
            {
                writer.Write(OtherTypeMarker);
                writer.Write(actualType.FullName);
            }
            // The content follows the runtime type, so subclass fields are written as well.
            WriteContent(writer, actualType, value);
        }

        private static void WriteContent(BinaryWriter writer, Type type, object value)
        {
            if (type == typeof(string))
            {
                // BinaryWriter writes a length prefix and then the text in the writer's UTF-8
                // encoding.
                writer.Write((string)value);
            }
            else if (type.IsArray)
            {
                var array = (Array)value;
                Type elementType = type.GetElementType();
                writer.Write(array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    WriteValue(writer, elementType, array.GetValue(i));
                }
            }
            else if (IsGeneric(type, typeof(List<>)))
            {
                // IsGeneric matches only List<T> itself. A class derived from it falls through to
                // the later branches.
                var list = (IList)value;
                Type elementType = type.GetGenericArguments()[0];
                writer.Write(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    WriteValue(writer, elementType, list[i]);
                }
            }
            else if (IsGeneric(type, typeof(Dictionary<,>)))
            {
                var dictionary = (IDictionary)value;
                Type[] arguments = type.GetGenericArguments();
                writer.Write(dictionary.Count);
                // Entries are written in enumeration order, and the reader adds them back in that
                // same order.
                foreach (DictionaryEntry entry in dictionary)
                {
                    WriteValue(writer, arguments[0], entry.Key);
                    WriteValue(writer, arguments[1], entry.Value);
                }
            }
            else if (value is GameObject gameObject)
            {
                WriteGameObject(writer, gameObject);
            }
            else if (value is Component component)
            {
                activeUnityObjectSerializer.SerializeComponent(writer, component);
            }
            else if (value is Object)
            {
                throw new NotSupportedException("Serializer cannot write engine object type " + type.FullName);
            }
            else
            {
                // There is no reference tracking, so an object reached through two fields is
                // written twice and read back as two separate objects.
                WriteFields(writer, type, value);
            }
        }

        private static void WriteFields(BinaryWriter writer, Type type, object value)
        {
            foreach (FieldInfo field in GetFields(type))
            {
                WriteValue(writer, field.FieldType, field.GetValue(value));
            }
        }

        private static object ReadValue(BinaryReader reader, Type type)
        {
            if (type.IsEnum)
            {
                // The underlying integer is read and then turned back into the enum type.
                return Enum.ToObject(type, ReadPrimitive(reader, Enum.GetUnderlyingType(type)));
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                return ReadPrimitive(reader, type);
            }
            if (type.IsValueType)
            {
                Type nullableOf = Nullable.GetUnderlyingType(type);
                if (nullableOf != null)
                {
                    return reader.ReadBoolean() ? ReadValue(reader, nullableOf) : null;
                }
                // A new struct starts zeroed, and every serialized field is then overwritten from
                // the stream.
                return ReadFields(reader, type, Activator.CreateInstance(type));
            }

            switch (reader.ReadByte())
            {
                case NullMarker:
                    return null;
                case DeclaredTypeMarker:
                    return ReadContent(reader, type);
                case OtherTypeMarker:
                    // The recorded full name is resolved with FindType, which throws for a name it
                    // cannot find.
                    return ReadContent(reader, FindType(reader.ReadString()));
                default:
                    throw new InvalidDataException("Bad marker for a value of type " + type.FullName);
            }
        }

        private static object ReadContent(BinaryReader reader, Type type)
        {
            if (type == typeof(string))
            {
                return reader.ReadString();
            }
            if (type.IsArray)
            {
                Type elementType = type.GetElementType();
                // The element count comes from the stream before any element is read.
                var array = Array.CreateInstance(elementType, reader.ReadInt32());
                for (int i = 0; i < array.Length; i++)
                {
                    array.SetValue(ReadValue(reader, elementType), i);
                }
                return array;
            }
            if (IsGeneric(type, typeof(List<>)))
            {
                Type elementType = type.GetGenericArguments()[0];
                int count = reader.ReadInt32();
                // The int argument picks the capacity constructor, so the list starts empty with
                // room for count items.
                var list = (IList)Activator.CreateInstance(type, count);
                for (int i = 0; i < count; i++)
                {
                    list.Add(ReadValue(reader, elementType));
                }
                return list;
            }
            if (IsGeneric(type, typeof(Dictionary<,>)))
            {
                Type[] arguments = type.GetGenericArguments();
                int count = reader.ReadInt32();
                // Add throws if two keys read back equal, unlike an indexer that would overwrite.
                var dictionary = (IDictionary)Activator.CreateInstance(type, count);
                for (int i = 0; i < count; i++)
                {
                    object key = ReadValue(reader, arguments[0]);
                    dictionary.Add(key, ReadValue(reader, arguments[1]));
                }
                return dictionary;
            }
            // Only exactly GameObject matches here, mirroring the write side, which tests the
            // value itself.
            if (type == typeof(GameObject))
            {
                return ReadGameObject(reader);
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                return activeUnityObjectSerializer.DeserializeComponent(reader, type);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new NotSupportedException("Serializer cannot read engine object type " + type.FullName);
            }
            // The parameterless constructor runs when there is one, so fields that are not saved
            // keep their initial values; the saved fields then overwrite theirs.
            object value = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            return ReadFields(reader, type, value);
        }

        /// <summary>
        /// value is boxed when type is a struct, so the fields are set on the box that is returned.
        /// </summary>
        private static object ReadFields(BinaryReader reader, Type type, object value)
        {
            // Same cached list, and so the same order, as WriteFields. A field added since writing
            // misaligns the rest of the data.
            foreach (FieldInfo field in GetFields(type))
            {
                // When value is a boxed struct, SetValue changes the box itself, which is what
                // gets returned.
                field.SetValue(value, ReadValue(reader, field.FieldType));
            }
            return value;
        }

        private static void WritePrimitive(BinaryWriter writer, Type type, object value)
        {
            // Chosen by type code, so any primitive whose code is not listed, such as IntPtr with
            // code Object, throws.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: writer.Write(Convert.ToBoolean(value)); break;
                case TypeCode.Char: writer.Write(Convert.ToChar(value)); break;
                case TypeCode.SByte: writer.Write(Convert.ToSByte(value)); break;
                case TypeCode.Byte: writer.Write(Convert.ToByte(value)); break;
                case TypeCode.Int16: writer.Write(Convert.ToInt16(value)); break;
                case TypeCode.UInt16: writer.Write(Convert.ToUInt16(value)); break;
                case TypeCode.Int32: writer.Write(Convert.ToInt32(value)); break;
                case TypeCode.UInt32: writer.Write(Convert.ToUInt32(value)); break;
                case TypeCode.Int64: writer.Write(Convert.ToInt64(value)); break;
                case TypeCode.UInt64: writer.Write(Convert.ToUInt64(value)); break;
                case TypeCode.Single: writer.Write(Convert.ToSingle(value)); break;
                case TypeCode.Double: writer.Write(Convert.ToDouble(value)); break;
                case TypeCode.Decimal: writer.Write(Convert.ToDecimal(value)); break;
                default: throw new NotSupportedException("Serializer cannot write " + type.FullName);
            }
        }

        private static object ReadPrimitive(BinaryReader reader, Type type)
        {
            // Each case reads the same width that WritePrimitive wrote for that type code.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Char: return reader.ReadChar();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.Decimal: return reader.ReadDecimal();
                default: throw new NotSupportedException("Serializer cannot read " + type.FullName);
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// The serialized fields of type and its base types, base first, each in metadata order so
        /// the layout is the same on every run.
        /// </summary>
        private static FieldInfo[] GetFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            var chain = new List<Type>();
            // Walks up from type, inserting each type at the front, so base types come first. It
            // stops before object and ValueType, which add no fields.
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            var fields = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                var declared = new List<FieldInfo>();
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Public fields are kept unless marked NonSerialized. Non-public fields need
                    // SerializeField.
                    if (!field.IsDefined(typeof(NonSerializedAttribute), false) && (field.IsPublic || field.IsDefined(typeof(SerializeField), true)))
                    {
                        declared.Add(field);
                    }
                }
                // The sort makes the order independent of what reflection returns. Inserting a
                // field moves every field after it and breaks data written before.
                declared.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                fields.AddRange(declared);
            }
            // The result is cached under the requested type only. Each base type gets its own
            // entry when it is asked for itself.
            return fieldCache[type] = fields.ToArray();
        }

        private static Type FindType(string fullName)
        {
            if (typeCache.TryGetValue(fullName, out Type type))
            {
                return type;
            }
            // Registered assemblies come first, then every assembly loaded in the domain. The
            // first match wins and is cached.
            var searched = new List<Assembly>(assemblies);
            searched.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            foreach (Assembly assembly in searched)
            {
                if ((type = assembly.GetType(fullName)) != null)
                {
                    return typeCache[fullName] = type;
                }
            }
            throw new InvalidDataException("Unknown serialized type " + fullName);
        }

        private static bool IsGeneric(Type type, Type definition)
        {
            // A non-generic type is never matched, and a closed List<int> matches the List<>
            // definition.
            return type.IsGenericType && type.GetGenericTypeDefinition() == definition;
        }

        #endregion
    }
}
