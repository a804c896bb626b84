// Stand-in for the library mod's config helpers (not the real library code): BindConfig and the display attributes it tags settings with.
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// Binds a setting whose description says whether the server syncs it. A synced setting is
        /// tagged admin-only, so only an admin may edit it.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            string text = description + (synced ? " [Synced with Server]" : " [Not Synced with Server]");
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = synced,
                Order = order
            };
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(text, acceptableValues, attributes));
        }
    }
}
