/*
 * Gives the local player back part of their maximum stamina when a block counts as a Perfect
 * Parry, with the share set by their Blocking skill. A transpiler edits Humanoid.BlockAttack so a
 * static helper runs just before the game reads the shared perfect-block status effect. The helper
 * does nothing below Blocking 10, and otherwise picks one of six tiers. Initialize applies the
 * patch and Shutdown removes it and clears the Harmony instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    ///     Restores stamina when a shield block succeeds inside Valheim's Perfect Parry timing window,
    ///     using the default parry-skill tiers.
    /// </summary>
    internal sealed class PerfectParryStaminaModule : IQoLModule
    {
        /// <summary>
        /// Null before Initialize and after Shutdown.
        /// </summary>
        private Harmony _harmony;

        public string Name
        {
            get { return "Perfect Parry Stamina"; }
        }

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.perfectparrystamina");
            // PatchAll with a type argument applies only the patch declared on that nested class.
            _harmony.PatchAll(typeof(HumanoidBlockAttackPatch));
        }

        public void Shutdown()
        {
            // Calling Shutdown before Initialize, or twice, does nothing.
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) })]
        private static class HumanoidBlockAttackPatch
        {
            // Looked up once by name; it is null if the helper's name no longer matches, and the
            // transpiler checks for that before emitting a call.
            private static readonly MethodInfo RestoreStaminaMethod = AccessTools.Method(
                typeof(HumanoidBlockAttackPatch),
                "RestorePerfectParryStamina");

            private const float MinimumBlockingLevel = 10f;

            // Looks for ldloc.0, ldfld m_shared, ldfld m_perfectBlockStatusEffect, and treats the
            // first match as the successful parry path. It inserts ldarg.0 and a call to the
            // helper in front of that match. If no match is found it throws, which makes the patch
            // fail.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                // Stopping at Count - 2 keeps code[i + 2] inside the list.
                for (int i = 0; i < code.Count - 2; i++)
                {
                    FieldInfo sharedField = code[i + 1].operand as FieldInfo;
                    FieldInfo statusField = code[i + 2].operand as FieldInfo;
                    if (code[i].opcode != OpCodes.Ldloc_0 ||
                        code[i + 1].opcode != OpCodes.Ldfld ||
                        sharedField == null ||
                        sharedField.Name != "m_shared" ||
                        code[i + 2].opcode != OpCodes.Ldfld ||
                        statusField == null ||
                        statusField.Name != "m_perfectBlockStatusEffect")
                    {
                        continue;
                    }

                    if (RestoreStaminaMethod == null)
                    {
                        throw new InvalidOperationException("Could not resolve Perfect Parry stamina restore helper.");
                    }

                    // ldarg.0 pushes the Humanoid instance running BlockAttack. The match's labels
                    // and blocks move to this new first instruction, so branches that jumped to
                    // the ldloc.0 also run the inserted call.
                    CodeInstruction humanoidInstruction = new CodeInstruction(OpCodes.Ldarg_0);
                    humanoidInstruction.labels.AddRange(code[i].labels);
                    code[i].labels.Clear();
                    humanoidInstruction.blocks.AddRange(code[i].blocks);
                    code[i].blocks.Clear();

                    code.Insert(i, humanoidInstruction);
                    // The helper returns void and takes the pushed instance, so the evaluation
                    // stack is the same as before once the call returns.
                    code.Insert(i + 1, new CodeInstruction(OpCodes.Call, RestoreStaminaMethod));
                    // Only the first match is patched.
                    return code;
                }

                throw new InvalidOperationException("Could not locate Valheim's successful Perfect Parry reward branch.");
            }

            private static void RestorePerfectParryStamina(Humanoid humanoid)
            {
                Player player = humanoid as Player;
                // NPCs and remote players are skipped, so only the local player gains stamina.
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                float blockSkill = player.GetSkillLevel(Skills.SkillType.Blocking);
                if (blockSkill < MinimumBlockingLevel)
                {
                    return;
                }

                // Tiers are checked from highest to lowest. For example, Blocking 75 fails the 100
                // and 90 checks and matches 70, giving 0.4, and with 150 max stamina that adds 60.
                // Skills from 10 up to below 30 get 0.1.
                float percent;
                if (blockSkill >= 100f)
                {
                    percent = 0.6f;
                }
                else if (blockSkill >= 90f)
                {
                    percent = 0.5f;
                }
                else if (blockSkill >= 70f)
                {
                    percent = 0.4f;
                }
                else if (blockSkill >= 50f)
                {
                    percent = 0.3f;
                }
                else if (blockSkill >= 30f)
                {
                    percent = 0.2f;
                }
                else
                {
                    percent = 0.1f;
                }

                float amount = player.GetMaxStamina() * percent;
                // Skips the call when max stamina is zero or negative.
                if (amount > 0f)
                {
                    player.AddStamina(amount);
                }
            }
        }
    }
}
