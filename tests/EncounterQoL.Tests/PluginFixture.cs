using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EncounterQoL.Tests
{
    /// <summary>
    /// Starts the plug-in once for the whole run, through the loader stand-in as the example host does,
    /// and keeps every line it logs.
    /// </summary>
    public sealed class PluginFixture : ILogListener
    {
        public readonly List<LogEventArgs> Log = new List<LogEventArgs>();

        /// <summary>What was logged until the plug-in's first frame, before any test ran.</summary>
        public readonly List<LogEventArgs> StartupLog;

        public PluginFixture()
        {
            BepInEx.Logging.Logger.Listeners.Add(this);
            BepInEx.Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "EncounterQoL.Tests." + Guid.NewGuid().ToString("N"));
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly);
            Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EncounterQoL.dll")));
            EngineHost.RunFrames(1);
            StartupLog = new List<LogEventArgs>(Log);
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Log.Add(eventArgs);
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
