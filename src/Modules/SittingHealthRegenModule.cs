/*
 * Gives the local player extra healing while sitting, with the rate chosen by status from three
 * synced config entries. Wet or Freezing takes priority over Cold, and Cold takes priority over
 * normal. A postfix on Player.UpdateStats accumulates elapsed time and rate times dt, then heals
 * the summed amount once at least a second has passed. Any frame where the player is not eligible
 * resets both accumulators, discarding partial progress.
 */
using BepInEx.Configuration;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class SittingHealthRegenModule : IQoLModule
    {
        private readonly ConfigFile _config;
        private static ConfigEntry<float> _normalRegen;
        private static ConfigEntry<float> _coldRegen;
        private static ConfigEntry<float> _wetOrFreezingRegen;
        /// <summary>
        /// These are static because the nested patch class is static, and only the local player
        /// feeds them.
        /// </summary>
        private static float _healTickTimer;
        private static float _healAmountAccumulator;
        private Harmony _harmony;

        internal SittingHealthRegenModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name { get { return "Sitting Health Regen"; } }

        public void Initialize()
        {
            // Each of the three rates is limited to 0 to 10 HP per second.
            _normalRegen = _config.BindConfig(
                "Player",
                "Sitting Health Regen - Normal (HP/s)",
                1.0f,
                "Extra health regenerated per second while sitting normally.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 10f));

            _coldRegen = _config.BindConfig(
                "Player",
                "Sitting Health Regen - Cold (HP/s)",
                0.7f,
                "Extra health regenerated per second while sitting with the Cold status.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 10f));

            _wetOrFreezingRegen = _config.BindConfig(
                "Player",
                "Sitting Health Regen - Wet or Freezing (HP/s)",
                0.4f,
                "Extra health regenerated per second while sitting with Wet or Freezing. This harshest tier takes priority.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 10f));

            _harmony = new Harmony("com.taltavia.encounterqol.sittinghealthregen");
            _harmony.PatchAll(typeof(PlayerUpdateStatsPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Clearing the entries makes GetRegenRate return 0 if the postfix still runs after
            // shutdown.
            _normalRegen = null;
            _coldRegen = null;
            _wetOrFreezingRegen = null;
        }

        private static float GetRegenRate(Player player)
        {
            if (player == null || _normalRegen == null || _coldRegen == null || _wetOrFreezingRegen == null)
            {
                return 0f;
            }

            SEMan statusEffects = player.GetSEMan();
            if (statusEffects == null)
            {
                return 0f;
            }

            // Wet or Freezing is checked first, so that tier wins even when Cold is also present.
            if (statusEffects.HaveStatusEffect(SEMan.s_statusEffectWet) ||
                statusEffects.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                return _wetOrFreezingRegen.Value;
            }

            if (statusEffects.HaveStatusEffect(SEMan.s_statusEffectCold))
            {
                return _coldRegen.Value;
            }

            return _normalRegen.Value;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) })]
        private static class PlayerUpdateStatsPatch
        {
            private static void Postfix(Player __instance, float dt)
            {
                // Remote players, a zero or negative dt, death and standing all reset the
                // accumulators, so a new sitting session starts from zero.
                if (__instance == null ||
                    __instance != Player.m_localPlayer ||
                    dt <= 0f ||
                    __instance.IsDead() ||
                    !__instance.IsSitting())
                {
                    _healTickTimer = 0f;
                    _healAmountAccumulator = 0f;
                    return;
                }

                float regenRate = GetRegenRate(__instance);
                // A rate configured to 0 counts as ineligible and clears accumulated progress as
                // well.
                if (regenRate <= 0f)
                {
                    _healTickTimer = 0f;
                    _healAmountAccumulator = 0f;
                    return;
                }

                _healTickTimer += dt;
                // The rate is sampled every frame, so changing tier mid-second mixes rates within
                // a single heal.
                _healAmountAccumulator += regenRate * dt;

                // Example: at rate 1.0 and dt 0.02, it takes about 50 frames to pass one second,
                // and the heal is then roughly 1 HP.
                if (_healTickTimer < 1f)
                {
                    return;
                }

                float healAmount = _healAmountAccumulator;
                _healTickTimer = 0f;
                _healAmountAccumulator = 0f;

                // The whole accumulated amount is applied in one call after both counters are
                // reset.
                __instance.Heal(healAmount, true);
            }
        }
    }
}
