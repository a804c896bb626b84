using EncounterQoL.Core;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Halves fall damage for the local player.
    ///
    /// Patches <see cref="Character.Damage"/> with a Prefix that scales the
    /// incoming HitData's damage by 0.5 only when:
    ///   - the target is the local player instance, AND
    ///   - the hit's HitType is <see cref="HitData.HitType.Fall"/>.
    ///
    /// Non-fall damage passes through unchanged.
    /// </summary>
    internal sealed class HalfFallDamageModule : IQoLModule
    {
        private Harmony _harmony;

        public string Name => "Half Fall Damage";

        public void Initialize()
        {
            _harmony = new Harmony("com.taltavia.encounterqol.halffalldamage");
            // PatchAll with the nested type applies only that class's HarmonyPatch attribute.
            _harmony.PatchAll(typeof(CharacterDamagePatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
        private static class CharacterDamagePatch
        {
            /// <summary>
            /// __0 binds the first argument by position. The prefix returns void, so the original
            /// always runs with the adjusted hit.
            /// </summary>
            private static void Prefix(Character __instance, HitData __0)
            {
                // HitData is a class, so scaling its damage in place affects the original hit.
                HitData hit = __0;
                Player player = Player.m_localPlayer;
                // Only the local player is affected. Each client halves its own falls, and other
                // characters take full damage.
                if (__instance == null || __instance != player || hit == null)
                {
                    return;
                }

                if (hit.m_hitType != HitData.HitType.Fall)
                {
                    return;
                }

                // Only the m_damage field of m_damage is halved, e.g. 40 becomes 20. The other
                // damage fields are unchanged.
                hit.m_damage.m_damage *= 0.5f;
            }
        }
    }
}
