/*
 * Rewrites selected Player and InventoryGui methods so that their calls to Inventory.CountItems,
 * HaveItem, GetItem and RemoveItem go to matching static methods on NearbyInventoryBridge. Each
 * transpiler names its target for logging and passes the swaps it needs to Redirect, which edits
 * the instruction list. NearbyCallSwap pairs an original method with its replacement. The swap
 * table is built in static fields when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Immutable pair: calls to From are rewritten to call To.
    /// </summary>
    internal sealed class NearbyCallSwap
    {
        internal MethodInfo From { get; private set; }
        internal MethodInfo To { get; private set; }

        internal NearbyCallSwap(MethodInfo from, MethodInfo to)
        {
            From = from;
            To = to;
        }
    }

    internal static class NearbyContainerPatches
    {
        /// <summary>
        /// Walks every instruction once and turns any call whose MethodInfo matches a swap's From
        /// into a static call to To, with the first matching swap winning. A per-swap count of zero
        /// only logs an error; whatever swaps did match are still applied.
        /// </summary>
        private static IEnumerable<CodeInstruction> Redirect(
            IEnumerable<CodeInstruction> instructions,
            string methodName,
            params NearbyCallSwap[] swaps)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            int[] counts = new int[swaps.Length];

            foreach (CodeInstruction instruction in result)
            {
                MethodInfo call = instruction.operand as MethodInfo;
                if (call == null)
                {
                    continue;
                }

                for (int i = 0; i < swaps.Length; i++)
                {
                    if (SameMethod(call, swaps[i].From))
                    {
                        // The original opcode may be callvirt for instance methods.
                        // The replacement has this inventory as an explicit argument,
                        // so every replacement must be a static Call.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = swaps[i].To;
                        counts[i]++;
                        break;
                    }
                }
            }

            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] == 0 && Plugin.Log != null)
                {
                    Plugin.Log.LogError(
                        "Nearby Containers: " + methodName + " did not contain the expected " +
                        swaps[i].From.Name + " call. That portion of the feature will remain inactive.");
                }
            }

            return result;
        }

        private static bool SameMethod(MethodInfo a, MethodInfo b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a == b)
            {
                return true;
            }

            // Comparing the defining module and metadata token addresses the same
            // underlying runtime method even through a different MethodInfo wrapper.
            return a.Module == b.Module && a.MetadataToken == b.MetadataToken;
        }

        /// <summary>
        /// These are declared before the swap fields because static initializers run in textual
        /// order; moving them below would give the swaps null From methods.
        /// </summary>
        private static readonly MethodInfo InventoryCountItems = AccessTools.Method(typeof(Inventory), "CountItems",
            new Type[] { typeof(string), typeof(int), typeof(bool) });
        private static readonly MethodInfo InventoryHaveItem = AccessTools.Method(typeof(Inventory), "HaveItem",
            new Type[] { typeof(string), typeof(bool) });
        private static readonly MethodInfo InventoryGetItem = AccessTools.Method(typeof(Inventory), "GetItem",
            new Type[] { typeof(string), typeof(int), typeof(bool) });
        private static readonly MethodInfo InventoryRemoveItem = AccessTools.Method(typeof(Inventory), "RemoveItem",
            new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) });

        /// <summary>
        /// Each replacement takes the inventory as its first parameter followed by the original
        /// ones. For example, Inventory.CountItems(string, int, bool) becomes
        /// NearbyInventoryBridge.CountItems(Inventory, string, int, bool), so the receiver and
        /// arguments already on the stack line up.
        /// </summary>
        private static readonly NearbyCallSwap CountItemsSwap = new NearbyCallSwap(
            InventoryCountItems,
            AccessTools.Method(typeof(NearbyInventoryBridge), "CountItems"));
        private static readonly NearbyCallSwap HaveItemSwap = new NearbyCallSwap(
            InventoryHaveItem,
            AccessTools.Method(typeof(NearbyInventoryBridge), "HaveItem"));
        private static readonly NearbyCallSwap GetItemSwap = new NearbyCallSwap(
            InventoryGetItem,
            AccessTools.Method(typeof(NearbyInventoryBridge), "GetItem"));
        private static readonly NearbyCallSwap RemoveItemSwap = new NearbyCallSwap(
            InventoryRemoveItem,
            AccessTools.Method(typeof(NearbyInventoryBridge), "RemoveItem"));

        internal static IEnumerable<CodeInstruction> HaveRequirementItemsTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return Redirect(instructions, "Player.HaveRequirementItems", CountItemsSwap);
        }

        internal static IEnumerable<CodeInstruction> GetFirstRequiredItemTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // GetFirstRequiredItem both counts and fetches items, so the item it returns may come
            // from a nearby container.
            return Redirect(instructions, "Player.GetFirstRequiredItem", CountItemsSwap, GetItemSwap);
        }

        internal static IEnumerable<CodeInstruction> ConsumeResourcesTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return Redirect(instructions, "Player.ConsumeResources", RemoveItemSwap);
        }

        internal static IEnumerable<CodeInstruction> DoCraftingTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return Redirect(instructions, "InventoryGui.DoCrafting", RemoveItemSwap);
        }

        internal static IEnumerable<CodeInstruction> SetupRequirementTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            return Redirect(instructions, "InventoryGui.SetupRequirement", CountItemsSwap);
        }

        internal static IEnumerable<CodeInstruction> HaveRequirementsTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // HaveRequirements needs both HaveItem and CountItems redirected; a missing one is
            // logged on its own while the other still applies.
            return Redirect(instructions, "Player.HaveRequirements", HaveItemSwap, CountItemsSwap);
        }
    }
}
