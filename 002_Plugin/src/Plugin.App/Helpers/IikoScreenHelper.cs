/*
 * Tells which iiko screen is current from a screen name cached in LazyCache under
 * "current-iiko-screen". The cached name is compared with the screen's interface type name minus
 * its leading "I".
 */
using LazyCache;
using Resto.Front.Api.Data.Screens;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Helpers
{
    public static class IikoScreenHelper
    {
        public static bool IsCurrent<T>(IAppCache appCache) where T : IScreen
        {
            var screenName = typeof(T).Name;

            // Example: a type named IFooScreen is compared as "FooScreen".
            if (screenName.StartsWith("I"))
            {
                screenName = screenName.Substring(1);
            }

            return appCache.Get<string>("current-iiko-screen") == screenName;
        }

        public static bool IsOrderOpened(IAppCache appCache)
        {
            var currentScreen = appCache.Get<string>("current-iiko-screen");
            // Reverses the stripping done in IsCurrent: a cached "X" becomes "IX", and a null
            // value becomes "I".
            var formatted = new string((currentScreen ?? string.Empty).Prepend('I').ToArray());
            return _screensWithOrder.Contains(formatted);
        }

        /// <summary>
        /// Built once at class initialisation from the assemblies loaded at that moment. Types that
        /// fail to load are skipped through ReflectionTypeLoadException.Types. The set includes
        /// IScreenWithOrder itself, since a type is assignable to itself.
        /// </summary>
        private static readonly HashSet<string> _screensWithOrder = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
            .Where(t => t.IsInterface && typeof(IScreenWithOrder).IsAssignableFrom(t))
            .Select(t => t.Name)
            .ToHashSet();
    }
}
