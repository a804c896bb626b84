/*
 * Removes, at patch time, the single instruction sequence in Player.OnDeath that loads this
 * player's m_foods list and calls Clear on it, so the list keeps its entries through death.
 * Initialize applies the nested transpiler through a dedicated Harmony instance, and Shutdown
 * removes every patch made under that instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Prevents Player.OnDeath from emptying Valheim's internal m_foods
    /// collection by removing its single m_foods.Clear() call, so active
    /// food effects survive death.
    /// </summary>
    internal sealed class PreserveFoodOnDeathModule : IQoLModule
    {
        /// <summary>
        /// Null until Initialize and again after Shutdown; Shutdown unpatches only while it is
        /// non-null.
        /// </summary>
        private Harmony _harmony;

        public string Name => "Preserve Food on Death";

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.preservefoodondeath");
            _harmony.PatchAll(typeof(PlayerOnDeathPatch));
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
        /// The empty type array selects the parameterless OnDeath overload.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath), new Type[] { })]
        private static class PlayerOnDeathPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> il =
                    new List<CodeInstruction>(instructions);
                int matchStart = -1;
                int matches = 0;

                // Look for: ldarg.0; ldfld m_foods; call(virt) List<Food>.Clear.
                // Count every match so an unexpected IL shape fails loudly
                // instead of removing the wrong call.
                for (int i = 0; i < il.Count - 3; i++)
                {
                    // The operands are cast before the opcode checks, so an operand that is not a
                    // field or a method becomes null and fails the match instead of throwing.
                    FieldInfo field = il[i + 1].operand as FieldInfo;
                    MethodInfo method = il[i + 2].operand as MethodInfo;

                    if (il[i].opcode != OpCodes.Ldarg_0 ||
                        il[i + 1].opcode != OpCodes.Ldfld ||
                        field == null ||
                        field.Name != "m_foods" ||
                        field.DeclaringType != typeof(Player) ||
                        (il[i + 2].opcode != OpCodes.Callvirt &&
                         il[i + 2].opcode != OpCodes.Call) ||
                        method == null ||
                        method.Name != "Clear" ||
                        method.DeclaringType !=
                        typeof(List<Player.Food>))
                    {
                        continue;
                    }

                    matchStart = i;
                    matches++;
                }

                // The exception aborts the transpile, so OnDeath is never edited when the pattern
                // is absent (0 matches) or ambiguous (2 or more).
                if (matches != 1)
                {
                    throw new InvalidOperationException(
                        "Expected exactly one Player.OnDeath active-food clear, " +
                        "found " + matches + ".");
                }

                // The loop bound i < il.Count - 3 guarantees this fourth instruction exists.
                // Branch labels and exception-block markers on the three removed instructions move
                // onto it, so jumps that targeted the clear land on whatever followed it.
                CodeInstruction continuation = il[matchStart + 3];
                for (int i = matchStart;
                     i < matchStart + 3;
                     i++)
                {
                    continuation.labels.AddRange(il[i].labels);
                    continuation.blocks.AddRange(il[i].blocks);
                }
                il.RemoveRange(matchStart, 3);
                return il;
            }
        }
    }
}
