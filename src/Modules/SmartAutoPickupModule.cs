/*
 * Restricts the game's automatic pickup so that, when the option is on, the local player only
 * auto-collects item types whose shared name appears in a per-character history. A transpiler
 * replaces the read of the drop's m_autoPickup flag inside Player.AutoPickup with a call to
 * ShouldAutoPickup, and a prefix/finalizer pair records which player is running that pickup so the
 * filter knows whose history to consult. The history lives in the player's m_customData as a
 * semicolon-joined list of Base64-encoded UTF-8 names. It is decoded into a static set, and that
 * set is rebuilt whenever the player, the dictionary instance or the stored string changes. An
 * inventory-changed postfix adds every item the player currently holds to the history.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using EncounterQoL.Core;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Lets automatic pickup collect only item types that the current character
    /// has acquired before. Manual pickup remains unrestricted.
    /// </summary>
    internal sealed class SmartAutoPickupModule : IQoLModule
    {
        private const string HistoryKey = "EncounterQoL.SmartAutoPickup.CollectedV1";

        private readonly ConfigFile _config;
        private Harmony _harmony;
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Decoded item names for the cached player. EnsureHistory replaces the whole set, and
        /// RecordInventoryItems adds to it.
        /// </summary>
        private static HashSet<string> _collected = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Together with _historyStorage and _historySnapshot, identifies the source that
        /// _collected was decoded from, so a reload happens only when one of the three differs.
        /// </summary>
        private static Player _historyPlayer;
        private static Dictionary<string, string> _historyStorage;
        private static string _historySnapshot;
        /// <summary>
        /// Player whose AutoPickup call is currently running, or null outside such a call. The
        /// finalizer restores the previous value, so nested calls unwind correctly.
        /// </summary>
        private static Player _activeAutoPickup;
        /// <summary>
        /// Non-public field looked up by reflection. If it is not found, this is null and IsLoading
        /// reports false.
        /// </summary>
        private static readonly FieldInfo LoadingField = AccessTools.Field(typeof(Player), "m_isLoading");

        internal SmartAutoPickupModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name => "Smart Auto-Pickup";

        public void Initialize()
        {
            // Defaults to off, so automatic pickup keeps its normal behaviour until the player
            // enables it.
            _enabled = _config.BindConfig("Smart Auto-Pickup", "Only Previously Collected Items", false,
                "When enabled, automatic pickup only collects item types that have entered this character's " +
                "inventory before. Manual pickup remains allowed. Collection history is saved with the character.",
                synced: false);

            _harmony = new Harmony("com.taltavia.encounterqol.smartautopickup");
            _harmony.PatchAll(typeof(AutoPickupPatch));
            _harmony.PatchAll(typeof(InventoryChangedPatch));
        }

        public void Shutdown()
        {
            // Every static is reset, so a later Initialize starts with an empty cache and no stale
            // player reference.
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _enabled = null;
            _historyPlayer = null;
            _historyStorage = null;
            _historySnapshot = null;
            _activeAutoPickup = null;
            _collected.Clear();
        }

        private static bool IsLoading(Player player)
        {
            return player != null && LoadingField != null && (bool)LoadingField.GetValue(player);
        }

        /// <summary>
        /// Returns false only when there is no player or no custom data. Otherwise it guarantees
        /// that _collected matches the stored string and returns true.
        /// </summary>
        private static bool EnsureHistory(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return false;
            }

            player.m_customData.TryGetValue(HistoryKey, out string raw);
            // Cache hit test. For example, if the character's custom data is replaced by a new
            // dictionary, ReferenceEquals fails and the history is decoded again.
            if (_historyPlayer == player &&
                ReferenceEquals(_historyStorage, player.m_customData) &&
                string.Equals(_historySnapshot, raw, StringComparison.Ordinal))
            {
                return true;
            }

            _historyPlayer = player;
            _historyStorage = player.m_customData;
            _historySnapshot = raw;
            _collected = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(raw))
            {
                // Base64 output never contains ';', so the split is unambiguous even for names
                // containing semicolons. RemoveEmptyEntries drops empty pieces caused by doubled
                // or trailing separators.
                foreach (string encoded in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        string name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                        if (!string.IsNullOrEmpty(name)) _collected.Add(name);
                    }
                    catch (FormatException) { } // ignore a corrupted entry
                }
            }
            // Merges the items already held, so they count as collected even before any inventory
            // change is seen.
            RecordInventoryItems(player);
            return true;
        }

        /// <summary>
        /// Adds the shared name of every inventory item to the set, and writes back to custom data
        /// only when at least one new name was added.
        /// </summary>
        private static void RecordInventoryItems(Player player)
        {
            if (player == null || player.m_inventory == null || player.m_customData == null) return;
            var items = player.m_inventory.GetAllItems();
            if (items == null) return;

            bool changed = false;
            foreach (var item in items)
            {
                if (item == null || item.m_shared == null) continue;
                var name = item.m_shared.m_name;
                if (!string.IsNullOrEmpty(name) && _collected.Add(name))
                    changed = true;
            }
            if (!changed) return;

            var encoded = new List<string>();
            foreach (var name in _collected)
                encoded.Add(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name)));
            // Sorting makes the stored string independent of HashSet order, so the same set always
            // produces the same snapshot.
            encoded.Sort(StringComparer.Ordinal);
            var value = string.Join(";", encoded.ToArray());
            player.m_customData[HistoryKey] = value;
            // Updating the snapshot to the value just written keeps the next EnsureHistory call
            // from treating this write as an outside change and re-decoding it.
            _historySnapshot = value;
            _historyStorage = player.m_customData;
        }

        /// <summary>
        /// Stands in for the m_autoPickup field read, so true means the drop may be auto-collected.
        /// The range check applies whether or not this option is on. When the option is off,
        /// another player is running the pickup, the player is loading, or history or item data is
        /// missing, pickup is allowed. Otherwise a drop is allowed only if its name is empty or
        /// already in the history.
        /// </summary>
        private static bool ShouldAutoPickup(ItemDrop drop)
        {
            if (drop == null || !drop.m_autoPickup) return false;
            if (_activeAutoPickup != null && _activeAutoPickup == Player.m_localPlayer &&
                !AutoPickupRangeModule.AllowsAutoPickup(_activeAutoPickup, drop)) return false;
            if (_enabled == null || !_enabled.Value || _activeAutoPickup == null ||
                _activeAutoPickup != Player.m_localPlayer)
                return true;

            var player = _activeAutoPickup;
            if (IsLoading(player) || !EnsureHistory(player)) return true;
            if (drop.m_itemData == null || drop.m_itemData.m_shared == null) return true;
            var name = drop.m_itemData.m_shared.m_name;
            return string.IsNullOrEmpty(name) || _collected.Contains(name);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup), typeof(float))]
        private static class AutoPickupPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, out Player __state)
            {
                // Keeps the previous value in __state so the finalizer can put it back.
                __state = _activeAutoPickup;
                _activeAutoPickup = __instance;
            }

            /// <summary>
            /// Runs even if AutoPickup throws, so _activeAutoPickup is never left set. Returning
            /// the exception unchanged lets it propagate as before.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, Player __state)
            {
                _activeAutoPickup = __state;
                return __exception;
            }

            /// <summary>
            /// Ldfld m_autoPickup pops the ItemDrop reference and pushes a bool, and the static
            /// call ShouldAutoPickup(ItemDrop) has the same stack effect. Rewriting the opcode and
            /// operand in place therefore keeps the IL valid and preserves any labels on the
            /// instruction. Exactly one such read must exist, otherwise the method is left
            /// unchanged and a warning is logged.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var list = new List<CodeInstruction>(instructions);
                var autoPickup = AccessTools.Field(typeof(ItemDrop), nameof(ItemDrop.m_autoPickup));
                var filter = AccessTools.Method(typeof(SmartAutoPickupModule), nameof(ShouldAutoPickup));

                int matches = 0;
                foreach (var instruction in list)
                    if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, autoPickup))
                        matches++;
                if (autoPickup == null || filter == null || matches != 1)
                {
                    Plugin.Log?.LogWarning("Smart Auto-Pickup filter skipped: unexpected auto-pickup method layout.");
                    return list;
                }

                foreach (var instruction in list)
                {
                    if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, autoPickup))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = filter;
                    }
                }
                return list;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
        private static class InventoryChangedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // Only the local player's inventory feeds the history, and nothing is recorded
                // while the player is loading.
                if (__instance == null || __instance != Player.m_localPlayer ||
                    IsLoading(__instance)) return;
                // When EnsureHistory has just reloaded, it already recorded the inventory, so this
                // second call finds nothing new and writes nothing.
                if (EnsureHistory(__instance)) RecordInventoryItems(__instance);
            }
        }
    }
}
