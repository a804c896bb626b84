/*
 * Lets each player switch on automatic sharing of explored map cells and map pins with other
 * participating players, using shift plus the use key on a Cartography Table's read switch. The
 * choice is saved per player id in a config file. A persistent runner calls Tick every frame. Tick
 * registers three routed RPCs for each new session, asks peers to resend when sharing starts or a
 * player joins, and broadcasts the compressed local map every 30 seconds. Receivers validate a
 * snapshot, store it per owner and merge every stored snapshot into the local map, then
 * acknowledge to the sender. All of this state is static and shared by the patches, Tick and the
 * RPC handlers. RefreshLocalState resets it whenever the player, network or minimap instance
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class MapSyncModule : IQoLModule
    {
        /// <summary>
        /// Routed RPC names for the map payload, the ask-for-resend request and the
        /// acknowledgement; peers only reach these handlers if the names match exactly.
        /// </summary>
        private const string RpcSnapshot = "EncounterQoL_MapSync_Snapshot_v1";
        private const string RpcRequest = "EncounterQoL_MapSync_Request_v1";
        private const string RpcApplied = "EncounterQoL_MapSync_Applied_v1";
        /// <summary>
        /// Seconds between map broadcasts, and also between status log lines.
        /// </summary>
        private const float SyncInterval = 30.0f;
        /// <summary>
        /// 2 MiB cap on the compressed payload, checked both before sending and on receipt.
        /// </summary>
        private const int MaxPackedBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Decompressed snapshot cap: 32 MiB. Decompression stops once it is passed, so a small
        /// packet that expands hugely is rejected before it is inflated whole.
        /// </summary>
        private const int MaxSnapshotBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound on exploration cells in a parsed snapshot: 4096 * 4096 = 16,777,216.
        /// </summary>
        private const int MaxExploredCells = 4096 * 4096;
        private const int MaxPins = 10000;
        /// <summary>
        /// Resolved once by reflection; Initialize refuses to patch anything if either field is
        /// missing.
        /// </summary>
        private static readonly FieldInfo ReadSwitchField = AccessTools.Field(typeof(MapTable), "m_readSwitch");
        private static readonly FieldInfo ExploredField = AccessTools.Field(typeof(Minimap), "m_explored");
        /// <summary>
        /// Latest validated snapshot per owner player id; replaced on each new snapshot, merged by
        /// ApplyCombinedMap, and cleared on disable, on a state reset and on shutdown.
        /// </summary>
        private static readonly Dictionary<long, MapSnapshot> Peers = new Dictionary<long, MapSnapshot>();

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Static copy of the module log so the static patches and RPC handlers can write to it.
        /// </summary>
        private static ManualLogSource _activeLog;
        private static ConfigFile _preferences;
        private static MapSyncRunner _runner;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; a different live instance means
        /// a new session and triggers registration again in Tick.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        /// <summary>
        /// Together with the player id, these identity references let RefreshLocalState notice a
        /// new world, session or character.
        /// </summary>
        private static ZNet _lastNetwork;
        private static Minimap _lastMinimap;
        private static long _localPlayerId;
        private static bool _enabled;
        /// <summary>
        /// Timers compared against Time.realtimeSinceStartup; a value of 0 means due at once.
        /// </summary>
        private static float _nextSend;
        private static float _nextRpcAttempt;
        private static float _nextDiagnostic;
        /// <summary>
        /// Player count seen on the previous Tick, used to detect that someone joined.
        /// </summary>
        private static int _lastPlayerCount;
        private static bool _announcePending;
        private static float _lastAckTime;
        /// <summary>
        /// Time of the last accepted peer request, used to throttle OnRequest to one per 10
        /// seconds.
        /// </summary>
        private static float _lastRequestResponse;

        internal MapSyncModule(ManualLogSource log) { _log = log; }
        public string Name { get { return "Cartography Auto Map Sync"; } }

        /// <summary>
        /// Resolves the table and switch methods and installs the three patches, then creates the
        /// runner; on any exception it calls Shutdown to undo partial setup.
        /// </summary>
        public void Initialize()
        {
            MethodInfo tableStart = AccessTools.Method(typeof(MapTable), "Start", Type.EmptyTypes);
            MethodInfo switchInteract = AccessTools.Method(typeof(Switch), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo switchHover = AccessTools.Method(typeof(Switch), "GetHoverText", Type.EmptyTypes);
            if (tableStart == null || switchInteract == null || switchHover == null || ReadSwitchField == null || ExploredField == null)
            {
                _log.LogError("[MapSync] Missing native Cartography Table API; feature disabled.");
                return;
            }

            try
            {
                _activeLog = _log;
                // Per-player toggles live in their own config file, keyed by section
                // "Player_<id>".
                _preferences = new ConfigFile(Path.Combine(Paths.ConfigPath, "com.taltavia.encounterqol.mapsync.cfg"), true);
                _harmony = new Harmony("com.taltavia.encounterqol.mapsync");
                _harmony.Patch(tableStart, postfix: new HarmonyMethod(AccessTools.Method(typeof(MapSyncModule), "TableStartPostfix")));
                _harmony.Patch(switchInteract, prefix: new HarmonyMethod(AccessTools.Method(typeof(MapSyncModule), "SwitchInteractPrefix")));
                _harmony.Patch(switchHover, postfix: new HarmonyMethod(AccessTools.Method(typeof(MapSyncModule), "SwitchHoverPostfix")));

                // DontDestroyOnLoad keeps the runner alive across scene loads, so Tick keeps
                // running between worlds.
                GameObject go = new GameObject("EncounterQoL_MapSyncRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<MapSyncRunner>();
                _log.LogInfo("[MapSync] Cartography Table per-player sharing ready; default OFF.");
            }
            catch (Exception ex) { _log.LogError("[MapSync] Initialization failed: " + ex); Shutdown(); }
        }

        /// <summary>
        /// Tags the table's read switch with a MapSyncSwitch marker that points back to the table;
        /// the switch patches act only on switches carrying this marker. An existing marker is
        /// reused.
        /// </summary>
        private static void TableStartPostfix(MapTable __instance)
        {
            if (__instance == null || ReadSwitchField == null) return;
            Switch sw = ReadSwitchField.GetValue(__instance) as Switch;
            if (sw == null) return;
            MapSyncSwitch marker = sw.GetComponent<MapSyncSwitch>();
            if (marker == null) marker = sw.gameObject.AddComponent<MapSyncSwitch>();
            marker.Table = __instance;
        }

        /// <summary>
        /// Handles only non-hold alt presses on marked switches; returning true lets the original
        /// Interact run, and returning false skips it.
        /// </summary>
        private static bool SwitchInteractPrefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!alt || hold || __instance == null) return true;
            MapSyncSwitch marker = __instance.GetComponent<MapSyncSwitch>();
            if (marker == null || marker.Table == null) return true;
            // From here the original Interact is skipped, and a rejected press reports failure
            // through __result.
            __result = false;
            // Only the local player may toggle, and only with private-area access at the table's
            // position.
            if (character == null || character != Player.m_localPlayer || !PrivateArea.CheckAccess(marker.Table.transform.position, 0f, false, false))
                return false;

            // Refreshing first makes _enabled and _localPlayerId reflect the current character
            // before the toggle flips them.
            RefreshLocalState();
            if (_localPlayerId == 0L) return false;
            _enabled = !_enabled;
            // Persists the new value under this player's section, for example "Player_12345".
            _preferences.Bind("Player_" + _localPlayerId.ToString(CultureInfo.InvariantCulture), "Auto Map Sync", false,
                "Automatically share exploration and map pins with other participating players.").Value = _enabled;
            // Zeroing the timer makes the next Tick broadcast at once if sharing is now on.
            _nextSend = 0f;
            if (_enabled) _announcePending = true;
            if (!_enabled) Peers.Clear();
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Auto Map Sync: " + (_enabled ? "ON" : "OFF"));
            _activeLog.LogInfo("[MapSync] Player " + _localPlayerId + (_enabled ? " enabled" : " disabled") + " automatic sharing.");
            __result = true;
            return false;
        }

        /// <summary>
        /// Appends the toggle hint and its current state to the hover text of marked switches. The
        /// hint goes through Localize when available so the $KEY_Use token is translated; otherwise
        /// it is appended raw.
        /// </summary>
        private static void SwitchHoverPostfix(Switch __instance, ref string __result)
        {
            if (__instance == null || __instance.GetComponent<MapSyncSwitch>() == null) return;
            RefreshLocalState();
            if (_localPlayerId == 0L) return;
            string suffix = "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Auto Map Sync: " + (_enabled ? "ON" : "OFF");
            __result += Localization.instance != null ? Localization.instance.Localize(suffix) : suffix;
        }

        /// <summary>
        /// Returns early while player id, ZNet and Minimap are the same instances as before.
        /// Otherwise it resets all session state, drops peer snapshots and reloads the saved toggle
        /// for the new player id; id 0 leaves sharing off. A player whose toggle loads as on is
        /// marked to announce itself.
        /// </summary>
        private static void RefreshLocalState()
        {
            Player player = Player.m_localPlayer;
            long playerId = player != null ? player.GetPlayerID() : 0L;
            ZNet net = ZNet.instance;
            Minimap map = Minimap.instance;
            if (_localPlayerId == playerId && ReferenceEquals(_lastNetwork, net) && ReferenceEquals(_lastMinimap, map)) return;

            _localPlayerId = playerId;
            _lastNetwork = net;
            _lastMinimap = map;
            _enabled = false;
            _nextSend = 0f;
            _nextDiagnostic = 0f;
            _lastPlayerCount = 0;
            _lastAckTime = 0f;
            _lastRequestResponse = 0f;
            Peers.Clear();
            if (playerId != 0L && _preferences != null)
                _enabled = _preferences.Bind("Player_" + playerId.ToString(CultureInfo.InvariantCulture), "Auto Map Sync", false,
                    "Automatically share exploration and map pins with other participating players.").Value;
            _announcePending = _enabled;
        }

        /// <summary>
        /// Called every frame by MapSyncRunner. It registers the RPCs, then, while sharing is on
        /// and at least two players are connected, sends requests and periodic snapshots.
        /// </summary>
        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registers once per new ZRoutedRpc instance; after a failure it waits 5 seconds
            // before trying again.
            if (rpc != null && !ReferenceEquals(rpc, _registeredRpc) && Time.realtimeSinceStartup >= _nextRpcAttempt)
            {
                try
                {
                    rpc.Register<long, byte[]>(RpcSnapshot, OnSnapshot);
                    rpc.Register<long>(RpcRequest, OnRequest);
                    rpc.Register<long, long>(RpcApplied, OnApplied);
                    _registeredRpc = rpc;
                    // A fresh session should ask peers for their maps straight away.
                    _announcePending = true;
                    if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] RPC registered for session.");
                }
                catch (Exception ex) { _nextRpcAttempt = Time.realtimeSinceStartup + 5f; if (_activeLog != null) _activeLog.LogError("[MapSync] RPC registration: " + ex); }
            }

            RefreshLocalState();
            if (_enabled && _localPlayerId != 0L && Time.realtimeSinceStartup >= _nextDiagnostic)
            {
                _nextDiagnostic = Time.realtimeSinceStartup + SyncInterval;
                if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] status enabled=" + _enabled + ", playerId=" + _localPlayerId + ", connected=" + (ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 0) + ", lastAckSeconds=" + (_lastAckTime > 0 ? (Time.realtimeSinceStartup - _lastAckTime).ToString("F0") : "none") + ", rpcReady=" + (rpc != null && ReferenceEquals(rpc, _registeredRpc)) + ", mapReady=" + (Minimap.instance != null));
            }
            if (!_enabled || _localPlayerId == 0L || rpc == null || !ReferenceEquals(rpc, _registeredRpc) || ZNet.instance == null || Minimap.instance == null) return;
            int count = ZNet.instance.GetNrOfPlayers();
            // Alone, nothing is sent, but the count is recorded, so going from 1 to 2 players
            // later counts as a join and triggers a request.
            if (count < 2) { _lastPlayerCount = count; return; }
            if (_announcePending || count > _lastPlayerCount)
            {
                try
                {
                    // Routed to target 0, which the code treats as a broadcast; peers answer
                    // through OnRequest by resetting their own send timer.
                    rpc.InvokeRoutedRPC(0L, RpcRequest, _localPlayerId);
                    _announcePending = false;
                    if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] participation request sent; players=" + count);
                }
                catch (Exception ex) { if (_activeLog != null) _activeLog.LogWarning("[MapSync] Request broadcast failed: " + ex.Message); }
            }
            _lastPlayerCount = count;
            // Periodic throttle; the toggle and OnRequest set _nextSend to 0 to force an early
            // send.
            if (Time.realtimeSinceStartup < _nextSend) return;
            _nextSend = Time.realtimeSinceStartup + SyncInterval;

            try
            {
                // Serializes the local map in the shared-map format that MapSnapshot.Read parses.
                byte[] packed = Minimap.instance.GetSharedMapData(null);
                if (packed == null) return;
                byte[] compressed = Utils.Compress(packed);
                // Oversized snapshots are dropped here because receivers would reject them anyway.
                if (compressed == null || compressed.Length > MaxPackedBytes) { _activeLog.LogWarning("[MapSync] Snapshot exceeds network limit."); return; }
                rpc.InvokeRoutedRPC(0L, RpcSnapshot, _localPlayerId, compressed);
                if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] broadcast playerId=" + _localPlayerId + ", rawBytes=" + packed.Length + ", compressedBytes=" + compressed.Length);
            }
            catch (Exception ex) { _activeLog.LogWarning("[MapSync] Unable to broadcast map: " + ex); }
        }

        /// <summary>
        /// sender is the network peer id and ownerId is the player id of the map's owner. Payloads
        /// are ignored while sharing is off, as are this client's own echoes and empty or oversized
        /// payloads.
        /// </summary>
        private static void OnSnapshot(long sender, long ownerId, byte[] compressed)
        {
            if (ownerId != _localPlayerId && sender != ZNet.GetUID() && _activeLog != null) _activeLog.LogInfo("[MapSyncDiag] received sender=" + sender + ", ownerId=" + ownerId + ", enabled=" + _enabled + ", bytes=" + (compressed != null ? compressed.Length : 0));
            if (!_enabled || ownerId == 0L || ownerId == _localPlayerId || sender == ZNet.GetUID() ||
                compressed == null || compressed.Length == 0 || compressed.Length > MaxPackedBytes ||
                Player.m_localPlayer == null || Minimap.instance == null) return;
            try
            {
                MapSnapshot peer = MapSnapshot.Read(DecompressSnapshot(compressed));
                // A peer's exploration grid must match the local minimap's bit count exactly;
                // otherwise merging is skipped.
                int expected = ((BitArray)ExploredField.GetValue(Minimap.instance)).Length;
                if (peer.Explored.Length != expected) { if (_activeLog != null) _activeLog.LogWarning("[MapSyncDiag] ignored size mismatch: incoming=" + peer.Explored.Length + ", local=" + expected); return; }
                // Keeps only pins owned by the snapshot's owner, so each snapshot supplies just
                // that player's own pins.
                peer.Pins.RemoveAll(pin => pin.Owner != ownerId);
                Peers[ownerId] = peer;
                ApplyCombinedMap();
                if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] applied ownerId=" + ownerId + ", validatedPins=" + peer.Pins.Count + ", peerSnapshots=" + Peers.Count);
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                // Acknowledges directly to the sending peer; OnApplied on that side checks ownerId
                // and records the time.
                if (rpc != null && ReferenceEquals(rpc, _registeredRpc)) rpc.InvokeRoutedRPC(sender, RpcApplied, ownerId, _localPlayerId);
            }
            catch (Exception ex) { if (_activeLog != null) _activeLog.LogWarning("[MapSync] Invalid incoming map ignored: " + ex.Message); }
        }

        /// <summary>
        /// Inflates a snapshot compressed by Utils.Compress (gzip), throwing as soon as the output
        /// would pass MaxSnapshotBytes.
        /// </summary>
        private static byte[] DecompressSnapshot(byte[] compressed)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing. For example, with 33,554,000 bytes already written
                    // and 1,000 more read, the total 33,555,000 passes 33,554,432, so it throws.
                    // OnSnapshot catches the exception.
                    if (output.Length + read > MaxSnapshotBytes) throw new InvalidDataException("Snapshot length invalid.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Does not reply directly; it zeroes _nextSend so the next Tick broadcasts. The check
        /// _lastRequestResponse &gt; 0 lets the very first request through, and later ones are
        /// served at most once per 10 seconds.
        /// </summary>
        private static void OnRequest(long sender, long requesterId)
        {
            if (!_enabled || _localPlayerId == 0L || requesterId == 0L || requesterId == _localPlayerId || sender == ZNet.GetUID() ||
                Player.m_localPlayer == null || Minimap.instance == null) return;
            if (Time.realtimeSinceStartup - _lastRequestResponse < 10f && _lastRequestResponse > 0f) return;
            _lastRequestResponse = Time.realtimeSinceStartup;
            _nextSend = 0f;
            if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] peer requested immediate map; sender=" + sender);
        }

        /// <summary>
        /// Accepts only acknowledgements of this player's own snapshot from another player, and
        /// records the time for the lastAckSeconds status field.
        /// </summary>
        private static void OnApplied(long sender, long ownerId, long receiverId)
        {
            if (!_enabled || _localPlayerId == 0L || ownerId != _localPlayerId || receiverId == 0L || receiverId == _localPlayerId || sender == ZNet.GetUID()) return;
            _lastAckTime = Time.realtimeSinceStartup;
            if (_activeLog != null) _activeLog.LogInfo("[MapSyncDiag] peer confirmed map applied: sender=" + sender + ", playerId=" + receiverId);
        }

        /// <summary>
        /// Rebuilds the local map data as the union of the current local exploration and all stored
        /// peer snapshots, then passes it to AddSharedMapData in the same format version 3.
        /// </summary>
        private static void ApplyCombinedMap()
        {
            Minimap map = Minimap.instance;
            MapSnapshot native = MapSnapshot.Read(map.GetSharedMapData(null));
            BitArray combined = new BitArray(native.Explored);
            Dictionary<string, MapPin> pins = new Dictionary<string, MapPin>();

            foreach (MapPin pin in native.Pins)
                if (pin.Owner == _localPlayerId || !Peers.ContainsKey(pin.Owner)) pins[pin.Key] = pin;
            foreach (KeyValuePair<long, MapSnapshot> peer in Peers)
            {
                // BitArray.Or needs equal lengths; OnSnapshot only stores snapshots whose length
                // matched the local grid.
                combined.Or(peer.Value.Explored);
                foreach (MapPin pin in peer.Value.Pins) pins[pin.Key] = pin;
            }

            // Written in exactly the order MapSnapshot.Read consumes: version, cell count, one
            // bool per cell, pin count, then each pin's fields.
            ZPackage package = new ZPackage();
            package.Write(3);
            package.Write(combined.Length);
            for (int i = 0; i < combined.Length; i++) package.Write(combined[i]);
            package.Write(pins.Count);
            foreach (MapPin pin in pins.Values)
            {
                package.Write(pin.Owner);
                package.Write(pin.Name);
                package.Write(pin.Position);
                package.Write(pin.Type);
                package.Write(pin.Checked);
                package.Write(pin.Author);
            }
            map.AddSharedMapData(package.GetArray());
        }

        /// <summary>
        /// Unpatches, destroys the runner and resets session state; it is also used to undo a
        /// failed Initialize.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
            if (_runner != null) { UnityEngine.Object.Destroy(_runner.gameObject); _runner = null; }
            Peers.Clear();
            _announcePending = false;
            _lastPlayerCount = 0;
            _lastAckTime = 0f;
            _lastRequestResponse = 0f;
            _registeredRpc = null;
            _lastNetwork = null;
            _lastMinimap = null;
            _localPlayerId = 0L;
            _enabled = false;
        }

        /// <summary>
        /// Parsed form of shared-map data, used for both local and incoming maps.
        /// </summary>
        private sealed class MapSnapshot
        {
            internal BitArray Explored;
            internal List<MapPin> Pins = new List<MapPin>();

            /// <summary>
            /// Throws InvalidDataException on any malformed input; callers catch it and discard the
            /// data.
            /// </summary>
            internal static MapSnapshot Read(byte[] bytes)
            {
                // Version, cell count and pin count are three ints, so at least 12 bytes;
                // MaxSnapshotBytes caps the decompressed input.
                if (bytes == null || bytes.Length < 12 || bytes.Length > MaxSnapshotBytes) throw new InvalidDataException("Snapshot length invalid.");
                ZPackage package = new ZPackage(bytes);
                int version = package.ReadInt();
                if (version != 3) throw new InvalidDataException("Unexpected SharedMap version: " + version);
                int exploredLength = package.ReadInt();
                // Must lie between 1 and MaxExploredCells before a BitArray of that size is
                // allocated.
                if (exploredLength <= 0 || exploredLength > MaxExploredCells) throw new InvalidDataException("Exploration size invalid.");
                MapSnapshot snapshot = new MapSnapshot { Explored = new BitArray(exploredLength) };
                for (int i = 0; i < exploredLength; i++) snapshot.Explored[i] = package.ReadBool();
                int pinCount = package.ReadInt();
                // Bounds the allocation loop; a negative count or one above 10,000 is rejected.
                if (pinCount < 0 || pinCount > MaxPins) throw new InvalidDataException("Pin count invalid.");
                for (int i = 0; i < pinCount; i++)
                {
                    MapPin pin = new MapPin();
                    pin.Owner = package.ReadLong(); pin.Name = package.ReadString(); pin.Position = package.ReadVector3();
                    pin.Type = package.ReadInt(); pin.Checked = package.ReadBool(); pin.Author = package.ReadString();
                    snapshot.Pins.Add(pin);
                }
                return snapshot;
            }
        }

        private sealed class MapPin
        {
            internal long Owner;
            internal string Name;
            internal Vector3 Position;
            internal int Type;
            internal bool Checked;
            internal string Author;
            /// <summary>
            /// Pin identity used for deduplication. "R" formatting keeps float positions exact, so
            /// nearby pins stay distinct. For example, owner 7, type 3, position (1.5, 0, -2) and
            /// name "Base" give "7|3|1.5|0|-2|Base".
            /// </summary>
            internal string Key { get { return Owner.ToString(CultureInfo.InvariantCulture) + "|" + Type.ToString(CultureInfo.InvariantCulture) + "|" + Position.x.ToString("R", CultureInfo.InvariantCulture) + "|" + Position.y.ToString("R", CultureInfo.InvariantCulture) + "|" + Position.z.ToString("R", CultureInfo.InvariantCulture) + "|" + Name; } }
        }
    }

    /// <summary>
    /// Marker added by TableStartPostfix so the switch patches can recognise a table's read switch
    /// and reach its table.
    /// </summary>
    internal sealed class MapSyncSwitch : MonoBehaviour
    {
        internal MapTable Table;
    }

    internal sealed class MapSyncRunner : MonoBehaviour
    {
        private void Update() { MapSyncModule.Tick(); }
    }
}
