/*
 * Gathers the types of every given assembly into one list, keeping those that load even when
 * others in an assembly fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
internal static class AssemblyTypeLoader {
    public static List<Type> GetTypesFromAssemblies(IEnumerable<Assembly> assemblies) {
        var types = new List<Type>();
        foreach (var assembly in assemblies) {
            // On ReflectionTypeLoadException, e.Types holds null for each failed type, so those
            // nulls are dropped.
            try { types.AddRange(assembly.GetTypes().ToList()); }
            catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(p => p != null).ToList()); }
        }
        return types;
    }
}
