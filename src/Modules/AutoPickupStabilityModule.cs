/*
 * Patches Player.AutoPickup with a transpiler so that each frame's attraction step for a drop is
 * no longer than the drop's distance from the pickup center minus 0.1 m. The transpiler first
 * checks the method's local variable layout. It then finds the single place where a Vector3 is
 * multiplied by the float argument and stored, and inserts a call to ClampPickupStep just before
 * that store. If the layout does not match, the method is left unchanged and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Limits the per-frame attraction step of drops in Player.AutoPickup so that a drop
    /// does not move past the pickup center, keeping a 0.1m margin.
    /// </summary>
    internal sealed class AutoPickupStabilityModule : IQoLModule
    {
        private const float PickupCenterMargin = 0.1f;
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Static copy of the log so the static transpiler can write warnings; Shutdown clears it.
        /// </summary>
        private static ManualLogSource _staticLog;

        internal AutoPickupStabilityModule(ManualLogSource log) { _log = log; }
        public string Name => "Auto-Pickup Stability";
        public void Initialize()
        {
            _staticLog = _log;
            _harmony = new Harmony("com.taltavia.encounterqol.autopickupstability");
            _harmony.PatchAll(typeof(PlayerAutoPickupPatch));
        }
        public void Shutdown()
        {
            if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
            _staticLog = null;
        }

        /// <summary>
        /// Example: a drop 0.5 m from the center with a proposed 1.0 m step gives a limit of 0.4 m,
        /// so the step shrinks to length 0.4. Within 0.1 m the limit is 0 and the step becomes
        /// zero. A missing drop, or a NaN or infinite distance, passes the step through unchanged.
        /// </summary>
        private static Vector3 ClampPickupStep(Vector3 proposedStep, ItemDrop drop,
                                               Vector3 pickupCenter)
        {
            if (drop == null || drop.transform == null)
                return proposedStep;

            float distanceToCenter = Vector3.Distance(drop.transform.position, pickupCenter);
            if (float.IsNaN(distanceToCenter) || float.IsInfinity(distanceToCenter))
                return proposedStep;

            float maximumHorizontalStep = Mathf.Max(0f, distanceToCenter - PickupCenterMargin);
            return Vector3.ClampMagnitude(proposedStep, maximumHorizontalStep);
        }

        [HarmonyPatch(typeof(Player), "AutoPickup", new Type[] { typeof(float) })]
        private static class PlayerAutoPickupPatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                                                                  System.Reflection.MethodBase original)
            {
                var code = new List<CodeInstruction>(instructions);
                var multiply = AccessTools.Method(typeof(Vector3), "op_Multiply", new[] { typeof(Vector3), typeof(float) });
                var clamp = AccessTools.Method(typeof(AutoPickupStabilityModule), nameof(ClampPickupStep));
                var body = original != null ? original.GetMethodBody() : null;
                // The inserted code loads local 4 as the drop and local 0 as the center, so those
                // slots must hold these types before any patching.
                if (multiply == null || clamp == null || body == null ||
                    body.LocalVariables.Count <= 8 ||
                    body.LocalVariables[0].LocalType != typeof(Vector3) ||
                    body.LocalVariables[4].LocalType != typeof(ItemDrop) ||
                    body.LocalVariables[8].LocalType != typeof(Vector3))
                {
                    _staticLog?.LogWarning("[PickupStability] Unexpected vanilla AutoPickup locals; movement patch skipped.");
                    return code;
                }

                int insertionIndex = -1;
                int matches = 0;
                // The pattern is ldarg.1 (the float argument, since argument 0 is the instance),
                // then a call to Vector3 * float, then a store to a local.
                for (int i = 0; i + 2 < code.Count; i++)
                {
                    if (code[i].opcode == OpCodes.Ldarg_1 &&
                        code[i + 1].opcode == OpCodes.Call &&
                        Equals(code[i + 1].operand, multiply) &&
                        (code[i + 2].opcode == OpCodes.Stloc_S ||
                         code[i + 2].opcode == OpCodes.Stloc))
                    {
                        // The index points at the store, so the inserted code goes between the
                        // multiply and the store.
                        insertionIndex = i + 2;
                        matches++;
                    }
                }

                // Zero matches, or more than one, make the target ambiguous, so nothing is
                // inserted.
                if (matches != 1)
                {
                    _staticLog?.LogWarning("[PickupStability] Unexpected vanilla AutoPickup movement layout; patch skipped " +
                                           "(matches=" + matches + ").");
                    return code;
                }

                // The stack becomes step, drop, center, which matches ClampPickupStep's
                // parameters. Its return value replaces the step, and the existing store then
                // saves it.
                code.Insert(insertionIndex++, new CodeInstruction(OpCodes.Ldloc_S, (byte)4));
                code.Insert(insertionIndex++, new CodeInstruction(OpCodes.Ldloc_0));
                code.Insert(insertionIndex, new CodeInstruction(OpCodes.Call, clamp));
                _staticLog?.LogInfo("[PickupStability] Vanilla attraction step clamped to prevent target overshoot.");
                return code;
            }
        }
    }
}
