// The start: does the mod loader's and the engine's part for the plug-in and no more. It loads
// EncounterQoL.dll through the loader stand-in, runs a few frames, quits (so OnDestroy runs) and
// prints the log.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

internal static class Program
{
    private sealed class ConsoleListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            System.Console.WriteLine(eventArgs);
        }
    }

    private static void Main()
    {
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());
        BepInEx.Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");

        // The library mod loads first: the plug-in declares it a hard dependency.
        Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly);
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EncounterQoL.dll")));

        EngineHost.RunFrames(5);
        EngineHost.Quit();
    }
}
