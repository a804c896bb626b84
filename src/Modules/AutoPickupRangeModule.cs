using BepInEx.Configuration;
using EncounterQoL.Core;
using Jotunn.Extensions;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Configurable maximum automatic attraction range for ordinary Valheim drops.
    /// The vanilla radius is 20m and remains the default.
    /// Thrown spears keep their independent protected-recovery range.
    /// </summary>
    internal sealed class AutoPickupRangeModule : IQoLModule
    {
        private readonly ConfigFile _config;
        /// <summary>
        /// Static so the static AllowsAutoPickup can read it. It is null before Initialize and
        /// after Shutdown, and then the 20 m default applies.
        /// </summary>
        private static ConfigEntry<float> _distance;

        internal AutoPickupRangeModule(ConfigFile config)
        {
            _config = config;
        }

        public string Name => "Auto-Pickup Range";

        public void Initialize()
        {
            _distance = _config.BindConfig("Auto-Pickup Range", "Distance (meters, 2-20)", 20f,
                "Maximum automatic pickup distance for ordinary items. Valid range: 2 to 20 meters. " +
                "Protected thrown spears retain their existing independent 20m recovery behavior.",
                false, null, new AcceptableValueRange<float>(2f, 20f));
        }

        public void Shutdown()
        {
            _distance = null;
        }

        /// <summary>
        /// Returning true leaves the drop to vanilla attraction. Null arguments never restrict
        /// pickup.
        /// </summary>
        internal static bool AllowsAutoPickup(Player player, ItemDrop drop)
        {
            if (player == null || drop == null)
                return true;

            // Protected thrown spears are never limited by the ordinary range.
            if (PickupAndSpearModule.IsProtectedSpear(drop))
                return true;

            // At 20m the vanilla behavior is left unchanged.
            float maxDistance = _distance != null ? Mathf.Clamp(_distance.Value, 2f, 20f) : 20f;
            if (maxDistance >= 20f)
                return true;

            // Measure from one meter above the player's position.
            Vector3 source = player.transform.position + Vector3.up;
            Vector3 delta = drop.transform.position - source;
            // Compares squared lengths to avoid a square root. With a 5 m range the limit is 25,
            // so a drop 4.9 m away (24.01) is allowed.
            return delta.sqrMagnitude <= maxDistance * maxDistance;
        }
    }
}
