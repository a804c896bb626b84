/*
 * Keeps registered modules in registration order, starts them first to last and stops them last to
 * first, logging each outcome through the supplied BepInEx log source. A module that throws is
 * logged and skipped, so one failure does not stop the rest from starting or stopping.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace EncounterQoL.Core
{
    internal sealed class ModuleManager
    {
        private readonly ManualLogSource _log;
        private readonly List<IQoLModule> _modules = new List<IQoLModule>();

        internal ModuleManager(ManualLogSource log)
        {
            _log = log;
        }

        internal void Register(IQoLModule module)
        {
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }

            _modules.Add(module);
        }

        internal void InitializeAll()
        {
            foreach (IQoLModule module in _modules)
            {
                try
                {
                    module.Initialize();
                    _log.LogInfo("Initialized module: " + module.Name);
                }
                catch (Exception ex)
                {
                    _log.LogError("Failed to initialize module " + module.Name + ": " + ex);
                }
            }
        }

        internal void ShutdownAll()
        {
            // Walking backward stops later modules before earlier ones. Shutdown is also called on
            // modules whose Initialize threw.
            for (int index = _modules.Count - 1; index >= 0; index--)
            {
                try
                {
                    _modules[index].Shutdown();
                }
                catch (Exception ex)
                {
                    _log.LogError("Failed to shut down module " + _modules[index].Name + ": " + ex);
                }
            }
        }
    }
}
