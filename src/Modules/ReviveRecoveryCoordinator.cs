/*
 * Follows one local death from the start of Player.OnDeath, brings a revived player back at the
 * death spot and then moves that death's own gravestone contents into their inventory. BeforeDeath
 * and AfterGraveSetup record the owner, the position and the gravestone id, and PrepareDeath
 * decides whether the death can be revived. TryStartRevive checks for a nearby living rescuer and
 * requests a respawn, which FindSpawnPointPrefix redirects to the death spot. OnSpawned then sets
 * low health and starts recovery, which Tick drives step by step, asking for TakeAll and judging
 * the result that OnTakeAllResponse records. All state is static and is cleared by Cancel or
 * Reset.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal static class ReviveRecoveryCoordinator
    {
        /// <summary>
        /// Range is in world units from the recorded death position. Timeouts are seconds of
        /// Time.realtimeSinceStartup, which Time.timeScale does not affect: SpawnTimeout runs from
        /// TryStartRevive, RecoveryTimeout from OnSpawned.
        /// </summary>
        private const float RescueRange = 3.5f;
        private const float RecoveryTimeout = 30f;
        private const float SpawnTimeout = 45f;
        /// <summary>
        /// Per-item totals under Snapshot's key: the gravestone's contents, and the player's
        /// holdings just before the TakeAll request.
        /// </summary>
        private static readonly Dictionary<string, int> ExpectedItems = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> ItemsBeforeRecovery = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Death record, judged by PrepareDeath; _ownerId 0 means no death is recorded.
        /// </summary>
        private static bool _capturingDeath;
        private static bool _hadItemsBeforeDeath;
        private static bool _keptInventory;
        private static bool _graveExpected;
        private static bool _hasGrave;
        private static long _ownerId;
        private static ZDOID _graveId;
        private static Vector3 _deathPosition;
        /// <summary>
        /// A spawn is pending from TryStartRevive until OnSpawned or timeout, and recovery is
        /// pending from OnSpawned until success, failure or Cancel. The _takeAll fields carry one
        /// TakeAll round trip between Tick and OnTakeAllResponse.
        /// </summary>
        private static bool _reviveSpawnPending;
        private static float _spawnStarted;
        private static bool _recoveryPending;
        private static float _recoveryStarted;
        private static float _recoveryNextTry;
        private static bool _takeAllRequested;
        private static bool _takeAllResponseSeen;
        private static bool _takeAllGranted;
        private static bool _responseItemsMatched;
        private static bool _responseGraveEmpty;

        internal static void Install(Harmony harmony)
        {
            var onDeath = AccessTools.Method(typeof(Player), "OnDeath", Type.EmptyTypes);
            var tombSetup = AccessTools.Method(typeof(TombStone), "Setup", new[] { typeof(string), typeof(long) });
            var response = AccessTools.Method(typeof(Container), "RPC_TakeAllResponse", new[] { typeof(long), typeof(bool) });
            var spawnPoint = AccessTools.Method(typeof(Game), "FindSpawnPoint", new[] { typeof(Vector3).MakeByRefType(), typeof(bool).MakeByRefType(), typeof(float) });
            if (onDeath == null || tombSetup == null || response == null || spawnPoint == null)
                throw new InvalidOperationException("Required resurrection recovery methods were not found. Disabling resurrection.");
            // Patching BeforeDeath as a prefix of OnDeath gives the module's OnDeath postfix a
            // fresh death record.
            harmony.Patch(onDeath, prefix: new HarmonyMethod(AccessTools.Method(typeof(ReviveRecoveryCoordinator), "BeforeDeath")));
            harmony.Patch(tombSetup, postfix: new HarmonyMethod(AccessTools.Method(typeof(ReviveRecoveryCoordinator), "AfterGraveSetup")));
            harmony.Patch(response, postfix: new HarmonyMethod(AccessTools.Method(typeof(ReviveRecoveryCoordinator), "OnTakeAllResponse")));
            harmony.Patch(spawnPoint, prefix: new HarmonyMethod(AccessTools.Method(typeof(ReviveRecoveryCoordinator), "FindSpawnPointPrefix")));
        }

        /// <summary>
        /// Runs before OnDeath, while the inventory still holds what was carried. Reset discards
        /// the previous death first. Opening capture lets AfterGraveSetup accept a gravestone
        /// created during death handling.
        /// </summary>
        private static void BeforeDeath(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Reset();
            Inventory inventory = __instance.GetInventory();
            _hadItemsBeforeDeath = inventory != null && inventory.NrOfItems() > 0;
            _keptInventory = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInventory);
            _ownerId = __instance.GetPlayerID();
            _deathPosition = __instance.transform.position;
            _capturingDeath = true;
        }

        private static void AfterGraveSetup(TombStone __instance, long ownerUID)
        {
            // Only accepts a gravestone set up while capture is open and only for the recorded
            // owner.
            if (!_capturingDeath || _ownerId == 0 || ownerUID != _ownerId || __instance == null) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null) return;
            _graveId = view.GetZDO().m_uid;
            _hasGrave = true;
        }

        internal static void EndDeathCapture() { _capturingDeath = false; }
        /// <summary>
        /// Closes capture, then returns true only when the death belongs to the recorded owner and,
        /// if a grave was expected, one was identified. For example, a player carrying items with
        /// KeepInventory off and no recorded grave gets false, and vanilla respawn stays.
        /// </summary>
        internal static bool PrepareDeath(Player player)
        {
            if (player == null || ZNet.instance == null) return false;
            _capturingDeath = false;
            if (_ownerId == 0 || player.GetPlayerID() != _ownerId) return false;
            _graveExpected = _hadItemsBeforeDeath && !_keptInventory;
            if (_graveExpected && !_hasGrave)
            {
                Debug.LogWarning("[Encounter QoL] Revive disabled for this death: fresh gravestone was not identified. Vanilla respawn preserved.");
                return false;
            }
            return true;
        }

        private static bool MatchesOwner(TombStone grave)
        {
            if (grave == null) return false;
            ZNetView view = grave.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null) return false;
            return view.GetZDO().GetLong(ZDOVars.s_owner, 0L) == _ownerId;
        }

        /// <summary>
        /// Searches the loaded TombStone objects and needs both the owner and the ZDO id to match.
        /// Returns null when the grave is not loaded or none was recorded.
        /// </summary>
        private static TombStone FindTrackedGrave()
        {
            if (!_hasGrave) return null;
            object[] graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);
            for (int index = 0; index < graves.Length; index++)
            {
                TombStone candidate = graves[index] as TombStone;
                if (!MatchesOwner(candidate)) continue;
                if (candidate.GetComponent<ZNetView>().GetZDO().m_uid.Equals(_graveId)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Starts a revive of the waiting local player for rescuerId. Each request is rejected
        /// unless no revive is already running, the player is still waiting and dead, at least two
        /// players are online, and the rescuer is someone else.
        /// </summary>
        internal static void TryStartRevive(long rescuerId)
        {
            Player localPlayer = Player.m_localPlayer; Debug.Log("[ReviveTrace] TryStartRevive; waiting=" + ReviveOtherPlayersModule.IsWaiting + ", localDead=" + (localPlayer != null && localPlayer.IsDead()) + ", spawnPending=" + _reviveSpawnPending + ", recoveryPending=" + _recoveryPending + ", owner=" + _ownerId + ", rescuer=" + rescuerId);
            if (_reviveSpawnPending || _recoveryPending || !ReviveOtherPlayersModule.IsWaiting)
                return;
            if (rescuerId == 0 || rescuerId == _ownerId || Game.instance == null || ZNet.instance == null ||
                ZNet.instance.GetNrOfPlayers() < 2)
                return;
            Player localPlayer2 = Player.m_localPlayer;
            if (localPlayer2 == null || !localPlayer2.IsDead()) return;

            bool rescuerNearby = false;
            List<Player> players = Player.GetAllPlayers();
            for (int index = 0; index < players.Count; index++)
            {
                Player candidate = players[index];
                if (candidate == null || candidate == localPlayer2 || candidate.IsDead()) continue;
                if (candidate.GetPlayerID() != rescuerId) continue;
                // The rescuer must be alive and within RescueRange of the death spot: one at 3.2
                // units qualifies, one at 4 does not.
                if (Vector3.Distance(candidate.transform.position, _deathPosition) <= RescueRange)
                { rescuerNearby = true; break; }
            }
            if (!rescuerNearby) { Debug.LogWarning("[Encounter QoL] Revive request rejected: living rescuer not nearby."); return; }

            if (_graveExpected && FindTrackedGrave() == null)
            { Debug.LogWarning("[Encounter QoL] Revive request rejected: original grave unavailable."); return; }

            // The flag arms FindSpawnPointPrefix and OnSpawned for the respawn requested below.
            _reviveSpawnPending = true;
            _spawnStarted = Time.realtimeSinceStartup;
            Game.instance.RequestRespawn(0f, true);
        }

        /// <summary>
        /// Matches by owner and ZDO id, so responses from, and transfers out of, any other
        /// container are ignored.
        /// </summary>
        private static bool IsTrackedContainer(Container container)
        {
            if (container == null || !_hasGrave) return false;
            TombStone grave = container.GetComponent<TombStone>();
            if (!MatchesOwner(grave)) return false;

            ZNetView view = grave.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO() != null && view.GetZDO().m_uid.Equals(_graveId);
        }

        /// <summary>
        /// Records only the response to this module's own request on the tracked grave. When the
        /// request is granted, it checks right away that the player's gain covers every expected
        /// item and that the grave is now empty. Tick reads the outcome 0.25 seconds later.
        /// </summary>
        private static void OnTakeAllResponse(Container __instance, bool granted)
        {
            if (!_recoveryPending || !_takeAllRequested || !IsTrackedContainer(__instance)) return;
            _takeAllResponseSeen = true;
            _takeAllGranted = granted;
            _responseItemsMatched = false;
            _responseGraveEmpty = false;

            if (granted)
            {
                Player player = Player.m_localPlayer;
                if (player != null && player.GetInventory() != null)
                    _responseItemsMatched = ContainsRecoveredItems(Snapshot(player.GetInventory()), ItemsBeforeRecovery, ExpectedItems);

                Inventory inventory = __instance.GetInventory();
                _responseGraveEmpty = inventory != null && inventory.NrOfItems() == 0;
            }
            _recoveryNextTry = Time.realtimeSinceStartup + 0.25f;
        }

        /// <summary>
        /// While a revive spawn is pending, this replaces vanilla spawn-point selection with the
        /// death spot. Returning false with __result false reports that no point is ready yet. Once
        /// SpawnTimeout has passed since TryStartRevive, the flag is dropped and vanilla selection
        /// runs.
        /// </summary>
        private static bool FindSpawnPointPrefix(ref Vector3 point, ref bool usedLogoutPoint, ref bool __result)
        {
            if (!_reviveSpawnPending) return true;
            if (Time.realtimeSinceStartup - _spawnStarted > SpawnTimeout)
            {
                Debug.LogError("[Encounter QoL] Revive location timed out. Falling back to vanilla spawn.");
                _reviveSpawnPending = false;
                return true;
            }
            if (ZNet.instance == null || ZNetScene.instance == null)
            {
                __result = false;
                return false;
            }

            // Half a unit above the death position. It is set as the network reference position
            // before IsAreaReady is asked, and returned only once the area is ready.
            Vector3 target = _deathPosition + Vector3.up * 0.5f;
            ZNet.instance.SetReferencePosition(target);
            if (!ZNetScene.instance.IsAreaReady(target))
            {
                __result = false;
                return false;
            }
            point = target;
            usedLogoutPoint = true;
            __result = true;
            return false;
        }

        /// <summary>
        /// The revived player comes back with 10 health, and recovery starts only when a grave was
        /// recorded. The first Tick attempt waits 0.5 seconds, and the snapshots are cleared so old
        /// totals cannot pass a later check.
        /// </summary>
        internal static void OnSpawned(Player player)
        {
            if (!_reviveSpawnPending || player == null || player != Player.m_localPlayer) return;
            _reviveSpawnPending = false;
            player.SetHealth(10f);

            if (!_hasGrave)
            {
                Debug.Log("[Encounter QoL] Revived with 10 HP. No gravestone recovery required.");
                return;
            }
            _recoveryPending = true;
            _recoveryStarted = Time.realtimeSinceStartup;
            _recoveryNextTry = _recoveryStarted + 0.5f;
            _takeAllRequested = false;
            _takeAllResponseSeen = false;
            _takeAllGranted = false;
            _responseItemsMatched = false;
            _responseGraveEmpty = false;
            ExpectedItems.Clear();
            ItemsBeforeRecovery.Clear();
        }

        /// <summary>
        /// Moves recovery one step per call, ignoring calls made before _recoveryNextTry. At any
        /// stage, recovery fails once RecoveryTimeout has passed; without a live local player, Tick
        /// simply waits.
        /// </summary>
        internal static void Tick()
        {
            if (!_recoveryPending || Time.realtimeSinceStartup < _recoveryNextTry) return;
            Player player = Player.m_localPlayer;
            float now = Time.realtimeSinceStartup;
            if (now - _recoveryStarted > RecoveryTimeout)
            { RecoveryFailed(player, "Gravestone recovery timed out."); return; }
            if (player == null || player.IsDead() || player.GetInventory() == null) return;

            // While a request is in flight, Tick waits for the response. A refusal clears the
            // request and retries after 2.5 seconds. A grant succeeds only if the items matched
            // and the grave is empty; otherwise recovery fails without a retry.
            if (_takeAllRequested)
            {
                if (!_takeAllResponseSeen) return;
                if (!_takeAllGranted) { _takeAllRequested = false; _takeAllResponseSeen = false; _recoveryNextTry = now + 2.5f; return; }
                if (_responseItemsMatched && _responseGraveEmpty)
                {
                    RecoverySucceeded();
                    return;
                }
                RecoveryFailed(player, "The original grave's complete inventory transfer could not be confirmed.");
                return;
            }

            // Checks the grave again, then needs one free slot per grave entry: 8 entries against
            // 5 empty slots fails at once, so no partial transfer is attempted.
            TombStone grave = FindTrackedGrave();
            if (grave == null) { RecoveryFailed(player, "Original gravestone unavailable."); return; }
            Container container = grave.GetComponent<Container>();
            if (!IsTrackedContainer(container)) { RecoveryFailed(player, "Original gravestone ownership could not be verified."); return; }
            Inventory chest = container.GetInventory();
            if (chest == null || chest.NrOfItems() == 0) { RecoveryFailed(player, "Original gravestone has no items available for automatic recovery."); return; }
            if (player.GetInventory().GetEmptySlots() < chest.NrOfItems()) { RecoveryFailed(player, "Insufficient free inventory slots."); return; }

            // Taken right before TakeAll, so the comparison measures only this transfer.
            Dictionary<string, int> expected = Snapshot(chest);
            Dictionary<string, int> before = Snapshot(player.GetInventory());
            if (expected.Count == 0) { RecoveryFailed(player, "Could not record grave contents."); return; }
            ExpectedItems.Clear(); ItemsBeforeRecovery.Clear();
            foreach (KeyValuePair<string, int> expectedItem in expected) ExpectedItems[expectedItem.Key] = expectedItem.Value;
            foreach (KeyValuePair<string, int> beforeItem in before) ItemsBeforeRecovery[beforeItem.Key] = beforeItem.Value;
            _takeAllResponseSeen = false;
            _takeAllGranted = false;
            _responseItemsMatched = false;
            _responseGraveEmpty = false;
            // Set before TakeAll so that a response handled during the call passes
            // OnTakeAllResponse's check. A false return undoes it and retries after 2.5 seconds.
            _takeAllRequested = true;
            if (!container.TakeAll(player)) { _takeAllRequested = false; _recoveryNextTry = now + 2.5f; return; }
            _recoveryNextTry = now + 0.25f;
            Debug.Log("[Encounter QoL] Requested synchronized recovery from the original tombstone.");
        }

        /// <summary>
        /// Adds up stack counts per item identity, skipping null items, items without shared data
        /// and empty stacks. Stacks of 20 and 30 with the same name, quality, variant and world
        /// level give one entry of 50.
        /// </summary>
        private static Dictionary<string, int> Snapshot(Inventory inventory)
        {
            var snapshot = new Dictionary<string, int>(StringComparer.Ordinal);
            if (inventory == null) return snapshot;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int index = 0; index < items.Count; index++)
            {
                ItemDrop.ItemData item = items[index];
                if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                string key = item.m_shared.m_name + "\u001f" + item.m_quality + "\u001f" + item.m_variant + "\u001f" + item.m_worldLevel;
                int current; snapshot.TryGetValue(key, out current); snapshot[key] = current + item.m_stack;
            }
            return snapshot;
        }

        /// <summary>
        /// True only when, for each expected key, the count after minus the count before reaches
        /// the expected count; an empty expectation gives false. With 10 before and 30 expected, 40
        /// after passes and 35 fails.
        /// </summary>
        private static bool ContainsRecoveredItems(Dictionary<string, int> after, Dictionary<string, int> before, Dictionary<string, int> expected)
        {
            if (expected.Count == 0) return false;
            foreach (KeyValuePair<string, int> item in expected)
            {
                int previous = 0, current = 0;
                before.TryGetValue(item.Key, out previous);
                after.TryGetValue(item.Key, out current);
                if (current - previous < item.Value) return false;
            }
            return true;
        }

        private static void RecoverySucceeded()
        { _recoveryPending = false; Debug.Log("[Encounter QoL] Resurrection recovery completed using original gravestone items."); }

        /// <summary>
        /// Ends recovery for good and tells the player on screen to visit the gravestone.
        /// </summary>
        private static void RecoveryFailed(Player player, string reason)
        {
            _recoveryPending = false;
            Debug.LogWarning("[Encounter QoL] Revived, but automatic grave recovery was incomplete: " + reason);
            if (player != null) player.Message(MessageHud.MessageType.Center, "Revived! Check your gravestone. " + reason);
        }

        /// <summary>
        /// Stops a revive or recovery in progress but keeps the death record; RespawnNow uses it.
        /// </summary>
        internal static void Cancel()
        {
            _reviveSpawnPending = false;
            _recoveryPending = false;
            _takeAllRequested = false;
            _takeAllResponseSeen = false;
            _takeAllGranted = false;
            _responseItemsMatched = false;
            _responseGraveEmpty = false;
        }
        /// <summary>
        /// Clears everything, including the death record. Called on each new death, on game
        /// destruction and on shutdown.
        /// </summary>
        internal static void Reset()
        {
            Cancel();
            _capturingDeath = false;
            _hadItemsBeforeDeath = false;
            _keptInventory = false;
            _graveExpected = false;
            _hasGrave = false;
            _ownerId = 0;
            _graveId = ZDOID.None;
            _deathPosition = Vector3.zero;
            ExpectedItems.Clear();
            ItemsBeforeRecovery.Clear();
        }
    }
}
