/*
 * Teaches the local player every distinct item type found in a container once an open request is
 * granted, so the game's normal recipe discovery sees them, while the container's inventory is
 * only read. Initialize binds a per-client toggle, resolves the open-response overload that takes
 * a long and a bool, and patches it with a static postfix. Shutdown removes that patch.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Extensions;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EncounterQoL.Modules;

internal sealed class ChestRecipeDiscoveryModule : IQoLModule
{
    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private Harmony? _harmony;
    /// <summary>
    /// Static so the static postfix can read it; while it is still null, before Initialize binds
    /// it, the postfix does nothing.
    /// </summary>
    private static ConfigEntry<bool>? _enabled;

    internal ChestRecipeDiscoveryModule(ConfigFile config, ManualLogSource log)
    {
        _config = config;
        _log = log;
    }

    public string Name => "Chest Recipe Discovery";

    public void Initialize()
    {
        // Bound with synced false, so each client keeps its own value and it is not pushed from a
        // server.
        _enabled = _config.BindConfig(
            "Chest Recipe Discovery",
            "Enabled",
            true,
            "Opening a container teaches the local player the items inside " +
            "for normal Valheim recipe discovery without moving or consuming them.",
            synced: false);

        MethodInfo target = AccessTools.Method(
            typeof(Container),
            nameof(Container.RPC_OpenResponse),
            new[] { typeof(long), typeof(bool) });

        MethodInfo postfix = AccessTools.Method(
            typeof(ChestRecipeDiscoveryModule),
            nameof(ContainerOpenResponsePostfix));

        // If either lookup fails, _harmony stays null and Shutdown has nothing to undo.
        if (target == null || postfix == null)
        {
            _log.LogError("Chest Recipe Discovery could not locate Container.RPC_OpenResponse.");
            return;
        }

        _harmony = new Harmony("com.taltavia.encounterqol.chestrecipediscovery");
        _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
        _log.LogInfo("Chest Recipe Discovery initialized. Successfully opened containers teach their contents without moving any items.");
    }

    /// <summary>
    /// Harmony fills __instance and the granted argument by name; a refused open returns at once,
    /// so only a successful open teaches anything.
    /// </summary>
    private static void ContainerOpenResponsePostfix(Container __instance, bool granted)
    {
        if (!granted || _enabled == null || !_enabled.Value ||
            __instance == null)
        {
            return;
        }

        Player player = Player.m_localPlayer;

        if (player == null)
        {
            return;
        }

        Inventory inventory = __instance.GetInventory();

        if (inventory == null)
        {
            return;
        }

        List<ItemDrop.ItemData> items = inventory.GetAllItems();

        if (items == null || items.Count == 0)
        {
            return;
        }

        // Keyed by the shared name key with ordinal comparison; ten stacks of one item in a chest
        // give a single AddKnownItem call, because Add returns false for every repeat.
        HashSet<string> discoveredTypes = new(StringComparer.Ordinal);

        foreach (ItemDrop.ItemData item in items)
        {
            if (item == null || item.m_shared == null ||
                string.IsNullOrEmpty(item.m_shared.m_name) ||
                !discoveredTypes.Add(item.m_shared.m_name))
            {
                continue;
            }

            // Player.AddKnownItem is the game's recipe-discovery hook.
            // It does not alter the inventory contents or ownership.
            player.AddKnownItem(item);
        }
    }

    public void Shutdown()
    {
        if (_harmony != null)
        {
            _harmony.UnpatchSelf();
            _harmony = null;
        }
    }
}
