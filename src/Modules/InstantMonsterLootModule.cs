/*
 * Spawns a dying monster's loot as soon as its ragdoll is set up, using the ragdoll's own private
 * SpawnLoot method. Initialize resolves Ragdoll.Setup, the m_nview field and SpawnLoot by
 * reflection, and it patches only when all of them are found. The postfix reads the network view,
 * requires ownership and a positive ZDO drop count, and calls SpawnLoot at a source point. It then
 * writes zero to the drop count. Any exception is logged as a warning instead of escaping into
 * Setup.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Uses the client's existing ragdoll-loot spawn system. No custom ZDO state or
    /// client collector is introduced.
    /// </summary>
    internal sealed class InstantMonsterLootModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        private static ManualLogSource _logger;
        /// <summary>
        /// These reflection handles are cached for the static postfix. If any lookup fails,
        /// Initialize returns before patching, so the postfix is never attached without them.
        /// </summary>
        private static FieldInfo _networkViewField;
        private static MethodInfo _spawnLootMethod;

        internal InstantMonsterLootModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Instant Monster Loot";

        public void Initialize()
        {
            MethodInfo target = AccessTools.Method(typeof(Ragdoll), "Setup");
            MethodInfo postfix = AccessTools.Method(
                typeof(InstantMonsterLootModule),
                nameof(RagdollSetupPostfix));
            _networkViewField = AccessTools.Field(typeof(Ragdoll), "m_nview");
            _spawnLootMethod = AccessTools.Method(typeof(Ragdoll), "SpawnLoot", new[] { typeof(Vector3) });

            if (target == null || postfix == null || _networkViewField == null || _spawnLootMethod == null)
            {
                _log.LogError("Instant Monster Loot could not resolve required ragdoll methods or fields.");
                return;
            }

            // Assigned only after every lookup has succeeded, just before the postfix is attached.
            _logger = _log;
            _harmony = new Harmony("com.taltavia.encounterqol.instantmonsterloot");
            _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            _log.LogInfo("Instant Monster Loot initialized.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        private static void RagdollSetupPostfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            // A ragdoll set up without a CharacterDrop, or with m_dropItems off, is skipped.
            if (__instance == null || characterDrop == null || !__instance.m_dropItems)
                return;

            try
            {
                // Vanilla only grants loot to the client that owns the dying ragdoll.
                ZNetView view = _networkViewField.GetValue(__instance) as ZNetView;
                if (view == null || !view.IsValid() || !view.IsOwner())
                    return;

                ZDO zdo = view.GetZDO();
                // A missing ZDO, or a drop count of zero or less, means there is nothing to spawn;
                // an example is a count already cleared to 0 below.
                if (zdo == null || zdo.GetInt(ZDOVars.s_drops, 0) <= 0)
                    return;

                // Uses the loot spawn joint's position when one is set, and otherwise the average
                // position of the ragdoll's body.
                Vector3 source = __instance.m_lootSpawnJoint != null
                    ? __instance.m_lootSpawnJoint.transform.position
                    : __instance.GetAverageBodyPosition();

                _spawnLootMethod.Invoke(__instance, new object[] { source });

                // Clear the ragdoll drop count so the loot is only spawned once.
                zdo.Set(ZDOVars.s_drops, 0);
            }
            catch (Exception exception)
            {
                // MethodInfo.Invoke wraps an error thrown inside SpawnLoot in a
                // TargetInvocationException. GetBaseException unwraps it, so the log shows the
                // real cause.
                _logger?.LogWarning($"Instant Monster Loot failed: {exception.GetBaseException().Message}");
            }
        }
    }
}
