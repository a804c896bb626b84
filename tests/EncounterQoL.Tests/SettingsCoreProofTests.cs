/*
 * Checks the Core section's two synced settings: the log line the plugin writes on load, on a live
 * change and on each synchronization, the 1 to 100 clamp on the shared value, and that neither
 * entry shows in the F8 configuration window. Every test shares the Plugin collection fixture,
 * whose Log gathers plugin log events. A test that needs a server first calls JoinServer and then
 * sends values with ServerSends, which feeds a package straight into the routed RPC handler under
 * Jotunn's config sync RPC. Dispose removes the ZNet, closes the configuration window if a test
 * left it open, and puts the shared value back to its default.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>The Core Proof module's two synced settings, their logs and their place in F8.</summary>
    [Collection("Plugin")]
    public sealed class SettingsCoreProofTests : IDisposable
    {
        /// <summary>
        /// Title that Dispose and the F8 test match against drawn GUI windows and labels.
        /// </summary>
        private const string ConfigTitle = "Encounter QoL - Configuration";

        private readonly PluginFixture _fixture;
        /// <summary>
        /// Taken from the chainloader, so the tests read the same ConfigFile the running plugin
        /// uses.
        /// </summary>
        private readonly BaseUnityPlugin _plugin = Chainloader.PluginInfos["com.taltavia.encounterqol"].Instance;
        /// <summary>
        /// Set only by JoinServer, so it stays null in the F8 tests and Dispose checks for that.
        /// </summary>
        private GameObject _net;

        public SettingsCoreProofTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        public void Dispose()
        {
            if (_net != null)
            {
                Object.DestroyImmediate(_net);
            }
            // The search box is emptied before Escape closes the window, so a filter typed by the
            // F8 test is not left behind for the next test.
            if (GUI.Drawn.Any(e => e.Kind == "window" && e.Text == ConfigTitle))
            {
                GUI.Type("Search", "");
                EngineHost.RunFrames(1);
                Input.PressKey(KeyCode.Escape);
                EngineHost.RunFrames(1);
            }
            // A sync or a clamp test leaves a changed value, and restoring the default keeps later
            // tests from starting with it.
            SharedValue.Value = (int)SharedValue.DefaultValue;
        }

        /// <summary>
        /// Looked up by section and key on each use. First throws if the entry is missing, and the
        /// cast to ConfigEntry&lt;int&gt; fails if its type differs.
        /// </summary>
        private ConfigEntry<int> SharedValue =>
            (ConfigEntry<int>)_plugin.Config.First(e => e.Key.Section == "Core" && e.Key.Key == "Example Shared Value").Value;

        /// <summary>Joins a server as a client; returns the index of the next log line.</summary>
        private int JoinServer()
        {
            _net = new GameObject("ZNet");
            // With m_isServer false the plugin sees itself as a client, so the package from
            // ServerSends arrives as values from the server.
            _net.AddComponent<ZNet>().m_isServer = false;
            // The log index is read after joining, so CoreProofLines(from) returns only lines
            // caused by the sync that follows.
            return _fixture.Log.Count;
        }

        /// <summary>The server sends this client its synced settings.</summary>
        private static void ServerSends(string key, string value)
        {
            ZPackage pkg = new ZPackage();
            // A leading 1, then the plugin id, section, key and value, written in the order the
            // sync handler reads them. 7L is only the sender id passed to the handler.
            pkg.Write(1);
            pkg.Write("com.taltavia.encounterqol");
            pkg.Write("Core");
            pkg.Write(key);
            pkg.Write(value);
            ZRoutedRpc.instance.HandleRoutedRPC(7L, SynchronizationManager.ConfigSyncRpc, pkg);
        }

        private string[] CoreProofLines(int from)
        {
            // Earlier entries are skipped and other modules' lines are dropped, so the result
            // holds only this module's lines in logged order.
            return _fixture.Log.Skip(from).Select(e => e.Data.ToString())
                .Where(l => l.StartsWith("Core proof settings applied")).ToArray();
        }

        [Fact]
        public void CoreProof_LogsItsSettingsOnLoadOnChangeAndOnEachSynchronization()
        {
            // Read from index 0 because the initial-load line was written when the plugin loaded,
            // before any test ran.
            Assert.Equal("Core proof settings applied (initial load). Enabled: True, Shared value: 10", CoreProofLines(0)[0]);
            int from = JoinServer();

            // The same value is sent twice. The first send yields both a live change line and an
            // initial synchronization line. The second yields only a live synchronization line,
            // since the value does not change again.
            ServerSends("Example Shared Value", "25");
            ServerSends("Example Shared Value", "25");

            Assert.Equal(new[]
            {
                "Core proof settings applied (live change). Enabled: True, Shared value: 25",
                "Core proof settings applied (initial synchronization). Enabled: True, Shared value: 25",
                "Core proof settings applied (live synchronization). Enabled: True, Shared value: 25"
            }, CoreProofLines(from));
        }

        [Theory]
        [InlineData("500", 100)]
        [InlineData("0", 1)]
        public void CoreProof_SharedValueStaysWithinOneToHundred(string sent, int kept)
        {
            JoinServer();

            // An out-of-range value is clamped, not rejected: "500" is kept as 100 and "0" as 1.
            ServerSends("Example Shared Value", sent);

            Assert.Equal(kept, SharedValue.Value);
        }

        [Theory]
        [InlineData("")]
        [InlineData("Core")]
        public void CoreProof_ConfigManagerHidesBothEntries(string search)
        {
            // One frame opens the window, and two more after typing let the filtered list redraw
            // before the labels are read.
            Input.PressKey(KeyCode.F8);
            EngineHost.RunFrames(1);
            GUI.Type("Search", search);
            EngineHost.RunFrames(2);

            string[] labels = GUI.Drawn.Where(e => e.Window == ConfigTitle && e.Kind == "label").Select(e => e.Text).ToArray();
            // The plugin's header is still drawn, so the missing entries are hidden, not lost
            // because the window failed to draw. This holds both with no filter and with the
            // section name typed in.
            Assert.Contains("Encounter QoL   [com.taltavia.encounterqol]", labels);
            Assert.DoesNotContain("Enable Core Proof Module", labels);
            Assert.DoesNotContain("Example Shared Value", labels);
        }
    }
}
