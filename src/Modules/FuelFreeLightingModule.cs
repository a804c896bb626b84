/*
 * Decides for each fireplace whether it uses fuel and whether it can be turned off. A postfix on
 * Awake and a prefix on every UpdateFireplace apply that decision again. A built piece without a
 * smoke spawner counts as a dedicated light: it gets infinite fuel, cannot be turned off, and is
 * set back to on in its ZDO by the owning client. A built piece with a smoke spawner gets infinite
 * fuel only while the config entry is true. Each fireplace's first-seen infinite-fuel and
 * can-turn-off values are kept in a weak table. The policy is always computed from those values,
 * never from values it has already overwritten.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Never consumes fuel from dedicated torches and wall/floor stands. Functional fires with
    /// smoke, such as hearths and campfires, are controlled by the setting below.
    /// </summary>
    internal sealed class FuelFreeLightingModule : IQoLModule
    {
        /// <summary>
        /// Static copy of the entry for the static patch methods. It is null before Initialize and
        /// after Shutdown, and null reads as disabled.
        /// </summary>
        private static ConfigEntry<bool> s_fuelFreeCampfires;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal ConfigEntry<bool> FuelFreeCampfires { get; private set; }

        internal FuelFreeLightingModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name => "Fuel-Free Lighting";

        public void Initialize()
        {
            // Bound as a synced entry through Jotunn's BindConfig. Its default of false means only
            // dedicated lights are fuel-free unless it is changed.
            FuelFreeCampfires = _config.BindConfig(
                "Lighting",
                "Fuel-Free Campfires",
                false,
                "When enabled, player-built campfires, hearths, bonfires, and similar smoke-producing fires do not consume fuel. Dedicated lights are always fuel-free.",
                synced: true);
            s_fuelFreeCampfires = FuelFreeCampfires;

            var awake = AccessTools.Method(typeof(Fireplace), "Awake");
            var awakePostfix = AccessTools.Method(typeof(FuelFreeLightingModule), nameof(FireplaceAwakePostfix));
            var updateFireplace = AccessTools.Method(typeof(Fireplace), "UpdateFireplace");
            var updateFireplacePrefix = AccessTools.Method(typeof(FuelFreeLightingModule), nameof(UpdateFireplacePrefix));
            // If any method is missing, nothing is patched, although the config entry stays bound.
            if (awake == null || awakePostfix == null || updateFireplace == null || updateFireplacePrefix == null)
            {
                _log.LogError("Fuel-Free Lighting could not locate required Fireplace methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.fuelfreelighting");
            _harmony.Patch(awake, postfix: new HarmonyMethod(awakePostfix));
            _harmony.Patch(updateFireplace, prefix: new HarmonyMethod(updateFireplacePrefix));
            _log.LogInfo("Fuel-Free Lighting initialized. Dedicated player-built lights use no fuel. Fuel-Free Campfires default: "
                + FuelFreeCampfires.Value + ".");
        }

        private static void FireplaceAwakePostfix(Fireplace __instance)
        {
            ApplyPolicy(__instance);
        }

        /// <summary>
        /// Because this runs before every update, a config change takes effect on the next update
        /// without recreating fireplaces.
        /// </summary>
        private static void UpdateFireplacePrefix(Fireplace __instance)
        {
            // Assert the chosen policy before each fireplace update.
            ApplyPolicy(__instance);
        }

        private static void ApplyPolicy(Fireplace fireplace)
        {
            if (fireplace == null)
            {
                return;
            }

            OriginalState state = GetOriginalState(fireplace);
            bool dedicatedLight = IsDedicatedLight(fireplace);
            bool functionalFire = IsFunctionalFire(fireplace);
            bool campfiresEnabled = functionalFire && s_fuelFreeCampfires != null && s_fuelFreeCampfires.Value;

            // Built from the cached values rather than the current fields, so turning the setting
            // off restores the first-seen behaviour. For example, a campfire first seen with
            // finite fuel becomes finite again.
            fireplace.m_infiniteFuel = state.InfiniteFuel || dedicatedLight || campfiresEnabled;
            // Dedicated lights can never be turned off. Every other fireplace keeps its first-seen
            // switch setting.
            fireplace.m_canTurnOff = !dedicatedLight && state.CanTurnOff;

            if (dedicatedLight)
            {
                EnsureOn(fireplace);
            }
        }

        private static OriginalState GetOriginalState(Fireplace fireplace)
        {
            OriginalState state;
            // The first call for a fireplace records its values before this module changes them,
            // and later calls reuse that record. That first call is normally the Awake postfix.
            if (OriginalStates.TryGetValue(fireplace, out state))
            {
                return state;
            }

            state = new OriginalState(fireplace.m_infiniteFuel, fireplace.m_canTurnOff);
            OriginalStates.Add(fireplace, state);
            return state;
        }

        private static bool IsDedicatedLight(Fireplace fireplace)
        {
            // m_piece marks a built piece. The two tests exclude each other, and a fireplace
            // without a piece is neither.
            return fireplace.m_piece != null && fireplace.m_smokeSpawner == null;
        }

        private static bool IsFunctionalFire(Fireplace fireplace)
        {
            return fireplace.m_piece != null && fireplace.m_smokeSpawner != null;
        }

        private static void EnsureOn(Fireplace fireplace)
        {
            // Only the owner of a valid network view writes the state.
            if (fireplace.m_nview == null || !fireplace.m_nview.IsValid() || !fireplace.m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = fireplace.m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // State 1 counts as on and is also the default when unset. Only a different value is
            // overwritten, so a light that is already on causes no write.
            if (zdo.GetInt(ZDOVars.s_state, 1) == 1)
            {
                return;
            }

            zdo.Set(ZDOVars.s_state, 1, false);
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // After this, ApplyPolicy reads the campfire setting as off.
            s_fuelFreeCampfires = null;
        }

        /// <summary>
        /// Keys are held weakly, so an entry lives only as long as its Fireplace object is
        /// reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<Fireplace, OriginalState> OriginalStates
            = new ConditionalWeakTable<Fireplace, OriginalState>();

        private sealed class OriginalState
        {
            internal readonly bool InfiniteFuel;
            internal readonly bool CanTurnOff;

            internal OriginalState(bool infiniteFuel, bool canTurnOff)
            {
                InfiniteFuel = infiniteFuel;
                CanTurnOff = canTurnOff;
            }
        }
    }
}
