/*
 * Reports whether the Elrivia UI plugin is active by reading its static Instance field through
 * reflection, looking that field up once and reusing it on every later check.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Running means Elrivia's plugin instance exists, has not been destroyed and is enabled.
    internal static class ElriviaState
    {
        private const string Assembly = "ElriviaUI";
        private const string PluginType = "Elrivia.UI.Plugin";
        private const string InstanceField = "Instance";

        internal static bool Running
        {
            get
            {
                // looked is set before the search, so a missing assembly or field is not looked
                // for again, and one loaded later is never noticed.
                if (!looked)
                {
                    looked = true;
                    var type = ModTypes.Find(Assembly, PluginType);
                    instanceFieldInfo = type != null ? AccessTools.Field(type, InstanceField) : null;
                }
                var plugin = instanceFieldInfo?.GetValue(null) as Behaviour;
                // The first test checks the reference; the second uses Unity's overloaded
                // equality, which is false for a destroyed object.
                return plugin is not null && plugin != null && plugin.enabled;
            }
        }
        private static bool looked;
        private static FieldInfo instanceFieldInfo;
    }
}
