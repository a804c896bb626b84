/*
 * Widens the local player's auto-pickup to a 20-unit radius, gives each contested item to the
 * closest eligible player, and tags spears the local player throws so that only the thrower can
 * pick them up. Harmony prefixes and postfixes on pickup, ownership, drop and inventory methods
 * share state through static fields: _autoPickupPlayer is set only while Player.AutoPickup runs,
 * _activeProtectedPickup and _activeProtectedSlot are set while Humanoid.Pickup takes a tagged
 * spear, and PendingSpears is keyed by a per-throw token. A thrown spear's record is created in
 * Projectile.Setup and linked to its world drop in DropItem. The record is settled either when the
 * spear appears in the inventory or when UpdatePendingReturns forces it back after the delay.
 * Empty-slot searches skip cells awaited by pending spears, and carry-weight checks count their
 * weight. Initialize must run before any of this, and Shutdown unpatches and clears the shared
 * state.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using EncounterQoL.Core;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Runs the normal magnetic pickup path with a 20m radius, then
    /// returns thrown spears, including spears that already landed.
    /// </summary>
    internal sealed class PickupAndSpearModule : IQoLModule
    {
        /// <summary>
        /// Serves as the auto-pickup range, the cutoff for claiming an item, and the distance
        /// beyond which a landed spear is forced back. Every distance is measured from one unit
        /// above the player's position.
        /// </summary>
        internal const float PickupRadius = 20f;
        /// <summary>
        /// Seconds after the throw before a spear out of range is forced back. This applies to live
        /// records and to adopted ones.
        /// </summary>
        private const float SpearReturnDelay = 5f;
        /// <summary>
        /// Used both as the tie window for claimant distances and as slack in the carry-weight
        /// comparison.
        /// </summary>
        private const float DistanceTieTolerance = 0.001f;
        /// <summary>
        /// Minimum size the auto-pickup prefix gives the player's collider buffer.
        /// </summary>
        private const int PickupColliderCapacity = 256;
        /// <summary>
        /// Hotbar cells are x 0 to 7 of row 0.
        /// </summary>
        private const int HotbarSlotCount = 8;

        /// <summary>
        /// Return slots are encoded as one int: 0 to 7 is a hotbar x, 1000 + i is special index i
        /// (0 to 23), and 2000 + y*width + x is a bag cell; -1 means none. For example, bag cell
        /// (3,2) at width 8 encodes as 2000 + 16 + 3 = 2019.
        /// </summary>
        private const int SpecialSlotCodeBase = 1000;
        private const int BagSlotCodeBase = 2000;

        /// <summary>
        /// Keys stored in the item's custom data. A spear counts as protected only when the owner,
        /// slot and token keys are all present and parse (see TryGetProtection). The throw-ticks
        /// key holds UTC ticks as text.
        /// </summary>
        private const string OwnerKey = "EncounterQoL.Spear.Owner";
        private const string SlotKey = "EncounterQoL.Spear.Slot";
        private const string TokenKey = "EncounterQoL.Spear.Token";
        private const string ThrowTicksKey = "EncounterQoL.Spear.ThrowTicks";

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Non-null only during the local player's AutoPickup call. The CanPickup and RequestOwn
        /// prefixes and the FindEmptySlot postfix read it. The previous value travels in __state,
        /// so a nested call restores the outer one.
        /// </summary>
        private static Player _autoPickupPlayer;
        /// <summary>
        /// Non-null while the owner's Humanoid.Pickup of a tagged spear runs. The CanAddItem and
        /// FindEmptySlot prefixes use it to steer placement into the reserved cell.
        /// </summary>
        private static ItemDrop _activeProtectedPickup;
        private static int _activeProtectedSlot = -1;
        /// <summary>
        /// Keyed by token. A record stays until its spear is back in the local inventory, is
        /// dropped by hand, or Shutdown clears the table.
        /// </summary>
        private static readonly Dictionary<string, PendingSpear> PendingSpears = new Dictionary<string, PendingSpear>();
        private static GameObject _runnerObject;
        /// <summary>
        /// Time.time after which the next ground scan for landed spears may run, one scan per
        /// second.
        /// </summary>
        private static float _nextAdoptScan;

        internal PickupAndSpearModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Pickup & Spear Recovery";

        public void Initialize()
        {
            // Each target is resolved by exact parameter types. If any one is missing, the method
            // logs and patches nothing, which leaves the module inactive.
            var autoPickup = AccessTools.Method(typeof(Player), nameof(Player.AutoPickup), new[] { typeof(float) });
            var canPickup = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.CanPickup), new[] { typeof(bool) });
            var requestOwn = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.RequestOwn));
            var setup = AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup), new[]
            {
                typeof(Character), typeof(Vector3), typeof(float), typeof(HitData),
                typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData)
            });
            var dropItem = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.DropItem),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion) });
            var interact = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Interact),
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            var pickup = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Pickup), new[] { typeof(Humanoid) });
            var humanoidPickup = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup),
                new[] { typeof(GameObject), typeof(bool), typeof(bool) });
            var canAddItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.CanAddItem),
                new[] { typeof(ItemDrop.ItemData), typeof(int) });
            var findEmptySlot = AccessTools.Method(typeof(Inventory), nameof(Inventory.FindEmptySlot), new[] { typeof(bool) });
            var onPlayerDrop = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.OnPlayerDrop));

            if (autoPickup == null || canPickup == null || requestOwn == null || setup == null
                || dropItem == null || interact == null || pickup == null || humanoidPickup == null
                || canAddItem == null || findEmptySlot == null || onPlayerDrop == null)
            {
                _log.LogError("Pickup & Spear Recovery could not locate all required Valheim methods.");
                return;
            }

            // Every patch is made under this one Harmony id, so UnpatchSelf in Shutdown removes
            // exactly these.
            _harmony = new Harmony("com.taltavia.encounterqol.pickupspear");
            _harmony.Patch(autoPickup, prefix: PatchMethod(nameof(PlayerAutoPickupPrefix)), postfix: PatchMethod(nameof(PlayerAutoPickupPostfix)));
            _harmony.Patch(canPickup, prefix: PatchMethod(nameof(ItemDropCanPickupPrefix)));
            _harmony.Patch(requestOwn, prefix: PatchMethod(nameof(ItemDropRequestOwnPrefix)));
            _harmony.Patch(setup, postfix: PatchMethod(nameof(ProjectileSetupPostfix)));
            _harmony.Patch(dropItem, postfix: PatchMethod(nameof(ItemDropDropItemPostfix)));
            _harmony.Patch(interact, prefix: PatchMethod(nameof(ItemDropInteractPrefix)));
            _harmony.Patch(pickup, prefix: PatchMethod(nameof(ItemDropPickupPrefix)));
            _harmony.Patch(humanoidPickup, prefix: PatchMethod(nameof(HumanoidPickupPrefix)), postfix: PatchMethod(nameof(HumanoidPickupPostfix)));
            var inventoryCapacityPrefix = PatchMethod(nameof(InventoryCanAddItemPrefix));
            // Priority.First makes this prefix run ahead of other prefixes on CanAddItem, so it
            // can settle the result before they do.
            inventoryCapacityPrefix.priority = Priority.First;
            _harmony.Patch(canAddItem, prefix: inventoryCapacityPrefix);
            var emptySlotPrefix = PatchMethod(nameof(InventoryFindEmptySlotPrefix));
            emptySlotPrefix.priority = Priority.First;
            _harmony.Patch(findEmptySlot, prefix: emptySlotPrefix, postfix: PatchMethod(nameof(InventoryFindEmptySlotPostfix)));
            _harmony.Patch(onPlayerDrop, postfix: PatchMethod(nameof(ItemDropOnPlayerDropPostfix)));
            // The runner object is created once and kept across scene loads.
            CreateRunner();
            _log.LogInfo("Pickup & Spear Recovery initialized: 20m pickup radius, closest-player auto-pickup priority, thrower-only spears, 5s from throw release recovery, auto-loot slot and weight reservation.");
        }

        private static HarmonyMethod PatchMethod(string name)
        {
            // Looks up a private static patch method of this class by name; a misspelled name
            // yields no method.
            return new HarmonyMethod(AccessTools.Method(typeof(PickupAndSpearModule), name));
        }

        public void Shutdown()
        {
            // Shutdown can run more than once, since each step checks for or resets to its empty
            // value.
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            PendingSpears.Clear();
            _autoPickupPlayer = null;
            _activeProtectedPickup = null;
            _activeProtectedSlot = -1;
            _nextAdoptScan = 0f;

            if (_runnerObject != null)
            {
                // Unity's Destroy is deferred to the end of the frame, but the field is cleared
                // immediately either way.
                UnityEngine.Object.Destroy(_runnerObject);
            }

            _runnerObject = null;
        }

        // ------------------------------------------------------------------
        // Client-side auto-pickup expansion
        // ------------------------------------------------------------------

        private static void PlayerAutoPickupPrefix(Player __instance, out Player __state)
        {
            // The outer value is saved in __state before any early return, so the postfix restores
            // it even for non-local players. Only the local player is changed.
            __state = _autoPickupPlayer;

            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            // The range is forced to 20 on every call, replacing whatever value it had.
            __instance.m_autoPickupRange = PickupRadius;

            // The buffer is replaced only when it is missing or shorter than 256, so a larger
            // existing buffer is kept.
            if (__instance.m_colliders == null || __instance.m_colliders.Length < PickupColliderCapacity)
            {
                __instance.m_colliders = new Collider[PickupColliderCapacity];
            }

            // From here until the postfix, CanPickup and RequestOwn calls see this player as the
            // claimant.
            _autoPickupPlayer = __instance;
        }

        private static void PlayerAutoPickupPostfix(Player __state)
        {
            _autoPickupPlayer = __state;
        }

        private static bool ItemDropCanPickupPrefix(ItemDrop __instance, bool autoPickupDelay, ref bool __result)
        {
            // Returning true runs the original method; returning false with __result false blocks
            // the pickup. The checks run in order: spear protection, weight reserved for returning
            // spears, then closest claimant.
            Player player = _autoPickupPlayer;

            // Native manual pickup (autoPickupDelay == false) remains unchanged.
            if (!autoPickupDelay || player == null || __instance == null)
            {
                return true;
            }

            // A tagged spear goes to the original check only for its thrower and is blocked for
            // everyone else. It skips the weight and closest-player tests.
            if (IsProtectedSpear(__instance))
            {
                if (CanPlayerRecover(__instance, player))
                {
                    return true;
                }

                __result = false;
                return false;
            }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory != null && __instance.m_itemData != null)
            {
                // Weight is tested only while spears are pending. For example, with carried 280,
                // item 10, pending 5 and max 300, the sum 295 is within 300.001 and the pickup is
                // allowed. With an item of 20 the sum is 305, so the pickup is blocked and room
                // stays free for the spear.
                float pendingWeight = GetPendingSpearWeight(player);
                if (pendingWeight > 0f
                    && playerInventory.GetTotalWeight() + __instance.m_itemData.GetWeight() + pendingWeight > player.GetMaxCarryWeight() + DistanceTieTolerance)
                {
                    __result = false;
                    return false;
                }
            }

            // Only the closest eligible player reaches the original check.
            if (IsClosestClaimant(player, __instance.transform.position))
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static bool ItemDropRequestOwnPrefix(ItemDrop __instance)
        {
            // Outside auto-pickup nothing changes here. During auto-pickup, a tagged spear may be
            // claimed only by its thrower and any other drop only by the closest player. Returning
            // false skips the ownership request. There is no weight test.
            Player player = _autoPickupPlayer;
            if (player == null || __instance == null)
            {
                return true;
            }

            if (IsProtectedSpear(__instance))
            {
                return CanPlayerRecover(__instance, player);
            }

            return IsClosestClaimant(player, __instance.transform.position);
        }

        private static bool IsClosestClaimant(Player candidate, Vector3 itemPosition)
        {
            if (candidate == null)
            {
                return false;
            }

            // An empty player list lets the candidate through.
            List<Player> allPlayers = Player.GetAllPlayers();
            if (allPlayers == null || allPlayers.Count == 0)
            {
                return true;
            }

            Player closestPlayer = null;
            float closestDistance = float.MaxValue;
            long closestPlayerId = long.MaxValue;

            foreach (Player player in allPlayers)
            {
                // Dead or teleporting players, and players without an inventory, cannot win the
                // claim.
                if (player == null || player.IsDead() || player.IsTeleporting() || player.GetInventory() == null)
                {
                    continue;
                }

                // Players farther than the radius are ignored. So if the candidate itself is
                // beyond 20 units, it loses, and if nobody is in range the result is false.
                float distance = Vector3.Distance(player.transform.position + Vector3.up, itemPosition);
                if (distance > PickupRadius)
                {
                    continue;
                }

                long playerId = player.GetPlayerID();
                // Distances within 0.001 of each other count as equal, and the lower player id
                // wins. For example, 5.0004 against 5.0 is a tie decided by id.
                bool closer = distance < closestDistance - DistanceTieTolerance;
                bool sameDistance = Mathf.Abs(distance - closestDistance) <= DistanceTieTolerance;
                if (closestPlayer == null || closer || (sameDistance && playerId < closestPlayerId))
                {
                    closestPlayer = player;
                    closestDistance = distance;
                    closestPlayerId = playerId;
                }
            }

            // This is a reference comparison against the chosen player.
            return closestPlayer == candidate;
        }

        // ------------------------------------------------------------------
        // Spear recovery metadata and return flow
        // ------------------------------------------------------------------

        private static int CaptureReturnSlot(Player player, ItemDrop.ItemData item)
        {
            // Records where the spear sat at throw time. Row 0 with x below 8 is checked first,
            // then the special index, then bag rows from 1 up to the visible-row count. Anything
            // else gives -1.
            if (player == null || item == null)
            {
                return -1;
            }

            // A hotbar item stores just its x, so cell (2,0) becomes 2.
            if (item.m_gridPos.y == 0 && IsValidHotbarSlot(item.m_gridPos.x))
            {
                return item.m_gridPos.x;
            }

            if (ExtraSlotsModule.TryGetSpecialIndex(player, item, out int specialIndex)
                && specialIndex >= 0
                && specialIndex < 24
                && ExtraSlotsModule.SlotAccepts(specialIndex, item))
            {
                return SpecialSlotCodeBase + specialIndex;
            }

            Inventory inventory = player.GetInventory();
            if (inventory != null
                && item.m_gridPos.x >= 0 && item.m_gridPos.x < inventory.GetWidth()
                && item.m_gridPos.y > 0 && item.m_gridPos.y < ExtraSlotsModule.GetVisibleRows(player))
            {
                // A bag cell at (3,2) with width 8 encodes as 2019.
                return BagSlotCodeBase + item.m_gridPos.y * inventory.GetWidth() + item.m_gridPos.x;
            }

            // With -1, TryGetReturnPosition fails, because -1 - 1000 is negative, and callers fall
            // back to normal placement or a free bag cell.
            return -1;
        }

        private static bool TryGetReturnPosition(Player player, int returnSlot, out Vector2i position)
        {
            // Decodes a slot code back to a grid cell. On any failure the cell is (-1,-1) and the
            // result is false.
            position = new Vector2i(-1, -1);
            if (player == null)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            if (IsValidHotbarSlot(returnSlot))
            {
                position = new Vector2i(returnSlot, 0);
                return true;
            }

            if (returnSlot >= BagSlotCodeBase)
            {
                int bagOffset = returnSlot - BagSlotCodeBase;
                int width = inventory.GetWidth();
                if (width <= 0)
                {
                    return false;
                }

                // The code 2019 at width 8 gives offset 19, which is cell (3,2). The cell is
                // accepted only if its row is at least 1 and below both the visible-row count and
                // the inventory height.
                position = new Vector2i(bagOffset % width, bagOffset / width);
                return position.y > 0 && position.y < ExtraSlotsModule.GetVisibleRows(player) && position.y < inventory.GetHeight();
            }

            // Codes from 8 to 999, from 1024 to 1999, and negative codes all fall outside 0 to 23
            // here and are rejected.
            int specialIndex = returnSlot - SpecialSlotCodeBase;
            if (specialIndex < 0 || specialIndex >= 24)
            {
                return false;
            }

            // EnsureInventoryHeight is called before the special cell is looked up. The returned
            // cell is then bounds-checked against the inventory.
            ExtraSlotsModule.EnsureInventoryHeight(player);
            position = ExtraSlotsModule.GetSpecialPosition(player, inventory, specialIndex);
            return position.x >= 0 && position.x < inventory.GetWidth()
                && position.y >= 0 && position.y < inventory.GetHeight();
        }

        private static bool SamePosition(Vector2i first, Vector2i second)
        {
            return first.x == second.x && first.y == second.y;
        }

        private static void ProjectileSetupPostfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Only the local player's own spear throws are tagged, and only when the projectile
            // carries a spawn item. The tags go on m_spawnItem, the item data that DropItem later
            // receives.
            Player player = owner as Player;
            if (__instance == null || player == null || player != Player.m_localPlayer || !IsSpear(item) || __instance.m_spawnItem == null)
            {
                return;
            }

            int returnSlot = CaptureReturnSlot(player, item);
            // A fresh GUID in "N" form, 32 hex digits, unique to this throw. It links the record,
            // the world drop and the item once it is back in the inventory.
            string token = System.Guid.NewGuid().ToString("N");
            long ownerId = player.GetPlayerID();

            // Clearing first removes throw ticks left from an earlier throw, so WriteMetadata
            // stamps the current time.
            ClearMetadata(__instance.m_spawnItem);
            WriteMetadata(__instance.m_spawnItem, ownerId, returnSlot, token);

            // The template is a clone of the spawn item, used only for its weight while the spear
            // is away.
            PendingSpears[token] = new PendingSpear
            {
                Token = token,
                OwnerId = ownerId,
                HotbarSlot = returnSlot,
                Impacted = false,
                ReturnAt = Time.time + SpearReturnDelay,
                Template = __instance.m_spawnItem.Clone()
            };
        }

        private static void ItemDropDropItemPostfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            // Copies the tags from the dropped item data onto the spawned drop, saves the drop,
            // and marks the matching record as landed with its drop cached.
            if (item == null || __result == null || __result.m_itemData == null)
            {
                return;
            }

            if (!TryGetProtection(item, out long ownerId, out int returnSlot, out string token))
            {
                return;
            }

            WriteMetadata(__result.m_itemData, ownerId, returnSlot, token);
            // WriteMetadata stamps the current time when the key is absent, so copying the
            // original ticks afterwards keeps the real throw time.
            if (item.m_customData != null && item.m_customData.TryGetValue(ThrowTicksKey, out string throwTicks))
            {
                __result.m_itemData.m_customData[ThrowTicksKey] = throwTicks;
            }

            // Save is called so the copied tags are stored with the drop.
            __result.Save();

            if (PendingSpears.TryGetValue(token, out PendingSpear pending))
            {
                pending.Impacted = true;
                pending.WorldDrop = __result;
            }
        }

        internal static bool IsProtectedSpear(ItemDrop drop)
        {
            return TryGetProtection(drop != null ? drop.m_itemData : null, out _, out _, out _);
        }

        /// <summary>
        /// An untagged drop returns true, meaning anyone may recover it. A tagged drop returns true
        /// only for the player whose id matches the owner.
        /// </summary>
        internal static bool CanPlayerRecover(ItemDrop drop, Player player)
        {
            if (!TryGetProtection(drop != null ? drop.m_itemData : null, out long ownerId, out _, out _))
            {
                return true;
            }

            return player != null && player.GetPlayerID() == ownerId;
        }

        private static bool ItemDropInteractPrefix(ItemDrop __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Non-owners are refused interaction with a tagged spear. The message appears only on
            // the first press, not on held repeats.
            if (__instance == null || !IsProtectedSpear(__instance))
            {
                return true;
            }

            Player player = character as Player;
            if (player != null && CanPlayerRecover(__instance, player))
            {
                return true;
            }

            if (!repeat && character != null)
            {
                character.Message(MessageHud.MessageType.Center, "Only the thrower can recover this spear.");
            }

            __result = false;
            return false;
        }

        private static bool ItemDropPickupPrefix(ItemDrop __instance, Humanoid character)
        {
            // This prefix has no __result, so returning false simply skips the original for anyone
            // but the owner.
            if (__instance == null || !IsProtectedSpear(__instance))
            {
                return true;
            }

            Player player = character as Player;
            return player != null && CanPlayerRecover(__instance, player);
        }

        private static bool HumanoidPickupPrefix(Humanoid __instance, GameObject go, ref bool __result, out PickupState __state)
        {
            // The previous active pickup and slot are saved first, so the postfix can restore them
            // whatever path this prefix takes.
            __state = new PickupState
            {
                PreviousDrop = _activeProtectedPickup,
                PreviousSlot = _activeProtectedSlot,
                Protected = false,
                Token = null,
                OwnerId = 0L,
                HotbarSlot = -1
            };

            if (__instance == null || go == null)
            {
                return true;
            }

            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null || !TryGetProtection(drop.m_itemData, out long ownerId, out int returnSlot, out string token))
            {
                return true;
            }

            __state.Protected = true;
            __state.Token = token;
            __state.OwnerId = ownerId;
            __state.HotbarSlot = returnSlot;

            Player player = __instance as Player;
            // Non-players and non-owners are refused outright, and the drop stays in the world.
            if (player == null || player.GetPlayerID() != ownerId)
            {
                __result = false;
                return false;
            }

            // If the remembered cell exists but its occupant cannot be moved because no bag cell
            // is free, the pickup is refused. If there is no remembered cell, the pickup goes
            // ahead with normal placement.
            if (TryGetReturnPosition(player, returnSlot, out Vector2i returnPosition)
                && !PrepareHotbarSlot(player, returnSlot))
            {
                __result = false;
                return false;
            }

            // These fields make the inventory prefixes put this spear into the reserved cell while
            // the original pickup runs.
            _activeProtectedPickup = drop;
            _activeProtectedSlot = returnSlot;
            return true;
        }

        private static void HumanoidPickupPostfix(Humanoid __instance, bool __result, PickupState __state)
        {
            // Resets the fields when no state was captured.
            if (__state == null)
            {
                _activeProtectedPickup = null;
                _activeProtectedSlot = -1;
                return;
            }

            // The fields are restored before anything else, so failed and unprotected pickups
            // leave them as they were.
            _activeProtectedPickup = __state.PreviousDrop;
            _activeProtectedSlot = __state.PreviousSlot;

            if (!__result || !__state.Protected)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player.GetPlayerID() != __state.OwnerId)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            // Finds the picked-up spear by its token, moves it into its remembered cell if needed,
            // strips its tags, and drops its record.
            ItemDrop.ItemData spear = FindInventoryItemByToken(inventory, __state.Token);
            if (spear == null)
            {
                return;
            }

            Vector2i returnPosition;
            bool returnAvailable = TryGetReturnPosition(player, __state.HotbarSlot, out returnPosition);
            // The occupant check is repeated, because the cell may have been filled after the
            // prefix ran.
            if (returnAvailable && !SamePosition(spear.m_gridPos, returnPosition) && PrepareHotbarSlot(player, __state.HotbarSlot))
            {
                // Runs only for a protected spear recovered by its thrower.
                spear.m_gridPos = returnPosition;
            }

            ClearMetadata(spear);
            // Refreshes the inventory after moving the spear and stripping its tags.
            inventory.Changed(false, false);
            PendingSpears.Remove(__state.Token);
        }

        private static bool InventoryCanAddItemPrefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // The result is forced to true only for the same tagged spear (matching token) while
            // the owner's pickup into the local inventory runs and a cell decodes. That way a full
            // inventory does not refuse the spear whose cell PrepareHotbarSlot already emptied.
            if (_activeProtectedPickup == null
                || Player.m_localPlayer == null
                || __instance != Player.m_localPlayer.GetInventory()
                || !SameProtectedToken(item, _activeProtectedPickup.m_itemData))
            {
                return true;
            }

            if (!TryGetReturnPosition(Player.m_localPlayer, _activeProtectedSlot, out _))
            {
                return true;
            }

            __result = true;
            return false;
        }

        private static bool InventoryFindEmptySlotPrefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            // During a protected pickup, every FindEmptySlot call on the local inventory returns
            // the reserved cell. No token is checked here.
            if (_activeProtectedPickup == null
                || Player.m_localPlayer == null
                || __instance != Player.m_localPlayer.GetInventory())
            {
                return true;
            }

            if (!TryGetReturnPosition(Player.m_localPlayer, _activeProtectedSlot, out Vector2i reservedPosition))
            {
                return true;
            }

            __result = reservedPosition;
            return false;
        }

        private static bool IsReservedPosition(Player player, Vector2i position)
        {
            // A cell is reserved when a pending record of this player, whose spear is not yet in
            // the inventory, decodes to it. Negative cells are never reserved.
            if (player == null || position.x < 0 || position.y < 0)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            foreach (PendingSpear pending in PendingSpears.Values)
            {
                if (pending == null || pending.OwnerId != player.GetPlayerID()
                    || FindInventoryItemByToken(inventory, pending.Token) != null)
                {
                    continue;
                }

                if (TryGetReturnPosition(player, pending.HotbarSlot, out Vector2i returnPosition)
                    && SamePosition(returnPosition, position))
                {
                    return true;
                }
            }

            return false;
        }

        private static float GetPendingSpearWeight(Player player)
        {
            // Adds up the template weights of this player's spears that are not yet back. Negative
            // weights count as 0.
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return 0f;
            }

            float totalWeight = 0f;
            long ownerId = player.GetPlayerID();
            foreach (PendingSpear pending in PendingSpears.Values)
            {
                if (pending == null
                    || pending.OwnerId != ownerId
                    || pending.Template == null
                    || FindInventoryItemByToken(inventory, pending.Token) != null)
                {
                    continue;
                }

                totalWeight += Mathf.Max(0f, pending.Template.GetWeight());
            }

            return totalWeight;
        }

        private static void InventoryFindEmptySlotPostfix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            // Runs only during the local player's auto-pickup, outside a protected pickup, and
            // only when the original chose a reserved cell. In that case it picks another cell.
            Player player = _autoPickupPlayer;
            if (player == null || player != Player.m_localPlayer
                || __instance != player.GetInventory()
                || _activeProtectedPickup != null
                || !IsReservedPosition(player, __result))
            {
                return;
            }

            int width = __instance.GetWidth();
            // When a hotbar cell was chosen, the first empty, unreserved hotbar cell is tried
            // before the bag.
            if (__result.y == 0)
            {
                for (int x = 0; x < System.Math.Min(HotbarSlotCount, width); x++)
                {
                    Vector2i candidate = new Vector2i(x, 0);
                    if (__instance.GetItemAt(x, 0) == null && !IsReservedPosition(player, candidate))
                    {
                        __result = candidate;
                        return;
                    }
                }
            }

            int bagRows = System.Math.Min(__instance.GetHeight(), ExtraSlotsModule.GetVisibleRows(player));
            // With 4 bag rows, topFirst scans rows 1, 2, 3 and otherwise rows 3, 2, 1. Row 0 is
            // never scanned in this loop.
            int startY = topFirst ? 1 : bagRows - 1;
            int endExclusive = topFirst ? bagRows : 0;
            int step = topFirst ? 1 : -1;
            for (int y = startY; y != endExclusive; y += step)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector2i candidate = new Vector2i(x, y);
                    if (__instance.GetItemAt(x, y) == null && !IsReservedPosition(player, candidate))
                    {
                        __result = candidate;
                        return;
                    }
                }
            }

            // (-1,-1) signals that no free cell was found.
            __result = new Vector2i(-1, -1);
        }

        private static void ItemDropOnPlayerDropPostfix(ItemDrop __instance)
        {
            // When a player drops a tagged item by hand, its tags are removed, its record is
            // dropped and the drop is saved, so it is no longer protected or returned.
            if (__instance == null || __instance.m_itemData == null)
            {
                return;
            }

            string token = GetToken(__instance.m_itemData);
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            ClearMetadata(__instance.m_itemData);
            PendingSpears.Remove(token);
            __instance.Save();
        }

        // ------------------------------------------------------------------
        // Per-player recovery check
        // ------------------------------------------------------------------

        internal static void UpdatePendingReturns()
        {
            // Handles only the local player and does nothing while they are dead. Spears already
            // in the inventory are finalized. A landed spear that is out of range after its
            // deadline is pulled back.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // The ground scan for landed spears is limited to once per second.
            if (Time.time >= _nextAdoptScan)
            {
                _nextAdoptScan = Time.time + 1f;
                AdoptLandedSpears(player);
            }

            if (PendingSpears.Count == 0)
            {
                return;
            }

            long playerId = player.GetPlayerID();
            // Iterates a copy and removes finished tokens afterwards, because the table cannot
            // change while it is being enumerated.
            List<PendingSpear> snapshot = new List<PendingSpear>(PendingSpears.Values);
            List<string> completed = new List<string>();

            foreach (PendingSpear pending in snapshot)
            {
                if (pending == null || pending.OwnerId != playerId)
                {
                    continue;
                }

                // A spear already in the inventory, by whatever path, only needs to be placed and
                // untagged.
                ItemDrop.ItemData carried = FindInventoryItemByToken(inventory, pending.Token);
                if (carried != null)
                {
                    FinalizeCarriedSpear(player, carried, pending.HotbarSlot);
                    completed.Add(pending.Token);
                    continue;
                }

                // Finding a world drop counts as landed even if the DropItem postfix never marked
                // it.
                ItemDrop worldDrop = ResolveWorldDrop(pending);
                if (worldDrop != null && !pending.Impacted)
                {
                    pending.Impacted = true;
                }

                if (!pending.Impacted || worldDrop == null)
                {
                    continue;
                }

                Vector3 itemPosition = worldDrop.transform.position;
                // A spear inside the radius is left to auto-pickup. For example, a spear thrown at
                // t = 10 has ReturnAt = 15; at t = 16, lying 30 units away, it is forced back.
                if (IsInsidePickupRadius(player, itemPosition) || Time.time < pending.ReturnAt)
                {
                    continue;
                }

                // A failed return keeps the record, so it is retried on a later call.
                if (TryForceReturn(player, pending, worldDrop))
                {
                    completed.Add(pending.Token);
                }
            }

            foreach (string token in completed)
            {
                PendingSpears.Remove(token);
            }
        }

        private static void AdoptLandedSpears(Player player)
        {
            // Registers landed spears tagged for this player that have no record yet, for example
            // after Shutdown cleared the table. Their deadline is rebuilt from the stored throw
            // time.
            if (player == null || ItemDrop.s_instances == null)
            {
                return;
            }

            long playerId = player.GetPlayerID();
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_itemData == null)
                {
                    continue;
                }

                // Load runs only for drops with a valid network view, so that their tags are read
                // before the check.
                if (drop.m_nview != null && drop.m_nview.IsValid())
                {
                    drop.Load();
                }

                if (!TryGetProtection(drop.m_itemData, out long ownerId, out int returnSlot, out string token)
                    || ownerId != playerId
                    || PendingSpears.ContainsKey(token))
                {
                    continue;
                }

                // Adopt a spear already on the ground that belongs to this player.
                PendingSpears[token] = new PendingSpear
                {
                    Token = token,
                    OwnerId = ownerId,
                    HotbarSlot = returnSlot,
                    Impacted = true,
                    ReturnAt = GetAdoptedReturnAt(drop.m_itemData),
                    Template = drop.m_itemData.Clone(),
                    WorldDrop = drop
                };
            }
        }

        private static ItemDrop ResolveWorldDrop(PendingSpear pending)
        {
            // The cached drop is reused only while it still carries the token. Otherwise the
            // instance list is rescanned and the result, possibly null, is cached.
            if (pending == null)
            {
                return null;
            }

            if (pending.WorldDrop != null
                && string.Equals(GetToken(pending.WorldDrop.m_itemData), pending.Token, System.StringComparison.Ordinal))
            {
                return pending.WorldDrop;
            }

            pending.WorldDrop = FindWorldDrop(pending.Token);
            return pending.WorldDrop;
        }

        private static bool TryForceReturn(Player player, PendingSpear pending, ItemDrop worldDrop)
        {
            if (player == null || pending == null || worldDrop == null || worldDrop.m_itemData == null)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            // Without ownership of the drop's network object, ownership is requested and the
            // method returns false, so the next update retries.
            if (worldDrop.m_nview != null && worldDrop.m_nview.IsValid() && !worldDrop.m_nview.IsOwner())
            {
                worldDrop.RequestOwn();
                return false;
            }

            Vector2i returnPosition;
            // The remembered cell is used after moving its occupant aside. Without a remembered
            // cell, the first free, unreserved main-bag cell is used. If neither is available, the
            // spear stays on the ground.
            if (TryGetReturnPosition(player, pending.HotbarSlot, out returnPosition))
            {
                if (!PrepareHotbarSlot(player, pending.HotbarSlot))
                {
                    return false;
                }
            }
            else
            {
                returnPosition = FindEmptyMainBagSlot(player, inventory);
                if (!IsValidPosition(returnPosition))
                {
                    return false;
                }
            }

            // The inventory gets its own copy, untagged and unequipped, so the returned spear is
            // an ordinary item.
            ItemDrop.ItemData returned = worldDrop.m_itemData.Clone();
            ClearMetadata(returned);
            returned.m_equipped = false;
            // If AddItem fails, the drop is left in the world and the record stays.
            if (!inventory.AddItem(returned, returned.m_stack, returnPosition.x, returnPosition.y, false))
            {
                return false;
            }

            // Explicitly refresh the local inventory view.
            inventory.Changed(false, false);

            // Networked objects are removed through ZNetScene. Plain Unity Destroy is the fallback
            // when no scene instance exists.
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(worldDrop.gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(worldDrop.gameObject);
            }

            return true;
        }

        private static void FinalizeCarriedSpear(Player player, ItemDrop.ItemData spear, int returnSlot)
        {
            // Moves a spear that is already carried into its remembered cell when that cell is
            // reachable and can be emptied, then strips its tags either way.
            if (player == null || spear == null)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            Vector2i returnPosition;
            if (TryGetReturnPosition(player, returnSlot, out returnPosition)
                && !SamePosition(spear.m_gridPos, returnPosition)
                && PrepareHotbarSlot(player, returnSlot))
            {
                spear.m_gridPos = returnPosition;
            }

            ClearMetadata(spear);
            inventory.Changed(false, false);
        }

        private static bool PrepareHotbarSlot(Player player, int returnSlot)
        {
            // Empties the cell a slot code decodes to, whether it is a hotbar, special or bag
            // cell. An empty cell gives true. An occupant is moved to the first free, unreserved
            // bag cell by rewriting its grid position. If no such cell exists, the result is false
            // and the occupant stays.
            if (player == null)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            Vector2i position;
            if (!TryGetReturnPosition(player, returnSlot, out position))
            {
                return false;
            }

            ItemDrop.ItemData occupant = inventory.GetItemAt(position.x, position.y);
            if (occupant == null)
            {
                return true;
            }

            Vector2i fallback = FindEmptyMainBagSlot(player, inventory);
            if (!IsValidPosition(fallback))
            {
                return false;
            }

            occupant.m_gridPos = fallback;
            return true;
        }

        private static Vector2i FindEmptyMainBagSlot(Player player, Inventory inventory)
        {
            // Scans row-major from row 1 up to the visible-row count, skipping cells reserved by
            // other pending spears. It returns (-1,-1) when nothing is free.
            if (player == null || inventory == null)
            {
                return new Vector2i(-1, -1);
            }

            int width = inventory.GetWidth();
            int visibleRows = ExtraSlotsModule.GetVisibleRows(player);
            for (int y = 1; y < visibleRows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null && !IsReservedPosition(player, new Vector2i(x, y)))
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        private static bool IsValidHotbarSlot(int slot)
        {
            return slot >= 0 && slot < HotbarSlotCount;
        }

        private static bool IsValidPosition(Vector2i position)
        {
            return position.x >= 0 && position.y >= 0;
        }

        private static bool IsInsidePickupRadius(Player player, Vector3 itemPosition)
        {
            // Measures from one unit above the player, the same point IsClosestClaimant uses.
            if (player == null)
            {
                return false;
            }

            Vector3 playerPoint = player.transform.position + Vector3.up;
            return Vector3.Distance(playerPoint, itemPosition) <= PickupRadius;
        }

        private static bool IsSpear(ItemDrop.ItemData item)
        {
            // Spears are recognised by the item's skill type.
            return item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Spears;
        }

        private static bool TryGetProtection(ItemDrop.ItemData item, out long ownerId, out int hotbarSlot, out string token)
        {
            // Requires a spear, all three keys, a parseable owner and slot, and a non-empty token;
            // throw ticks are optional. The outputs start at 0, -1 and null.
            ownerId = 0;
            hotbarSlot = -1;
            token = null;

            if (!IsSpear(item) || item.m_customData == null)
            {
                return false;
            }

            if (!item.m_customData.TryGetValue(OwnerKey, out string ownerText)
                || !item.m_customData.TryGetValue(SlotKey, out string slotText)
                || !item.m_customData.TryGetValue(TokenKey, out token))
            {
                return false;
            }

            if (!long.TryParse(ownerText, out ownerId)
                || !int.TryParse(slotText, out hotbarSlot)
                || string.IsNullOrEmpty(token))
            {
                return false;
            }

            return true;
        }

        private static void WriteMetadata(ItemDrop.ItemData item, long ownerId, int hotbarSlot, string token)
        {
            // Creates the custom-data table when absent and overwrites the three keys. Throw ticks
            // are written only when missing, which keeps the first stamp.
            if (item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            item.m_customData[OwnerKey] = ownerId.ToString();
            item.m_customData[SlotKey] = hotbarSlot.ToString();
            item.m_customData[TokenKey] = token;
            if (!item.m_customData.ContainsKey(ThrowTicksKey))
            {
                item.m_customData[ThrowTicksKey] = System.DateTime.UtcNow.Ticks.ToString();
            }
        }

        private static void ClearMetadata(ItemDrop.ItemData item)
        {
            // Removes all four keys, leaving any other custom data untouched.
            if (item == null || item.m_customData == null)
            {
                return;
            }

            item.m_customData.Remove(OwnerKey);
            item.m_customData.Remove(SlotKey);
            item.m_customData.Remove(TokenKey);
            item.m_customData.Remove(ThrowTicksKey);
        }

        private static float GetAdoptedReturnAt(ItemDrop.ItemData item)
        {
            // Converts a wall-clock throw time into a Time.time deadline. Thrown 3 s ago gives now
            // + 2. Thrown 8 s ago gives now + 0, meaning due at once. Missing, invalid or future
            // ticks give the full 5 s.
            if (item != null && item.m_customData != null
                && item.m_customData.TryGetValue(ThrowTicksKey, out string throwTicksText)
                && long.TryParse(throwTicksText, out long throwTicks)
                && throwTicks > 0)
            {
                long nowTicks = System.DateTime.UtcNow.Ticks;
                if (throwTicks <= nowTicks)
                {
                    double elapsed = (nowTicks - throwTicks) / (double)System.TimeSpan.TicksPerSecond;
                    return Time.time + (float)System.Math.Max(0d, SpearReturnDelay - elapsed);
                }
            }

            return Time.time + SpearReturnDelay;
        }

        private static string GetToken(ItemDrop.ItemData item)
        {
            // Reads the token from any item, without checking that it is a spear.
            if (item == null || item.m_customData == null)
            {
                return null;
            }

            return item.m_customData.TryGetValue(TokenKey, out string token) ? token : null;
        }

        private static bool SameProtectedToken(ItemDrop.ItemData first, ItemDrop.ItemData second)
        {
            string firstToken = GetToken(first);
            string secondToken = GetToken(second);
            // A missing or empty first token never matches, even against another missing one.
            return !string.IsNullOrEmpty(firstToken)
                && string.Equals(firstToken, secondToken, System.StringComparison.Ordinal);
        }

        private static ItemDrop.ItemData FindInventoryItemByToken(Inventory inventory, string token)
        {
            // Returns the first inventory item carrying this token, by linear search.
            if (inventory == null || string.IsNullOrEmpty(token))
            {
                return null;
            }

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null && string.Equals(GetToken(item), token, System.StringComparison.Ordinal))
                {
                    return item;
                }
            }

            return null;
        }

        private static ItemDrop FindWorldDrop(string token)
        {
            // Returns the first live drop carrying the token. Unlike the ground scan, it reads
            // each drop's current item data without calling Load.
            if (string.IsNullOrEmpty(token) || ItemDrop.s_instances == null)
            {
                return null;
            }

            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_itemData == null)
                {
                    continue;
                }

                if (string.Equals(GetToken(drop.m_itemData), token, System.StringComparison.Ordinal))
                {
                    return drop;
                }
            }

            return null;
        }

        private static void CreateRunner()
        {
            // Creating the runner again does nothing once one exists.
            if (_runnerObject != null)
            {
                return;
            }

            _runnerObject = new GameObject("EncounterQoL_PickupSpearRunner");
            UnityEngine.Object.DontDestroyOnLoad(_runnerObject);
            _runnerObject.AddComponent<PickupSpearRunner>();
        }

        /// <summary>
        /// Per-spear record for the local player. HotbarSlot holds the encoded return slot, which
        /// can be any of the three code ranges. Impacted marks a spear that has landed, and
        /// WorldDrop caches its drop.
        /// </summary>
        private sealed class PendingSpear
        {
            internal string Token;
            internal long OwnerId;
            internal int HotbarSlot;
            internal bool Impacted;
            /// <summary>
            /// Every record sets this value when it is created; -1 is only the default.
            /// </summary>
            internal float ReturnAt = -1f;
            internal ItemDrop.ItemData Template;
            internal ItemDrop WorldDrop;
        }

        /// <summary>
        /// Per-call state carried from the Humanoid.Pickup prefix to its postfix. PreviousDrop and
        /// PreviousSlot restore the active-pickup fields, and the rest describe the tagged spear,
        /// if any.
        /// </summary>
        private sealed class PickupState
        {
            internal ItemDrop PreviousDrop;
            internal int PreviousSlot;
            internal bool Protected;
            internal string Token;
            internal long OwnerId;
            internal int HotbarSlot;
        }
    }
}
