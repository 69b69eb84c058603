/*
 * Finds a type by full name inside the first loaded assembly whose simple name matches, returning
 * null when either the assembly or the type is absent.
 */
using System;

namespace CoreOverhaul
{
    internal static class ModTypes
    {
        internal static Type Find(string assemblyName, string typeName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == assemblyName)
                    return assembly.GetType(typeName);
            }
            return null;
        }
    }
}
