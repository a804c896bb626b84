// Stand-in for the mod loader's settings file (not the real loader code): binds settings and saves/reloads "[Section]" / "Key = Value" text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// File layout: a "[Section]" line, then per setting its description as "## " lines and a
    /// "Key = Value" line. Lines of keys not bound (yet) are kept and written back.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        /// <summary>
        /// Reads the file if it exists; otherwise writes it at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// When true (the default), binding a setting or changing one saves the file.
        /// </summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key again returns the first entry. A value read from the file
        /// before the key was bound becomes the entry's value.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            lock (_entries)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(definition, out existing))
                {
                    if (!(existing is ConfigEntry<T> typed))
                    {
                        throw new ArgumentException("Setting " + definition + " is already bound as " + existing.SettingType.Name + ".");
                    }

                    return typed;
                }

                if (configDescription != null && configDescription.AcceptableValues != null &&
                    configDescription.AcceptableValues.ValueType != typeof(T))
                {
                    throw new ArgumentException("Acceptable values of " + definition + " are not of type " + typeof(T).Name + ".");
                }

                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;

                string saved;
                if (_orphans.TryGetValue(definition, out saved))
                {
                    _orphans.Remove(definition);
                    TrySetSerialized(entry, saved);
                }

                if (SaveOnConfigSet)
                {
                    Save();
                }

                return entry;
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var lines = _entries.Values
                    .Select(e => new { e.Definition, Value = e.GetSerializedValue(), Description = e.Description.Description })
                    .Concat(_orphans.Select(o => new { Definition = o.Key, Value = o.Value, Description = string.Empty }));

                StringBuilder text = new StringBuilder();
                foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                    foreach (var line in section)
                    {
                        // Only the description is written here as "## " lines; the mod loader also
                        // writes the setting type, default value and acceptable values as "# "
                        // lines.
                        if (!string.IsNullOrEmpty(line.Description))
                        {
                            foreach (string descriptionLine in line.Description.Replace("\r", string.Empty).Split('\n'))
                            {
                                text.Append("## ").AppendLine(descriptionLine);
                            }
                        }

                        text.Append(line.Definition.Key).Append(" = ").AppendLine(line.Value).AppendLine();
                    }
                }

                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        /// <summary>
        /// Reads the file again: bound settings take its values (raising SettingChanged where a value
        /// differs), other keys are kept for a later Bind. Raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            lock (_entries)
            {
                _reloading = true;
                try
                {
                    _orphans.Clear();
                    string section = string.Empty;
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;

                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }

                        int split = line.IndexOf('=');
                        if (split < 0) continue;

                        ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                        string value = line.Substring(split + 1).Trim();
                        ConfigEntryBase entry;
                        if (_entries.TryGetValue(definition, out entry))
                        {
                            TrySetSerialized(entry, value);
                        }
                        else
                        {
                            _orphans[definition] = value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }

            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A value that does not parse leaves the entry at its current value.
        /// </summary>
        private static void TrySetSerialized(ConfigEntryBase entry, string value)
        {
            // A value that fails to parse is dropped silently in this stub, while the mod loader
            // logs a warning naming the setting and the rejected text.
            try
            {
                entry.SetSerializedValue(value);
            }
            catch (Exception)
            {
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }

        /// <summary>
        /// This stub only enumerates a snapshot of the bound entries; the mod loader's ConfigFile
        /// is a full dictionary of entries with indexer, ContainsKey and Remove.
        /// </summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_entries)
            {
                return _entries.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
