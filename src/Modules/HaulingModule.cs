/*
 * Adds a custom Hauling skill that raises maximum carry weight and trains by walking while heavily
 * loaded. Initialize registers the skill through Jotunn's SkillManager and adds postfixes to
 * Player.GetMaxCarryWeight, Humanoid.EquipItem and Player.Update. Equipping the item whose drop
 * prefab is named BeltStrength adds a unique key to the local player. After that, the skill level
 * feeds the carry bonus, and movement during Update can raise it. The registered skill type, the
 * last horizontal position and the distance accumulator are static state shared by the postfixes
 * and cleared on shutdown.
 */
using System;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class HaulingModule : IQoLModule
    {
        internal const string UnlockKey = "EncounterQoL_HaulingUnlocked";

        private const string SkillIdentifier = "EncounterQoL_Hauling";
        private const float BaseCarryWeight = 450f;
        private const float CarryWeightPerLevel = 25f;
        /// <summary>
        /// How close to the carry limit, in weight units, the load must be for walking to train the
        /// skill.
        /// </summary>
        private const float TrainingWeightWindow = 50f;
        /// <summary>
        /// Horizontal metres of qualifying movement needed for each skill raise.
        /// </summary>
        private const float TrainingDistance = 25f;
        /// <summary>
        /// A single-frame step longer than this is treated as a jump in position, not as walking.
        /// </summary>
        private const float MaximumSingleMovement = 12f;

        private readonly ManualLogSource _log;

        private HarmonyLib.Harmony _harmony;
        private static ManualLogSource _staticLog;
        /// <summary>
        /// Stays None until registration succeeds; every postfix checks it, so a failed
        /// registration turns off the per-level bonus and training.
        /// </summary>
        private static Skills.SkillType _haulingSkill = Skills.SkillType.None;
        private static Vector3 _lastPosition;
        private static bool _haveLastPosition;
        private static float _distanceAccumulator;

        internal HaulingModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Hauling";

        internal static Skills.SkillType SkillType => _haulingSkill;

        /// <summary>
        /// The unique key added in EquipItemPostfix is the only unlock condition.
        /// </summary>
        internal static bool IsUnlocked(Player player)
        {
            return player != null && player.HaveUniqueKey(UnlockKey);
        }

        public void Initialize()
        {
            _staticLog = _log;

            var definition = new SkillConfig
            {
                Identifier = SkillIdentifier,
                Name = "Hauling",
                Description = "Increases maximum carry weight by 25 per level.",
                IncreaseStep = 1.0f
            };

            _haulingSkill = SkillManager.Instance.AddSkill(definition);
            // Returning here leaves nothing patched.
            if (_haulingSkill == Skills.SkillType.None)
            {
                _log.LogError("Hauling failed to register its custom skill.");
                return;
            }

            var maxCarryWeight = AccessTools.Method(typeof(Player), nameof(Player.GetMaxCarryWeight));
            var maxCarryWeightPostfix = AccessTools.Method(
                typeof(HaulingModule),
                nameof(GetMaxCarryWeightPostfix));
            // The parameter list selects the EquipItem(ItemData, bool) overload, which the
            // postfix's parameters mirror.
            var equipItem = AccessTools.Method(
                typeof(Humanoid),
                nameof(Humanoid.EquipItem),
                new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            var equipItemPostfix = AccessTools.Method(
                typeof(HaulingModule),
                nameof(EquipItemPostfix));
            var playerUpdate = AccessTools.Method(typeof(Player), "Update");
            var playerUpdatePostfix = AccessTools.Method(
                typeof(HaulingModule),
                nameof(PlayerUpdatePostfix));

            if (maxCarryWeight == null || maxCarryWeightPostfix == null
                || equipItem == null || equipItemPostfix == null
                || playerUpdate == null || playerUpdatePostfix == null)
            {
                _log.LogError("Hauling could not locate required Valheim methods.");
                return;
            }

            _harmony = new HarmonyLib.Harmony("com.taltavia.encounterqol.hauling");
            _harmony.Patch(maxCarryWeight, postfix: new HarmonyLib.HarmonyMethod(maxCarryWeightPostfix));
            _harmony.Patch(equipItem, postfix: new HarmonyLib.HarmonyMethod(equipItemPostfix));
            _harmony.Patch(playerUpdate, postfix: new HarmonyLib.HarmonyMethod(playerUpdatePostfix));
            _log.LogInfo("Hauling initialized. Base carry weight 450; +25 per Hauling level; unlocks after equipping Megingjord.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _haulingSkill = Skills.SkillType.None;
            ResetMovementTracking();
            _staticLog = null;
        }

        private static void GetMaxCarryWeightPostfix(Player __instance, ref float __result)
        {
            if (__instance == null)
            {
                return;
            }

            // Both additions scale by Game.m_carryWeightRate. Example: at rate 1 with Hauling
            // level 10, the result grows by 150 + 10 × 25 = 400.
            var carryRate = Game.m_carryWeightRate;
            var hauling = 0f;
            // The level stays 0 when locked, so locked players still get the flat 150 term but no
            // per-level bonus.
            if (_haulingSkill != Skills.SkillType.None && IsUnlocked(__instance))
            {
                hauling = __instance.GetSkillLevel(_haulingSkill);
            }

            // Character already includes its base carry weight. Add only the
            // remainder needed to bring total base capacity to Hauling's 450.
            __result += 150f * carryRate;
            __result += hauling * CarryWeightPerLevel * carryRate;
        }

        private static void EquipItemPostfix(
            Humanoid __instance,
            ItemDrop.ItemData item,
            bool triggerEquipEffects,
            bool __result)
        {
            // Only successful equips count; __result is EquipItem's return value.
            if (!__result || item == null)
            {
                return;
            }

            var player = __instance as Player;
            // Only the local player can unlock, and only once; players already unlocked skip the
            // prefab lookup.
            if (player == null || player != Player.m_localPlayer || IsUnlocked(player))
            {
                return;
            }

            var prefabName = GetItemPrefabName(item);
            // Matched by the drop prefab's name with ordinal comparison, not by the localized item
            // name.
            if (!string.Equals(prefabName, "BeltStrength", StringComparison.Ordinal))
            {
                return;
            }

            player.AddUniqueKey(UnlockKey);
            // Training measurement starts fresh from the next Update.
            ResetMovementTracking();
            _staticLog?.LogInfo("Hauling permanently unlocked after equipping Megingjord.");

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Hauling unlocked",
                    0,
                    null,
                    false,
                    true);
            }
        }

        private static void PlayerUpdatePostfix(Player __instance)
        {
            // Any frame that cannot train clears tracking, so distance never carries across a gap
            // in eligibility.
            if (__instance == null
                || __instance != Player.m_localPlayer
                || _haulingSkill == Skills.SkillType.None
                || !IsUnlocked(__instance))
            {
                ResetMovementTracking();
                return;
            }

            if (!CanTrain(__instance))
            {
                ResetMovementTracking();
                return;
            }

            var currentPosition = __instance.transform.position;
            // Height is dropped so climbing or falling does not count; only horizontal distance
            // trains.
            currentPosition.y = 0.0f;

            // The first eligible frame only records a starting point.
            if (!_haveLastPosition)
            {
                _lastPosition = currentPosition;
                _haveLastPosition = true;
                return;
            }

            var movement = Vector3.Distance(_lastPosition, currentPosition);
            _lastPosition = currentPosition;
            // Jitter under 1 mm is ignored, but the stored position has already been updated.
            if (movement <= 0.001f)
            {
                return;
            }

            // Ignore teleports, portals, loading jumps, and other discontinuities.
            if (movement > MaximumSingleMovement)
            {
                // A jump also throws away partial progress toward the next raise.
                _distanceAccumulator = 0.0f;
                return;
            }

            _distanceAccumulator += movement;
            // The loop handles several thresholds at once and keeps the remainder: 24 m stored
            // plus a 3 m step gives 27, one raise, and 2 m carried over.
            while (_distanceAccumulator >= TrainingDistance)
            {
                __instance.RaiseSkill(_haulingSkill, 1.0f);
                _distanceAccumulator -= TrainingDistance;
            }
        }

        private static bool CanTrain(Player player)
        {
            // No training while swimming, riding, attached to a ship or steering one.
            if (player.IsSwimming()
                || player.IsRiding()
                || player.IsAttachedToShip()
                || player.GetControlledShip() != null)
            {
                return false;
            }

            var maxCarryWeight = player.GetMaxCarryWeight();
            var totalWeight = player.GetInventory().GetTotalWeight();
            if (totalWeight > maxCarryWeight)
            {
                return false;
            }

            // Example: with a maximum of 500, training happens when total weight is from 450 to
            // 500 inclusive, but not at 449 or 501. The maximum already includes the Hauling bonus
            // from the postfix above, so the window moves up as the skill grows.
            return totalWeight >= maxCarryWeight - TrainingWeightWindow;
        }

        private static string GetItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }

            return string.Empty;
        }

        private static void ResetMovementTracking()
        {
            _haveLastPosition = false;
            _lastPosition = Vector3.zero;
            _distanceAccumulator = 0.0f;
        }
    }
}
