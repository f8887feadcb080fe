/*
 * Gathers every type from a set of assemblies into one list, and still keeps the types that do
 * load when an assembly loads only some of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#region LoadableTypeCollector

internal static class LoadableTypeCollector {
    public static List<Type> LoadTypes(IEnumerable<Assembly> assemblies) {
        var types = new List<Type>();

        foreach(var assembly in assemblies) {
            try {
                types.AddRange(assembly.GetTypes().ToList());
            }
            catch(ReflectionTypeLoadException ex) {
                // On a partial load, ex.Types holds null in place of each type that failed, so
                // those entries are dropped and the rest are kept.
                types.AddRange(ex.Types.Where(it => it != null).ToList());
            }
        }

        return types;
    }
}

#endregion
