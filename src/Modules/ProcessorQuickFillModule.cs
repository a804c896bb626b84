/*
 * Lets the local player hold Shift while adding to a Smelter-based processor to fill it as far as
 * it can take. Pressing Left Ctrl while hovering the ore slot chooses which input material that
 * fill uses. Prefixes on OnAddOre and OnAddFuel divert shifted adds to MaxFillMaterial or
 * MaxFillFuel, which count, take, then send one RPC per unit taken. The chosen material lives in
 * the static SelectedMaterials cache, keyed by the machine's Unity instance ID.
 * GetSelectedConversion fills it on demand, and the hover postfixes both advance the selection and
 * append the key hints.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Adds Shift-click max filling and Left Ctrl material cycling for
    /// Valheim smelters, kilns, and other Smelter-based processors. A
    /// shifted add takes the missing amount from the player's and nearby
    /// inventories and sends Valheim's normal one-item AddOre or AddFuel
    /// RPC once per unit. The last queued input is remembered per machine.
    /// </summary>
    internal sealed class ProcessorQuickFillModule : IQoLModule
    {
        /// <summary>
        /// ZDO string key for the prefab name of the last queued input; QueueOrePostfix writes it
        /// and GetSavedMaterial reads it.
        /// </summary>
        private const string LastInputZdoKey = "EncounterQoL_LastProcessorInput";

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal ProcessorQuickFillModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Processor Quick Fill";

        public void Initialize()
        {
            MethodInfo onAddOre = AccessTools.Method(typeof(Smelter), "OnAddOre",
                new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
            MethodInfo onAddFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel",
                new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) });
            MethodInfo hoverOre = AccessTools.Method(typeof(Smelter), "OnHoverAddOre", Type.EmptyTypes);
            MethodInfo hoverFuel = AccessTools.Method(typeof(Smelter), "OnHoverAddFuel", Type.EmptyTypes);
            MethodInfo queueOre = AccessTools.Method(typeof(Smelter), "QueueOre", new[] { typeof(string), typeof(bool) });

            MethodInfo addOrePrefix = AccessTools.Method(typeof(ProcessorQuickFillModule),
                nameof(OnAddOrePrefix));
            MethodInfo addFuelPrefix = AccessTools.Method(typeof(ProcessorQuickFillModule),
                nameof(OnAddFuelPrefix));
            MethodInfo hoverOrePostfix = AccessTools.Method(typeof(ProcessorQuickFillModule),
                nameof(OnHoverAddOrePostfix));
            MethodInfo hoverFuelPostfix = AccessTools.Method(typeof(ProcessorQuickFillModule),
                nameof(OnHoverAddFuelPostfix));
            MethodInfo queuePostfix = AccessTools.Method(typeof(ProcessorQuickFillModule),
                nameof(QueueOrePostfix));

            // All ten lookups must succeed; a single miss leaves every patch uninstalled and
            // _harmony null.
            if (onAddOre == null || onAddFuel == null || hoverOre == null ||
                hoverFuel == null || queueOre == null || addOrePrefix == null ||
                addFuelPrefix == null || hoverOrePostfix == null ||
                hoverFuelPostfix == null || queuePostfix == null)
            {
                _log.LogError("Processor Quick Fill could not find one or more required Valheim methods. The feature will remain inactive for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.processorquickfill");

            // Shifted adds replace the original method. QueueOre records the
            // last queued input so the selection survives reloads.
            _harmony.Patch(onAddOre, prefix: new HarmonyMethod(addOrePrefix));
            _harmony.Patch(onAddFuel, prefix: new HarmonyMethod(addFuelPrefix));
            _harmony.Patch(hoverOre, postfix: new HarmonyMethod(hoverOrePostfix));
            _harmony.Patch(hoverFuel, postfix: new HarmonyMethod(hoverFuelPostfix));
            _harmony.Patch(queueOre, postfix: new HarmonyMethod(queuePostfix));

            _log.LogInfo("Processor Quick Fill initialized. Shift max-fills inputs and Left Ctrl cycles processor materials.");
        }

        /// <summary>
        /// Harmony binds __0 to __2 by position to the switch, the user and the item. Without
        /// Shift, for another character, or on a machine with no ore capacity, the original runs.
        /// Otherwise the original is skipped and MaxFillMaterial's result is returned, including
        /// false when nothing was added.
        /// </summary>
        private static bool OnAddOrePrefix(
            Smelter __instance,
            Switch __0,
            Humanoid __1,
            ItemDrop.ItemData __2,
            ref bool __result)
        {
            if (!IsShiftHeld() || !IsLocalPlayer(__1) || __instance == null || __instance.m_maxOre <= 0)
            {
                return true;
            }

            // The cast holds because IsLocalPlayer only passes a Player.
            __result = MaxFillMaterial(__instance, (Player)__1);
            return false;
        }

        /// <summary>
        /// Same gate as OnAddOrePrefix, plus the requirement of a configured fuel item. The item
        /// argument is ignored and the machine's own fuel item is used.
        /// </summary>
        private static bool OnAddFuelPrefix(
            Smelter __instance,
            Switch __0,
            Humanoid __1,
            ItemDrop.ItemData __2,
            ref bool __result)
        {
            if (!IsShiftHeld() || !IsLocalPlayer(__1) || __instance == null ||
                __instance.m_maxFuel <= 0 || __instance.m_fuelItem == null)
            {
                return true;
            }

            __result = MaxFillFuel(__instance, (Player)__1);
            return false;
        }

        /// <summary>
        /// Need is capacity minus the current queue. Example: m_maxOre 10 with 4 queued gives 6, so
        /// holding 20 of the material takes 6 and holding 3 takes 3. The material comes from the
        /// selected conversion, not the item the player used. The loop sends exactly as many RPCs
        /// as TakeItems reported taken.
        /// </summary>
        private static bool MaxFillMaterial(Smelter smelter, Player player)
        {
            if (smelter.m_nview == null || !smelter.m_nview.IsValid()) return false;

            int needed = smelter.m_maxOre - smelter.GetQueueSize();
            if (needed <= 0) return false;

            Smelter.ItemConversion selected = GetSelectedConversion(smelter);
            if (selected == null || selected.m_from == null ||
                selected.m_from.m_itemData == null || selected.m_from.m_itemData.m_shared == null)
            {
                return false;
            }

            string materialName = selected.m_from.m_itemData.m_shared.m_name;
            // Conversions are identified by their source prefab's GameObject name; RPC_AddOre
            // receives the same string and SelectedMaterials stores it.
            string prefabName = selected.m_from.gameObject.name;

            Inventory inventory = ((Humanoid)player).GetInventory();
            int available = NearbyInventoryBridge.CountItems(inventory, materialName, -1, false);
            int toTake = UnityEngine.Mathf.Min(needed, available);
            if (toTake <= 0) return false;

            int taken = NearbyInventoryBridge.TakeItems(inventory, materialName, toTake, -1, false);
            if (taken <= 0) return false;

            // A successful fill pins the selection to the material just used.
            SelectedMaterials[smelter.GetInstanceID()] = prefabName;

            // One AddOre RPC per unit, exactly as a normal single add.
            for (int i = 0; i < taken; i++)
            {
                smelter.m_nview.InvokeRPC("RPC_AddOre", prefabName, false);
            }

            return true;
        }

        private static bool MaxFillFuel(Smelter smelter, Player player)
        {
            if (smelter.m_nview == null || !smelter.m_nview.IsValid() || smelter.m_fuelItem == null ||
                smelter.m_fuelItem.m_itemData == null || smelter.m_fuelItem.m_itemData.m_shared == null)
            {
                return false;
            }

            // Max(0) keeps an overfull machine at zero. The small epsilon keeps a level slightly
            // above a whole number from losing a unit to float error. Example: m_maxFuel 10 with a
            // level of 8.00001 gives 1.99999 + 0.0001 = 2.00009, which floors to 2 rather than 1;
            // a level of 7.5 gives floor(2.5001) = 2.
            float currentFuel = smelter.GetFuel();
            int needed = UnityEngine.Mathf.FloorToInt(
                UnityEngine.Mathf.Max(0.0f, smelter.m_maxFuel - currentFuel + 0.0001f));
            if (needed <= 0) return false;

            string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            Inventory inventory = ((Humanoid)player).GetInventory();
            int available = NearbyInventoryBridge.CountItems(inventory, fuelName, -1, true);
            int toTake = UnityEngine.Mathf.Min(needed, available);
            if (toTake <= 0) return false;

            // Count before the only inventory mutation; never take beyond need.
            int taken = NearbyInventoryBridge.TakeItems(inventory, fuelName, toTake, -1, true);
            if (taken <= 0) return false;

            // One AddFuel RPC per unit, exactly as a normal single add.
            for (int i = 0; i < taken; i++)
            {
                smelter.m_nview.InvokeRPC("RPC_AddFuel");
            }

            return true;
        }

        /// <summary>
        /// With two or more distinct materials, Left Ctrl advances the selection. The frame check
        /// stops a second call to this postfix in the same frame, while GetKeyDown is still true,
        /// from advancing it twice. The hint always names the selected material and offers Max
        /// Fill; the Change Material line appears only when there is a choice.
        /// </summary>
        private static void OnHoverAddOrePostfix(Smelter __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result) || __instance.m_conversion == null || __instance.m_conversion.Count == 0) return;

            int count = GetValidConversionCount(__instance);
            if (count <= 0) return;

            if (count > 1)
            {
                if (Input.GetKeyDown(KeyCode.LeftControl) && Time.frameCount != _lastCycleFrame)
                {
                    _lastCycleFrame = Time.frameCount;
                    CycleMaterial(__instance);
                }
            }

            Smelter.ItemConversion selected = GetSelectedConversion(__instance);
            if (selected == null || selected.m_from == null) return;

            string selectedName = GetItemName(selected.m_from);
            string hint = "\nSelected: " + selectedName;

            if (count > 1)
            {
                hint += "\n[<color=yellow><b>Left Ctrl</b></color>] Change Material";
            }

            // $KEY_Use is left in the string for Localize to expand.
            hint += "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Max Fill";

            if (Localization.instance != null)
            {
                hint = Localization.instance.Localize(hint);
            }

            __result = __result + hint;
        }

        /// <summary>
        /// Fuel has no selection, so this only appends the Max Fill hint, and only for machines
        /// that accept fuel.
        /// </summary>
        private static void OnHoverAddFuelPostfix(Smelter __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result) || __instance.m_maxFuel <= 0) return;

            string hint = "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Max Fill";
            if (Localization.instance != null)
            {
                hint = Localization.instance.Localize(hint);
            }

            __result = __result + hint;
        }

        /// <summary>
        /// __0 is QueueOre's string argument, the queued prefab name. The cache is updated even
        /// when the network view is invalid, but the ZDO copy is written only when the view and its
        /// ZDO exist.
        /// </summary>
        private static void QueueOrePostfix(Smelter __instance, string __0)
        {
            if (__instance == null) return;
            if (string.IsNullOrEmpty(__0)) return;

            SelectedMaterials[__instance.GetInstanceID()] = __0;

            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo != null)
            {
                zdo.Set(LastInputZdoKey, __0);
            }
        }

        /// <summary>
        /// Finds the current selection among the valid conversions and moves to the next, wrapping
        /// around. Example: with three conversions, the second selected gives (1 + 1) % 3 = 2, and
        /// the third gives (2 + 1) % 3 = 0. Matching is by reference, which works because both
        /// lists hold the same m_conversion entries.
        /// </summary>
        private static void CycleMaterial(Smelter smelter)
        {
            List<Smelter.ItemConversion> conversions = GetValidConversions(smelter);
            if (conversions.Count <= 1) return;

            Smelter.ItemConversion selected = GetSelectedConversion(smelter);
            int currentIndex = -1;

            if (selected != null)
            {
                for (int i = 0; i < conversions.Count; i++)
                {
                    if (conversions[i] == selected)
                    {
                        currentIndex = i;
                        break;
                    }
                }
            }

            int nextIndex = (currentIndex + 1) % conversions.Count;
            string prefab = conversions[nextIndex].m_from.gameObject.name;
            SelectedMaterials[smelter.GetInstanceID()] = prefab;
        }

        /// <summary>
        /// Tries the cached selection first, then the ZDO-saved last input, then the newest queued
        /// item, then the first valid conversion. Each source counts only if it still names a valid
        /// conversion. The winner is written back to the cache, so later calls stop at the first
        /// step. Returns null only when the machine has no valid conversions.
        /// </summary>
        private static Smelter.ItemConversion GetSelectedConversion(Smelter smelter)
        {
            List<Smelter.ItemConversion> conversions = GetValidConversions(smelter);
            if (conversions.Count == 0) return null;

            string selectedPrefab;
            if (SelectedMaterials.TryGetValue(smelter.GetInstanceID(), out selectedPrefab))
            {
                Smelter.ItemConversion cached = FindConversion(conversions, selectedPrefab);
                if (cached != null) return cached;
            }

            string savedPrefab = GetSavedMaterial(smelter);
            if (!String.IsNullOrEmpty(savedPrefab))
            {
                Smelter.ItemConversion saved = FindConversion(conversions, savedPrefab);
                if (saved != null)
                {
                    SelectedMaterials[smelter.GetInstanceID()] = savedPrefab;
                    return saved;
                }
            }

            string queuedPrefab = GetLastQueuedMaterial(smelter);
            if (!String.IsNullOrEmpty(queuedPrefab))
            {
                Smelter.ItemConversion queued = FindConversion(conversions, queuedPrefab);
                if (queued != null)
                {
                    SelectedMaterials[smelter.GetInstanceID()] = queuedPrefab;
                    return queued;
                }
            }

            string fallbackPrefab = conversions[0].m_from.gameObject.name;
            SelectedMaterials[smelter.GetInstanceID()] = fallbackPrefab;
            return conversions[0];
        }

        private static string GetSavedMaterial(Smelter smelter)
        {
            if (smelter.m_nview == null || !smelter.m_nview.IsValid()) return String.Empty;
            ZDO zdo = smelter.m_nview.GetZDO();
            if (zdo == null) return String.Empty;
            return zdo.GetString(LastInputZdoKey, String.Empty);
        }

        /// <summary>
        /// Reads the ZDO entry of the newest queued item; for example, a queue of 3 reads "item2".
        /// An empty queue or an invalid view returns the empty string.
        /// </summary>
        private static string GetLastQueuedMaterial(Smelter smelter)
        {
            int queueSize = smelter.GetQueueSize();
            if (queueSize <= 0 || smelter.m_nview == null || !smelter.m_nview.IsValid()) return String.Empty;

            ZDO zdo = smelter.m_nview.GetZDO();
            if (zdo == null) return String.Empty;

            return zdo.GetString("item" + (queueSize - 1), String.Empty);
        }

        private static Smelter.ItemConversion FindConversion(List<Smelter.ItemConversion> conversions, string prefabName)
        {
            if (String.IsNullOrEmpty(prefabName)) return null;

            foreach (Smelter.ItemConversion conversion in conversions)
            {
                if (conversion.m_from != null &&
                    conversion.m_from.gameObject.name == prefabName) return conversion;
            }

            return null;
        }

        /// <summary>
        /// Builds a fresh list on every call from conversions with complete source item data, in
        /// declared order. Only the first conversion per source prefab name is kept, so two entries
        /// with the same input count as one choice.
        /// </summary>
        private static List<Smelter.ItemConversion> GetValidConversions(Smelter smelter)
        {
            List<Smelter.ItemConversion> validConversions =
                new List<Smelter.ItemConversion>();
            if (smelter == null || smelter.m_conversion == null)
            {
                return validConversions;
            }

            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion == null || conversion.m_from == null ||
                    conversion.m_from.m_itemData == null ||
                    conversion.m_from.m_itemData.m_shared == null)
                {
                    continue;
                }

                bool duplicate = false;
                string prefabName = conversion.m_from.gameObject.name;
                foreach (Smelter.ItemConversion accepted in validConversions)
                {
                    if (accepted.m_from != null &&
                        accepted.m_from.gameObject.name == prefabName)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate)
                {
                    validConversions.Add(conversion);
                }
            }
            return validConversions;
        }

        private static int GetValidConversionCount(Smelter smelter)
        {
            return GetValidConversions(smelter).Count;
        }

        private static string GetItemName(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return String.Empty;
            string name = item.m_itemData.m_shared.m_name;
            if (Localization.instance != null) name = Localization.instance.Localize(name);
            return name;
        }

        /// <summary>
        /// Non-Player humanoids and remote players fail, so their adds take the original path.
        /// </summary>
        private static bool IsLocalPlayer(Humanoid humanoid)
        {
            Player player = humanoid as Player;
            return player != null && player == Player.m_localPlayer;
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Besides unpatching, clears the static selection state, so a later Initialize starts with
        /// no cached choices.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            SelectedMaterials.Clear();
            _lastCycleFrame = -1;
        }

        /// <summary>
        /// Static map from Unity instance ID to selected prefab name. Entries are removed only by
        /// Shutdown and are not saved; the ZDO key carries the choice across reloads.
        /// </summary>
        private static readonly Dictionary<int, string> SelectedMaterials = new Dictionary<int, string>();
        /// <summary>
        /// Frame number of the last Left Ctrl cycle; -1 means none since startup or Shutdown.
        /// </summary>
        private static int _lastCycleFrame = -1;
    }
}
