/*
 * Smooths climbing onto ledges by adding a Harmony prefix to the ledge trigger's stay handler.
 * When the local player owns their character, can act, faces along the ledge and moves into it,
 * the prefix nudges them a small step up and forward and returns false, so the original handler is
 * skipped for that call. Otherwise the original runs unchanged. Shutdown removes the patch.
 */
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    internal sealed class BetterLaddersModule : EncounterQoL.Core.IQoLModule
    {
        /// <summary>
        /// Degrees of yaw by which the player's facing may differ from the ledge's facing.
        /// </summary>
        private const float FacingTolerance = 12f;
        /// <summary>
        /// Metres moved per trigger-stay call, so climb speed depends on how often the trigger
        /// fires.
        /// </summary>
        private const float WalkUpStep = 0.06f;
        private const float RunUpStep = 0.08f;
        private const float ForwardStep = 0.08f;
        /// <summary>
        /// Minimum dot product between the move direction and the ledge's forward; 0.5 means within
        /// 60 degrees.
        /// </summary>
        private const float MinimumForwardIntent = 0.5f;

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal BetterLaddersModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Better Ladders";

        public void Initialize()
        {
            MethodInfo target = AccessTools.Method(typeof(AutoJumpLedge), "OnTriggerStay", new[] { typeof(Collider) });
            MethodInfo prefix = AccessTools.Method(typeof(BetterLaddersModule), nameof(OnTriggerStayPrefix));
            if (target == null || prefix == null)
            {
                _log.LogError("Better Ladders could not find the required Valheim method. The feature will remain inactive for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.betterladders");
            _harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            _log.LogInfo("Better Ladders initialized.");
        }

        /// <summary>
        /// Harmony binds __0 to the handler's first argument, the collider inside the trigger.
        /// Returning true lets the original handler run.
        /// </summary>
        private static bool OnTriggerStayPrefix(AutoJumpLedge __instance, Collider __0)
        {
            if (__instance == null || __0 == null)
            {
                return true;
            }

            Character character = __0.GetComponent<Character>();
            // Remote players and creatures fall through to the original handler.
            if (character == null || character != Player.m_localPlayer)
            {
                return true;
            }

            if (!CanSmoothClimb(__instance, character))
            {
                return true;
            }

            MoveSmoothly(__instance, character);
            return false;
        }

        private static bool CanSmoothClimb(AutoJumpLedge ledge, Character character)
        {
            if (character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner())
            {
                return false;
            }

            if (character.IsDead() || character.InAttack() || character.InDodge() || character.IsKnockedBack())
            {
                return false;
            }

            Transform characterTransform = character.transform;
            Transform ledgeTransform = ledge.transform;

            // DeltaAngle wraps the yaw difference into -180..180, so yaws of 355 and 5 differ by
            // 10 and pass.
            float facingDifference = Mathf.Abs(Mathf.DeltaAngle(ledgeTransform.rotation.eulerAngles.y, characterTransform.rotation.eulerAngles.y));
            if (facingDifference > FacingTolerance)
            {
                return false;
            }

            Vector3 moveDirection = character.GetMoveDir();
            // Standing still never triggers the climb; the threshold also keeps near-zero vectors
            // away from normalization.
            if (moveDirection.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            return Vector3.Dot(moveDirection.normalized, ledgeTransform.forward) >= MinimumForwardIntent;
        }

        private static void MoveSmoothly(AutoJumpLedge ledge, Character character)
        {
            Transform characterTransform = character.transform;
            // Walking uses the smaller upward step, so climbing is slower than when running.
            float upwardStep = character.GetWalk() ? WalkUpStep : RunUpStep;
            Vector3 delta = Vector3.up * upwardStep;
            // Moves along the character's own forward, which CanSmoothClimb has checked is within
            // FacingTolerance of the ledge's.
            delta += characterTransform.forward * ForwardStep;

            characterTransform.position += delta;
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
