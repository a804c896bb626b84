/*
 * Collects the config entries of each loaded BepInEx plugin into one view per plugin, sorting
 * entries by section then key, and sorting the views by plugin name, all ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace EncounterQoL.Configuration
{
    internal static class ConfigRegistry
    {
        internal static List<PluginConfigView> DiscoverAll()
        {
            List<PluginConfigView> result = new List<PluginConfigView>();

            foreach (KeyValuePair<string, BepInEx.PluginInfo> kvp in Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo pluginInfo = kvp.Value;
                BepInEx.BaseUnityPlugin instance = pluginInfo.Instance;

                // Plugins with a null instance or null config are skipped instead of throwing on
                // access.
                if (instance == null || instance.Config == null) continue;

                List<BepInEx.Configuration.ConfigEntryBase> entries = instance.Config
                    .Select(kvp2 => kvp2.Value)
                    .OrderBy(e => e.Definition.Section, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(e => e.Definition.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Plugins whose config holds no entries get no view, so every returned view has at
                // least one entry.
                if (entries.Count == 0) continue;

                result.Add(new PluginConfigView { PluginInfo = pluginInfo, Entries = entries });
            }

            return result.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
