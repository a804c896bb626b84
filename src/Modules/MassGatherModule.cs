/*
 * Makes a shift plus use interaction that actually harvests a pickable or takes honey from a
 * beehive also harvest every other ready pickable and honey-bearing hive within 6 m. Each prefix
 * records the target's state before the game's Interact runs, and its postfix compares that with
 * the state afterward to detect success. GatherNearbyResources then calls Interact on nearby
 * targets. The static _massGathering flag makes the postfixes fired by those nested calls return
 * early. Hover patches append the shift hint.
 */
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class MassGatherModule : IQoLModule
    {
        private const float GatherRadius = 6.0f;
        /// <summary>
        /// Squared radius (36) lets the distance checks compare sqrMagnitude without a square root.
        /// </summary>
        private const float GatherRadiusSquared = GatherRadius * GatherRadius;

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// True while GatherNearbyResources is calling Interact, which blocks recursive mass
        /// gathers.
        /// </summary>
        private static bool _massGathering;

        internal MassGatherModule(ManualLogSource log) { _log = log; }

        public string Name => "Mass Gather";

        /// <summary>
        /// Resolves the game methods and patch methods; if any one is missing, nothing is patched.
        /// </summary>
        public void Initialize()
        {
            MethodInfo pickableInteract = AccessTools.Method(typeof(Pickable), "Interact",
            new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo pickablePrefix = AccessTools.Method(typeof(MassGatherModule), "PickableInteractPrefix");
            MethodInfo pickablePostfix = AccessTools.Method(typeof(MassGatherModule), "PickableInteractPostfix");
            MethodInfo pickableHover = AccessTools.Method(typeof(Pickable), "GetHoverText", System.Type.EmptyTypes);
            MethodInfo pickableHoverPostfix = AccessTools.Method(typeof(MassGatherModule), "PickableGetHoverTextPostfix");

            MethodInfo beehiveInteract = AccessTools.Method(typeof(Beehive), "Interact",
            new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo beehivePrefix = AccessTools.Method(typeof(MassGatherModule), "BeehiveInteractPrefix");
            MethodInfo beehivePostfix = AccessTools.Method(typeof(MassGatherModule), "BeehiveInteractPostfix");
            MethodInfo beehiveHover = AccessTools.Method(typeof(Beehive), "GetHoverText", System.Type.EmptyTypes);
            MethodInfo beehiveHoverPostfix = AccessTools.Method(typeof(MassGatherModule), "BeehiveGetHoverTextPostfix");

            if (pickableInteract == null || pickablePrefix == null || pickablePostfix == null ||
                pickableHover == null || pickableHoverPostfix == null ||
                beehiveInteract == null || beehivePrefix == null || beehivePostfix == null ||
                beehiveHover == null || beehiveHoverPostfix == null)
            {
                _log.LogError("Mass Gather could not find one or more required Valheim methods. The feature will remain inactive for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.massgather");
            _harmony.Patch(pickableInteract,
                prefix: new HarmonyMethod(pickablePrefix),
                postfix: new HarmonyMethod(pickablePostfix));
            _harmony.Patch(pickableHover,
                postfix: new HarmonyMethod(pickableHoverPostfix));

            _harmony.Patch(beehiveInteract,
                prefix: new HarmonyMethod(beehivePrefix),
                postfix: new HarmonyMethod(beehivePostfix));
            _harmony.Patch(beehiveHover,
                postfix: new HarmonyMethod(beehiveHoverPostfix));

            _log.LogInfo($"Mass Gather initialized with a {GatherRadius:0}m radius.");
        }

        /// <summary>
        /// Harmony passes __state from prefix to postfix; this records whether the pickable was
        /// already picked before this interaction.
        /// </summary>
        private static void PickableInteractPrefix(Pickable __instance, ref bool __state)
        {
            __state = __instance != null && __instance.m_pickedLocal;
        }

        private static void PickableInteractPostfix(
            Pickable __instance,
            Humanoid __0,
            bool __1,
            bool __2,
            bool __state)
        {
            // Proceeds only when a Player's interaction changed the pickable from unpicked to
            // picked while shift was held. An object that was already picked (__state true) does
            // nothing.
            if (_massGathering || __instance == null || !(__0 is Player) || __state || !__instance.m_pickedLocal || !IsShiftHeld())
                return;

            GatherNearbyResources(__instance.transform.position, __0, __1, __2, __instance, null);
        }

        private static void BeehiveInteractPrefix(Beehive __instance, ref int __state)
        {
            // Honey level before the interaction, compared in the postfix.
            __state = __instance != null ? __instance.GetHoneyLevel() : 0;
        }

        private static void BeehiveInteractPostfix(
            Beehive __instance,
            Humanoid __0,
            bool __1,
            bool __2,
            int __state)
        {
            // Honey must have dropped. For example, 4 before and 0 after proceeds, while 0 before,
            // or an unchanged level, returns.
            if (_massGathering || __instance == null || !(__0 is Player) || __state <= 0 ||
                __instance.GetHoneyLevel() >= __state || !IsShiftHeld())
                return;
            GatherNearbyResources(__instance.transform.position, __0, __1, __2, null, __instance);
        }

        /// <summary>
        /// Scans every loaded Pickable and Beehive, skipping the source object, and interacts with
        /// those in range as the same character.
        /// </summary>
        private static void GatherNearbyResources(
            Vector3 center,
            Humanoid character,
            bool repeat,
            bool alt,
            Pickable sourcePickable,
            Beehive sourceBeehive)
        {
            if (_massGathering) return;
            // Set before any nested Interact call so their postfixes see it and return.
            _massGathering = true;
            try
            {
                Pickable[] pickables = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None);
                if (pickables != null)
                {
                    for (int i = 0; i < pickables.Length; i++)
                    {
                        Pickable pickable = pickables[i];
                        // Skips the source pickable and anything not currently pickable.
                        if (pickable == null || pickable == sourcePickable || !pickable.CanBePicked()) continue;
                        Vector3 delta = pickable.transform.position - center;
                        if (delta.sqrMagnitude > GatherRadiusSquared) continue;
                        // Forwards the original repeat and alt flags.
                        pickable.Interact(character, repeat, alt);
                    }
                }

                Beehive[] hives = Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None);
                if (hives != null)
                {
                    for (int i = 0; i < hives.Length; i++)
                    {
                        Beehive hive = hives[i];
                        if (hive == null || hive == sourceBeehive || hive.GetHoneyLevel() <= 0) continue;
                        if ((hive.transform.position - center).sqrMagnitude > GatherRadiusSquared) continue;
                        // Hives are always interacted with repeat set to false.
                        hive.Interact(character, false, alt);
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception cannot leave mass gathering blocked.
                _massGathering = false;
            }
        }

        private static void PickableGetHoverTextPostfix(Pickable __instance, ref string __result)
        {
            // No hint is added when the original hover text is empty.
            if (__instance == null || string.IsNullOrEmpty(__result)) return;
            string suffix = "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Mass Gather (" +
                GatherRadius.ToString("0") + "m)";
            if (Localization.instance != null)
                suffix = Localization.instance.Localize(suffix);
            __result = __result + suffix;
        }

        private static void BeehiveGetHoverTextPostfix(Beehive __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result)) return;
            string suffix = "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Mass Gather (" +
                GatherRadius.ToString("0") + "m)";
            if (Localization.instance != null)
                suffix = Localization.instance.Localize(suffix);
            __result = __result + suffix;
        }

        /// <summary>
        /// Reads the physical shift keys directly rather than a configurable binding.
        /// </summary>
        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Removes all patches and clears the recursion flag.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
            _massGathering = false;
        }
    }
}
