/*
 * Binds two server-synced settings, an on/off flag and an integer limited to 1–100, and logs their
 * current values when they are first applied, edited locally, or synchronized through Jotunn's
 * SynchronizationManager. The handlers read the properties, so Initialize must bind them before
 * any change or sync event can fire. Shutdown removes all three subscriptions.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;

namespace EncounterQoL.Modules;

internal sealed class CoreProofModule : IQoLModule
{
    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;

    /// <summary>
    /// Starts as null! and is assigned only in Initialize; reading it earlier yields null.
    /// </summary>
    internal ConfigEntry<bool> Enabled
    {
        get; private set;
    } = null!;

    internal ConfigEntry<int> ExampleSharedValue
    {
        get; private set;
    } = null!;

    internal CoreProofModule(ConfigFile config, ManualLogSource log)
    {
        _config = config;
        _log = log;
    }

    public string Name => "Core Proof";

    public void Initialize()
    {
        Enabled = _config.BindConfig(
            "Core",
            "Enable Core Proof Module",
            true,
            "Temporary proof setting. This module can be removed once the first real QoL feature exists.",
            synced: true);

        ExampleSharedValue = _config.BindConfig(
            "Core",
            "Example Shared Value",
            10,
            "Temporary shared value used to verify authoritative configuration and live changes.",
            synced: true,
            acceptableValues: new AcceptableValueRange<int>(1, 100));

        Enabled.SettingChanged += OnSettingChanged;
        ExampleSharedValue.SettingChanged += OnSettingChanged;

        // This is a static event, so the handler must be removed in Shutdown or the module
        // instance stays subscribed.
        SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
        ApplySettings("initial load");
    }

    private void OnSettingChanged(object sender, EventArgs e)
    {
        ApplySettings("live change");
    }

    private void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs e)
    {
        // The event args tell the first synchronization apart from later ones, and only the logged
        // reason changes.
        ApplySettings(e.InitialSynchronization ? "initial synchronization" : "live synchronization");
    }

    private void ApplySettings(string reason)
    {
        _log.LogInfo(
            "Core proof settings applied (" + reason + "). " +
            "Enabled: " + Enabled.Value + ", " +
            "Shared value: " + ExampleSharedValue.Value);
    }

    public void Shutdown()
    {
        // The null checks cover Shutdown being called without Initialize, when the properties
        // still hold null.
        if (Enabled != null)
        {
            Enabled.SettingChanged -= OnSettingChanged;
        }

        if (ExampleSharedValue != null)
        {
            ExampleSharedValue.SettingChanged -= OnSettingChanged;
        }

        SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
    }
}
