/*
 * Turns an Alt+left-click on an inventory item into the game's move action while a container is
 * open. A single prefix on InventoryGui.OnSelectedItem rewrites the modifier argument before the
 * game handles the click. Everything else about the click is left to the game.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class DoubleClickTransferModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal DoubleClickTransferModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Alt Click Transfer"; } }

        public void Initialize()
        {
            // The parameter types select the four-argument overload; the prefix reads its second
            // (item) and fourth (modifier) arguments by position as __1 and __3.
            MethodInfo target = AccessTools.Method(
                typeof(InventoryGui),
                nameof(InventoryGui.OnSelectedItem),
                new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) });

            MethodInfo patch = AccessTools.Method(
                typeof(DoubleClickTransferModule),
                nameof(OnSelectedItemPrefix));

            if (target == null || patch == null)
            {
                _log.LogError("Alt Click Transfer could not locate InventoryGui.OnSelectedItem.");
                return;
            }

            // Its own Harmony id lets Shutdown's UnpatchSelf remove only this prefix.
            _harmony = new Harmony("com.taltavia.encounterqol.altclicktransfer");

            _harmony.Patch(
                target,
                prefix: new HarmonyMethod(patch));

            _log.LogInfo("Alt Click Transfer initialized: hold Alt and left-click to move a full stack between the player and open storage.");
        }

        /// <summary>
        /// Because __3 is passed by ref, changing it changes the modifier the original method
        /// receives. It returns early without a GUI, an item or an open container, or when the
        /// click carries any modifier other than Select.
        /// </summary>
        private static void OnSelectedItemPrefix(
            InventoryGui __instance,
            ItemDrop.ItemData __1,
            ref InventoryGrid.Modifier __3)
        {
            if (__instance == null || __1 == null || __instance.m_currentContainer == null)
            {
                return;
            }

            if (__3 != InventoryGrid.Modifier.Select)
            {
                return;
            }

            // Turn Alt+left-click into a full-stack move between the player
            // and the open container.
            if (!ZInput.GetKey(KeyCode.LeftAlt) && !ZInput.GetKey(KeyCode.RightAlt))
            {
                return;
            }

            // Only Select is ever rewritten, and the original OnSelectedItem then runs with Move.
            __3 = InventoryGrid.Modifier.Move;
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
}
