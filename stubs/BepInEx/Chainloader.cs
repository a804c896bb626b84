// Stand-in for the mod loader's plug-in loading (not the real loader code): finds [BepInPlugin] types and starts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Every loaded plug-in by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads each [BepInPlugin] type of the assembly: registers its PluginInfo, then adds it to a
        /// new GameObject so its Awake runs. A plug-in whose hard dependency is not loaded, or whose
        /// GUID is already taken, is skipped with an error. Returns the plug-ins started.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null)
                {
                    continue;
                }

                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogError("Skipping " + metadata.Name + ": a plug-in with GUID " + metadata.GUID + " is already loaded.");
                    continue;
                }

                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Select(d => d.DependencyGUID)
                    .FirstOrDefault(guid => !PluginInfos.ContainsKey(guid));
                if (missing != null)
                {
                    Log.LogError("Skipping " + metadata.Name + ": missing dependency " + missing + ".");
                    continue;
                }

                PluginInfo info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                PluginInfos[metadata.GUID] = info;
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");

                GameObject holder = new GameObject(metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                try
                {
                    // The plug-in's constructor sets info.Instance; its Awake runs inside AddComponent.
                    holder.AddComponent(type);
                    loaded.Add(info.Instance);
                }
                catch (Exception ex)
                {
                    Log.LogError("Error loading [" + metadata.Name + "]: " + ex);
                }
            }

            return loaded;
        }
    }
}
