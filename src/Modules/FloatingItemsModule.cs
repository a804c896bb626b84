/*
 * Makes dropped items float in water and stops them from keeping a liquid level they have left.
 * Initialize patches prefixes on Floating.SetLiquidLevel and ItemDrop.Awake, but only when all
 * four methods resolve. The Awake prefix adds Floating to items that have a Rigidbody and a
 * collider but no Floating yet. It also cancels that component's terrain check and resets
 * far-negative center-of-mass axes. The SetLiquidLevel prefix checks again for water or tar below
 * the item's collider. If none is found, it swaps the call for one that sets the no-liquid level.
 * A static copy of the logger lets the static patch methods report.
 */
using System;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Makes dropped items float in water by adding the vanilla Floating component to every ItemDrop
    /// before its Awake runs, and rejects liquid levels the item no longer touches.
    /// </summary>
    internal sealed class FloatingItemsModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Static patch methods have no module instance, so Initialize copies the logger here. The
        /// null-conditional calls tolerate it being unset.
        /// </summary>
        private static ManualLogSource _staticLog;
        /// <summary>
        /// Sentinel level meaning no liquid. Levels at or below it go to the original method
        /// without any check.
        /// </summary>
        private const float NoLiquidLevel = -10000f;

        internal FloatingItemsModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Floating Items";

        public void Initialize()
        {
            _staticLog = _log;

            var awake = AccessTools.Method(typeof(ItemDrop), "Awake");
            var awakePrefix = AccessTools.Method(typeof(FloatingItemsModule), nameof(ItemDropAwakePrefix));
            var setLiquidLevel = AccessTools.Method(typeof(Floating), nameof(Floating.SetLiquidLevel), new[] { typeof(float), typeof(LiquidType), typeof(Component) });
            var setLiquidPrefix = AccessTools.Method(typeof(FloatingItemsModule), nameof(FloatingSetLiquidLevelPrefix));

            if (awake == null || awakePrefix == null || setLiquidLevel == null || setLiquidPrefix == null)
            {
                _log.LogError("Floating Items could not find all required Valheim floating methods. The feature will remain inactive for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.floatingitems");
            _harmony.Patch(setLiquidLevel, prefix: new HarmonyMethod(setLiquidPrefix));

            // Prefix, so the Floating component exists before ItemDrop.Awake runs.
            _harmony.Patch(awake, prefix: new HarmonyMethod(awakePrefix));
            _log.LogInfo("Floating Items module initialized with stale-liquid protection.");
        }

        private static void ItemDropAwakePrefix(ItemDrop __instance)
        {
            if (__instance == null)
            {
                return;
            }

            var go = __instance.gameObject;
            if (go == null)
            {
                return;
            }

            if (go.GetComponent<Floating>() != null)
            {
                return;
            }

            Rigidbody body = go.GetComponent<Rigidbody>();
            Collider collider = go.GetComponentInChildren<Collider>();
            // Items missing either a body or a collider are skipped. The liquid-level prefix also
            // needs a collider to measure from.
            if (body == null || collider == null)
            {
                return;
            }

            try
            {
                Floating floating = go.AddComponent<Floating>();
                // Only liquids should submerge the item, not terrain.
                floating.CancelInvoke("TerrainCheck");

                Vector3 originalCenter = body.centerOfMass;
                Vector3 normalizedCenter = NormalizeCenterOfMass(originalCenter);
                if (normalizedCenter != originalCenter)
                {
                    body.centerOfMass = normalizedCenter;
                    _staticLog?.LogDebug("Floating Items normalized center of mass for " + go.name + ": " + originalCenter + " -> " + normalizedCenter);
                }
            }
            catch (Exception ex)
            {
                // Failure is only logged. The prefix returns normally, so ItemDrop.Awake still
                // runs, just without buoyancy.
                _staticLog?.LogWarning("Floating Items could not add water buoyancy to " + go.name + ": " + ex);
            }
        }

        private static bool FloatingSetLiquidLevelPrefix(Floating __instance, float level, LiquidType type)
        {
            // Keep a water or swamp level only while liquid is still found below the
            // item collider. This prevents a stale level after the item has left the water.
            if (__instance == null || level <= NoLiquidLevel || (type != LiquidType.Water && type != LiquidType.Tar))
            {
                // Levels at or below the sentinel, liquids other than water or tar, and objects
                // without an instance all go to the original call unchanged.
                return true;
            }

            Collider collider = __instance.GetComponentInChildren<Collider>();
            if (collider == null)
            {
                return true;
            }

            // The collider point closest to a spot 1000 units below the item approximates its
            // lowest point, which is where liquid must still be found.
            Vector3 necessarySource = collider.ClosestPoint(__instance.transform.position + Vector3.down * 1000f);
            bool stillTouchesLiquid = Floating.GetLiquidLevel(necessarySource, 1f, type) > NoLiquidLevel;
            if (stillTouchesLiquid)
            {
                return true;
            }

            // Sets the sentinel instead of the requested level. This nested call passes the guard
            // above because its level is not above NoLiquidLevel, so it does not recurse.
            __instance.SetLiquidLevel(NoLiquidLevel, type, null);
            _staticLog?.LogDebug("Floating Items rejected stale " + type + " level for " + __instance.gameObject.name + ".");
            // Returning false skips the original call that carried the stale level.
            return false;
        }

        /// <summary>
        /// Each axis below -1 is reset to 0 and the others are kept. For example, (0.2, -3, -1)
        /// becomes (0.2, 0, -1), because -1 is not below -1.
        /// </summary>
        private static Vector3 NormalizeCenterOfMass(Vector3 center)
        {
            if (center.x < -1f)
            {
                center.x = 0f;
            }

            if (center.y < -1f)
            {
                center.y = 0f;
            }

            if (center.z < -1f)
            {
                center.z = 0f;
            }

            return center;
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
