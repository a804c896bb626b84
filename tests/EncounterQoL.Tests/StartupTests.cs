/*
 * Reads the log captured while the plugin started, which the shared PluginFixture exposes. It
 * checks that no entry was logged at Warning, Error or Fatal, that exactly 74 lines begin with
 * "Initialized module: ", and that the loaded message appears.
 */
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class StartupTests
    {
        private readonly PluginFixture _plugin;

        public StartupTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public void EveryModuleStartsWithoutWarningOrError()
        {
            string[] lines = _plugin.StartupLog.Select(e => e.Data.ToString()).ToArray();
            // LogLevel is a flag set, so a bitwise test catches any entry carrying any of the
            // three levels.
            string[] problems = _plugin.StartupLog
                .Where(e => (e.Level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) != 0)
                .Select(e => e.ToString()).ToArray();

            Assert.Empty(problems);
            Assert.Equal(74, lines.Count(l => l.StartsWith("Initialized module: ")));
            Assert.Contains("Encounter QoL loaded. Press F8 for the configuration manager or F7 for the keybind reference.", lines);
        }
    }
}
