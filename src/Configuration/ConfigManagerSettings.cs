/*
 * Registers BepInEx configuration entries for the built-in configuration manager and the help and
 * welcome popups, and exposes each one as a property; Bind must run before any property is read,
 * since each stays null until then.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace EncounterQoL.Configuration {
  internal sealed class ConfigManagerSettings {
    internal ConfigEntry<bool> Enabled { get; private set; }
    internal ConfigEntry<KeyboardShortcut> ToggleKey { get; private set; }
    internal ConfigEntry<KeyboardShortcut> KeybindReferenceKey { get; private set; }
    internal ConfigEntry<bool> ShowWelcomeOnLogin { get; private set; }

    /// <summary>
    /// Each entry is keyed by its section and name, so a value already saved in the config file is
    /// kept, and the given default applies only when none is stored.
    /// </summary>
    internal void Bind(ConfigFile config) {
      Enabled = config.Bind("Config Manager", "Enabled", true,
        "Enable the built-in configuration manager.");

      ToggleKey = config.Bind("Config Manager", "Toggle Key", new KeyboardShortcut(KeyCode.F8),
        "Open or close the Encounter QoL configuration manager.");

      KeybindReferenceKey = config.Bind("Help & Welcome", "Keybind Reference Key", new KeyboardShortcut(KeyCode.F7),
        "Open or close the Encounter QoL keybind reference. Default: F7.");

      ShowWelcomeOnLogin = config.Bind("Help & Welcome", "Show Welcome On Login", true,
        "Show the Encounter QoL welcome popup for the current character when entering a world. " +
        "This preference is stored per character and can also be changed with the popup's Do Not Show Again button.");
    }
  }
}
