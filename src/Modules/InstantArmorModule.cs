/*
 * Makes armor equip and unequip instant for the local player. It sets the item's shared equip
 * duration to zero for the length of one Player.ToggleEquipped call only. The prefix stores the
 * shared data and its old duration in a state struct, then zeroes the duration. The finalizer
 * writes the old value back afterward, so the change does not outlive the call. Other item types,
 * other players and items whose duration is already zero or less are left alone.
 */
using System;
using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Uses Valheim's already-supported zero equip duration for armor only.
    /// Consumables and all vanilla usage behavior remain untouched.
    /// </summary>
    internal sealed class InstantArmorModule : IQoLModule
    {
        private Harmony _harmony;

        public string Name => "Instant Armor Equip and Unequip";

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.instantarmor");
            _harmony.PatchAll(typeof(ToggleEquippedPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        /// <summary>
        /// Only these five item types count as armor. Every other type returns false and keeps its
        /// normal equip duration.
        /// </summary>
        private static bool IsArmor(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Helmet ||
                   type == ItemDrop.ItemData.ItemType.Chest ||
                   type == ItemDrop.ItemData.ItemType.Legs ||
                   type == ItemDrop.ItemData.ItemType.Shoulder ||
                   type == ItemDrop.ItemData.ItemType.Utility;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        private static class ToggleEquippedPatch
        {
            /// <summary>
            /// A void prefix never skips the original method; it only changes data that the
            /// original then reads.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Player __instance, ItemDrop.ItemData item, out EquipDurationState __state)
            {
                // A default state has a null Shared, which tells the finalizer there is nothing to
                // restore.
                __state = default(EquipDurationState);
                if (__instance == null || __instance != Player.m_localPlayer || item == null ||
                    item.m_shared == null || !IsArmor(item.m_shared.m_itemType) ||
                    item.m_shared.m_equipDuration <= 0f)
                {
                    return;
                }

                __state.Shared = item.m_shared;
                __state.OriginalDuration = item.m_shared.m_equipDuration;
                item.m_shared.m_equipDuration = 0f;
            }

            /// <summary>
            /// Runs after all native and transpiled equip/unequip work completes.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, EquipDurationState __state)
            {
                // A finalizer runs even when ToggleEquipped throws, so the duration is restored in
                // that case too. Returning __exception unchanged lets any exception propagate as
                // it would without the patch.
                if (__state.Shared != null)
                    __state.Shared.m_equipDuration = __state.OriginalDuration;
                return __exception;
            }
        }

        private struct EquipDurationState
        {
            internal ItemDrop.ItemData.SharedData Shared;
            internal float OriginalDuration;
        }
    }
}
