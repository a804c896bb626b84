/*
 * Drives the F8 configuration window the way a player would. Key presses go through Input and
 * Event, frames through EngineHost, and clicks and typing through GUI, with results read back from
 * what GUI.Drawn recorded. A second plug-in, SettingsProbePlugin, supplies one enum, string, float
 * and shortcut setting so each editor can be tested, and appears next to the plug-in under test in
 * the list. Every setting a test reads or changes is recorded in _touched and every object it
 * builds in _made. Dispose undoes both, so the next test in the shared "Plugin" collection starts
 * from defaults with the window closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>A second installed plug-in with one setting of each editor kind.</summary>
    [BepInPlugin(Guid, "A Settings Probe", "2.0.0")]
    public sealed class SettingsProbePlugin : BaseUnityPlugin
    {
        public const string Guid = "tests.settings.probe";

        /// <summary>
        /// Three members let cycling be seen wrapping: the default Shaded goes to Outlined, then
        /// Outlined goes back to Flat.
        /// </summary>
        public enum Style
        {
            Flat,
            Shaded,
            Outlined
        }

        public ConfigEntry<Style> Mode;
        public ConfigEntry<string> Caption;
        public ConfigEntry<float> Delay;
        public ConfigEntry<KeyboardShortcut> Hotkey;

        /// <summary>
        /// Runs when Make adds the component, so the four entries exist before OpenOnProbe records
        /// them; the defaults are Shaded, "alpha", 1 and F3.
        /// </summary>
        private void Awake()
        {
            Mode = Config.Bind("Look", "Mode", Style.Shaded, "How the probe is drawn.");
            Caption = Config.Bind("Look", "Caption", "alpha", "Text shown above the probe.");
            Delay = Config.Bind("Timing", "Delay", 1f, "Seconds to wait.");
            Hotkey = Config.Bind("Keys", "Hotkey", new KeyboardShortcut(KeyCode.F3), "Runs the probe.");
        }
    }

    /// <summary>The F8 configuration manager, driven through keys, frames and IMGUI clicks/typing.</summary>
    [Collection("Plugin")]
    public sealed class SettingsConfigManagerTests : IDisposable
    {
        private const string Title = "Encounter QoL - Configuration";
        /// <summary>
        /// The button text is the plug-in name, two spaces, "v" and the version from the
        /// BepInPlugin attribute.
        /// </summary>
        private const string ProbeButton = "A Settings Probe  v2.0.0";

        /// <summary>
        /// Objects this test created; Dispose destroys those still alive.
        /// </summary>
        private readonly List<Object> _made = new List<Object>();
        /// <summary>
        /// Entries that Dispose puts back to their default values.
        /// </summary>
        private readonly List<ConfigEntryBase> _touched = new List<ConfigEntryBase>();
        /// <summary>
        /// The plug-in under test as loaded by the BepInEx chainloader, looked up by its GUID.
        /// </summary>
        private readonly BaseUnityPlugin _plugin = Chainloader.PluginInfos["com.taltavia.encounterqol"].Instance;
        private SettingsProbePlugin _probe;

        public void Dispose()
        {
            // An Escape key event and three frames come first, to end any shortcut capture or text
            // focus a test left behind.
            Event.QueueKey(KeyCode.Escape);
            EngineHost.RunFrames(3);
            foreach (ConfigEntryBase entry in _touched)
            {
                entry.BoxedValue = entry.DefaultValue;
            }
            // The search field is drawn only while the window is open, so the window is reopened
            // if needed, the search is cleared, and Escape closes it again.
            if (!Open())
            {
                Press(KeyCode.F8);
            }
            GUI.Type("Search", "");
            Frame();
            Press(KeyCode.Escape);
            foreach (Object made in _made)
            {
                if (made != null)
                {
                    Object.DestroyImmediate(made);
                }
            }
            // The probe is removed from the chainloader's list and its config file deleted. The
            // next test then lists only the plug-in under test and binds the probe's settings from
            // their defaults.
            if (_probe != null)
            {
                Chainloader.PluginInfos.Remove(SettingsProbePlugin.Guid);
                File.Delete(_probe.Config.ConfigFilePath);
            }
            // Clears the static local player, so no later test sees this test's destroyed player.
            Player.m_localPlayer = null;
            EngineHost.RunFrames(2);
        }

        private static void Frame()
        {
            EngineHost.RunFrames(1);
        }

        /// <summary>
        /// Sets only the input state, which the F8 and Escape presses here rely on; Key below also
        /// queues an IMGUI key event.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.PressKey(key);
            Frame();
        }

        /// <summary>A key as a real press reaches the game: as input state and as an IMGUI key event.</summary>
        private static void Key(KeyCode key)
        {
            Input.PressKey(key);
            Event.QueueKey(key);
            Frame();
        }

        /// <summary>
        /// Reads what the last frame drew, so a key press shows up only after the Frame that Press
        /// runs.
        /// </summary>
        private static bool Open()
        {
            return GUI.Drawn.Any(e => e.Kind == "window" && e.Text == Title);
        }

        /// <summary>
        /// Each row draws a label plus controls that carry the setting's key as Label. Skipping
        /// labels returns the first control, such as the toggle, the text field or the shortcut
        /// button. First throws if none was drawn.
        /// </summary>
        private static GUI.Element Control(string label)
        {
            return GUI.Drawn.First(e => e.Window == Title && e.Kind != "label" && e.Label == label);
        }

        /// <summary>
        /// Returns label texts in draw order, section headings and keys alike, which lets tests
        /// check the sort order.
        /// </summary>
        private static string[] Labels()
        {
            return GUI.Drawn.Where(e => e.Window == Title && e.Kind == "label").Select(e => e.Text).ToArray();
        }

        /// <summary>
        /// Unlike the scene helper, this records the GameObject in _made so Dispose destroys it.
        /// </summary>
        private T Make<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            _made.Add(go);
            return go.AddComponent<T>();
        }

        private Player LocalPlayer()
        {
            Player player = Make<Player>("Player");
            player.SetLocalPlayer();
            return player;
        }

        /// <summary>Installs the probe plug-in and opens F8 on it.</summary>
        private SettingsProbePlugin OpenOnProbe()
        {
            // Adding the component binds the probe's entries, which are then recorded for reset.
            // F8 opens the window, clicking the probe's button selects it, and one more frame
            // draws its rows.
            _probe = Make<SettingsProbePlugin>("Probe");
            _touched.AddRange(new ConfigEntryBase[] { _probe.Mode, _probe.Caption, _probe.Delay, _probe.Hotkey });
            Press(KeyCode.F8);
            GUI.Click(ProbeButton);
            Frame();
            return _probe;
        }

        /// <summary>
        /// First throws if no entry has that section and key, and the cast throws if the entry is
        /// not a ConfigEntry&lt;T&gt;; the entry is recorded so Dispose resets it.
        /// </summary>
        private ConfigEntry<T> Entry<T>(string section, string key)
        {
            var entry = (ConfigEntry<T>)_plugin.Config.First(e => e.Key.Section == section && e.Key.Key == key).Value;
            _touched.Add(entry);
            return entry;
        }

        [Fact]
        public void ConfigManager_F8OpensEditsSavesAndBlocksInputUntilClosed()
        {
            Player player = LocalPlayer();
            ConfigEntry<bool> welcome = Entry<bool>("Help & Welcome", "Show Welcome On Login");
            // The blocker is a child of the plug-in, found by name; the test expects it to be
            // active exactly while the window blocks input.
            GameObject blocker = _plugin.transform.Find("EncounterQoL.ConfigInputBlocker").gameObject;

            Press(KeyCode.F8);

            Assert.True(Open());
            Assert.Contains(GUI.Drawn, e => e.Kind == "button" && e.Text == "Encounter QoL  v" + _plugin.Info.Metadata.Version);
            Assert.False(player.TakeInput());
            Assert.True(blocker.activeSelf);

            // The toggle reads "Enabled" for the current true value. One click turns it to false,
            // and the change is written to the config file at once, while the window stays open.
            GUI.Click("Enabled", "Show Welcome On Login");
            Frame();

            Assert.False(welcome.Value);
            Assert.Contains("Show Welcome On Login = false", File.ReadAllText(_plugin.Config.ConfigFilePath));

            Press(KeyCode.F8);

            Assert.False(Open());
            Assert.True(player.TakeInput());
            Assert.False(blocker.activeSelf);
        }

        /// <summary>
        /// Switching the manager off while the window is open hands input back within a frame.
        /// Switching it on again brings the same window back and blocks input again, without
        /// another F8.
        /// </summary>
        [Fact]
        public void ConfigManager_SwitchedOffWhileOpenGivesInputBackUntilSwitchedOn()
        {
            Player player = LocalPlayer();
            ConfigEntry<bool> enabled = Entry<bool>("Config Manager", "Enabled");
            Press(KeyCode.F8);

            enabled.Value = false;
            Frame();
            bool inputWhileOff = player.TakeInput();
            enabled.Value = true;
            Frame();

            Assert.True(inputWhileOff);
            Assert.True(Open());
            Assert.False(player.TakeInput());
        }

        [Fact]
        public void ConfigManager_EscapeClosesTheWindow()
        {
            Press(KeyCode.F8);
            Assert.True(Open());

            Press(KeyCode.Escape);

            Assert.False(Open());
        }

        [Fact]
        public void ConfigManager_ListsPluginsWithSettingsByNameAndShowsEntriesBySectionAndKey()
        {
            OpenOnProbe();

            // Only plug-in buttons contain two spaces followed by "v". The probe is listed first
            // because its name sorts before that of the plug-in under test.
            string[] plugins = GUI.Drawn.Where(e => e.Kind == "button" && e.Text.Contains("  v")).Select(e => e.Text).ToArray();
            Assert.Equal(new[] { ProbeButton, "Encounter QoL  v" + _plugin.Info.Metadata.Version }, plugins);
            // Sections sort as Keys, Look, Timing, and keys inside Look sort as Caption then Mode,
            // even though the probe binds Mode first.
            string[] shown = Labels().Where(l => new[] { "Keys", "Hotkey", "Look", "Caption", "Mode", "Timing", "Delay" }.Contains(l)).ToArray();
            Assert.Equal(new[] { "Keys", "Hotkey", "Look", "Caption", "Mode", "Timing", "Delay" }, shown);
        }

        /// <summary>
        /// A match on the probe's name or GUID lists its button but shows none of its rows. A match
        /// on a section, key or description, in any letter case, shows only the matching rows. A
        /// null ownListed skips the check on the plug-in under test.
        /// </summary>
        [Theory]
        [InlineData("A Settings Probe", true, false, "")]
        [InlineData("tests.settings", true, false, "")]
        [InlineData("look", true, null, "Caption,Mode")]
        [InlineData("DELAY", true, null, "Delay")]
        [InlineData("seconds to", true, null, "Delay")]
        [InlineData("no such setting", false, false, "")]
        public void ConfigManager_SearchFiltersByNameGuidSectionKeyOrDescription(string search, bool probeListed, bool? ownListed, string keys)
        {
            OpenOnProbe();

            GUI.Type("Search", search);
            Frame();

            Assert.Equal(probeListed, GUI.Drawn.Any(e => e.Kind == "button" && e.Text == ProbeButton));
            if (ownListed.HasValue)
            {
                Assert.Equal(ownListed.Value, GUI.Drawn.Any(e => e.Kind == "button" && e.Text.StartsWith("Encounter QoL  v")));
            }
            string[] shown = Labels().Where(l => new[] { "Hotkey", "Caption", "Mode", "Delay" }.Contains(l)).ToArray();
            Assert.Equal(keys, string.Join(",", shown));
        }

        /// <summary>
        /// Each click moves to the next member: Shaded to Outlined, then Outlined wraps to Flat,
        /// which is saved as "Mode = Flat".
        /// </summary>
        [Fact]
        public void ConfigManager_EnumCyclesToItsNextMemberAndWraps()
        {
            SettingsProbePlugin probe = OpenOnProbe();

            GUI.Click("Shaded", "Mode");
            Frame();
            Assert.Equal(SettingsProbePlugin.Style.Outlined, probe.Mode.Value);

            GUI.Click("Outlined", "Mode");
            Frame();
            Assert.Equal(SettingsProbePlugin.Style.Flat, probe.Mode.Value);
            Assert.Contains("Mode = Flat", File.ReadAllText(probe.Config.ConfigFilePath));
        }

        [Theory]
        [InlineData("Delay", "2.5", true, "2.5")]
        [InlineData("Delay", "soon", true, "1")]
        [InlineData("Caption", "beta", false, "beta")]
        public void ConfigManager_TypedValueCommitsOnEnterOrFocusLossUnlessItDoesNotParse(string key, string typed, bool enter, string expected)
        {
            SettingsProbePlugin probe = OpenOnProbe();
            ConfigEntryBase entry = key == "Delay" ? probe.Delay : (ConfigEntryBase)probe.Caption;

            GUI.Type(key, typed);
            Frame();
            // Typing alone changes nothing; the value stays at its default until Enter or a click
            // elsewhere.
            Assert.Equal(entry.DefaultValue, entry.BoxedValue);

            if (enter)
            {
                Event.QueueKey(KeyCode.Return);
            }
            else
            {
                // Clicking Refresh takes focus from the text field, which commits the typed
                // caption.
                GUI.Click("Refresh");
            }
            Frame();

            // "soon" does not parse as a float, so Delay stays 1. After one more frame the field
            // shows the saved value, not the typed text.
            Assert.Equal(expected, entry.GetSerializedValue());
            Assert.Contains(key + " = " + expected, File.ReadAllText(probe.Config.ConfigFilePath));
            Frame();
            Assert.Equal(expected, Control(key).Text);
        }

        [Theory]
        [InlineData(KeyCode.K, KeyCode.None, "K")]
        [InlineData(KeyCode.K, KeyCode.RightControl, "RightControl + K")]
        [InlineData(KeyCode.F8, KeyCode.None, "F8")]
        [InlineData(KeyCode.Escape, KeyCode.None, "F3")]
        public void ConfigManager_ShortcutIsCapturedFromTheNextKeyAndEscapeCancels(KeyCode key, KeyCode held, string expected)
        {
            SettingsProbePlugin probe = OpenOnProbe();

            // Clicking the button that shows F3 starts capture; two frames let the prompt be
            // drawn.
            GUI.Click("F3", "Hotkey");
            EngineHost.RunFrames(2);
            Assert.Equal("Press a key... (Esc cancels)", Control("Hotkey").Text);

            // The modifier is held in the input state before the key and released after it, so
            // "RightControl + K" is captured. F8 is taken as the new binding rather than closing
            // the window, and Escape leaves F3 in place.
            if (held != KeyCode.None)
            {
                Input.SetKey(held, true);
            }
            Key(key);
            Input.SetKey(held, false);
            Frame();

            Assert.Equal(expected, probe.Hotkey.Value.ToString());
            Assert.Contains("Hotkey = " + expected, File.ReadAllText(probe.Config.ConfigFilePath));
            Assert.True(Open());
            Assert.Equal(expected, Control("Hotkey").Text);
        }

        /// <summary>
        /// Reset is disabled while Delay is at its default of 1. After setting 7 and running a
        /// frame, Reset can be clicked, restores 1, and is disabled again a frame later.
        /// </summary>
        [Fact]
        public void ConfigManager_ResetRestoresTheDefaultAndIsOffAtTheDefault()
        {
            SettingsProbePlugin probe = OpenOnProbe();
            Assert.False(GUI.Drawn.First(e => e.Text == "Reset" && e.Label == "Delay").Enabled);
            probe.Delay.Value = 7f;
            Frame();

            GUI.Click("Reset", "Delay");
            Frame();

            Assert.Equal(1f, probe.Delay.Value);
            Assert.Contains("Delay = 1", File.ReadAllText(probe.Config.ConfigFilePath));
            Frame();
            Assert.False(GUI.Drawn.First(e => e.Text == "Reset" && e.Label == "Delay").Enabled);
        }

        /// <summary>
        /// For a server, the toggle is enabled and its click turns the setting on. Otherwise the
        /// click is ignored, the toggle is drawn disabled, and a read-only note is drawn two
        /// elements after it.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConfigManager_AdminOnlyEntryIsReadOnlyWhileThePlayerIsNotAdmin(bool server)
        {
            ZNet net = Make<ZNet>("ZNet");
            net.m_isServer = server;
            LocalPlayer();
            ConfigEntry<bool> highlight = Entry<bool>("Combat", "Enable Enemy Hitbox Highlight");
            Press(KeyCode.F8);

            GUI.Click("Disabled", "Enable Enemy Hitbox Highlight");
            Frame();

            Assert.Equal(server, highlight.Value);
            Assert.Equal(server, Control("Enable Enemy Hitbox Highlight").Enabled);
            int at = GUI.Drawn.IndexOf(Control("Enable Enemy Hitbox Highlight"));
            Assert.Equal(!server, GUI.Drawn[at + 2].Text == "Read-only or requires permission to edit.");
        }
    }
}
