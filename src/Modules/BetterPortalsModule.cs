/*
 * Adds one-to-one portal pairings held on the server on top of the game's tag matching. It also
 * adds a list window and an optional bypass of carried-item limits. With Shift held, Interact
 * sends routed RPCs asking for eligible named portals and shows them in a Unity UI window; the
 * chosen pair is sent back, and the server writes and pushes both ZDOs. The client caches that
 * result briefly until the synced values arrive. Harmony patches supply the stored target when the
 * game finds no tag connection, extend hover text, guard camera zoom and toggle m_allowAllItems.
 * Static fields hold the state that the patches, RPC handlers and per-frame driver share, and
 * Shutdown resets them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Extensions;

namespace EncounterQoL.Modules
{
    // Networked portal destinations. Each custom pair stores each side's ZDOID plus a
    // cached display name. Vanilla tag portals remain untouched and vanilla behavior
    // wins whenever any vanilla tag group exists.
    internal sealed class BetterPortalsModule : IQoLModule
    {
        /// <summary>
        /// ZDO key holding the partner portal's ZDOID; ZDOID.None means unpaired. PairPortals
        /// writes it on both sides, so a valid pair always points each way.
        /// </summary>
        private const string TargetKey = "EncounterQoL_BetterPortal_Target";
        /// <summary>
        /// Partner's display name cached on this side, so hover text can show it without looking up
        /// the partner ZDO; RPC_RenamePortal keeps it current when the partner is renamed.
        /// </summary>
        private const string TargetNameKey = "EncounterQoL_BetterPortal_TargetName";

        /// <summary>
        /// Route names for three request/reply pairs, each carrying one ZPackage. Requests are sent
        /// with target 0L and acted on only where ZNet reports a server; replies go back to the
        /// requesting sender.
        /// </summary>
        private const string RpcRequestList = "EncounterQoL_BetterPortals_RequestList";
        private const string RpcPortalList = "EncounterQoL_BetterPortals_PortalList";
        private const string RpcSetDestination = "EncounterQoL_BetterPortals_SetDestination";
        private const string RpcSetResult = "EncounterQoL_BetterPortals_SetResult";
        private const string RpcRenamePortal = "EncounterQoL_BetterPortals_RenamePortal";
        private const string RpcRenameResult = "EncounterQoL_BetterPortals_RenameResult";

        /// <summary>
        /// Seconds, measured on Time.realtimeSinceStartup, that a client-side pending pairing stays
        /// readable after a successful SetResult.
        /// </summary>
        private const float PendingOverrideLifetime = 15f;

        /// <summary>
        /// Static because the Harmony patches and RPC callbacks are static; every use is
        /// null-conditional, so logging stops after Shutdown.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Null before Initialize and after Shutdown; ShouldOverridePortalRestrictions treats null
        /// as off.
        /// </summary>
        private static ConfigEntry<bool> _anythingThroughPortals;
        /// <summary>
        /// Portal that the local client last requested a list for. While set, RPC_PortalList drops
        /// replies naming any other portal; it stays set after a reply until the next request or
        /// Shutdown.
        /// </summary>
        private static ZDOID _pendingListSource = ZDOID.None;
        /// <summary>
        /// Client-side cache, keyed by portal ZDOID, of targets the server reported as set but that
        /// may not yet be in the local ZDO. It is consulted only when the persisted TargetKey is
        /// None, and entries expire after PendingOverrideLifetime.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingTarget> PendingTargets = new Dictionary<ZDOID, PendingTarget>();

        private readonly ConfigFile _config;
        private Harmony _harmony;

        private static GameObject _driverObject;
        /// <summary>
        /// ZRoutedRpc instance that the handlers were registered on; when ZRoutedRpc.instance
        /// becomes a different object, EnsureRpcRegistered registers again.
        /// </summary>
        private static ZRoutedRpc _registeredRoutedRpc;
        /// <summary>
        /// Non-null exactly while a list window exists; the camera-scroll and TextInput patches and
        /// the driver read it through IsWindowOpen.
        /// </summary>
        private static BetterPortalWindow _window;
        /// <summary>
        /// Counts bypass scopes currently open across nested or overlapping UpdatePortal and
        /// Teleport calls; it is raised only when a scope actually forced m_allowAllItems.
        /// </summary>
        private static int _portalRestrictionBypassDepth;

        /// <summary>
        /// Only stores dependencies; nothing is bound, patched or created until Initialize runs.
        /// </summary>
        internal BetterPortalsModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name => "Better Portals";

        /// <summary>
        /// Binds the config before patching, so the restriction patches never see an unbound entry
        /// once they are active; the driver is created last.
        /// </summary>
        public void Initialize()
        {
            // Off by default. The patches read .Value on every portal update and teleport, so a
            // change applies on the next call.
            _anythingThroughPortals = _config.BindConfig(
                "Portals",
                "Anything Through Portals",
                false,
                "When enabled, normally restricted carried items may pass through portals. World-level portal availability rules such as No Portals remain authoritative.");

            // One Harmony id for every patch class, so UnpatchSelf in Shutdown removes exactly
            // these patches and no others.
            _harmony = new Harmony("com.taltavia.encounterqol.betterportals");
            _harmony.PatchAll(typeof(PortalInteractPatch));
            _harmony.PatchAll(typeof(PortalSetTextPatch));
            _harmony.PatchAll(typeof(PortalHoverPatch));
            _harmony.PatchAll(typeof(ConnectionOverridePatch));
            _harmony.PatchAll(typeof(UpdatePortalPatch));
            _harmony.PatchAll(typeof(TeleportPortalPatch));
            _harmony.PatchAll(typeof(TextInputVisiblePatch));
            _harmony.PatchAll(typeof(PortalCameraScrollPatch));

            // The driver's Update keeps trying RPC registration until ZRoutedRpc exists, so
            // incoming replies have handlers even before this client sends a request.
            CreateDriver();
            _log?.LogInfo("Better Portals initialized. E renames; Shift+E opens portal list.");
        }

        /// <summary>
        /// Unpatches first, so no patch can run against the state cleared below.
        /// </summary>
        public void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;

            // The window component lives on the driver object, so it is closed first to restore
            // the cursor and remove its canvas before the driver is destroyed.
            CloseWindow();
            if (_driverObject != null)
            {
                UnityEngine.Object.Destroy(_driverObject);
                _driverObject = null;
            }

            // Every static goes back to its initial value, so a later Initialize starts from the
            // same state as a fresh load.
            PendingTargets.Clear();
            _registeredRoutedRpc = null;
            _pendingListSource = ZDOID.None;
            _portalRestrictionBypassDepth = 0;
            _anythingThroughPortals = null;
            _log = null;
        }

        /// <summary>
        /// Guards against calls after Shutdown, when the config entry has been cleared to null.
        /// </summary>
        private static bool ShouldOverridePortalRestrictions()
            => _anythingThroughPortals != null && _anythingThroughPortals.Value;

        private static bool IsWindowOpen => _window != null;

        /// <summary>
        /// Substituted by PortalCameraScrollPatch for the mouse-wheel reads in
        /// GameCamera.UpdateCamera. While the list is open it returns 0, so the wheel scrolls the
        /// list instead of zooming; otherwise it passes the real value through.
        /// </summary>
        private static float GetPortalCameraScroll()
            => IsWindowOpen ? 0f : ZInput.GetMouseScrollWheel();

        /// <summary>
        /// Idempotent. DontDestroyOnLoad keeps the driver, and any window component on it, alive
        /// across scene loads, so its Update keeps running.
        /// </summary>
        private static void CreateDriver()
        {
            if (_driverObject != null)
                return;

            _driverObject = new GameObject("EncounterQoL_BetterPortals");
            UnityEngine.Object.DontDestroyOnLoad(_driverObject);
            _driverObject.AddComponent<BetterPortalsDriver>();
        }

        /// <summary>
        /// Runs every frame from the driver and before each outgoing request. The reference
        /// comparison makes it a no-op once the current instance is registered. On an exception the
        /// field is cleared, so the next frame tries again.
        /// </summary>
        private static void EnsureRpcRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredRoutedRpc)
                return;

            try
            {
                rpc.Register<ZPackage>(RpcRequestList, RPC_RequestPortalList);
                rpc.Register<ZPackage>(RpcPortalList, RPC_PortalList);
                rpc.Register<ZPackage>(RpcSetDestination, RPC_SetDestination);
                rpc.Register<ZPackage>(RpcSetResult, RPC_SetResult);
                rpc.Register<ZPackage>(RpcRenamePortal, RPC_RenamePortal);
                rpc.Register<ZPackage>(RpcRenameResult, RPC_RenameResult);
                _registeredRoutedRpc = rpc;
                _log?.LogInfo("Better Portals network RPCs registered.");
            }
            catch (Exception ex)
            {
                _registeredRoutedRpc = null;
                _log?.LogError("Better Portals RPC registration failed: " + ex);
            }
        }

        /// <summary>
        /// Runs once per frame and removes expired or null entries. Keys are collected first
        /// because removing from a Dictionary while enumerating it throws. Example: an entry added
        /// at t=100 expires at 115 and is removed on the first frame where now &gt;= 115.
        /// </summary>
        private static void CleanupPendingTargets()
        {
            if (PendingTargets.Count == 0)
                return;

            float now = Time.realtimeSinceStartup;
            List<ZDOID> expired = null;
            foreach (KeyValuePair<ZDOID, PendingTarget> entry in PendingTargets)
            {
                if (entry.Value == null || entry.Value.ExpiresAt <= now)
                {
                    if (expired == null)
                        expired = new List<ZDOID>();
                    expired.Add(entry.Key);
                }
            }

            if (expired == null)
                return;

            for (int i = 0; i < expired.Count; i++)
                PendingTargets.Remove(expired[i]);
        }

        /// <summary>
        /// Returns null for a portal without a valid network view; every caller treats null as
        /// nothing to read or change.
        /// </summary>
        private static ZDO GetPortalZdo(TeleportWorld portal)
        {
            if (portal == null || portal.m_nview == null || !portal.m_nview.IsValid())
                return null;

            return portal.m_nview.GetZDO();
        }

        /// <summary>
        /// Untrimmed, so the grouping checks compare the exact stored string.
        /// </summary>
        private static string GetRawPortalTag(ZDO zdo)
            => zdo?.GetString(ZDOVars.s_tag, string.Empty) ?? string.Empty;

        /// <summary>
        /// True when any other portal in ZDOMan's list has exactly the same raw tag, using ordinal
        /// comparison. "Home" and "Home" form a group, "Home" and "home" do not, and two untagged
        /// portals, both "", also count as a group. It is a linear scan and runs from hover,
        /// connection and RPC code.
        /// </summary>
        private static bool HasVanillaTagGroup(ZDO portal)
        {
            if (portal == null || ZDOMan.instance == null)
                return false;

            string tag = GetRawPortalTag(portal);
            List<ZDO> list = ZDOMan.instance.GetPortalList();
            if (list == null)
                return false;

            for (int i = 0; i < list.Count; i++)
            {
                ZDO candidate = list[i];
                if (candidate == null || candidate.m_uid == portal.m_uid)
                    continue;
                if (string.Equals(tag, GetRawPortalTag(candidate), StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Trimmed display name; a whitespace-only tag yields empty, which every caller treats as
        /// unnamed. The trim applies only to display and eligibility, not to the raw-tag grouping.
        /// </summary>
        private static string GetPortalName(ZDO zdo)
        {
            if (zdo == null)
                return string.Empty;

            string name = zdo.GetString(ZDOVars.s_tag, string.Empty);
            return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        }

        /// <summary>
        /// The persisted ZDO value always wins, and the pending cache only fills the gap before the
        /// server's write syncs. Expiry is checked here as well, because cleanup runs only once per
        /// frame.
        /// </summary>
        private static ZDOID GetStoredTarget(ZDO source)
        {
            if (source == null)
                return ZDOID.None;

            ZDOID persisted = source.GetZDOID(TargetKey);
            if (!persisted.IsNone())
                return persisted;

            PendingTarget pending;
            if (PendingTargets.TryGetValue(source.m_uid, out pending) &&
                pending != null &&
                pending.ExpiresAt > Time.realtimeSinceStartup)
            {
                return pending.Target;
            }

            return ZDOID.None;
        }

        /// <summary>
        /// Same precedence as GetStoredTarget: a non-blank persisted name first, then an unexpired
        /// pending name, otherwise empty.
        /// </summary>
        private static string GetStoredTargetName(ZDO source)
        {
            if (source == null)
                return string.Empty;

            string name = source.GetString(TargetNameKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(name))
                return name.Trim();

            PendingTarget pending;
            if (PendingTargets.TryGetValue(source.m_uid, out pending) &&
                pending != null &&
                pending.ExpiresAt > Time.realtimeSinceStartup)
            {
                return pending.Name ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces any earlier entry for the same source, which restarts its lifetime from now.
        /// </summary>
        private static void AddPendingTarget(ZDOID source, ZDOID target, string targetName)
        {
            PendingTargets[source] = new PendingTarget
            {
                Target = target,
                Name = targetName ?? string.Empty,
                ExpiresAt = Time.realtimeSinceStartup + PendingOverrideLifetime
            };
        }

        /// <summary>
        /// Builds the destination line for hover text. In a tag group it reports the game's own
        /// connection, or waiting if there is none. The connection postfix leaves such portals
        /// alone because its own tag-group check fails. Otherwise it uses the stored target,
        /// preferring the cached name, then the target's tag, then "Unknown Portal".
        /// </summary>
        private static string GetHoverDestination(TeleportWorld portal)
        {
            ZDO source = GetPortalZdo(portal);
            if (source == null)
                return "None";

            if (HasVanillaTagGroup(source))
            {
                ZDOID native = source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (native.IsNone())
                    return "Waiting for matching portal";

                string nativeName = GetPortalName(ZDOMan.instance?.GetZDO(native));
                return string.IsNullOrWhiteSpace(nativeName) ? "Unnamed Portal" : nativeName;
            }

            ZDOID target = GetStoredTarget(source);
            if (target.IsNone())
                return "None";

            string storedName = GetStoredTargetName(source);
            if (!string.IsNullOrWhiteSpace(storedName))
                return storedName;

            string ownName = GetPortalName(ZDOMan.instance?.GetZDO(target));
            return string.IsNullOrWhiteSpace(ownName) ? "Unknown Portal" : ownName;
        }

        /// <summary>
        /// Linear membership test against ZDOMan's portal list. It rejects ZDOIDs from requests
        /// that do not refer to portals, and limits the connection postfix to portal ZDOs.
        /// </summary>
        private static bool IsPortalZdo(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null)
                return false;

            List<ZDO> list = ZDOMan.instance.GetPortalList();
            if (list == null)
                return false;

            for (int i = 0; i < list.Count; i++)
            {
                ZDO candidate = list[i];
                if (candidate != null && candidate.m_uid == id)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Makes this peer the owner before the server handlers write to the ZDO; every Set below
        /// is preceded by this call.
        /// </summary>
        private static void ClaimForServer(ZDO zdo)
        {
            if (zdo == null)
                return;

            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        /// <summary>
        /// Pushes the ZDO to peers right away instead of waiting for the regular sync.
        /// </summary>
        private static void ForceSend(ZDO zdo)
        {
            if (zdo == null || ZDOMan.instance == null)
                return;

            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>
        /// Clears this portal's pairing. The partner is cleared only if it still points back, so a
        /// partner already re-paired elsewhere keeps its new pair. Example: after A↔B, B is paired
        /// to C; breaking A then clears only A. Only persisted values are read; the pending cache
        /// is not involved.
        /// </summary>
        private static void BreakCustomPair(ZDO portal)
        {
            if (portal == null || ZDOMan.instance == null)
                return;

            ZDOID oldTarget = portal.GetZDOID(TargetKey);
            if (!oldTarget.IsNone())
            {
                ZDO other = ZDOMan.instance.GetZDO(oldTarget);
                if (other != null && other.GetZDOID(TargetKey) == portal.m_uid)
                {
                    ClaimForServer(other);
                    other.Set(TargetKey, ZDOID.None);
                    other.Set(TargetNameKey, string.Empty);
                    ForceSend(other);
                }
            }

            ClaimForServer(portal);
            portal.Set(TargetKey, ZDOID.None);
            portal.Set(TargetNameKey, string.Empty);
            ForceSend(portal);
        }

        /// <summary>
        /// Both sides are broken first, so the old partners of either side are released. Example:
        /// with A↔B and C↔D, pairing A with C clears B and D, then writes A→C and C→A. Each side
        /// stores the other side's name.
        /// </summary>
        private static void PairPortals(ZDO source, ZDO target, string sourceName, string targetName)
        {
            BreakCustomPair(source);
            BreakCustomPair(target);

            ClaimForServer(source);
            ClaimForServer(target);

            source.Set(TargetKey, target.m_uid);
            source.Set(TargetNameKey, targetName);
            target.Set(TargetKey, source.m_uid);
            target.Set(TargetNameKey, sourceName);

            ForceSend(source);
            ForceSend(target);
        }

        /// <summary>
        /// Records the source so RPC_PortalList can ignore replies for other portals, then sends
        /// the request with target 0L; only the server's handler acts on it.
        /// </summary>
        private static void RequestPortalList(TeleportWorld portal)
        {
            EnsureRpcRegistered();
            ZDO source = GetPortalZdo(portal);
            if (source == null || ZRoutedRpc.instance == null)
                return;

            _pendingListSource = source.m_uid;
            ZPackage package = new ZPackage();
            package.Write(source.m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequestList, new object[] { package });
        }

        /// <summary>
        /// Server handler. It lists every other portal that has a non-blank name and is not in a
        /// tag group, sorted by name ignoring case. The reply to the sender carries the source, its
        /// persisted target, a count, then id and name pairs.
        /// </summary>
        private static void RPC_RequestPortalList(long sender, ZPackage package)
        {
            if (package == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null)
                return;

            ZDOID source = package.ReadZDOID();
            ZDO sourceZdo = ZDOMan.instance.GetZDO(source);
            // None when the server does not know the source; the list is still built and sent.
            ZDOID current = sourceZdo?.GetZDOID(TargetKey) ?? ZDOID.None;

            List<PortalChoice> choices = new List<PortalChoice>();
            List<ZDO> list = ZDOMan.instance.GetPortalList();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO candidate = list[i];
                    if (candidate == null || candidate.m_uid == source)
                        continue;

                    string candidateName = GetPortalName(candidate);
                    if (!string.IsNullOrWhiteSpace(candidateName) && !HasVanillaTagGroup(candidate))
                    {
                        choices.Add(new PortalChoice
                        {
                            Id = candidate.m_uid,
                            Name = candidateName
                        });
                    }
                }
            }

            // Ties in name, such as "Mine" and "mine", are ordered by ZDOID hash code, so equal
            // names still get a fixed order.
            choices.Sort((left, right) =>
            {
                int comparison = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
                return comparison != 0 ? comparison : left.Id.GetHashCode().CompareTo(right.Id.GetHashCode());
            });

            // The write order here must match the read order in RPC_PortalList exactly.
            ZPackage reply = new ZPackage();
            reply.Write(source);
            reply.Write(current);
            reply.Write(choices.Count);
            for (int i = 0; i < choices.Count; i++)
            {
                reply.Write(choices[i].Id);
                reply.Write(choices[i].Name);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPortalList, new object[] { reply });
        }

        /// <summary>
        /// Client handler. The header is read before any filtering so the package position stays
        /// aligned.
        /// </summary>
        private static void RPC_PortalList(long sender, ZPackage package)
        {
            if (package == null || Player.m_localPlayer == null)
                return;

            ZDOID source = package.ReadZDOID();
            ZDOID current = package.ReadZDOID();
            int count = package.ReadInt();
            // Rejects a negative or oversized count before allocating the list or reading further.
            if (count < 0 || count > 5000)
            {
                _log?.LogWarning("Better Portals received invalid portal-list count: " + count);
                return;
            }

            // With no outstanding source recorded, any reply is accepted.
            if (!_pendingListSource.IsNone() && source != _pendingListSource)
                return;

            List<PortalChoice> choices = new List<PortalChoice>(count);
            for (int i = 0; i < count; i++)
            {
                PortalChoice choice = new PortalChoice
                {
                    Id = package.ReadZDOID(),
                    Name = package.ReadString()
                };
                choices.Add(choice);
            }

            // ShowWindow closes any open window first, so a new reply replaces the current list.
            ShowWindow(source, current, choices);
        }

        /// <summary>
        /// Called from a list button. It sends the source and the chosen id, then closes the window
        /// at once without waiting; the outcome arrives in RPC_SetResult.
        /// </summary>
        private static void SelectDestination(ZDOID source, PortalChoice choice)
        {
            if (choice == null || source.IsNone() || choice.Id.IsNone() || ZRoutedRpc.instance == null)
                return;

            ZPackage package = new ZPackage();
            package.Write(source);
            package.Write(choice.Id);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSetDestination, new object[] { package });
            CloseWindow();
        }

        /// <summary>
        /// Server handler. Pairing requires both ZDOs to exist and differ, both to be listed
        /// portals, neither to be in a tag group, and the target to have a name; an unnamed source
        /// is stored as "Unnamed Portal". A reply is always sent, with success false and empty
        /// names when any check fails.
        /// </summary>
        private static void RPC_SetDestination(long sender, ZPackage package)
        {
            if (package == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null)
                return;

            ZDOID sourceId = package.ReadZDOID();
            ZDOID targetId = package.ReadZDOID();

            bool success = false;
            string sourceName = string.Empty;
            string targetName = string.Empty;
            ZDO source = ZDOMan.instance.GetZDO(sourceId);
            ZDO target = ZDOMan.instance.GetZDO(targetId);
            if (source != null && target != null && sourceId != targetId && IsPortalZdo(sourceId) && IsPortalZdo(targetId) &&
                !HasVanillaTagGroup(source) && !HasVanillaTagGroup(target))
            {
                targetName = GetPortalName(target);
                if (!string.IsNullOrWhiteSpace(targetName))
                {
                    sourceName = GetPortalName(source);
                    if (string.IsNullOrWhiteSpace(sourceName))
                        sourceName = "Unnamed Portal";

                    PairPortals(source, target, sourceName, targetName);
                    success = true;
                }
            }

            ZPackage reply = new ZPackage();
            reply.Write(success);
            reply.Write(sourceId);
            reply.Write(targetId);
            reply.Write(sourceName);
            reply.Write(targetName);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSetResult, new object[] { reply });
        }

        /// <summary>
        /// Client handler for the pairing outcome. On failure it only shows a message. On success
        /// it caches both directions, so hover text and connections reflect the new pair before the
        /// synced ZDO values arrive.
        /// </summary>
        private static void RPC_SetResult(long sender, ZPackage package)
        {
            if (package == null)
                return;

            bool success = package.ReadBool();
            ZDOID source = package.ReadZDOID();
            ZDOID target = package.ReadZDOID();
            string sourceName = package.ReadString();
            string targetName = package.ReadString();

            if (!success)
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Could not connect that portal.");
                return;
            }

            // Each side is cached with the other side's name, mirroring the writes in PairPortals.
            AddPendingTarget(source, target, targetName);
            AddPendingTarget(target, source, sourceName);

            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Portal connected to " + targetName);
        }

        /// <summary>
        /// Trims on the client; the server trims again. An empty name is still sent, and the server
        /// treats it as clearing the name and any pairing.
        /// </summary>
        private static void RequestPortalRename(TeleportWorld portal, string requestedName)
        {
            EnsureRpcRegistered();
            ZDO zdo = GetPortalZdo(portal);
            if (zdo == null || ZRoutedRpc.instance == null)
                return;

            string name = requestedName == null ? string.Empty : requestedName.Trim();
            ZPackage package = new ZPackage();
            package.Write(zdo.m_uid);
            package.Write(name);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRenamePortal, new object[] { package });
        }

        /// <summary>
        /// Server rename handler. Any other portal whose raw tag exactly equals the new name loses
        /// its custom pair, and so does this portal, because a shared tag makes both a tag group.
        /// An empty name also unpairs this portal. Example: A↔B is renamed "Farm" while C is tagged
        /// "Farm"; C's pair is broken, A's pair and B's back-pointer are cleared, then A's tag is
        /// set.
        /// </summary>
        private static void RPC_RenamePortal(long sender, ZPackage package)
        {
            if (package == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null)
                return;

            ZDOID id = package.ReadZDOID();
            string requestedName = package.ReadString()?.Trim() ?? string.Empty;

            bool success = false;
            bool duplicate = false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && IsPortalZdo(id))
            {
                success = true;

                if (success)
                {
                    bool mustBreak = string.IsNullOrEmpty(requestedName);
                    List<ZDO> list = ZDOMan.instance.GetPortalList();
                    if (list != null)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            ZDO candidate = list[i];
                            if (candidate == null || candidate.m_uid == id)
                                continue;

                            // Compares the other portal's untrimmed tag with the already-trimmed
                            // requested name.
                            if (string.Equals(GetRawPortalTag(candidate), requestedName, StringComparison.Ordinal))
                            {
                                mustBreak = true;
                                BreakCustomPair(candidate);
                            }
                        }
                    }

                    if (mustBreak)
                        BreakCustomPair(zdo);

                    ClaimForServer(zdo);
                    zdo.Set(ZDOVars.s_tag, requestedName);

                    // Second pass, after the tag is written: every portal still paired to this one
                    // gets the new cached name. Portals unpaired above no longer point here and
                    // are skipped.
                    List<ZDO> portals = ZDOMan.instance.GetPortalList();
                    if (portals != null)
                    {
                        for (int i = 0; i < portals.Count; i++)
                        {
                            ZDO other = portals[i];
                            if (other != null && other.m_uid != id && other.GetZDOID(TargetKey) == id)
                            {
                                ClaimForServer(other);
                                other.Set(TargetNameKey, requestedName);
                                ForceSend(other);
                            }
                        }
                    }

                    ForceSend(zdo);
                }
            }

            // The reply is always sent; the client reacts only when success is false.
            ZPackage reply = new ZPackage();
            reply.Write(success);
            reply.Write(duplicate);
            reply.Write(requestedName);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRenameResult, new object[] { reply });
        }

        /// <summary>
        /// Silent on success, because the synced tag itself shows the new name. On failure the
        /// duplicate flag selects which message appears.
        /// </summary>
        private static void RPC_RenameResult(long sender, ZPackage package)
        {
            if (package == null || Player.m_localPlayer == null)
                return;

            bool success = package.ReadBool();
            bool duplicate = package.ReadBool();
            string name = package.ReadString();

            if (success)
                return;

            if (duplicate)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "A portal named '" + name + "' already exists.");
            else
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Could not rename that portal.");
        }

        /// <summary>
        /// Closing first keeps at most one window component; the driver is recreated if Shutdown or
        /// anything else removed it.
        /// </summary>
        private static void ShowWindow(ZDOID source, ZDOID currentTarget, List<PortalChoice> choices)
        {
            CloseWindow();
            if (_driverObject == null)
                CreateDriver();

            _window = _driverObject.AddComponent<BetterPortalWindow>();
            _window.Show(source, currentTarget, choices);
        }

        /// <summary>
        /// The field is cleared before Close runs, so IsWindowOpen is already false during teardown
        /// and a second CloseWindow call does nothing.
        /// </summary>
        private static void CloseWindow()
        {
            if (_window == null)
                return;

            BetterPortalWindow closing = _window;
            _window = null;
            closing.Close();
        }

        /// <summary>
        /// Always records the portal's original m_allowAllItems, so the matching End call can
        /// restore it even when no bypass began. The flag is forced true only when the config
        /// option is on.
        /// </summary>
        private static void BeginPortalRestrictionScope(TeleportWorld portal, out PortalRestrictionState state)
        {
            state = new PortalRestrictionState
            {
                OldAllowAllItems = portal != null && portal.m_allowAllItems,
                BeganBypass = false
            };

            if (portal == null || !ShouldOverridePortalRestrictions())
                return;

            portal.m_allowAllItems = true;
            _portalRestrictionBypassDepth++;
            state.BeganBypass = true;
        }

        /// <summary>
        /// Runs as a Harmony finalizer, so the flag is restored whether or not the original method
        /// threw. Returning the same exception rethrows it unchanged, and returning null passes
        /// nothing on. The depth guard keeps the counter from dropping below zero.
        /// </summary>
        private static Exception EndPortalRestrictionScope(TeleportWorld portal, PortalRestrictionState state, Exception ex)
        {
            if (portal != null)
                portal.m_allowAllItems = state.OldAllowAllItems;

            if (state.BeganBypass && _portalRestrictionBypassDepth > 0)
                _portalRestrictionBypassDepth--;

            return ex;
        }

        /// <summary>
        /// Carried from prefix to finalizer through Harmony's __state, so each call restores its
        /// own saved value.
        /// </summary>
        private struct PortalRestrictionState
        {
            internal bool OldAllowAllItems;
            internal bool BeganBypass;
        }

        /// <summary>
        /// Client cache entry; ExpiresAt is compared with Time.realtimeSinceStartup.
        /// </summary>
        private sealed class PendingTarget
        {
            internal ZDOID Target;
            internal string Name;
            internal float ExpiresAt;
        }

        /// <summary>
        /// One list row. It is the same id and name shape that the server writes and the client
        /// reads.
        /// </summary>
        private sealed class PortalChoice
        {
            internal ZDOID Id;
            internal string Name;
        }

        /// <summary>
        /// Per-frame upkeep on the persistent object. If the local player disappears while the list
        /// is open, the window is closed so its cursor changes are undone.
        /// </summary>
        private sealed class BetterPortalsDriver : MonoBehaviour
        {
            private void Update()
            {
                EnsureRpcRegistered();
                CleanupPendingTargets();

                if (IsWindowOpen && Player.m_localPlayer == null)
                    CloseWindow();
            }
        }

        /// <summary>
        /// Built per Show and owned by the driver object. It creates the canvas and, when needed,
        /// an EventSystem, and Close destroys both along with itself.
        /// </summary>
        private sealed class BetterPortalWindow : MonoBehaviour
        {
            private GameObject _canvasObject;
            private GameObject _createdEventSystem;
            private bool _oldCursorVisible;
            private CursorLockMode _oldCursorLock;
            private ZDOID _source;
            private Font _font;

            /// <summary>
            /// Saves the cursor state before changing it, so Close can put back exactly what was
            /// there.
            /// </summary>
            internal void Show(ZDOID source, ZDOID currentTarget, List<PortalChoice> choices)
            {
                _source = source;
                _oldCursorVisible = Cursor.visible;
                _oldCursorLock = Cursor.lockState;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;

                EnsureEventSystem();
                _font = FindFont();
                // A null list becomes empty, which makes BuildWindow show the empty-list message.
                BuildWindow(currentTarget, choices ?? new List<PortalChoice>());
            }

            /// <summary>
            /// Escape goes through the module's CloseWindow, so the static window field is cleared
            /// along with the component.
            /// </summary>
            private void Update()
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                    CloseWindow();
            }

            /// <summary>
            /// Unity UI buttons need an EventSystem to receive clicks. One is created only when
            /// none is current, and only that one is destroyed on close.
            /// </summary>
            private void EnsureEventSystem()
            {
                if (EventSystem.current != null)
                    return;

                _createdEventSystem = new GameObject("EncounterQoL_BetterPortals_EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            }

            /// <summary>
            /// Destroy(this) removes only this component; the driver object and its Update stay
            /// alive.
            /// </summary>
            internal void Close()
            {
                Cursor.visible = _oldCursorVisible;
                Cursor.lockState = _oldCursorLock;

                if (_canvasObject != null)
                {
                    UnityEngine.Object.Destroy(_canvasObject);
                    _canvasObject = null;
                }

                if (_createdEventSystem != null)
                {
                    UnityEngine.Object.Destroy(_createdEventSystem);
                    _createdEventSystem = null;
                }

                UnityEngine.Object.Destroy(this);
            }

            /// <summary>
            /// Builds the hierarchy: canvas, full-screen dim blocker, centered panel, then title,
            /// help text, close button and scroll frame. The scroll frame holds a masked viewport
            /// with a vertical-layout content list, plus an auto-hiding scrollbar.
            /// </summary>
            private void BuildWindow(ZDOID currentTarget, List<PortalChoice> choices)
            {
                _canvasObject = new GameObject("BetterPortalsCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                Canvas canvas = _canvasObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay above overlay canvases with a lower
                // order.
                canvas.sortingOrder = 4000;
                CanvasScaler scaler = _canvasObject.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Sizes and offsets in this window are in 1920×1080 reference units and scale with
                // the actual screen.
                scaler.referenceResolution = new Vector2(1920f, 1080f);

                GameObject blocker = CreateImage("Blocker", _canvasObject.transform, new Color(0f, 0f, 0f, 0.55f));
                Stretch(blocker.GetComponent<RectTransform>());

                GameObject window = CreateImage("Panel", blocker.transform, new Color(0.18f, 0.15f, 0.13f, 0.98f));
                RectTransform windowRect = window.GetComponent<RectTransform>();
                windowRect.anchorMin = new Vector2(0.5f, 0.5f);
                windowRect.anchorMax = new Vector2(0.5f, 0.5f);
                windowRect.pivot = new Vector2(0.5f, 0.5f);
                windowRect.sizeDelta = new Vector2(820f, 620f);
                windowRect.anchoredPosition = Vector2.zero;

                Outline border = window.AddComponent<Outline>();
                border.effectColor = new Color(0.52f, 0.39f, 0.18f, 1f);
                border.effectDistance = new Vector2(2f, -2f);

                Shadow shadow = window.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.65f);
                shadow.effectDistance = new Vector2(4f, -4f);

                CreateText(
                    "Title",
                    window.transform,
                    "Portal Destinations",
                    34,
                    FontStyle.Bold,
                    TextAnchor.MiddleCenter,
                    new Color(0.95f, 0.72f, 0.25f, 1f),
                    new Vector2(30f, -18f),
                    new Vector2(-30f, -76f));

                CreateText(
                    "Help",
                    window.transform,
                    "Matching names link normally; choose from unpaired named portals.",
                    18,
                    FontStyle.Normal,
                    TextAnchor.MiddleCenter,
                    new Color(0.9f, 0.9f, 0.9f, 1f),
                    new Vector2(32f, -76f),
                    new Vector2(-32f, -118f));

                GameObject close = CreateButton(window.transform, "X", 22, new Color(0.26f, 0.24f, 0.24f, 1f));
                RectTransform closeRect = close.GetComponent<RectTransform>();
                closeRect.anchorMin = new Vector2(1f, 1f);
                closeRect.anchorMax = new Vector2(1f, 1f);
                closeRect.pivot = new Vector2(1f, 1f);
                closeRect.sizeDelta = new Vector2(58f, 44f);
                closeRect.anchoredPosition = new Vector2(-14f, -14f);
                // Routes through the module's CloseWindow so the static field is cleared as well.
                close.GetComponent<Button>().onClick.AddListener(() => CloseWindow());

                GameObject scrollFrame = CreateImage("ScrollFrame", window.transform, new Color(0.07f, 0.06f, 0.06f, 0.92f));
                RectTransform scrollRect = scrollFrame.GetComponent<RectTransform>();
                scrollRect.anchorMin = Vector2.zero;
                scrollRect.anchorMax = Vector2.one;
                // Insets the frame 34 units from the sides and bottom, and 134 from the top to
                // leave room for the title and help text above it.
                scrollRect.offsetMin = new Vector2(34f, 34f);
                scrollRect.offsetMax = new Vector2(-34f, -134f);
                Outline scrollBorder = scrollFrame.AddComponent<Outline>();
                scrollBorder.effectColor = new Color(0.42f, 0.31f, 0.14f, 1f);
                scrollBorder.effectDistance = new Vector2(2f, -2f);

                ScrollRect scrollView = scrollFrame.AddComponent<ScrollRect>();
                scrollView.horizontal = false;
                scrollView.vertical = true;
                scrollView.scrollSensitivity = 160f;
                scrollView.movementType = ScrollRect.MovementType.Clamped;

                GameObject viewport = CreateImage("Viewport", scrollFrame.transform, new Color(1f, 1f, 1f, 0.01f));
                RectTransform viewportRect = viewport.GetComponent<RectTransform>();
                Stretch(viewportRect);
                // Reserves 24 units on the right of the viewport for the 14-unit-wide scrollbar.
                viewportRect.offsetMax = new Vector2(-24f, 0f);

                GameObject scrollbar = CreateImage("VerticalScrollbar", scrollFrame.transform, new Color(0.15f, 0.13f, 0.11f, 0.95f));
                RectTransform scrollbarRect = scrollbar.GetComponent<RectTransform>();
                scrollbarRect.anchorMin = new Vector2(1f, 0f);
                scrollbarRect.anchorMax = new Vector2(1f, 1f);
                scrollbarRect.pivot = new Vector2(1f, 0.5f);
                scrollbarRect.sizeDelta = new Vector2(14f, -12f);
                scrollbarRect.anchoredPosition = new Vector2(-6f, 0f);
                Scrollbar slider = scrollbar.AddComponent<Scrollbar>();
                slider.direction = Scrollbar.Direction.BottomToTop;

                GameObject slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
                slidingArea.transform.SetParent(scrollbar.transform, false);
                Stretch(slidingArea.GetComponent<RectTransform>());
                GameObject handle = CreateImage("Handle", slidingArea.transform, new Color(0.70f, 0.53f, 0.27f, 1f));
                RectTransform handleRect = handle.GetComponent<RectTransform>();
                Stretch(handleRect);
                slider.handleRect = handleRect;
                slider.targetGraphic = handle.GetComponent<Image>();
                scrollView.verticalScrollbar = slider;
                scrollView.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

                // The nearly transparent viewport image serves as the mask shape, and
                // showMaskGraphic false hides it; rows outside the viewport are clipped.
                Mask mask = viewport.AddComponent<Mask>();
                mask.showMaskGraphic = false;
                scrollView.viewport = viewportRect;

                // Content is anchored to the top and stretched across the width. ContentSizeFitter
                // sets its height to the layout's preferred height, which gives the ScrollRect its
                // scroll range.
                GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
                content.transform.SetParent(viewport.transform, false);
                RectTransform contentRect = content.GetComponent<RectTransform>();
                contentRect.anchorMin = new Vector2(0f, 1f);
                contentRect.anchorMax = new Vector2(1f, 1f);
                contentRect.pivot = new Vector2(0.5f, 1f);
                contentRect.anchoredPosition = Vector2.zero;
                contentRect.sizeDelta = new Vector2(0f, 0f);

                VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(12, 12, 12, 12);
                layout.spacing = 8f;
                layout.childControlHeight = true;
                layout.childControlWidth = true;
                layout.childForceExpandHeight = false;
                layout.childForceExpandWidth = true;
                content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                scrollView.content = contentRect;

                // With no choices, a single message row is added and no buttons are built.
                if (choices.Count == 0)
                {
                    GameObject empty = CreateTextObject(content.transform, "No unpaired named portal destinations found.", 20, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
                    empty.AddComponent<LayoutElement>().preferredHeight = 64f;
                    return;
                }

                for (int i = 0; i < choices.Count; i++)
                {
                    // Copied into a per-iteration local, so each button's lambda captures its own
                    // choice rather than the loop variable.
                    PortalChoice captured = choices[i];
                    // The server-reported current target gets a highlighted background and a
                    // "[Current]" suffix.
                    bool current = !currentTarget.IsNone() && captured.Id == currentTarget;
                    string label = current ? captured.Name + "  [Current]" : captured.Name;
                    GameObject option = CreateButton(
                        content.transform,
                        label,
                        20,
                        current ? new Color(0.34f, 0.28f, 0.12f, 1f) : new Color(0.22f, 0.22f, 0.22f, 1f));
                    option.AddComponent<LayoutElement>().preferredHeight = 54f;
                    // Each button sends this window's source with its own choice.
                    option.GetComponent<Button>().onClick.AddListener(() => SelectDestination(_source, captured));
                }
            }

            /// <summary>
            /// Uses the first loaded Font found, falling back to Unity's built-in Arial; it returns
            /// null if neither is available.
            /// </summary>
            private Font FindFont()
            {
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                if (fonts != null && fonts.Length > 0)
                    return fonts[0];

                try { return Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch { return null; }
            }

            /// <summary>
            /// SetParent with worldPositionStays false keeps local RectTransform values, so each
            /// layout starts relative to its parent.
            /// </summary>
            private GameObject CreateImage(string name, Transform parent, Color color)
            {
                GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(parent, false);
                go.GetComponent<Image>().color = color;
                return go;
            }

            /// <summary>
            /// With color-tint transitions the tint multiplies the Image color, so white leaves the
            /// background color unchanged and the grey values darken it on hover and press.
            /// </summary>
            private GameObject CreateButton(Transform parent, string label, int fontSize, Color backgroundColor)
            {
                GameObject go = CreateImage("PortalButton", parent, backgroundColor);
                Button button = go.AddComponent<Button>();
                ColorBlock colors = button.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(0.88f, 0.88f, 0.88f, 1f);
                colors.pressedColor = new Color(0.74f, 0.74f, 0.74f, 1f);
                button.colors = colors;

                Outline border = go.AddComponent<Outline>();
                border.effectColor = new Color(0.56f, 0.42f, 0.2f, 1f);
                border.effectDistance = new Vector2(2f, -2f);

                GameObject text = CreateTextObject(go.transform, label, fontSize, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
                Stretch(text.GetComponent<RectTransform>());
                return go;
            }

            /// <summary>
            /// Text wraps horizontally and is truncated vertically, so long names stay inside their
            /// row height.
            /// </summary>
            private GameObject CreateTextObject(Transform parent, string value, int fontSize, FontStyle fontStyle, TextAnchor alignment, Color color)
            {
                GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
                go.transform.SetParent(parent, false);
                Text text = go.GetComponent<Text>();
                text.text = value;
                text.font = _font;
                text.fontSize = fontSize;
                text.fontStyle = fontStyle;
                text.alignment = alignment;
                text.color = color;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Truncate;

                Shadow shadow = go.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
                shadow.effectDistance = new Vector2(1f, -1f);
                return go;
            }

            /// <summary>
            /// Anchors the text to the parent's top edge across its full width; the two offsets are
            /// applied as given, relative to that edge.
            /// </summary>
            private void CreateText(string name, Transform parent, string value, int fontSize, FontStyle style, TextAnchor alignment,
                                    Color color, Vector2 offsetMin, Vector2 offsetMax)
            {
                GameObject go = CreateTextObject(parent, value, fontSize, style, alignment, color);
                go.name = name;
                RectTransform rect = go.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.offsetMin = offsetMin;
                rect.offsetMax = offsetMax;
            }

            /// <summary>
            /// Makes the rect fill its parent exactly.
            /// </summary>
            private static void Stretch(RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Transpiler for GameCamera.UpdateCamera. It redirects every call to
        /// ZInput.GetMouseScrollWheel to GetPortalCameraScroll, but only when exactly two such
        /// calls are found. Any other count, or a failed method lookup, leaves the instructions
        /// unchanged and logs a warning.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", new Type[] { typeof(float) })]
        private static class PortalCameraScrollPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                MethodInfo vanilla = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel), Type.EmptyTypes);
                MethodInfo guarded = AccessTools.Method(typeof(BetterPortalsModule), nameof(GetPortalCameraScroll), Type.EmptyTypes);
                if (vanilla == null || guarded == null)
                {
                    _log?.LogWarning("Better Portals camera wheel guard unavailable; vanilla camera input remains unchanged.");
                    return codes;
                }

                int matches = 0;
                for (int i = 0; i < codes.Count; i++)
                    if (codes[i].opcode == OpCodes.Call && Equals(codes[i].operand, vanilla))
                        matches++;

                if (matches != 2)
                {
                    _log?.LogWarning("Better Portals camera wheel guard found " + matches +
                        " reads instead of 2; skipped safely.");
                    return codes;
                }

                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Call && Equals(codes[i].operand, vanilla))
                        codes[i].operand = guarded;
                }

                _log?.LogInfo("Better Portals camera wheel guard active; portal list scrolling no longer zooms camera.");
                return codes;
            }
        }

        /// <summary>
        /// Prefix on portal interaction; without Shift it returns true and the original runs
        /// untouched. With Shift, the local player's press, after access and naming checks,
        /// requests the portal list. Returning false skips the original, with __result reporting
        /// whether the press was handled.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
        private static class PortalInteractPatch
        {
            private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, ref bool __result)
            {
                bool shiftHeld = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
                if (!shiftHeld)
                    return true;

                // Held interactions with Shift down are swallowed, so only the initial press acts
                // and the original never runs for them.
                if (hold)
                {
                    __result = false;
                    return false;
                }

                // Interactions by anyone other than the local player fall through to the original.
                if (human == null || human != Player.m_localPlayer)
                    return true;

                // When the location's private-area access check fails, the interaction shows the
                // game's localized no-access message and stops there.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                {
                    human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                    __result = false;
                    return false;
                }

                ZDO source = GetPortalZdo(__instance);
                // A missing ZDO, an unnamed portal and a tag-grouped portal are all refused with
                // the same message.
                if (source == null || string.IsNullOrWhiteSpace(GetPortalName(source)) || HasVanillaTagGroup(source))
                {
                    human.Message(MessageHud.MessageType.Center, "This portal uses vanilla tag linking; use a unique name for the list.");
                    __result = false;
                    return false;
                }

                RequestPortalList(__instance);
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Replaces SetText entirely: the original never runs, so every name change goes to the
        /// server as a rename request, and the local tag changes only when the server's write syncs
        /// back.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText), new Type[] { typeof(string) })]
        private static class PortalSetTextPatch
        {
            private static bool Prefix(TeleportWorld __instance, string text)
            {
                if (__instance == null)
                    return true;

                RequestPortalRename(__instance, text);
                return false;
            }
        }

        /// <summary>
        /// Appends the destination line and either a tag-link note or the Shift+E hint; it is
        /// skipped when the original returned no hover text.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
        private static class PortalHoverPatch
        {
            private static void Postfix(TeleportWorld __instance, ref string __result)
            {
                if (__instance == null || string.IsNullOrEmpty(__result))
                    return;

                string destination = GetHoverDestination(__instance);
                ZDO zdo = GetPortalZdo(__instance);
                bool vanilla = zdo != null && HasVanillaTagGroup(zdo);
                __result = __result + "\n<color=orange>Connected to:</color> " + destination +
                    (vanilla
                        ? "\n<color=yellow>Vanilla matching-tag connection</color>"
                        : "\n[<color=yellow><b>Shift + E</b></color>] Portal List");
            }
        }

        /// <summary>
        /// Postfix. It fills a None result for a portal ZDO with the stored target, but only when
        /// this side is named and has a stored target, neither side is in a tag group, and the
        /// target ZDO is loaded locally and named. Example: A, tagged "Farm", paired with B,
        /// "Mine", returns B. Once another "Farm" portal exists, A is left as the game decides.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.GetConnectionZDOID), new Type[] { typeof(ZDOExtraData.ConnectionType) })]
        private static class ConnectionOverridePatch
        {
            private static void Postfix(ZDO __instance, ZDOExtraData.ConnectionType type, ref ZDOID __result)
            {
                if (__instance == null || type != ZDOExtraData.ConnectionType.Portal || !IsPortalZdo(__instance.m_uid))
                    return;

                // A native tag result belongs to vanilla semantics and must win.
                if (!__result.IsNone())
                    return;

                if (string.IsNullOrWhiteSpace(GetPortalName(__instance)) || ZDOMan.instance == null)
                    return;

                // The pending cache lets a client follow a new pair before the persisted value
                // syncs.
                ZDOID target = GetStoredTarget(__instance);
                if (target.IsNone() || HasVanillaTagGroup(__instance))
                    return;

                ZDO targetZdo = ZDOMan.instance.GetZDO(target);
                if (targetZdo == null || string.IsNullOrWhiteSpace(GetPortalName(targetZdo)) || HasVanillaTagGroup(targetZdo))
                    return;

                __result = target;
            }
        }

        /// <summary>
        /// While the list window is open, every caller of TextInput.IsVisible sees true.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        private static class TextInputVisiblePatch
        {
            private static void Postfix(ref bool __result)
            {
                if (BetterPortalsModule.IsWindowOpen)
                    __result = true;
            }
        }

        /// <summary>
        /// Wraps the private UpdatePortal, looked up by name, in a bypass scope; the finalizer
        /// restores m_allowAllItems even if the original throws.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        private static class UpdatePortalPatch
        {
            private static void Prefix(TeleportWorld __instance, out PortalRestrictionState __state)
            {
                BeginPortalRestrictionScope(__instance, out __state);
            }

            private static Exception Finalizer(TeleportWorld __instance, PortalRestrictionState __state, Exception __exception)
            {
                return EndPortalRestrictionScope(__instance, __state, __exception);
            }
        }

        /// <summary>
        /// Same scope around Teleport(Player), so the forced flag covers the teleport itself and is
        /// always put back afterwards.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport), new Type[] { typeof(Player) })]
        private static class TeleportPortalPatch
        {
            private static void Prefix(TeleportWorld __instance, out PortalRestrictionState __state)
            {
                BeginPortalRestrictionScope(__instance, out __state);
            }

            private static Exception Finalizer(TeleportWorld __instance, PortalRestrictionState __state, Exception __exception)
            {
                return EndPortalRestrictionScope(__instance, __state, __exception);
            }
        }
    }
}
