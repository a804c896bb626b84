/*
 * Pairs a plugin's info with its config entries; DisplayName, Guid and Version read
 * PluginInfo.Metadata on each access, so PluginInfo must be set before they are used.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace EncounterQoL.Configuration
{
    internal sealed class PluginConfigView
    {
        internal PluginInfo PluginInfo;
        internal List<ConfigEntryBase> Entries;
        internal string DisplayName => PluginInfo.Metadata.Name;
        internal string Guid => PluginInfo.Metadata.GUID;
        internal Version Version => PluginInfo.Metadata.Version;
    }
}
