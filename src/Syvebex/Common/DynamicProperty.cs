/*
 * Binds a getter and setter delegate pair to a target object, so one of its fields can be read and
 * written by name or, for an IEnumerator, by parameter index. Construction first looks for public
 * static accessor methods on an optional support type, then on an editor support type. Their names
 * are built from the declaring type's name, get_ or set_, and the field name. If neither type has
 * them and the property is required, accessors are built through reflection helpers instead.
 * Accessor pairs are cached in static dictionaries keyed by declaring type, field name and index,
 * and the bool conversion tells callers whether Get and Set may be called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace Syvebex.Common
{
    /// <summary>
    /// Used to define the properties which might not be available at build time. Useful for Editor only properties.
    /// </summary>
    public struct DynamicProperty<T>
    {
        /// <summary>
        /// Cache key; two keys are equal only when declaring type, name and index all match.
        /// </summary>
        private struct Field : IEquatable<Field>
        {
            public readonly Type declaringType;
            public readonly string name;
            public readonly int index;
            public Field(Type declaringType, string name, int index)
            {
                this.declaringType = declaringType;
                this.name = name;
                this.index = index;
            }

            public bool Equals(Field other)
            {
                if (declaringType == other.declaringType && name == other.name && index == other.index)
                {
                    return true;
                }
                else
                {
                    Debug.Log("");
                    return false;
                }
            }
        }

        /// <summary>
        /// Static fields of a generic struct exist once per T, so the same field requested as int
        /// and as object gets separate entries; entries hold accessors with a null target.
        /// </summary>
        readonly static Dictionary<Field, DynamicProperty<T>> cache = new Dictionary<Field, DynamicProperty<T>>(100);
        readonly static Dictionary<Type, ReflectionX.OptionalFieldInfo[]> paramFieldCache = new Dictionary<Type, ReflectionX.OptionalFieldInfo[]>(100);

        /// <summary>
        /// Accessors take the target as their first argument, so one cached pair serves every
        /// object of the declaring type.
        /// </summary>
        readonly Func<object, T> get;

        readonly Action<object, T> set;
        readonly object obj;

        DynamicProperty(object obj, string fieldName, int paramIdx, bool required, Type support, Type editorSupport)
        {
            this = default(DynamicProperty<T>);

            var type = obj.GetType();
            // On a hit the cached accessor pair is copied into this; on a miss TryGetValue sets
            // this to default, so get and set start null.
            if (!cache.TryGetValue(new Field(type, fieldName, paramIdx), out this))
            {
                if (support != null)
                {
                    string getterName, setterName;
                    // Field-name requests and parameter-index requests map to different accessor
                    // names, so the two kinds never share a support method.
                    if (fieldName != null)
                    {
                        getterName = type.GetDynamicGetSetName(fieldName, true);
                        setterName = type.GetDynamicGetSetName(fieldName, false);
                    }
                    else
                    {
                        getterName = type.GetDynamicGetSetName(paramIdx, true);
                        setterName = type.GetDynamicGetSetName(paramIdx, false);
                    }

                    var supportGetMethod = support.GetMethod(getterName, BindingFlags.Static | BindingFlags.Public);
                    var supportSetMethod = support.GetMethod(setterName, BindingFlags.Static | BindingFlags.Public);

                    // The editor support type is tried only when support lacks the getter, and
                    // then both accessors come from it, replacing any setter found on support.
                    if (supportGetMethod == null && editorSupport != null)
                    {
                        supportGetMethod = editorSupport.GetMethod(getterName, BindingFlags.Static | BindingFlags.Public);
                        supportSetMethod = editorSupport.GetMethod(setterName, BindingFlags.Static | BindingFlags.Public);
                    }
                    if (supportGetMethod != null)
                    {
                        // Both support methods must exist with signatures T(object) and
                        // void(object, T), because CreateDelegate throws otherwise.
                        get = (Func<object, T>)Delegate.CreateDelegate(typeof(Func<object, T>), supportGetMethod);
                        set = (Action<object, T>)Delegate.CreateDelegate(typeof(Action<object, T>), supportSetMethod);
                    }
                }
                if (get == null)
                {
                    // When required is false, a missing support accessor leaves get null and the
                    // property converts to false.
                    if (required)
                    {
                        if (fieldName != null)
                        {
                            get = obj.CreateDynamicGetter<T>(fieldName);
                            set = obj.CreateDynamicSetter<T>(fieldName);
                        }
                        else
                        {
                            // Iterator parameter fields are listed once per type and reused for
                            // every index.
                            if (!paramFieldCache.TryGetValue(type, out ReflectionX.OptionalFieldInfo[] fields))
                            {
                                paramFieldCache[type] = fields = ReflectionX.GetIteratorParameterFields(type).ToArray();
                            }


                            // paramIdx must fall within the listed fields; an entry with null info
                            // falls back to the Fake helpers.
                            if (fields[paramIdx].info != null)
                            {
                                get = fields[paramIdx].info.CreateDynamicGetter<T>();
                                set = fields[paramIdx].info.CreateDynamicSetter<T>();
                            }
                            else
                            {
                                get = type.CreateDynamicGetterFake<T>(fieldName);
                                set = type.CreateDynamicSetterFake<T>(fieldName);
                            }
                        }
                    }
                }
                // Stored only when an accessor was found, so a later required request for the
                // same key can still try reflection.
                if (get != null)
                    cache[new Field(type, fieldName, paramIdx)] = this;
            }
            // Assigned after caching, so the cached copy never holds a target; a cache hit gets
            // this instance's object here.
            this.obj = obj;
        }

        /// <summary>
        /// The field-name form always uses index 0 in its cache key.
        /// </summary>
        public DynamicProperty(object obj, string fieldName, bool required = true, Type support = null, Type editorSupport = null) : this(obj, fieldName, 0, required, support, editorSupport)
        {
        }

        /// <summary>
        /// The index form passes a null field name, so its key is (type, null, index) and cannot
        /// match a named field.
        /// </summary>
        public DynamicProperty(IEnumerator obj, int paramIndex, bool required = true, Type support = null, Type editorSupport = null) : this(obj, null, paramIndex, required, support, editorSupport)
        {
        }

        /// <summary>
        /// Calls the delegate directly; a property that converts to false has a null accessor and
        /// throws NullReferenceException here.
        /// </summary>
        public T Get()
        {
            return get(obj);
        }

        public void Set(T value)
        {
            set(obj, value);
        }

        /// <summary>
        /// True when a target object was given and an accessor was found.
        /// </summary>
        public static implicit operator bool(DynamicProperty<T> prop)
        {
            return prop.obj != null && prop.get != null;
        }
    }

    public static class DynamicPropertyX
    {
        public static DynamicProperty<FT> GetDynamicProperty<FT>(this object obj, string fieldName, bool required = true, Type support = null, Type editorSupport = null)
        {
            return new DynamicProperty<FT>(obj, fieldName, required, support, editorSupport);
        }

        public static DynamicProperty<FT> GetDynamicProperty<FT>(this IEnumerator obj, int paramIndex, bool required = true, Type support = null, Type editorSupport = null)
        {
            return new DynamicProperty<FT>(obj, paramIndex, required, support, editorSupport);
        }
        /// <summary>
        /// Example: for type Syvebex.Common.Foo and field x, the getter name is
        /// Syvebex+Common+Foo+get_x; nested type names already use + in FullName.
        /// </summary>
        public static string GetDynamicGetSetName(this Type declaringType, string fieldName, bool getter)
        {
            return declaringType.FullName.Replace('.', '+') + (getter ? "+get_" : "+set_") + fieldName;
        }
        public static string GetDynamicGetSetName(this Type declaringType, int paramIdx, bool getter)
        {
            // Parameter index 2 becomes the field name $P2, giving a name ending in +get_$P2 or
            // +set_$P2.
            return declaringType.GetDynamicGetSetName("$P" + paramIdx, getter);
        }
        public static string GetDynamicGetSetName(this FieldInfo field, bool getter)
        {
            // Prefers the name extracted by GetLocalVarName and falls back to the raw field name.
            return field.DeclaringType.GetDynamicGetSetName(field.GetLocalVarName() ?? field.Name, getter);
        }
        public static string GetLocalVarName(this FieldInfo field)
        {
            // Example: for a field named <count>__1, >__ sits at index 6, so Substring(1, 5) gives
            // count; names without >__ return null.
            int startIdx = field.Name.IndexOf(">__");
            if (startIdx == -1)
                return null;
            return field.Name.Substring(1, startIdx - 1);
        }
    }
}
