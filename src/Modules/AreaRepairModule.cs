/*
 * Extends a successful vanilla repair to nearby pieces, and gates repairing and dismantling of
 * boats and carts. Initialize looks up Player.Repair, Player.RemovePiece and three Player and
 * Piece members by reflection, and patches both methods with a prefix, postfix and finalizer only
 * if every lookup succeeded. Each prefix fills a per-call state object that Harmony passes to the
 * matching postfix and finalizer. The prefix may clear a vehicle's crafting station field, and for
 * removal may force m_canBeRemoved to true; the later hooks restore those values, so each change
 * lasts only for that one call. After a repair, the postfix repairs damaged pieces within 20 m
 * that pass the player's removal check.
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
    /// Explicit-input area repair and one-input vehicle maintenance.
    /// Repair range is 20 meters; vehicle dismantling remains one-key.
    /// </summary>
    internal sealed class AreaRepairModule : IQoLModule
    {
        /// <summary>
        /// Radius in meters around the hovered piece that the repair postfix uses when gathering
        /// pieces to repair.
        /// </summary>
        private const float RepairRadius = 20f;

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Reflected handles shared by the static patch methods. They stay null if Initialize could
        /// not find them, and the helpers test them before use.
        /// </summary>
        private static MethodInfo _checkCanRemovePiece;
        private static FieldInfo _craftingStationField;
        private static FieldInfo _canBeRemovedField;

        internal AreaRepairModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Area Repair & Vehicle Maintenance";

        public void Initialize()
        {
            _checkCanRemovePiece = AccessTools.Method(typeof(Player), "CheckCanRemovePiece", new Type[] { typeof(Piece) });
            _craftingStationField = AccessTools.Field(typeof(Piece), "m_craftingStation");
            _canBeRemovedField = AccessTools.Field(typeof(Piece), "m_canBeRemoved");

            MethodInfo playerRepair = AccessTools.Method(typeof(Player), "Repair", new Type[] { typeof(ItemDrop.ItemData), typeof(Piece) });
            MethodInfo playerRepairPrefix = AccessTools.Method(typeof(AreaRepairModule), nameof(PlayerRepairPrefix));
            MethodInfo playerRepairPostfix = AccessTools.Method(typeof(AreaRepairModule), nameof(PlayerRepairPostfix));
            MethodInfo playerRepairFinalizer = AccessTools.Method(typeof(AreaRepairModule), nameof(PlayerRepairFinalizer));

            MethodInfo playerRemove = AccessTools.Method(typeof(Player), "RemovePiece", Type.EmptyTypes);
            MethodInfo playerRemovePrefix = AccessTools.Method(typeof(AreaRepairModule), nameof(PlayerRemovePiecePrefix));
            MethodInfo playerRemovePostfix = AccessTools.Method(typeof(AreaRepairModule), nameof(PlayerRemovePiecePostfix));
            MethodInfo playerRemoveFinalizer = AccessTools.Method(typeof(AreaRepairModule), nameof(PlayerRemovePieceFinalizer));

            // If any member is missing, neither method is patched, rather than only some of the
            // hooks being installed.
            if (playerRepair == null || playerRepairPrefix == null || playerRepairPostfix == null || playerRepairFinalizer == null ||
                playerRemove == null || playerRemovePrefix == null || playerRemovePostfix == null || playerRemoveFinalizer == null ||
                _checkCanRemovePiece == null || _craftingStationField == null || _canBeRemovedField == null)
            {
                _log.LogError("Area Repair could not locate the required Valheim repair methods or fields.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.arearepair");
            _harmony.Patch(playerRepair,
                prefix: new HarmonyMethod(playerRepairPrefix),
                postfix: new HarmonyMethod(playerRepairPostfix),
                finalizer: new HarmonyMethod(playerRepairFinalizer));
            _harmony.Patch(playerRemove,
                prefix: new HarmonyMethod(playerRemovePrefix),
                postfix: new HarmonyMethod(playerRemovePostfix),
                finalizer: new HarmonyMethod(playerRemoveFinalizer));

            _log.LogInfo("Area Repair & Vehicle Maintenance initialized. Repair radius: 20 m.");
        }

        /// <summary>
        /// Runs before Player.Repair, for the local player only. If a vehicle's container holds
        /// items, the repair is blocked: the prefix shows a message and returns false, which skips
        /// the original. For an empty vehicle, the crafting station field is cleared and recorded
        /// in __state so the postfix or finalizer can put it back.
        /// </summary>
        private static bool PlayerRepairPrefix(Player __instance, out RepairPatchState __state)
        {
            __state = new RepairPatchState();
            // Calls for other players, non-vehicle pieces and vehicles without an inventory run
            // the vanilla logic with an empty state.
            if (__instance == null || __instance != Player.m_localPlayer)
                return true;

            Piece hoveredPiece = __instance.GetHoveringPiece();
            if (!TryGetVehicleContainer(hoveredPiece, out Container container))
                return true;

            Inventory inventory = container.GetInventory();
            if (inventory == null)
                return true;

            if (inventory.NrOfItems() > 0)
            {
                string vehicleName = IsBoat(hoveredPiece) ? "Boat" : "Cart";
                __instance.Message(MessageHud.MessageType.Center, $"{vehicleName} must be empty to repair.");
                return false;
            }

            TemporarilyRemoveStationRequirement(hoveredPiece, __state);
            return true;
        }

        private static void PlayerRepairPostfix(Player __instance, Piece __1, RepairPatchState __state)
        {
            // Restoring happens first, so the station field is back before the area pass runs. The
            // call does nothing when the prefix changed nothing.
            RestoreStationRequirement(__state);

            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            Piece hovered = __instance.GetHoveringPiece();
            if (hovered == null)
                return;

            WearNTear origin = hovered.GetComponent<WearNTear>();
            if (origin == null)
                origin = hovered.GetComponentInParent<WearNTear>();

            // The area pass only follows a repair that just happened on the hovered piece:
            // m_lastRepair must be within 0.25 s of now. For example, a repair at 10.00 s checked
            // at 10.10 s gives 0.10, which passes; a blocked repair leaves an older time, so the
            // method stops.
            if (origin == null || Time.time - origin.m_lastRepair > 0.25f)
                return;

            List<Piece> nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(hovered.transform.position, RepairRadius, nearby);

            // Several pieces can resolve to one WearNTear through GetComponentInParent; the set
            // makes sure each such component is repaired at most once.
            HashSet<WearNTear> repairedOrigins = new HashSet<WearNTear>();
            foreach (Piece piece in nearby)
            {
                if (piece == null || piece == hovered)
                    continue;

                // Pieces whose creator id is zero are skipped.
                if (piece.GetCreator() == 0L)
                    continue;

                // The player's own removal permission check is the test for whether each piece may
                // be repaired.
                if (!CanRepair(__instance, piece))
                    continue;

                WearNTear damageOrigin = piece.GetComponent<WearNTear>();
                if (damageOrigin == null)
                    damageOrigin = piece.GetComponentInParent<WearNTear>();

                // Add returns false for a component already handled. Components already at full
                // health are left alone.
                if (damageOrigin == null || !repairedOrigins.Add(damageOrigin) || damageOrigin.GetHealthPercentage() >= 1f)
                    continue;

                damageOrigin.Repair();
            }
        }

        /// <summary>
        /// Harmony runs the finalizer even if Repair throws. A second restore after the postfix
        /// writes nothing, because the first restore cleared Changed. Returning __exception lets
        /// any exception propagate unchanged.
        /// </summary>
        private static Exception PlayerRepairFinalizer(Exception __exception, RepairPatchState __state)
        {
            RestoreStationRequirement(__state);
            return __exception;
        }

        /// <summary>
        /// Gates dismantling of boats and carts. Removal is refused when the vehicle has items or
        /// no inventory, when a boat has a player aboard, or when a cart is attached; in those
        /// cases __result is set to false and RemovePiece is skipped. Otherwise the piece's station
        /// and removable fields are relaxed for this call only.
        /// </summary>
        private static bool PlayerRemovePiecePrefix(Player __instance, ref bool __result, out VehicleRemovalPatchState __state)
        {
            __state = new VehicleRemovalPatchState();
            if (__instance == null || __instance != Player.m_localPlayer)
                return true;

            Piece hoveredPiece = __instance.GetHoveringPiece();
            if (!TryGetVehicleContainer(hoveredPiece, out Container container))
                return true;

            Inventory inventory = container.GetInventory();
            // This runs only after a vehicle was found, so a piece without a Ship must be the
            // cart.
            string vehicleName = IsBoat(hoveredPiece) ? "Boat" : "Cart";
            if (inventory == null || inventory.NrOfItems() > 0)
            {
                __instance.Message(MessageHud.MessageType.Center, $"{vehicleName} must be empty to dismantle.");
                __result = false;
                return false;
            }

            Ship ship = FindShip(hoveredPiece);
            if (ship != null && ship.HasPlayerOnboard())
            {
                __instance.Message(MessageHud.MessageType.Center, "Boat cannot be dismantled while a player is aboard.");
                __result = false;
                return false;
            }

            Vagon cart = FindVagon(hoveredPiece);
            if (cart != null && cart.IsAttached())
            {
                __instance.Message(MessageHud.MessageType.Center, "Cart must be detached before dismantling.");
                __result = false;
                return false;
            }

            TemporarilyAllowVehicleRemoval(hoveredPiece, __state);
            return true;
        }

        private static void PlayerRemovePiecePostfix(VehicleRemovalPatchState __state)
        {
            RestoreVehicleRemoval(__state);
        }

        /// <summary>
        /// Restoring in both the postfix and the finalizer keeps the fields correct whether
        /// RemovePiece returns or throws. The second call finds both flags already cleared and
        /// writes nothing.
        /// </summary>
        private static Exception PlayerRemovePieceFinalizer(Exception __exception, VehicleRemovalPatchState __state)
        {
            RestoreVehicleRemoval(__state);
            return __exception;
        }

        /// <summary>
        /// Decides whether the player may repair a piece by invoking the private
        /// CheckCanRemovePiece through reflection. A vehicle qualifies only if its container exists
        /// and is empty, and its station field is cleared around the check in the same way as in
        /// the repair prefix. A non-bool result or any exception counts as false, and the finally
        /// block restores the field on every path.
        /// </summary>
        private static bool CanRepair(Player player, Piece piece)
        {
            if (_checkCanRemovePiece == null || player == null || piece == null)
                return false;

            RepairPatchState state = new RepairPatchState();

            if (TryGetVehicleContainer(piece, out Container container))
            {
                Inventory inventory = container.GetInventory();
                if (inventory == null)
                    return false;

                if (inventory.NrOfItems() > 0)
                    return false;

                TemporarilyRemoveStationRequirement(piece, state);
            }

            try
            {
                object result = _checkCanRemovePiece.Invoke(player, new object[] { piece });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
            finally
            {
                RestoreStationRequirement(state);
            }
        }

        /// <summary>
        /// Searches for a Ship on the piece itself, then on its parents, then on its children,
        /// including inactive ones.
        /// </summary>
        private static Ship FindShip(Piece piece)
        {
            if (piece == null)
                return null;

            Ship ship = piece.GetComponent<Ship>();
            if (ship == null)
                ship = piece.GetComponentInParent<Ship>();
            if (ship == null)
                ship = piece.GetComponentInChildren<Ship>(true);

            return ship;
        }

        /// <summary>
        /// Uses the same search order as FindShip, but for carts.
        /// </summary>
        private static Vagon FindVagon(Piece piece)
        {
            if (piece == null)
                return null;

            Vagon cart = piece.GetComponent<Vagon>();
            if (cart == null)
                cart = piece.GetComponentInParent<Vagon>();
            if (cart == null)
                cart = piece.GetComponentInChildren<Vagon>(true);

            return cart;
        }

        private static bool IsBoat(Piece piece)
        {
            return FindShip(piece) != null;
        }

        /// <summary>
        /// Ships are searched first, so a piece linked to both a ship and a cart is treated as a
        /// boat. The container is taken from the vehicle's children, inactive ones included; a
        /// vehicle without a container returns false.
        /// </summary>
        private static bool TryGetVehicleContainer(Piece piece, out Container container)
        {
            container = null;
            if (piece == null)
                return false;

            Ship ship = piece.GetComponent<Ship>();
            if (ship == null)
                ship = piece.GetComponentInParent<Ship>();
            if (ship == null)
                ship = piece.GetComponentInChildren<Ship>(true);
            if (ship != null)
            {
                container = ship.GetComponentInChildren<Container>(true);
                return container != null;
            }

            Vagon cart = piece.GetComponent<Vagon>();
            if (cart == null)
                cart = piece.GetComponentInParent<Vagon>();
            if (cart == null)
                cart = piece.GetComponentInChildren<Vagon>(true);
            if (cart != null)
            {
                container = cart.GetComponentInChildren<Container>(true);
                return container != null;
            }

            return false;
        }

        /// <summary>
        /// Clears m_craftingStation only when it currently holds a station, recording the piece and
        /// the old value in state. When the field is already null, Changed stays false, so nothing
        /// is restored later.
        /// </summary>
        private static void TemporarilyRemoveStationRequirement(Piece piece, RepairPatchState state)
        {
            if (piece == null || state == null || _craftingStationField == null)
                return;

            try
            {
                CraftingStation station = _craftingStationField.GetValue(piece) as CraftingStation;
                if (station == null)
                    return;

                state.Piece = piece;
                state.OriginalStation = station;
                state.Changed = true;
                _craftingStationField.SetValue(piece, null);
            }
            catch
            {
                // A failed read or write leaves nothing marked for restoring.
                state.Changed = false;
            }
        }

        private static void RestoreStationRequirement(RepairPatchState state)
        {
            if (state == null || !state.Changed || state.Piece == null || _craftingStationField == null)
                return;

            try
            {
                _craftingStationField.SetValue(state.Piece, state.OriginalStation);
            }
            finally
            {
                // Changed is cleared even if SetValue throws, so a later restore call does not try
                // again.
                state.Changed = false;
            }
        }

        /// <summary>
        /// The piece is recorded first, so RestoreVehicleRemoval can undo a partial change. A set
        /// station is cleared, and m_canBeRemoved is forced to true only when it was false; each
        /// change sets its own flag.
        /// </summary>
        private static void TemporarilyAllowVehicleRemoval(Piece piece, VehicleRemovalPatchState state)
        {
            if (piece == null || state == null || _craftingStationField == null || _canBeRemovedField == null)
                return;

            state.Piece = piece;

            try
            {
                CraftingStation station = _craftingStationField.GetValue(piece) as CraftingStation;
                if (station != null)
                {
                    state.OriginalStation = station;
                    state.StationChanged = true;
                    _craftingStationField.SetValue(piece, null);
                }

                object removableValue = _canBeRemovedField.GetValue(piece);
                if (removableValue is bool removable)
                {
                    state.OriginalCanBeRemoved = removable;
                    if (!removable)
                    {
                        state.RemovableChanged = true;
                        _canBeRemovedField.SetValue(piece, true);
                    }
                }
            }
            catch
            {
                // If a reflected write throws partway through, whatever was already changed is put
                // back at once.
                RestoreVehicleRemoval(state);
            }
        }

        private static void RestoreVehicleRemoval(VehicleRemovalPatchState state)
        {
            if (state == null || state.Piece == null)
                return;

            try
            {
                if (state.RemovableChanged && _canBeRemovedField != null)
                    _canBeRemovedField.SetValue(state.Piece, state.OriginalCanBeRemoved);

                if (state.StationChanged && _craftingStationField != null)
                    _craftingStationField.SetValue(state.Piece, state.OriginalStation);
            }
            finally
            {
                // Both flags are cleared on every path, so each change is undone at most once.
                state.RemovableChanged = false;
                state.StationChanged = false;
            }
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                // UnpatchSelf removes only the patches made under this module's Harmony id.
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        /// <summary>
        /// Per-call state that Harmony passes from the repair prefix to its postfix and finalizer;
        /// CanRepair also builds one locally.
        /// </summary>
        private sealed class RepairPatchState
        {
            internal Piece Piece;
            internal CraftingStation OriginalStation;
            internal bool Changed;
        }

        /// <summary>
        /// Per-call state for RemovePiece. Each flag records which field was changed and needs
        /// restoring.
        /// </summary>
        private sealed class VehicleRemovalPatchState
        {
            internal Piece Piece;
            internal CraftingStation OriginalStation;
            internal bool StationChanged;
            internal bool OriginalCanBeRemoved;
            internal bool RemovableChanged;
        }
    }
}
