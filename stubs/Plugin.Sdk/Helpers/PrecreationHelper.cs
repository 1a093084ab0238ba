// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Helpers): finds the [Precreation] classes of an assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Plugin.Sdk.Attributes;

namespace Plugin.Sdk.Helpers
{
    public static class PrecreationHelper
    {
        /// Concrete classes marked [Precreation]; types that fail to load (e.g. WPF under Mono) are skipped.
        public static IReadOnlyList<Type> GetPrecreationTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            return types
                .Where(t => t.IsClass && !t.IsAbstract && SafeIsDefined(t))
                .ToList();
        }

        private static bool SafeIsDefined(Type type)
        {
            try
            {
                return type.IsDefined(typeof(PrecreationAttribute), false);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
