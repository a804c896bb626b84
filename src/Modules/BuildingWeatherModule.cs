/*
 * Stops rain wear on player-built pieces and lets floor pieces count as roofs, through three
 * Harmony patches. A transpiler on WearNTear.UpdateWear replaces the constant rain-damage addition
 * with a call to GetRainDamage, which returns 0 for player-placed pieces. A postfix on
 * GetCoverForPoint casts a thin sphere upward and, when a floor piece is overhead, marks the point
 * covered with at least 0.65 cover. A transpiler on Player.InShelter replaces its 0.8 constant
 * with that same 0.65. Each transpiler counts its matches and logs an error when there is not
 * exactly one.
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
    internal sealed class BuildingWeatherModule : IQoLModule
    {
        /// <summary>
        /// Used both as the constant searched for in UpdateWear and as the damage GetRainDamage
        /// returns for other pieces.
        /// </summary>
        private const float VanillaRainDamage = 5f;
        private const float RoofCheckRadius = 0.1f;
        private const float RoofCheckDistance = 100f;
        private const float ShelterCoverThreshold = 0.65f;

        /// <summary>
        /// Shared hit buffer for the upward cast. Hits beyond 128 are not returned.
        /// </summary>
        private static readonly RaycastHit[] RoofHits = new RaycastHit[128];

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        /// <summary>
        /// Logger for the static transpilers. It is null before Initialize succeeds and after
        /// Shutdown, and messages are dropped while it is null.
        /// </summary>
        private static ManualLogSource _staticLog;
        private static bool _coverMaskInitialized;
        private static int _coverMask;

        internal BuildingWeatherModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name
        {
            get { return "Building Weather Protection"; }
        }

        public void Initialize()
        {
            System.Reflection.MethodInfo wearUpdate = AccessTools.Method(
                typeof(WearNTear),
                "UpdateWear",
                new Type[] { typeof(float) });

            System.Reflection.MethodInfo rainTranspiler = AccessTools.Method(
                typeof(BuildingWeatherModule),
                "UpdateWearTranspiler");

            // Cover is found by type name. Its GetCoverForPoint is matched on a Vector3, two
            // by-ref outputs and a float.
            Type coverType = AccessTools.TypeByName("Cover");

            System.Reflection.MethodInfo coverQuery = coverType == null
                ? null
                : AccessTools.Method(
                    coverType,
                    "GetCoverForPoint",
                    new Type[]
                    {
                        typeof(Vector3),
                        typeof(float).MakeByRefType(),
                        typeof(bool).MakeByRefType(),
                        typeof(float)
                    });

            System.Reflection.MethodInfo coverPostfix = AccessTools.Method(
                typeof(BuildingWeatherModule),
                "GetCoverForPointPostfix");

            System.Reflection.MethodInfo inShelter = AccessTools.Method(
                typeof(Player),
                "InShelter");

            System.Reflection.MethodInfo shelterTranspiler = AccessTools.Method(
                typeof(BuildingWeatherModule),
                "InShelterTranspiler");

            // Any missing target stops the method before patching, so all three changes stay
            // unapplied.
            if (wearUpdate == null
                || rainTranspiler == null
                || coverType == null
                || coverQuery == null
                || coverPostfix == null
                || inShelter == null
                || shelterTranspiler == null)
            {
                _log.LogError("Building Weather Protection could not locate the required Valheim methods.");
                return;
            }

            _staticLog = _log;
            _harmony = new Harmony("com.taltavia.encounterqol.buildingweather");

            _harmony.Patch(
                wearUpdate,
                transpiler: new HarmonyMethod(rainTranspiler));

            _harmony.Patch(
                coverQuery,
                postfix: new HarmonyMethod(coverPostfix));

            _harmony.Patch(
                inShelter,
                transpiler: new HarmonyMethod(shelterTranspiler));

            _log.LogInfo("Building Weather Protection initialized: player-built pieces take no rain wear; floor pieces count as roofs.");
        }

        private static float GetRainDamage(WearNTear wear)
        {
            if (wear == null)
            {
                return VanillaRainDamage;
            }

            // A null wear, or a piece not placed by a player, keeps the vanilla 5. Player-placed
            // pieces get 0.
            Piece piece = wear.GetComponent<Piece>();

            if (piece != null && piece.IsPlacedByPlayer())
            {
                return 0f;
            }

            return VanillaRainDamage;
        }

        private static IEnumerable<CodeInstruction> UpdateWearTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> replacement = new List<CodeInstruction>(instructions);

            System.Reflection.MethodInfo rainDamage = AccessTools.Method(
                typeof(BuildingWeatherModule),
                "GetRainDamage");

            if (rainDamage == null)
            {
                LogTranspilerError("could not resolve GetRainDamage.");
                return replacement;
            }

            int targetIndex = -1;
            int matchCount = 0;

            // Looks for the four-instruction shape ldloc.1, ldc.r4 5, add, stloc.1, which is local
            // 1 += 5. The bound i <= Count - 4 keeps i + 3 in range.
            for (int i = 0; i <= replacement.Count - 4; i++)
            {
                if (replacement[i].opcode != OpCodes.Ldloc_1)
                {
                    continue;
                }

                if (replacement[i + 1].opcode != OpCodes.Ldc_R4)
                {
                    continue;
                }

                object operand = replacement[i + 1].operand;

                if (!(operand is float))
                {
                    continue;
                }

                float rainAmount = (float)operand;

                // The float operand is compared within a small tolerance rather than with ==.
                if (Math.Abs(rainAmount - VanillaRainDamage) > 0.0001f)
                {
                    continue;
                }

                if (replacement[i + 2].opcode != OpCodes.Add)
                {
                    continue;
                }

                if (replacement[i + 3].opcode != OpCodes.Stloc_1)
                {
                    continue;
                }

                // Scanning continues after a hit, so a second occurrence is counted and blocks the
                // patch.
                matchCount++;
                targetIndex = i + 1;
            }

            if (matchCount != 1 || targetIndex < 0)
            {
                LogTranspilerError("expected exactly one vanilla rain-damage addition but found "
                    + matchCount + ". Rain wear was left vanilla for safety.");

                return replacement;
            }

            // The constant instruction is rewritten in place, so any label on it stays and
            // branches still land here. ldarg.0 pushes the WearNTear instance, and the inserted
            // call consumes it and pushes a float for add, giving local 1 += GetRainDamage(this).
            replacement[targetIndex].opcode = OpCodes.Ldarg_0;
            replacement[targetIndex].operand = null;

            replacement.Insert(
                targetIndex + 1,
                new CodeInstruction(OpCodes.Call, rainDamage));

            return replacement;
        }

        private static void LogTranspilerError(string message)
        {
            if (_staticLog != null)
            {
                _staticLog.LogError("Building Weather Protection " + message);
            }
        }

        private static int GetCoverMask()
        {
            // The mask is built once on first use and reset by Shutdown.
            if (_coverMaskInitialized)
            {
                return _coverMask;
            }

            _coverMask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "terrain",
                "vehicle");

            _coverMaskInitialized = true;

            return _coverMask;
        }

        private static bool HasFloorAbove(Vector3 startPosition)
        {
            int hitCount = Physics.SphereCastNonAlloc(
                startPosition,
                RoofCheckRadius,
                Vector3.up,
                RoofHits,
                RoofCheckDistance,
                GetCoverMask());

            // Only hits whose collider has a Piece parent with the Floor usage flag count. Hits
            // without a Piece, and pieces without that flag, are skipped.
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = RoofHits[i].collider;

                if (collider == null)
                {
                    continue;
                }

                Piece piece = collider.GetComponentInParent<Piece>();

                if (piece == null)
                {
                    continue;
                }

                if ((piece.m_usage & Piece.PieceUsage.Floor) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void GetCoverForPointPostfix(
            Vector3 __0,
            ref float __1,
            ref bool __2)
        {
            // When a floor is overhead, the bool output is forced true and the float output lifted
            // to the shelter threshold. Example: 0.4 becomes 0.65, while 0.9 is left as is.
            if (!HasFloorAbove(__0))
            {
                return;
            }

            __2 = true;

            if (__1 < ShelterCoverThreshold)
            {
                __1 = ShelterCoverThreshold;
            }
        }

        private static IEnumerable<CodeInstruction> InShelterTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> original = new List<CodeInstruction>(instructions);
            List<CodeInstruction> replacement = new List<CodeInstruction>(original);

            int matchCount = 0;

            // Every ldc.r4 0.8 is rewritten and counted, not only the first.
            for (int i = 0; i < replacement.Count; i++)
            {
                if (replacement[i].opcode != OpCodes.Ldc_R4)
                {
                    continue;
                }

                object operand = replacement[i].operand;

                if (!(operand is float))
                {
                    continue;
                }

                float value = (float)operand;

                if (Math.Abs(value - 0.8f) > 0.0001f)
                {
                    continue;
                }

                matchCount++;
                replacement[i].operand = ShelterCoverThreshold;
            }

            if (matchCount != 1)
            {
                LogTranspilerError("expected exactly one Player.InShelter 80 percent cover threshold but found "
                    + matchCount + ". Shelter threshold was left vanilla for safety.");

                return original;
            }

            return replacement;
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Clearing the cached mask means a later Initialize rebuilds it from the layer names.
            _staticLog = null;
            _coverMaskInitialized = false;
            _coverMask = 0;
        }
    }
}
