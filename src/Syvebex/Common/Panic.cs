/*
 * Central failure reporting: Panic.Throw builds a PanicException from a format string and
 * arguments, asks the editor to pause with Debug.Break while the application is playing, then
 * throws. The nested static classes group argument checks for other utilities; most are marked
 * Conditional("CS_DEBUG"), so calls to them are dropped unless that symbol is defined and cost
 * nothing otherwise. Every failing check reports through Panic.Throw, so it both breaks and
 * throws.
 */
using System;
using System.Reflection;
using Syvebex.Common;
using UnityEngine;

namespace Syvebex.Common {
    public class PanicException : Exception {
        /// <summary>
        /// The message comes from string.Format, so braces in str are format items and must match
        /// args.
        /// </summary>
        public PanicException(string str, params object[] args) : base(string.Format(str, args)) {
        }
        public PanicException(Exception inner, string str, params object[] args) : base(string.Format(str, args), inner) {
        }
    }

    public static class Panic {

        /// <summary>
        /// The break is only requested while the application is playing; the throw happens either
        /// way.
        /// </summary>
        public static void Throw(Exception exc) {
            if (Application.isPlaying)
                Debug.Break();
            throw exc;
        }
        
        public static void Throw(string str, params object[] args) {
            Throw(Get(str, args));
        }

        /// <summary>
        /// Builds the exception without throwing it, for callers that throw it themselves or wrap
        /// it.
        /// </summary>
        public static PanicException Get(string str, params object[] args) {
            return new PanicException(str, args);
        }
        
        public static PanicException Get(Exception inner, string str, params object[] args) {
            return new PanicException(inner, str, args);
        }

        public static class ConstArray {

            /// <summary>
            /// Valid indices run from 0 to dataLen - 1; the message names the element type through
            /// typeof(T).Name.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateIndex<T>(uint index, int dataLen) {
                if (index < 0 || index >= dataLen)
                    Panic.Throw("Specified an invalid index {0} of ConstArray<{1}> (count: {2})!", index, typeof(T).Name, dataLen);
            }
            
        }
        
        public static class ReflectionX {

            /// <summary>
            /// A null declaringType is reported first and a null fieldName only after that; the
            /// getter flag only picks the word in the message.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateCreateDynamicMethod(Type declaringType, Type fieldType, string fieldName, bool getter) {
                if (declaringType == null)
                    Panic.Throw(
                        "Specified a null type while trying to create a dynamic {0} for {1} {2}.{3}!", 
                        getter ? "getter" : "setter", fieldType != null ? fieldType.Name : "[unknown]", "[null]", fieldName);
                if (fieldName == null)
                    Panic.Throw(
                        "Specified a null fieldName while trying to create a dynamic {0} for {1} {2}.{3}!", 
                        getter ? "getter" : "setter", fieldType != null ? fieldType.Name : "[unknown]", declaringType.FullName, fieldName);
            }

            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateCreateDynamicMethod(FieldInfo field, bool getter) {
                if (field == null)
                    Panic.Throw(
                        "Specified a null (or missing) field while trying to create a dynamic {0}!", 
                        getter ? "getter" : "setter");
            }

            /// <summary>
            /// Both overloads defer the test to Syvebex.Common.ReflectionX.IsIterator and print
            /// "null" for a null type.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateIteratorType(Type type) {
                if (!Syvebex.Common.ReflectionX.IsIterator(type))
                    Panic.Throw("Specified non-iterator type '{0}'!", type != null ? type.Name : "null");
            }
            
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateIteratorType<T>(Type type) {
                if (!Syvebex.Common.ReflectionX.IsIterator<T>(type))
                    Panic.Throw("Specified non-iterator type '{0}'!", type != null ? type.Name : "null");
            }

            /// <summary>
            /// Unlike the validators above, these two throw helpers are not conditional and throw
            /// in every build.
            /// </summary>
            public static void ThrowMissingIteratorMethod(Type type) {
                Panic.Throw("Failed to find a corresponding method for iterator type {0}!", type);
            }
            
            public static void ThrowInvalidReturn(object value) {
                Panic.Throw("Attempted to emit invalid return value {0}!", value);
            }
        }
        
        public static class DynamicProperty {

            /// <summary>
            /// Requires a non-null obj and either a fieldName or a non-negative paramIdx; the first
            /// message falls back to "parameter N" when fieldName is null.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateDynamicProperty(object obj, string fieldName, int paramIdx, Type support, Type editorSupport) {
                if (obj == null)
                    Panic.Throw("Specified a null obj while trying to create a DynamicProperty for {0}!", fieldName ?? "parameter " + paramIdx);
                if (fieldName == null && paramIdx < 0)
                    Panic.Throw("Specified a null fieldName and invalid paramIdx while trying to create a DynamicProperty of {0}!", obj ?? "[null obj]");
            }
            
            /// <summary>
            /// Only logs a warning; it never throws.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void WarnDynamicSupportOutdated(string methodName) {
                Debug.LogWarningFormat("Warning! Failed to find {0}! Your dynamic support assembly is likely out of date and needs to be rebuilt!", methodName);
            }
            
            /// <summary>
            /// The bounds check runs before paramFields is indexed, and the parameter's type must
            /// equal T exactly, so a subtype or interface match is rejected.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidateFieldIndex<T>(object obj, int paramIdx, Syvebex.Common.ReflectionX.OptionalFieldInfo[] paramFields) {
                if (paramIdx >= paramFields.Length)
                    Panic.Throw("Specified an invalid paramIdx while trying to create a DynamicProperty<{0}> of {1}!", typeof(T), obj ?? "[null obj]");
                if (paramFields[paramIdx].type != typeof(T))
                    Panic.Throw("Specified an invalid parameter type (expected {0}) while trying to create a DynamicProperty<{1}> of {2}!", paramFields[paramIdx].type, typeof(T), obj ?? "[null obj]");
            }
            
        }
        
        public static class Enumerable {
            
            /// <summary>
            /// Accepts only non-null enumerables whose enumerator type declares an instance field
            /// named &lt;&gt;1__state, public or not, and an initial capacity from 1 to 100
            /// inclusive; GetEnumerator is called here just for the check.
            /// </summary>
            [System.Diagnostics.Conditional("CS_DEBUG")]
            public static void ValidatePooled(System.Collections.IEnumerable enumerable, int cap) {
                if (enumerable == null)
                    Panic.Throw("specified a null enumerable when constructing a PooledEnumerable!");
                if (enumerable.GetEnumerator().GetType().GetField("<>1__state", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) == null)
                    Panic.Throw("specified an incompatible enumerable when constructing an PooledEnumerable!");
                if (cap < 1 || cap > 100)
                    Panic.Throw("specified an invalid initial capacity when constructing an PooledEnumerable!");
            }
            
        }
        
    }
}
