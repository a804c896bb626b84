/*
 * Patches SE_Rested.GetNearbyComfortPieces so that its radius becomes 15 instead of 10, by
 * rewriting one float constant in its IL. Initialize resolves the target method and the
 * transpiler, and Harmony runs ReplaceComfortRadius while Patch is applying. The transpiler
 * reports success through the static _replacementApplied flag, which Initialize reads as soon as
 * Patch returns. When there is not exactly one match, the patch is removed again and the game
 * keeps its own calculation. Shutdown unpatches and resets the shared static state.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Increases Valheim's existing nearby-comfort radius without changing any other comfort rule.
    /// </summary>
    internal sealed class IncreasedComfortRadiusModule : IQoLModule
    {
        /// <summary>
        /// The transpiler compares with ==, so this must equal the float literal in the game's IL
        /// exactly.
        /// </summary>
        private const float VanillaRadius = 10f;
        private const float IncreasedRadius = 15f; // 1.5x Valheim's existing 10m radius.
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        /// <summary>
        /// These are static because Harmony calls the transpiler as a static method with no module
        /// instance. _activeLog is set in Initialize before Patch so that the transpiler can log.
        /// </summary>
        private static ManualLogSource _activeLog;
        private static bool _replacementApplied;

        internal IncreasedComfortRadiusModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Increased Comfort Radius";

        public void Initialize()
        {
            _activeLog = _log;
            // Reset before patching, so a true value left from an earlier run cannot make a failed
            // patch look applied.
            _replacementApplied = false;

            MethodInfo target = AccessTools.Method(
                typeof(SE_Rested),
                "GetNearbyComfortPieces",
                new[] { typeof(Vector3) });
            MethodInfo transpiler = AccessTools.Method(
                typeof(IncreasedComfortRadiusModule),
                nameof(ReplaceComfortRadius));

            if (target == null || transpiler == null)
            {
                _log.LogError("Increased Comfort Radius could not find the required Valheim method.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.increasedcomfortradius");
            _harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));

            // Harmony runs the transpiler during Patch, so the flag is already final at this
            // point.
            if (_replacementApplied)
                _log.LogInfo("Increased Comfort Radius active: 10m -> 15m (1.5x). Always enabled.");
            else
            {
                _log.LogError("Increased Comfort Radius was not applied. Original Valheim calculation preserved.");
                // A transpiler that returned the IL unchanged still leaves a registered patch, so
                // it is removed here to leave the method unpatched.
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _activeLog = null;
            _replacementApplied = false;
        }

        /// <summary>
        /// Expects exactly one 10f constant in the method.
        /// This transpiler replaces that constant with 15f and leaves all other instructions untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceComfortRadius(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int matches = 0;
            int changedIndex = -1;

            // Counts every Ldc_R4 load of 10f. The index of the last match is kept, but it is used
            // only when the count is exactly one.
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                if (instruction.opcode == OpCodes.Ldc_R4 &&
                    instruction.operand is float radius &&
                    radius == VanillaRadius)
                {
                    matches++;
                    changedIndex = i;
                }
            }

            // Zero matches, or several (for example two separate 10f loads), cannot be told apart
            // safely, so the instructions go back unchanged and the flag stays false.
            if (matches != 1)
            {
                _activeLog?.LogError($"Comfort radius patch expected one 10m constant but found {matches}. Leaving original code unchanged.");
                return code;
            }

            code[changedIndex].operand = IncreasedRadius;
            _replacementApplied = true;
            return code;
        }
    }
}
