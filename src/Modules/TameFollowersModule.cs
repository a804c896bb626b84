/*
 * Adds tame controls and behaviors through Harmony patches that share a set of static helpers.
 * Ctrl-modified interactions on a Tameable toggle one tame, or send Follow or Stay to tamed
 * characters within 20 m by calling Tameable.Command; the hover text lists those keys. Each tamed
 * MonsterAI update drops any target that is not a creature currently targeting a tame, and
 * FindEnemy for tames returns only the nearest such threat. Fed tames heal a share of maximum
 * health per accumulated second instead of regenerating normally, tracked per instance in a static
 * timer table. Once the local player starts a portal teleport, nearby followers are moved into a
 * grid in front of the linked portal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Tame convenience controls and behaviors.
    ///
    /// Behavior intent:
    /// - Tamed monsters do not auto-aggro while following or staying.
    /// - If another creature is attacking or aggroed to a tame, nearby tames may default to that
    ///   creature until it is dead, despawned, unsafe, or otherwise invalid.
    /// - Left Ctrl + Follow: toggle the clicked tame between Follow and Stay.
    /// - Left Ctrl + Left Shift + Follow: command nearby tames within 20m to Follow.
    /// - Left Ctrl + Left Alt + Follow: command nearby tames within 20m to Stay.
    /// - Tamed creatures regenerate 1% of maximum health once per second while fed.
    /// - Following tames within 15m of a player moving through a portal follow the traveling player.
    /// </summary>
    internal sealed class TameFollowersModule : IQoLModule
    {
        /// <summary>
        /// Both ranges are in meters. The group command compares squared distances against
        /// GroupCommandRange squared, which is 400.
        /// </summary>
        private const float PortalFollowerRange = 15f;
        private const float GroupCommandRange = 20f;

        private const float TameHealInterval = 1f;
        private const float TameHealPercent = 0.01f;
        /// <summary>
        /// Leftover regeneration seconds per character instance ID. An entry is removed while its
        /// tame is hungry, and the whole table is cleared on Shutdown.
        /// </summary>
        private static readonly Dictionary<int, float> TameHealTimers = new Dictionary<int, float>();

        private static ManualLogSource _log;
        private Harmony _harmony;

        /// <summary>
        /// Members resolved by reflection. The helper that needs each one checks it for null and
        /// returns early instead of throwing.
        /// </summary>
        private static readonly FieldInfo PortalNviewField = AccessTools.Field(typeof(TeleportWorld), "m_nview");
        private static readonly FieldInfo PortalExitDistanceField = AccessTools.Field(typeof(TeleportWorld), "m_exitDistance");
        private static readonly MethodInfo GetConnectionZdoIdMethod = AccessTools.Method(typeof(ZDO), "GetConnectionZDOID");
        private static readonly MethodInfo ClaimOwnershipMethod = AccessTools.Method(typeof(ZNetView), "ClaimOwnership", Type.EmptyTypes);
        private static readonly FieldInfo MonsterTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        internal TameFollowersModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Tame Followers"; } }

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.tamefollowers");

            _harmony.PatchAll(typeof(TameableInteractPatch));
            _harmony.PatchAll(typeof(TameableHoverPatch));
            _harmony.PatchAll(typeof(TeleportWorldPatch));
            _harmony.PatchAll(typeof(TamedMonsterAiPatch));
            _harmony.PatchAll(typeof(TamedFindEnemyPatch));
            _harmony.PatchAll(typeof(TamedRegenerationPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            TameHealTimers.Clear();
            _log = null;
        }

        private static MonsterAI GetMonsterAI(Tameable tameable)
        {
            if (tameable == null)
            {
                return null;
            }

            return tameable.GetComponent<MonsterAI>();
        }

        /// <summary>
        /// True only when the tame's MonsterAI follow target is this player's GameObject.
        /// </summary>
        private static bool IsFollowingPlayer(Tameable tameable, Player player)
        {
            if (tameable == null || player == null)
            {
                return false;
            }

            MonsterAI monsterAI = GetMonsterAI(tameable);
            if (monsterAI == null)
            {
                return false;
            }

            GameObject target = monsterAI.GetFollowTarget();
            return target != null && target == player.gameObject;
        }

        private static bool LeftControlHeld()
        {
            return ZInput.GetKey(KeyCode.LeftControl);
        }

        private static bool LeftShiftHeld()
        {
            return ZInput.GetKey(KeyCode.LeftShift);
        }

        private static bool LeftAltHeld()
        {
            return ZInput.GetKey(KeyCode.LeftAlt);
        }

        /// <summary>
        /// Sends one Follow/Stay command to each qualifying tame near the player and shows a single
        /// summary message. The filters run in this order: alive non-player tamed character, within
        /// 20 m, valid ZNetView, has MonsterAI, then follow state. The counters only feed the log
        /// line.
        /// </summary>
        private static void CommandNearbyTames(Player player, bool follow)
        {
            if (player == null)
            {
                return;
            }

            int commanded = 0;
            int nearbyTamed = 0;
            int nearbyReady = 0;
            int excludedByCurrentState = 0;
            List<Character> allCharacters = Character.GetAllCharacters();
            if (allCharacters != null)
            {
                Vector3 origin = player.transform.position;
                float maximumDistanceSquared = GroupCommandRange * GroupCommandRange;
                for (int i = 0; i < allCharacters.Count; i++)
                {
                    Character candidate = allCharacters[i];
                    if (candidate == null || candidate.IsPlayer() || candidate.IsDead())
                    {
                        continue;
                    }

                    Tameable tameable = candidate.GetComponent<Tameable>();
                    if (tameable == null || !tameable.IsTamed())
                    {
                        continue;
                    }

                    // Squared distances avoid a square root per candidate; the 20 m range becomes
                    // 400.
                    if ((candidate.transform.position - origin).sqrMagnitude > maximumDistanceSquared)
                    {
                        continue;
                    }

                    nearbyTamed++;

                    ZNetView view = tameable.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }

                    MonsterAI monsterAI = GetMonsterAI(tameable);
                    if (monsterAI == null)
                    {
                        continue;
                    }

                    nearbyReady++;

                    // Group Follow touches only tames not already in Follow. Group Stay touches only
                    // tames currently following this player, leaving intentional Stay tames Stay.
                    GameObject followTarget = monsterAI.GetFollowTarget();
                    // Because Command toggles, choosing only non-following tames for Follow and
                    // only this player's followers for Stay makes each toggle land on the
                    // requested state. A tame following a different player is excluded by both
                    // branches.
                    if (follow)
                    {
                        if (followTarget != null)
                        {
                            excludedByCurrentState++;
                            continue;
                        }
                    }
                    else if (followTarget != player.gameObject)
                    {
                        excludedByCurrentState++;
                        continue;
                    }

                    // Use Valheim's existing command callback. Calling it on each targeted tame
                    // produces the normal local message and network-owner RPC routing, but with
                    // showMessage false we can produce one aggregate result instead of one per creature.
                    tameable.Command(player, false);
                    commanded++;
                }
            }

            // Shown even when nothing qualified, so a count of 0 tells the player that no tame was
            // affected.
            player.Message(
                MessageHud.MessageType.Center,
                (follow ? "Follow All" : "Stay All") + ": command sent to " + commanded + " nearby tame(s).");

            if (_log != null)
            {
                _log.LogInfo("[TameFollowers] " + (follow ? "Follow All" : "Stay All") + " sent to " + commanded +
                             " tames within " + GroupCommandRange + "m. Nearby tamed=" + nearbyTamed +
                             ", network/AI ready=" + nearbyReady + ", excluded by follow state=" + excludedByCurrentState + ".");
            }
        }

        private static Character GetAiCharacter(BaseAI ai)
        {
            if (ai == null)
            {
                return null;
            }

            return ai.GetComponent<Character>();
        }

        /// <summary>
        /// Returns true when possibleThreat is a live, untamed creature that the defender counts as
        /// an enemy, that is currently targeting a live tamed creature, and that the defender can
        /// see or hear. Both target selection and target retention use it, so they apply the same
        /// rule.
        /// </summary>
        private static bool IsThreatTargetingATame(BaseAI defender, BaseAI possibleThreat)
        {
            if (defender == null || possibleThreat == null || defender == possibleThreat)
            {
                return false;
            }

            Character defenderCharacter = GetAiCharacter(defender);
            Character threatCharacter = GetAiCharacter(possibleThreat);

            // Rejecting tamed threats means tames never choose other tames as targets through this
            // path.
            if (defenderCharacter == null || threatCharacter == null || threatCharacter.IsDead() || threatCharacter.IsTamed())
            {
                return false;
            }

            if (!BaseAI.IsEnemy(defenderCharacter, threatCharacter))
            {
                return false;
            }

            // The threat's own current target decides the result; a creature that targets nothing
            // or an untamed character does not count.
            Character target = possibleThreat.GetTargetCreature();
            if (target == null || target.IsDead() || !target.IsTamed())
            {
                return false;
            }

            // The defender must be able to see or hear the creature that is targeting a tame.
            if (!defender.CanSeeTarget(threatCharacter) && !defender.CanHearTarget(threatCharacter))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans every BaseAI instance and returns the closest one that passes
        /// IsThreatTargetingATame, keeping the first found on ties, or null when none passes.
        /// Untamed defenders always get null.
        /// </summary>
        private static Character FindDefensiveThreat(BaseAI defender)
        {
            if (defender == null)
            {
                return null;
            }

            Character defenderCharacter = GetAiCharacter(defender);
            if (defenderCharacter == null || !defenderCharacter.IsTamed())
            {
                return null;
            }

            List<BaseAI> instances = BaseAI.BaseAIInstances;
            if (instances == null)
            {
                return null;
            }

            Character best = null;
            float bestDistance = float.MaxValue;
            Vector3 origin = defenderCharacter.transform.position;
            for (int i = 0; i < instances.Count; i++)
            {
                BaseAI candidateAi = instances[i];
                if (!IsThreatTargetingATame(defender, candidateAi))
                {
                    continue;
                }

                Character candidate = GetAiCharacter(candidateAi);
                if (candidate == null)
                {
                    continue;
                }

                float distance = Vector3.Distance(origin, candidate.transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Reuses the threat test with the target's BaseAI. A target without a BaseAI passes null
        /// there and so is never kept as a threat.
        /// </summary>
        private static bool IsCurrentDefensiveThreat(MonsterAI defender, Character threat)
        {
            if (defender == null || threat == null)
            {
                return false;
            }

            BaseAI threatAi = threat.GetComponent<BaseAI>();
            return IsThreatTargetingATame(defender, threatAi);
        }

        /// <summary>
        /// Called before each tame AI update. It clears the stored target unless that target still
        /// qualifies as a creature targeting a tame, so a target picked up any other way is
        /// dropped.
        /// </summary>
        private static void ClearInvalidTameTarget(MonsterAI monsterAI)
        {
            if (monsterAI == null || MonsterTargetField == null)
            {
                return;
            }

            Character target = monsterAI.GetTargetCreature();
            if (target == null)
            {
                return;
            }

            // A tame may intentionally retain a defensive creature that is attacking or
            // aggroed to a tame. Tame/tame versions are rejected by IsCurrentDefensiveThreat.
            if (IsCurrentDefensiveThreat(monsterAI, target))
            {
                return;
            }

            MonsterTargetField.SetValue(monsterAI, null);
        }

        /// <summary>
        /// Collects living tamed characters that follow this player and are within 15 m. It returns
        /// an empty list rather than null, so callers can check Count directly.
        /// </summary>
        private static List<Tameable> FindNearbyPortalFollowers(Player player)
        {
            List<Tameable> followers = new List<Tameable>();
            if (player == null)
            {
                return followers;
            }

            Vector3 origin = player.transform.position;
            List<Character> allCharacters = Character.GetAllCharacters();
            if (allCharacters == null)
            {
                return followers;
            }

            for (int i = 0; i < allCharacters.Count; i++)
            {
                Character candidate = allCharacters[i];
                if (candidate == null || candidate.IsPlayer() || candidate.IsDead())
                {
                    continue;
                }

                Tameable tameable = candidate.GetComponent<Tameable>();
                if (tameable == null || !tameable.IsTamed() || !IsFollowingPlayer(tameable, player))
                {
                    continue;
                }

                // Only followers close to the player are taken through the portal.
                if (Vector3.Distance(origin, candidate.transform.position) > PortalFollowerRange)
                {
                    continue;
                }

                followers.Add(tameable);
            }

            return followers;
        }

        /// <summary>
        /// Resolves the exit point of the portal linked to this one. It reads the portal's ZDO,
        /// follows its connection ID to the destination ZDO, and offsets from that ZDO's position
        /// along its facing by the portal's exit distance, plus 1 m up. Any missing piece or
        /// reflection exception returns false.
        /// </summary>
        private static bool TryGetPortalDestination(TeleportWorld portal, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            if (portal == null || PortalNviewField == null || PortalExitDistanceField == null || GetConnectionZdoIdMethod == null || ZDOMan.instance == null)
            {
                return false;
            }

            try
            {
                ZNetView nview = PortalNviewField.GetValue(portal) as ZNetView;
                if (nview == null || !nview.IsValid())
                {
                    return false;
                }

                ZDO portalZdo = nview.GetZDO();
                if (portalZdo == null)
                {
                    return false;
                }

                // GetConnectionZDOID takes a connection type enum; portal links use value 1.
                ParameterInfo[] parameters = GetConnectionZdoIdMethod.GetParameters();
                // The signature is checked before invoking, so an unexpected shape returns false
                // instead of throwing inside Invoke.
                if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum)
                {
                    return false;
                }

                object portalConnection = Enum.ToObject(parameters[0].ParameterType, 1);
                object connectionObject = GetConnectionZdoIdMethod.Invoke(portalZdo, new object[] { portalConnection });
                if (!(connectionObject is ZDOID))
                {
                    return false;
                }

                ZDOID destinationId = (ZDOID)connectionObject;
                ZDO destination = ZDOMan.instance.GetZDO(destinationId);
                if (destination == null)
                {
                    return false;
                }

                Vector3 destinationPosition = destination.GetPosition();
                rotation = destination.GetRotation();
                float distance = Convert.ToSingle(PortalExitDistanceField.GetValue(portal));
                Vector3 forward = rotation * Vector3.forward;

                // Exit point in front of the destination portal; followers are placed around it.
                position = destinationPosition + forward * distance + Vector3.up;
                return true;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.LogWarning("Failed to resolve tame portal destination: " + e.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Lays followers out in a three-wide grid in the portal's frame, where columns 0, 1 and 2
        /// sit at -4, 0 and +4 m sideways. Index 4 is row 1, column 1: 0 m sideways and 8 m forward
        /// of the exit point.
        /// </summary>
        private static Vector3 GetFollowerDestination(Vector3 playerDestination, Quaternion portalRotation, int index)
        {
            Vector3 forward = portalRotation * Vector3.forward;
            Vector3 right = portalRotation * Vector3.right;

            // Rows of three, 4 m apart, starting 4 m ahead of the exit point.
            int column = index % 3;
            int row = index / 3;
            float lateralOffset = (column - 1) * 4f;
            float forwardOffset = 4f + row * 4f;
            return playerDestination + right * lateralOffset + forward * forwardOffset;
        }

        /// <summary>
        /// Moves one tame to the given pose when this peer owns, or can claim, its network object.
        /// It writes the pose to the rigidbody, transform and ZDO together with velocities zeroed,
        /// then syncs, and returns false on any failure.
        /// </summary>
        private static bool TryRelocateFollower(Tameable tameable, Vector3 position, Quaternion rotation)
        {
            if (tameable == null)
            {
                return false;
            }

            ZNetView view = tameable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            try
            {
                // Ownership is requested first, and the IsOwner check that follows decides; if the
                // claim did not take effect, the tame is skipped.
                if (!view.IsOwner() && ClaimOwnershipMethod != null)
                {
                    ClaimOwnershipMethod.Invoke(view, null);
                }

                if (!view.IsOwner())
                {
                    if (_log != null)
                    {
                        _log.LogWarning("Skipped portal transfer for " + tameable.GetHoverName() + " because this peer could not obtain network ownership.");
                    }

                    return false;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    return false;
                }

                // Valheim owns authoritative position through the ZDO; keep transform,
                // rigidbody, and network transform in sync so movement states do not snap back.
                Rigidbody body = tameable.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.position = position;
                    body.rotation = rotation;
                }

                tameable.transform.position = position;
                tameable.transform.rotation = rotation;
                zdo.SetPosition(position);
                zdo.SetRotation(rotation);

                ZSyncTransform syncTransform = tameable.GetComponent<ZSyncTransform>();
                if (syncTransform != null)
                {
                    syncTransform.SyncNow();
                }

                // Pushes the changed transforms to the physics scene immediately instead of at the
                // next simulation step.
                Physics.SyncTransforms();
                return true;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.LogWarning("Failed to transfer tame through portal: " + e);
                }

                return false;
            }
        }

        /// <summary>
        /// Tame command controls.
        /// - Left Ctrl + Follow: single-tame Follow/Stay toggle.
        /// - Left Ctrl + Left Shift + Follow: group Follow with nearby tames.
        /// - Left Ctrl + Left Alt + Follow: group Stay with nearby tames.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
        private static class TameableInteractPatch
        {
            // In Harmony's positional arguments, __0 is the interacting Humanoid, __1 the hold
            // flag and __2 the alternate flag. Returning false skips native Interact and reports
            // success through __result. Only the local player's non-hold interactions, with Left
            // Ctrl down, on a tamed creature that has MonsterAI are taken over. Shift is checked
            // before Alt, so holding Ctrl, Shift and Alt together acts as Follow All.
            private static bool Prefix(Tameable __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
            {
                Player player = __0 as Player;

                if (__instance == null || player == null || player != Player.m_localPlayer || __1)
                {
                    return true;
                }

                // Held interactions remain native.
                if (!LeftControlHeld() || !__instance.IsTamed() || GetMonsterAI(__instance) == null)
                {
                    return true;
                }

                if (LeftShiftHeld())
                {
                    CommandNearbyTames(player, true);
                    __result = true;
                    return false;
                }

                if (LeftAltHeld())
                {
                    CommandNearbyTames(player, false);
                    __result = true;
                    return false;
                }

                // Alternate interactions stay native.
                if (__2)
                {
                    return true;
                }

                // Tameable.Command toggles Follow/Stay through Valheim's normal command routing.
                __instance.Command(player, true);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class TameableHoverPatch
        {
            /// <summary>
            /// The hint offers Stay when the tame already follows the local player and Follow
            /// otherwise, matching what the Ctrl toggle will do. The key name comes from the
            /// binding of the Use action.
            /// </summary>
            private static void Postfix(Tameable __instance, ref string __result)
            {
                if (__instance == null || !__instance.IsTamed() || GetMonsterAI(__instance) == null)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                // Append the command hints to the native hover text.
                string command = player != null && IsFollowingPlayer(__instance, player) ? "Stay" : "Follow";
                string key = ZInput.instance.GetBoundKeyString("Use");
                __result = __result + "\n[<color=yellow><b>Left Ctrl + " + key + "</b></color>] " + command +
                    "\n[<color=yellow><b>Left Ctrl + Left Shift + " + key + "</b></color>] Follow All (" + GroupCommandRange.ToString("0") + "m)" +
                    "\n[<color=yellow><b>Left Ctrl + Left Alt + " + key + "</b></color>] Stay All (" + GroupCommandRange.ToString("0") + "m)";
            }
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration", new Type[] { typeof(float) })]
        private static class TamedRegenerationPatch
        {
            // Takes over BaseAI.UpdateRegeneration for tamed characters that have a Tameable, with
            // __0 as the elapsed time. Returning false skips native regeneration for them in every
            // case. While hungry the timer entry is removed, so healing restarts from zero once
            // the tame is fed.
            private static bool Prefix(BaseAI __instance, float __0)
            {
                if (__instance == null)
                {
                    return true;
                }

                // Tamed creatures replace vanilla regeneration with a heal that only runs while fed.
                Character character = __instance.GetComponent<Character>();
                Tameable tameable = __instance.GetComponent<Tameable>();
                if (character == null || tameable == null || !character.IsTamed())
                {
                    return true;
                }

                // Keyed by Unity instance ID, which identifies each live object within a session.
                int id = character.GetInstanceID();
                if (tameable.IsHungry())
                {
                    TameHealTimers.Remove(id);
                    return false;
                }

                float accumulated;
                TameHealTimers.TryGetValue(id, out accumulated);
                // Negative deltas are clamped to zero so the timer never runs backward.
                accumulated += Mathf.Max(0f, __0);
                if (accumulated < TameHealInterval)
                {
                    TameHealTimers[id] = accumulated;
                    return false;
                }

                // Whole intervals are paid out and the remainder is kept: 2.3 s accumulated pays 2
                // intervals (2% of max health) and carries about 0.3 s forward.
                int intervals = Mathf.FloorToInt(accumulated / TameHealInterval);
                accumulated -= intervals * TameHealInterval;
                TameHealTimers[id] = accumulated;

                // 1% of the tame's maximum health per elapsed interval.
                float amount = character.GetMaxHealth() * TameHealPercent * intervals;
                if (amount > 0f)
                {
                    character.Heal(amount, true);
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) })]
        private static class TamedMonsterAiPatch
        {
            // Carries the tame's original m_aiCannotTargetOthers value from Prefix to Postfix
            // within one UpdateAI call. Applied stays false when Prefix made no change, so Postfix
            // leaves the character alone.
            private struct TamedAiState
            {
                internal bool Applied;
                internal bool OriginalCannotTargetOthers;
            }

            private static void Prefix(MonsterAI __instance, out TamedAiState __state)
            {
                __state = new TamedAiState();

                if (__instance == null)
                {
                    return;
                }

                Character character = __instance.GetComponent<Character>();
                if (character == null || !character.IsTamed())
                {
                    return;
                }

                __state.Applied = true;
                __state.OriginalCannotTargetOthers = character.m_aiCannotTargetOthers;

                // Clearing before the update leaves the AI working only with a target that still
                // targets a tame.
                ClearInvalidTameTarget(__instance);

                // Allow targeting during this update; the original flag is restored afterward.
                character.m_aiCannotTargetOthers = false;
            }

            // Restoring the saved value limits the override to this single UpdateAI call.
            private static void Postfix(MonsterAI __instance, TamedAiState __state)
            {
                if (!__state.Applied || __instance == null)
                {
                    return;
                }

                Character character = __instance.GetComponent<Character>();
                if (character == null)
                {
                    return;
                }

                // Restore original behavioral flag.
                character.m_aiCannotTargetOthers = __state.OriginalCannotTargetOthers;
            }
        }

        /// <summary>
        /// Replaces native BaseAI.FindEnemy for tames so another danger can be chosen before the
        /// currently selected target is processed by idle, attack, or follow behavior.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class TamedFindEnemyPatch
        {
            /// <summary>
            /// For tames, native FindEnemy is skipped and the result is the nearest creature
            /// targeting a tame, or null, so tames do not choose other enemies through this call.
            /// </summary>
            private static bool Prefix(BaseAI __instance, ref Character __result)
            {
                if (__instance == null)
                {
                    return true;
                }

                Character character = GetAiCharacter(__instance);
                if (character == null || !character.IsTamed())
                {
                    return true;
                }

                // Tames only pick the nearest creature that is targeting a tame, evaluated
                // from current BaseAI target state on every call.
                __result = FindDefensiveThreat(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport", new Type[] { typeof(Player) })]
        private static class TeleportWorldPatch
        {
            // Runs after the native teleport has started for the local player.
            private static void Postfix(TeleportWorld __instance, Player __0)
            {
                Player localPlayer = __0;
                // Only the local player's own teleport moves followers, and only once
                // IsTeleporting confirms that it began.
                if (__instance == null || localPlayer == null || localPlayer != Player.m_localPlayer || !localPlayer.IsTeleporting())
                {
                    return;
                }

                List<Tameable> followers = FindNearbyPortalFollowers(localPlayer);
                if (followers.Count == 0)
                {
                    return;
                }

                Vector3 destinationPosition;
                Quaternion destinationRotation;
                if (!TryGetPortalDestination(__instance, out destinationPosition, out destinationRotation))
                {
                    return;
                }

                int transferred = 0;
                for (int i = 0; i < followers.Count; i++)
                {
                    // The slot index is the count of successful moves, so a skipped tame leaves no
                    // gap in the grid; if the second follower fails, the third takes slot 1.
                    Vector3 slotPosition = GetFollowerDestination(destinationPosition, destinationRotation, transferred);
                    if (TryRelocateFollower(followers[i], slotPosition, destinationRotation))
                    {
                        transferred++;
                    }
                }

                if (transferred > 0 && _log != null)
                {
                    _log.LogInfo("Transferred " + transferred + " following tame(s) through portal.");
                }
            }
        }
    }
}
