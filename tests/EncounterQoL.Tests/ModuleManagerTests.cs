/*
 * Tests ModuleManager's start and stop ordering and its error handling. It uses Probe modules that
 * record each call in a shared list and can be made to throw. The test class registers itself as a
 * BepInEx log listener and keeps only the error entries from its own log source. That way the
 * assertions see exactly the errors the manager logs. It removes itself from the listeners in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EncounterQoL.Core;
using Xunit;

namespace EncounterQoL.Tests
{
    public sealed class ModuleManagerTests : ILogListener, IDisposable
    {
        /// <summary>
        /// Each Probe records its call before throwing, so a failing module still shows up in the
        /// call order.
        /// </summary>
        private sealed class Probe : IQoLModule
        {
            private readonly List<string> _calls;
            private readonly bool _fails;

            public Probe(string name, List<string> calls, bool fails = false)
            {
                Name = name;
                _calls = calls;
                _fails = fails;
            }

            public string Name { get; }

            public void Initialize()
            {
                _calls.Add("start " + Name);
                if (_fails) throw new InvalidOperationException("boom");
            }

            public void Shutdown()
            {
                _calls.Add("stop " + Name);
                if (_fails) throw new InvalidOperationException("boom");
            }
        }

        private readonly ManualLogSource _source = new ManualLogSource("ModuleManagerTests");
        private readonly List<string> _errors = new List<string>();
        private readonly List<string> _calls = new List<string>();

        public ModuleManagerTests()
        {
            BepInEx.Logging.Logger.Listeners.Add(this);
        }

        public void Dispose()
        {
            BepInEx.Logging.Logger.Listeners.Remove(this);
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Filtering on this exact source object keeps errors from the plugin and other tests
            // out of the list.
            if (eventArgs.Source == _source && eventArgs.Level == LogLevel.Error) _errors.Add(eventArgs.Data.ToString());
        }

        private ModuleManager Manager(params IQoLModule[] modules)
        {
            // Modules are registered in argument order, which is the order the tests expect for
            // start-up.
            var manager = new ModuleManager(_source);
            foreach (IQoLModule module in modules) manager.Register(module);
            return manager;
        }

        [Fact]
        public void StartsInRegistrationOrderAndSkipsAThrowingModule()
        {
            // B throws from Initialize, yet C still starts afterwards. Exactly one error naming B
            // is logged.
            Manager(new Probe("A", _calls), new Probe("B", _calls, fails: true), new Probe("C", _calls)).InitializeAll();

            Assert.Equal(new[] { "start A", "start B", "start C" }, _calls);
            Assert.Single(_errors);
            Assert.StartsWith("Failed to initialize module B", _errors[0]);
        }

        [Fact]
        public void ShutsDownInReverseOrderPastAFailure()
        {
            // ShutdownAll works without a prior InitializeAll and goes in reverse registration
            // order, continuing past B's exception to stop A.
            Manager(new Probe("A", _calls), new Probe("B", _calls, fails: true), new Probe("C", _calls)).ShutdownAll();

            Assert.Equal(new[] { "stop C", "stop B", "stop A" }, _calls);
            Assert.Single(_errors);
            Assert.StartsWith("Failed to shut down module B", _errors[0]);
        }

        [Fact]
        public void RefusesANullModule()
        {
            // A null module is rejected when it is registered, not later during start-up.
            Assert.Throws<ArgumentNullException>(() => Manager().Register(null));
        }
    }
}
