/*
 * Gives the local player a chance to get back one arrow when a bow shot hits something other than
 * water. A postfix on Projectile.Setup records each qualifying shot in a weak table keyed by the
 * projectile. A prefix on Projectile.OnHit looks up that record, marks it checked and rolls the
 * chance once. Records last only as long as their projectile, and Shutdown replaces the whole
 * table.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Arrow Recovery - automatic QoL module.
    ///
    /// Each bow arrow fired by the local player rolls a 25% recovery chance once, when it
    /// collides with a target. A recovered arrow is added back to the player's inventory.
    /// Water hits do not qualify.
    /// </summary>
    internal sealed class ArrowRecoveryModule : IQoLModule
    {
        private const float RecoveryChance = 0.25f;
        /// <summary>
        /// Tries m_equipped, then m_equiped. If neither exists the field is null and the equipped
        /// flag of recovered items is left untouched.
        /// </summary>
        private static readonly FieldInfo EquippedField =
            AccessTools.Field(typeof(ItemDrop.ItemData), "m_equipped") ??
            AccessTools.Field(typeof(ItemDrop.ItemData), "m_equiped");

        /// <summary>
        /// Record kept for each projectile. Checked makes later hits by the same projectile do
        /// nothing.
        /// </summary>
        private sealed class ArrowFlight
        {
            internal Player Owner;
            internal ItemDrop.ItemData Arrow;
            internal bool Checked;
        }

        // Patches are static; transient native objects must not be leaked.
        private static ConditionalWeakTable<Projectile, ArrowFlight> _flights =
            new ConditionalWeakTable<Projectile, ArrowFlight>();

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal ArrowRecoveryModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Arrow Recovery";

        public void Initialize()
        {
            MethodInfo setup = AccessTools.Method(typeof(Projectile), "Setup");
            MethodInfo onHit = AccessTools.Method(typeof(Projectile), "OnHit");
            MethodInfo setupPatch = AccessTools.Method(typeof(ArrowRecoveryModule),
                                                       nameof(ProjectileSetupPostfix));
            MethodInfo hitPatch = AccessTools.Method(typeof(ArrowRecoveryModule),
                                                     nameof(ProjectileHitPrefix));

            if (setup == null || onHit == null || setupPatch == null || hitPatch == null)
            {
                _log.LogError("Arrow Recovery could not locate Valheim's projectile methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.arrowrecovery");
            _harmony.Patch(setup, postfix: new HarmonyMethod(setupPatch));
            _harmony.Patch(onHit, prefix: new HarmonyMethod(hitPatch));
            _log.LogInfo("Arrow Recovery initialized. 25% chance on target hit. Always active.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // A fresh table means no record from before shutdown survives a later reinitialize.
            _flights = new ConditionalWeakTable<Projectile, ArrowFlight>();
        }

        /// <summary>
        /// Records only bow shots by the local player that fire ammo with a drop prefab.
        /// </summary>
        private static void ProjectileSetupPostfix(Projectile __instance, Character owner,
                                                   ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            Player player = owner as Player;
            if (__instance == null || player == null || player != Player.m_localPlayer ||
                item == null || item.m_shared == null || ammo == null ||
                ammo.m_shared == null || ammo.m_dropPrefab == null)
            {
                return;
            }

            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow ||
                ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
            {
                return;
            }

            // The record keeps a clone of the ammo with a stack of 1, not the stack the player
            // holds.
            ItemDrop.ItemData arrow = ammo.Clone();
            arrow.m_stack = 1;
            // ConditionalWeakTable.Add throws if the key already exists, so any old entry for this
            // projectile is removed first.
            _flights.Remove(__instance);
            _flights.Add(__instance, new ArrowFlight
            {
                Owner = player,
                Arrow = arrow,
                Checked = false
            });
        }

        private static void ProjectileHitPrefix(Projectile __instance, Collider collider, bool water)
        {
            if (__instance == null || collider == null || water ||
                !_flights.TryGetValue(__instance, out ArrowFlight flight) || flight.Checked)
            {
                return;
            }

            // Checked is set before the remaining checks, so a projectile that fails them never
            // rolls again.
            flight.Checked = true;
            if (flight.Owner == null || flight.Owner != Player.m_localPlayer || flight.Arrow == null)
                return;

            // Only the locally fired projectile object recovers its single arrow.
            if (__instance.m_nview != null && __instance.m_nview.IsValid() &&
                !__instance.m_nview.IsOwner())
            {
                return;
            }

            // Random.value lies in [0,1], and values at or above 0.25 skip recovery. For example,
            // 0.31 loses the arrow and 0.12 returns it, which gives a 25% chance.
            if (UnityEngine.Random.value >= RecoveryChance)
                return;

            // The owner is cast to Humanoid to reach GetInventory.
            Inventory targetInventory = ((Humanoid)flight.Owner).GetInventory();
            if (targetInventory == null)
                return;

            // Add exactly one unequipped copy of the fired ammunition.
            ItemDrop.ItemData recovered = flight.Arrow.Clone();
            recovered.m_stack = 1;
            if (EquippedField != null)
                EquippedField.SetValue(recovered, false);
            targetInventory.AddItem(recovered);
        }
    }
}
