using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Syvebex.Common
{
    public static class ReflectionX
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A parameter of an iterator method: its type, and the state-machine field that holds it.
        /// info is null when the compiler kept no field, which it does for unused parameters.
        /// </summary>
        public struct OptionalFieldInfo
        {
            public readonly FieldInfo info;
            public readonly Type type;

            public OptionalFieldInfo(FieldInfo info, Type type)
            {
                this.info = info;
                this.type = type;
            }
        }

        /// <summary>
        /// True for the compiler-made class behind a method that uses yield and returns IEnumerator.
        /// </summary>
        public static bool IsIterator(Type type)
        {
            return type != null
                && typeof(IEnumerator).IsAssignableFrom(type)
                && type.IsDefined(typeof(CompilerGeneratedAttribute), false)
                && type.GetField("<>1__state", InstanceFields) != null;
        }

        /// <summary>
        /// As IsIterator, for an iterator that yields T.
        /// </summary>
        public static bool IsIterator<T>(Type type)
        {
            return IsIterator(type) && typeof(IEnumerator<T>).IsAssignableFrom(type);
        }

        /// <summary>
        /// One entry per parameter of the iterator method that type was made for, in parameter
        /// order. The method is the one whose IteratorStateMachine attribute names type.
        /// </summary>
        public static IEnumerable<OptionalFieldInfo> GetIteratorParameterFields(Type type)
        {
            Panic.ReflectionX.ValidateIteratorType(type);
            MethodInfo method = null;
            foreach (MethodInfo candidate in type.DeclaringType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attribute = candidate.GetCustomAttribute<IteratorStateMachineAttribute>();
                if (attribute != null && attribute.StateMachineType == type)
                {
                    method = candidate;
                    break;
                }
            }
            if (method == null)
            {
                Panic.ReflectionX.ThrowMissingIteratorMethod(type);
            }
            foreach (ParameterInfo parameter in method.GetParameters())
            {
                // The compiler names the field after the parameter.
                yield return new OptionalFieldInfo(type.GetField(parameter.Name, InstanceFields), parameter.ParameterType);
            }
        }

        /// <summary>
        /// True when type is baseType, derives from it, or implements it.
        /// </summary>
        public static bool IsTypeOrSubType(Type type, Type baseType)
        {
            return type != null && baseType != null && baseType.IsAssignableFrom(type);
        }

        public static bool IsOfTypeOrSubType(object obj, Type baseType)
        {
            return obj != null && IsTypeOrSubType(obj.GetType(), baseType);
        }

        /// <summary>
        /// A compiled getter for the named instance field of obj's type or one of its base types.
        /// </summary>
        public static Func<object, T> CreateDynamicGetter<T>(this object obj, string fieldName)
        {
            Panic.ReflectionX.ValidateCreateDynamicMethod(obj?.GetType(), typeof(T), fieldName, true);
            return FindField(obj.GetType(), fieldName).CreateDynamicGetter<T>();
        }

        public static Action<object, T> CreateDynamicSetter<T>(this object obj, string fieldName)
        {
            Panic.ReflectionX.ValidateCreateDynamicMethod(obj?.GetType(), typeof(T), fieldName, false);
            return FindField(obj.GetType(), fieldName).CreateDynamicSetter<T>();
        }

        public static Func<object, T> CreateDynamicGetter<T>(this FieldInfo field)
        {
            Panic.ReflectionX.ValidateCreateDynamicMethod(field, true);
            ParameterExpression target = Expression.Parameter(typeof(object), "target");
            Expression value = Expression.Field(Expression.Convert(target, field.DeclaringType), field);
            return Expression.Lambda<Func<object, T>>(Expression.Convert(value, typeof(T)), target).Compile();
        }

        /// <summary>
        /// The target must be a class instance: a boxed struct would be changed only in the copy.
        /// </summary>
        public static Action<object, T> CreateDynamicSetter<T>(this FieldInfo field)
        {
            Panic.ReflectionX.ValidateCreateDynamicMethod(field, false);
            ParameterExpression target = Expression.Parameter(typeof(object), "target");
            ParameterExpression value = Expression.Parameter(typeof(T), "value");
            Expression assign = Expression.Assign(
                Expression.Field(Expression.Convert(target, field.DeclaringType), field),
                Expression.Convert(value, field.FieldType));
            return Expression.Lambda<Action<object, T>>(assign, target, value).Compile();
        }

        /// <summary>
        /// For a field the type does not hold: the getter gives default(T), the setter does nothing.
        /// </summary>
        public static Func<object, T> CreateDynamicGetterFake<T>(this Type type, string fieldName)
        {
            return target => default(T);
        }

        public static Action<object, T> CreateDynamicSetterFake<T>(this Type type, string fieldName)
        {
            return (target, value) => { };
        }

        private static FieldInfo FindField(Type type, string fieldName)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, InstanceFields | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }
    }
}
