/*
 * Extension on AppDomain that scans each loaded assembly and collects the types deriving from the
 * given type; IsSubclassOf leaves out the type itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

public static class ReflectionHelpers
{
    public static Type[] GetAllDerivedTypes(this AppDomain aAppDomain, Type aType)
    {
        List<Type> result = new List<Type>();
        Assembly[] assemblies = aAppDomain.GetAssemblies();
        foreach (Assembly assembly in assemblies)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Assemblies that only partly load still yield the types that did load; failed
                // entries are null and skipped below.
                types = e.Types;
            }
            foreach (Type type in types)
            {
                if (type != null && type.IsSubclassOf(aType))
                    result.Add(type);
            }
        }
        return result.ToArray();
    }
}
