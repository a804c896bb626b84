/*
 * Lets achievements be earned after cheats have been used: it forces the profile's cheat-check
 * bypass getter to return true and clears each item's cheated flag when the item is added to an
 * inventory, saved, or created as a new drop. Initialize resolves all four target methods and
 * their handlers by reflection before touching anything. It patches nothing unless every lookup
 * succeeds, so the feature is applied as a whole or not at all. Shutdown removes every patch made
 * under this module's Harmony id.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using EncounterQoL.Core;

namespace EncounterQoL.Modules
{
    internal sealed class AchievementFreedomModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Stays null when Initialize returns early on a failed lookup, and Shutdown relies on that
        /// to skip unpatching.
        /// </summary>
        private Harmony _harmony;

        internal AchievementFreedomModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Achievement Freedom"; } }

        public void Initialize()
        {
            MethodInfo cheatGetter = AccessTools.PropertyGetter(typeof(PlayerProfile), "s_bypassCheatChecks");
            MethodInfo cheatPostfix = AccessTools.Method(typeof(AchievementFreedomModule), "BypassCheatChecksPostfix");
            // The Type array selects the single-argument ItemData overload of AddItem; other
            // AddItem overloads are left unpatched.
            MethodInfo inventoryAdd = AccessTools.Method(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) });
            MethodInfo inventoryPrefix = AccessTools.Method(typeof(AchievementFreedomModule), "InventoryAddItemPrefix");
            MethodInfo itemSave = AccessTools.Method(typeof(ItemDrop.ItemData), "Save", new Type[] { typeof(ZPackage) });
            MethodInfo savePrefix = AccessTools.Method(typeof(AchievementFreedomModule), "ItemDataSavePrefix");
            MethodInfo onCreateNew = AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new Type[] { typeof(ItemDrop), typeof(bool) });
            MethodInfo onCreateNewPostfix = AccessTools.Method(typeof(AchievementFreedomModule), "ItemDropOnCreateNewPostfix");

            if (cheatGetter == null || cheatPostfix == null || inventoryAdd == null
                || inventoryPrefix == null || itemSave == null || savePrefix == null
                || onCreateNew == null || onCreateNewPostfix == null)
            {
                _log.LogError("Achievement Freedom could not find one or more required Valheim methods. The feature will remain inactive for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.achievementfreedom");
            _harmony.Patch(cheatGetter, postfix: new HarmonyMethod(cheatPostfix));
            _harmony.Patch(inventoryAdd, prefix: new HarmonyMethod(inventoryPrefix));
            _harmony.Patch(itemSave, prefix: new HarmonyMethod(savePrefix));
            _harmony.Patch(onCreateNew, postfix: new HarmonyMethod(onCreateNewPostfix));

            _log.LogInfo("Achievement Freedom initialized. Achievement cheat checks are bypassed and cheated item flags are sanitized.");
        }

        /// <summary>
        /// Runs after the original getter and overwrites whatever it computed, so every read of the
        /// property yields true.
        /// </summary>
        private static void BypassCheatChecksPostfix(ref bool __result)
        {
            __result = true;
        }

        /// <summary>
        /// __0 binds to the first argument by position, the item being added. The prefix returns
        /// void, so AddItem always proceeds, now with the flag cleared.
        /// </summary>
        private static void InventoryAddItemPrefix(ItemDrop.ItemData __0)
        {
            ClearCheatedFlag(__0);
        }

        /// <summary>
        /// Clearing the flag before Save runs means the value written into the package is false.
        /// </summary>
        private static void ItemDataSavePrefix(ItemDrop.ItemData __instance)
        {
            ClearCheatedFlag(__instance);
        }

        /// <summary>
        /// Runs after the new drop has been created, so its m_itemData can be cleaned. A null drop
        /// is ignored.
        /// </summary>
        private static void ItemDropOnCreateNewPostfix(ItemDrop __0)
        {
            if (__0 == null)
            {
                return;
            }

            ClearCheatedFlag(__0.m_itemData);
        }

        /// <summary>
        /// Shared by all three item hooks; a null item is skipped rather than dereferenced.
        /// </summary>
        private static void ClearCheatedFlag(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }

            item.m_cheated = false;
        }

        /// <summary>
        /// Works even if Initialize failed, because _harmony is then null. Nulling it after
        /// UnpatchSelf turns a second call into a no-op.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}
