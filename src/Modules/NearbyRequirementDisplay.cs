/*
 * Rewrites the amount label of each recipe or build requirement to show needed and available
 * counts, where available includes nearby containers through NearbyInventoryBridge.CountItems.
 * Apply installs SetupRequirementPostfix on InventoryGui.SetupRequirement, so the label the game
 * sets is overwritten after the game's method runs.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace EncounterQoL.Modules
{
    internal static class NearbyRequirementDisplay
    {
        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            MethodInfo target = AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
            MethodInfo postfix = AccessTools.Method(typeof(NearbyRequirementDisplay), "SetupRequirementPostfix");

            if (target == null || postfix == null)
            {
                log.LogError("Nearby Containers could not install the available-material display.");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(postfix));
        }

        /// <summary>
        /// Harmony binds these parameters to the target's arguments by name, so they must keep the
        /// target's parameter names.
        /// </summary>
        private static void SetupRequirementPostfix(
            Transform elementRoot,
            Piece.Requirement req,
            Player player,
            bool craft,
            int quality,
            int craftMultiplier)
        {
            if (elementRoot == null || req == null || req.m_resItem == null || player == null)
            {
                return;
            }

            // Crafting uses CraftingMultiCraft's display multiplier; building uses craftMultiplier
            // as given.
            int displayMultiplier = craft
                ? CraftingMultiCraft.GetDisplayMultiplier(craftMultiplier)
                : craftMultiplier;

            int needed = req.GetAmount(quality) * displayMultiplier;
            if (needed <= 0)
            {
                return;
            }

            Transform amountTransform = elementRoot.Find("res_amount");
            if (amountTransform == null)
            {
                return;
            }

            TMP_Text amountText = amountTransform.GetComponent<TMP_Text>();
            if (amountText == null)
            {
                return;
            }

            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int available = NearbyInventoryBridge.CountItems(player.GetInventory(), name, -1, true);
            // Example: needed 10, available 7 gives shortage 3, shown as N 10  H 7 with a red S 3
            // on a second line; with 7 needed, the second line is left out.
            int shortage = needed > available ? needed - available : 0;

            // Autosizing and word wrapping are disabled and overflow is allowed,
            // so the compact text keeps a fixed size and is not truncated.
            amountText.enableAutoSizing = false;
            amountText.fontSize = 11.5f;
            amountText.textWrappingMode = TextWrappingModes.NoWrap;
            amountText.overflowMode = TextOverflowModes.Overflow;
            if (shortage > 0)
            {
                amountText.text = "N " + needed + "  H " + available +
                    "\n<color=#FF6B6B>S " + shortage + "</color>";
            }
            else
            {
                amountText.text = "N " + needed + "  H " + available;
            }
        }

    }
}
