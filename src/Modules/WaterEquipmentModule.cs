/*
 * Redirects the single IsSwimming call inside Humanoid.UpdateEquipment and
 * Humanoid.EquipItem(ItemData, bool) to SwimmingForEquipment. That replacement reports false for
 * the local player and the real swimming state for every other character, so only the local
 * player's equipment checks ignore water. Both transpilers share ReplaceEquipmentSwimmingCheck,
 * which leaves a method's IL unchanged and logs a warning unless it finds exactly one call to
 * replace.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using EncounterQoL.Core;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Keeps weapons and tools equipped while the local player swims.
    /// No equipment state is mutated permanently.
    /// </summary>
    internal sealed class WaterEquipmentModule : IQoLModule
    {
        private Harmony _harmony;

        public string Name
        {
            get { return "Weapons and Tools in Water"; }
        }

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.waterequipment");
            _harmony.PatchAll(typeof(UpdateEquipmentPatch));
            _harmony.PatchAll(typeof(EquipItemPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        private static class UpdateEquipmentPatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceEquipmentSwimmingCheck(instructions);
            }
        }

        [HarmonyPatch(
            typeof(Humanoid),
            "EquipItem",
            new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class EquipItemPatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceEquipmentSwimmingCheck(instructions);
            }
        }

        /// <summary>
        /// This is static and takes a Character, so it can stand in for the instance call: the
        /// object the call was made on becomes its first argument on the stack.
        /// </summary>
        private static bool SwimmingForEquipment(Character character)
        {
            Player player = character as Player;

            if (
                player != null &&
                player == Player.m_localPlayer)
            {
                // The local player is never treated as swimming for equipment checks.
                return false;
            }

            return character != null && character.IsSwimming();
        }

        private static IEnumerable<CodeInstruction> ReplaceEquipmentSwimmingCheck(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> original = new List<CodeInstruction>(instructions);

            System.Reflection.MethodInfo isSwimming =
                AccessTools.Method(typeof(Character), "IsSwimming");

            System.Reflection.MethodInfo replacement =
                AccessTools.Method(typeof(WaterEquipmentModule), "SwimmingForEquipment");

            // Counts calls to Character.IsSwimming before changing anything, so a method is either
            // fully rewritten or left as it was.
            int matches = 0;

            foreach (CodeInstruction instruction in original)
            {
                System.Reflection.MethodInfo method = instruction.operand as System.Reflection.MethodInfo;

                if (method != null && method == isSwimming)
                {
                    matches++;
                }
            }

            // Zero or several matches, or a missing replacement method, return the untouched list.
            // If Plugin.Log is null, no warning is written.
            if (matches != 1 || replacement == null)
            {
                Plugin.Log?.LogWarning(
                    "Water equipment patch skipped: expected one swimming check, found " +
                    matches);
                return original;
            }

            foreach (CodeInstruction instruction in original)
            {
                if (instruction.operand as System.Reflection.MethodInfo == isSwimming)
                {
                    // The opcode is forced to Call because the replacement is static, while the
                    // original may have been a callvirt.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
            }

            return original;
        }
    }
}
