/*
 * Lets a living player revive a fallen one by holding Use near them, with the server checking each
 * request. A fallen client gets a fresh token from OnLocalDeath and routes an announce RPC with it
 * every few seconds while ReviveOtherPlayersModule.IsWaiting holds. Other clients store it in
 * RemoteDeaths until it expires or is cancelled. Each Update registers the RPCs, ticks
 * ReviveRecoveryCoordinator, announces, prunes stale deaths and tracks the hold on the nearest
 * fallen player in view. A completed hold sends a request. The server checks that the sender owns
 * the rescuer ID, then routes an approval. The fallen client checks the token and that the
 * approval came from the server, then calls ReviveRecoveryCoordinator.TryStartRevive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    public sealed class ReviveHoldInteraction : MonoBehaviour
    {
        /// <summary>
        /// Last token announced for a fallen player and the realtime when that announcement
        /// arrived.
        /// </summary>
        private sealed class RemoteDeath { internal string Token; internal float LastSeen; }
        private const string RpcAnnounce = "EncounterQoL_Revive_Announce";
        private const string RpcCancel = "EncounterQoL_Revive_Cancel";
        private const string RpcRequest = "EncounterQoL_Revive_Request";
        private const string RpcApproved = "EncounterQoL_Revive_Approved";

        private const float HoldDuration = 1.0f;
        private const float InteractionRange = 3.0f;
        private const float AnnouncementInterval = 4.0f;
        /// <summary>
        /// An entry expires after 12 seconds without an announcement; at a 4-second interval, two
        /// missed announcements in a row are survived and a third drops it.
        /// </summary>
        private const float AnnouncementExpiry = 12.0f;

        /// <summary>
        /// Fetched by reflection and left null if the field is absent; every reader checks for null
        /// before use.
        /// </summary>
        private static readonly FieldInfo PeerCharacterIdField =
            AccessTools.Field(typeof(ZNetPeer), "m_characterID");
        private static readonly FieldInfo PeerUidField =
            AccessTools.Field(typeof(ZNetPeer), "m_uid");
        /// <summary>
        /// Keyed by player ID, so a new death announcement for the same player replaces the old
        /// token.
        /// </summary>
        private static readonly Dictionary<long, RemoteDeath> RemoteDeaths =
            new Dictionary<long, RemoteDeath>();
        /// <summary>
        /// Reused buffer so RemoveExpiredDeaths can remove keys after enumerating the dictionary
        /// rather than during it.
        /// </summary>
        private static readonly List<long> Expired = new List<long>();
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; comparing it with
        /// ZRoutedRpc.instance both triggers re-registration for a new session and gates every
        /// send.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        /// <summary>
        /// Token for the local player's current death, null while not down; it ties announce,
        /// cancel, request and approval to one death.
        /// </summary>
        private static string _localToken;
        private static float _nextAnnouncement;
        private static float _nextRegistrationAttempt;
        private static float _nextMissingTargetLog;
        private static long _holdingPlayerId;
        private static string _holdingToken;
        private static float _holdStart;
        private static bool _requestSent;
        private static bool _holdingValid;

        /// <summary>
        /// A zero _nextAnnouncement makes the next BroadcastDeath announce at once and log it as
        /// the first announcement.
        /// </summary>
        internal static void OnLocalDeath()
        {
            _localToken = Guid.NewGuid().ToString("N");
            _nextAnnouncement = 0f;
            ResetHold();
        }

        /// <summary>
        /// The cancel carries the current token so other clients drop only the entry for this death
        /// and reset any hold on it.
        /// </summary>
        internal static void StopWaiting()
        {
            if (!string.IsNullOrEmpty(_localToken))
            {
                Player local = Player.m_localPlayer;
                if (local != null && ZRoutedRpc.instance != null && _registeredRpc == ZRoutedRpc.instance)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcCancel, local.GetPlayerID(), _localToken);
            }
            _localToken = null;
            ResetHold();
        }

        /// <summary>
        /// Clearing _registeredRpc forces the handlers to be registered again on the next Update.
        /// </summary>
        internal static void ResetSession()
        {
            StopWaiting();
            RemoteDeaths.Clear();
            Expired.Clear();
            _registeredRpc = null;
            _nextRegistrationAttempt = 0f;
            _nextMissingTargetLog = 0f;
        }

        private static void ResetHold()
        {
            _holdingPlayerId = 0L;
            _holdingToken = null;
            _holdStart = 0f;
            _requestSent = false;
            _holdingValid = false;
        }

        private void Update()
        {
            if (Game.instance == null || ZNet.instance == null)
            {
                ResetHold();
                return;
            }

            // Registration comes first because the broadcast and the hold request both need
            // _registeredRpc or ZRoutedRpc.instance to be ready in the same frame.
            RegisterRpcs();
            ReviveRecoveryCoordinator.Tick();
            BroadcastDeath();
            RemoveExpiredDeaths();
            UpdateHold();
        }

        private static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registers once per routed-RPC instance, and not before the retry time set after a
            // failure.
            if (rpc == null || _registeredRpc == rpc || Time.realtimeSinceStartup < _nextRegistrationAttempt) return;
            try
            {
                rpc.Register<long, string>(RpcAnnounce, OnDeathAnnouncement);
                rpc.Register<long, string>(RpcCancel, OnDeathCancelled);
                rpc.Register<long, string, long>(RpcRequest, OnReviveRequested);
                rpc.Register<long, string, long>(RpcApproved, OnReviveApproved);
                _registeredRpc = rpc;
            }
            catch (Exception ex)
            {
                // A failed registration is retried after 5 seconds instead of every frame.
                _nextRegistrationAttempt = Time.realtimeSinceStartup + 5f;
                Debug.LogError("[Encounter QoL] Revive RPC registration failed: " + ex);
            }
        }

        private static void BroadcastDeath()
        {
            // Announces only while waiting for a revive, with a token, on a registered RPC
            // instance, and at most once per AnnouncementInterval.
            if (!ReviveOtherPlayersModule.IsWaiting || string.IsNullOrEmpty(_localToken) ||
                ZRoutedRpc.instance == null || _registeredRpc != ZRoutedRpc.instance ||
                Time.realtimeSinceStartup < _nextAnnouncement) return;
            Player local = Player.m_localPlayer;
            if (local == null) return;
            bool first = _nextAnnouncement == 0f;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAnnounce, local.GetPlayerID(), _localToken);
            if (first)
                Debug.Log("[ReviveTrace] Death announcement sent; host=" +
                          ZNet.instance.IsServer() + ", player=" + local.GetPlayerID());
            _nextAnnouncement = Time.realtimeSinceStartup + AnnouncementInterval;
        }

        private static void OnDeathAnnouncement(long sender, long playerId, string token)
        {
            // Announcements without an ID or token, and echoes of the local player's own death,
            // are ignored.
            if (playerId == 0L || string.IsNullOrEmpty(token)) return;
            Player local = Player.m_localPlayer;
            if (local != null && playerId == local.GetPlayerID()) return;
            RemoteDeath existing;
            if (!RemoteDeaths.TryGetValue(playerId, out existing) || existing.Token != token)
                Debug.Log("[ReviveTrace] Death announcement received; sender=" + sender + ", player=" + playerId);
            // Every announcement replaces the entry to refresh LastSeen; the log line fires only
            // for a new player or a changed token.
            RemoteDeaths[playerId] = new RemoteDeath
            {
                Token = token,
                LastSeen = Time.realtimeSinceStartup
            };
        }

        private static void OnDeathCancelled(long sender, long playerId, string token)
        {
            RemoteDeath existing;
            // The token must match, so a cancel for an earlier death cannot remove a newer one.
            if (RemoteDeaths.TryGetValue(playerId, out existing) && existing.Token == token)
                RemoteDeaths.Remove(playerId);
            if (_holdingPlayerId == playerId && _holdingToken == token) ResetHold();
        }

        private static void OnReviveRequested(long sender, long playerId, string token, long rescuerId)
        {
            ZNet net = ZNet.instance;
            // Only the server acts on requests, and a player cannot be their own rescuer.
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null ||
                playerId == 0L || rescuerId == 0L || playerId == rescuerId ||
                string.IsNullOrEmpty(token)) return;

            Debug.Log("[ReviveTrace] Server got revive request; sender=" + sender +
                      ", fallen=" + playerId + ", rescuer=" + rescuerId);
            bool validRescuer = false;
            // A request from the host itself is checked against the host's own living local
            // player.
            if (sender == ZNet.GetUID())
            {
                Player local = Player.m_localPlayer;
                validRescuer = local != null && local.GetPlayerID() == rescuerId && !local.IsDead();
            }
            else
            {
                ZNetPeer peer = net.GetPeer(sender);
                if (peer != null && PeerCharacterIdField != null)
                {
                    // For a remote sender, the peer's character ZDOID must equal the ZDO uid of a
                    // living player whose ID is the claimed rescuer.
                    ZDOID characterId = (ZDOID)PeerCharacterIdField.GetValue(peer);
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null || player.IsDead() || player.GetPlayerID() != rescuerId) continue;
                        ZNetView view = player.GetComponent<ZNetView>();
                        if (view != null && view.IsValid() && view.GetZDO() != null &&
                            view.GetZDO().m_uid.Equals(characterId))
                        { validRescuer = true; break; }
                    }
                }
                if (!validRescuer)
                    Debug.LogWarning("[ReviveTrace] Remote rescuer identity mismatch; peerFound=" +
                        (peer != null) + ", peerCharacterField=" + (PeerCharacterIdField != null) +
                        ", rescuer=" + rescuerId);
            }
            if (!validRescuer)
            {
                Debug.LogWarning("[Encounter QoL] Revive rejected: sender does not own rescuer ID.");
                return;
            }

            Debug.Log("[ReviveTrace] Server approved rescue; fallen=" +
                      playerId + ", rescuer=" + rescuerId);
            // The approval goes out to target 0L with the original token and rescuer; each
            // receiver filters it in OnReviveApproved.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcApproved, playerId, token, rescuerId);
        }
        private static void OnReviveApproved(long sender, long playerId, string token, long rescuerId)
        {
            ZNet net = ZNet.instance;
            Player local = Player.m_localPlayer;
            // Acted on only by the fallen player the approval names, while still waiting, with the
            // exact current token compared ordinally.
            if (net == null || local == null || !ReviveOtherPlayersModule.IsWaiting ||
                local.GetPlayerID() != playerId || string.IsNullOrEmpty(_localToken) ||
                !string.Equals(token, _localToken, StringComparison.Ordinal)) return;
            Debug.Log("[ReviveTrace] Fallen client received matching approval; host=" +
                      net.IsServer() + ", sender=" + sender + ", rescuer=" + rescuerId);

            // The approval must come from the server: on the host, from its own UID; on a client,
            // from the server peer's m_uid.
            if (net.IsServer())
            {
                if (sender != ZNet.GetUID()) return;
            }
            else
            {
                ZNetPeer server = net.GetServerPeer();
                if (server == null || PeerUidField == null ||
                    Convert.ToInt64(PeerUidField.GetValue(server)) != sender) return;
            }
            Debug.Log("[ReviveTrace] Server identity verified; attempting revival of local player.");

            ReviveRecoveryCoordinator.TryStartRevive(rescuerId);
        }

        private static void RemoveExpiredDeaths()
        {
            Expired.Clear();
            float now = Time.realtimeSinceStartup;
            foreach (KeyValuePair<long, RemoteDeath> pair in RemoteDeaths)
                if (now - pair.Value.LastSeen > AnnouncementExpiry) Expired.Add(pair.Key);
            foreach (long playerId in Expired) RemoteDeaths.Remove(playerId);
        }

        private static Player FindFallenPlayer()
        {
            Player local = Player.m_localPlayer;
            // No target is looked for when the local player is dead or waiting, when fewer than
            // two players are connected, or when no death is known.
            if (local == null || local.IsDead() || ReviveOtherPlayersModule.IsWaiting ||
                ZNet.instance == null || ZNet.instance.GetNrOfPlayers() < 2 ||
                RemoteDeaths.Count == 0) return null;

            Camera cam = Camera.main;
            // Without a main camera, a point 1.6 units above the player and the player's facing
            // are used as the view ray.
            Vector3 rayOrigin = cam != null ? cam.transform.position : local.transform.position + Vector3.up * 1.6f;
            Vector3 rayDirection = cam != null ? cam.transform.forward : local.transform.forward;
            Player best = null;
            float bestDistance = float.MaxValue;

            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate == local || !candidate.IsDead()) continue;
                RemoteDeath death;
                if (!RemoteDeaths.TryGetValue(candidate.GetPlayerID(), out death)) continue;

                float distance = Vector3.Distance(local.transform.position, candidate.transform.position);
                // Keeps the nearest fallen player within 3 units; ties keep the earlier candidate.
                if (distance > InteractionRange || distance >= bestDistance) continue;

                Vector3 targetDirection = candidate.GetCenterPoint() - rayOrigin;
                if (targetDirection.sqrMagnitude < 0.01f) continue;
                // The target's center must lie within about 37 degrees of the view direction,
                // since 0.80 is roughly cos 37°.
                if (Vector3.Dot(rayDirection.normalized, targetDirection.normalized) < 0.80f) continue;

                best = candidate;
                bestDistance = distance;
            }

            return best;
        }

        private static void UpdateHold()
        {
            Player target = FindFallenPlayer();
            if (target == null)
            {
                // When deaths are known but none is targetable, a diagnostic line per announced
                // player is logged at most every 8 seconds.
                if (RemoteDeaths.Count > 0 && Time.realtimeSinceStartup >= _nextMissingTargetLog)
                {
                    _nextMissingTargetLog = Time.realtimeSinceStartup + 8f;
                    foreach (long announcedId in RemoteDeaths.Keys)
                    {
                        Player visible = null;
                        foreach (Player p in Player.GetAllPlayers())
                            if (p != null && p.GetPlayerID() == announcedId)
                            { visible = p; break; }
                        Debug.Log("[ReviveTrace] Announced fallen player " + announcedId +
                                  "; visibleEntity=" + (visible != null) +
                                  "; deadFlag=" + (visible != null && visible.IsDead()));
                    }
                }
                ResetHold();
                return;
            }
            long targetId = target.GetPlayerID();
            // Safe to index, because FindFallenPlayer only returns players whose ID is in
            // RemoteDeaths.
            RemoteDeath death = RemoteDeaths[targetId];
            _holdingValid = true;

            // A new target or a new token for the same player starts the hold over.
            if (_holdingPlayerId != targetId || _holdingToken != death.Token)
            {
                _holdingPlayerId = targetId;
                _holdingToken = death.Token;
                _holdStart = 0f;
                _requestSent = false;
            }

            // Releasing Use resets progress and allows another request on the next hold.
            if (!ZInput.GetButton("Use"))
            {
                _holdStart = 0f;
                _requestSent = false;
                return;
            }
            if (_requestSent) return;

            float now = Time.realtimeSinceStartup;
            // The first held frame only records the start, so the request goes out HoldDuration
            // after it.
            if (_holdStart <= 0f) { _holdStart = now; return; }
            if (now - _holdStart < HoldDuration) return;
            if (ZRoutedRpc.instance == null) return;

            // Set before sending so a single hold sends one request until Use is released.
            _requestSent = true;
            Player local = Player.m_localPlayer;
            if (local == null) { _requestSent = false; return; }
            Debug.Log("[ReviveTrace] Hold completed; sending rescue request for " + targetId +
                      "; rescuer=" + local.GetPlayerID());
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequest, targetId, death.Token, local.GetPlayerID());
        }

        private void OnGUI()
        {
            if (!_holdingValid) return;
            // A 300×50 box centred horizontally at 57% of the screen height.
            Rect bar = new Rect((Screen.width - 300f) * 0.5f, Screen.height * 0.57f, 300f, 50f);
            if (_requestSent)
            {
                GUI.Box(bar, "Revive request sent");
                return;
            }
            // Example: holding for 0.5 seconds with HoldDuration 1 shows "Hold E to Revive  50%".
            float progress = _holdStart > 0f
                ? Mathf.Clamp01((Time.realtimeSinceStartup - _holdStart) / HoldDuration)
                : 0f;
            string text = progress > 0f
                ? "Hold E to Revive  " + Mathf.RoundToInt(progress * 100f) + "%"
                : "Hold E for 1 second to Revive";
            GUI.Box(bar, text);
        }

        /// <summary>
        /// Clears the static hold state so the prompt does not outlive this component.
        /// </summary>
        private void OnDestroy() { ResetHold(); }
    }
}
