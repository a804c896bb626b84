/*
 * Replaces vanilla sleep's need for every player to be in bed with a timed vote. On the server, a
 * postfix on Game.EverybodyIsTryingToSleep starts a vote when some but not all players are in bed.
 * It broadcasts the vote over routed RPCs and collects yes votes from clients. It forces the
 * result true once enough players vote yes or the 30 seconds run out, while a single no cancels
 * the vote. Clients draw a countdown panel on the Hud, read Enter or Backspace in the Hud.Update
 * postfix, and send their vote back. Server and client state live in separate static fields, so
 * one process can hold both. An approved end sets a flag that the SleepStop prefix consumes to
 * start a queued dream cinematic.
 */
using BepInEx.Logging;
using Jotunn;
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal sealed class BetterSleepModule : Core.IQoLModule
    {
        /// <summary>
        /// Server timeout after which an unanswered vote counts as approved; the same value is sent
        /// to clients as their countdown length.
        /// </summary>
        private const float VoteDurationSeconds = 30f;
        /// <summary>
        /// Registration and invocation use these same strings, so every peer running the module
        /// must agree on them.
        /// </summary>
        private const string RpcStartVote = "EncounterQoL_BetterSleep_StartVote";
        private const string RpcSubmitVote = "EncounterQoL_BetterSleep_SubmitVote";
        private const string RpcEndVote = "EncounterQoL_BetterSleep_EndVote";

        /// <summary>
        /// Static because the Harmony patch methods are static; Shutdown nulls it, which is why
        /// every use goes through ?.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers, so RegisterRpcs registers
        /// once per instance and again when a new instance appears.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;

        private Harmony _harmony;

        private static bool _serverVoteActive;
        /// <summary>
        /// Set by a no vote; while true, EverybodyIsTryingToSleepPostfix starts no new vote until
        /// vanilla reports everyone in bed or nobody is in bed.
        /// </summary>
        private static bool _serverBlockedAfterNo;
        /// <summary>
        /// Incremented per vote and echoed back by clients, so votes and end messages that belong
        /// to an earlier vote are ignored.
        /// </summary>
        private static int _serverVoteId;
        /// <summary>
        /// Distinct yes voters needed, fixed when the vote starts as players minus those already in
        /// bed; for example, 5 players with 2 in bed need 3.
        /// </summary>
        private static int _serverRequiredYesVotes;
        private static float _serverVoteStartedAt;
        /// <summary>
        /// Peer IDs of yes voters; a set, so repeated yes messages from one sender count once.
        /// </summary>
        private static readonly HashSet<long> ServerYesVoters = new HashSet<long>();

        /// <summary>
        /// Hud the panel is parented to; HudUpdatePostfix rebuilds the panel when the Hud instance
        /// changes.
        /// </summary>
        private static Hud _hud;
        private static RectTransform _voteRoot;
        private static TextMeshProUGUI _voteText;
        private static RectTransform _barFill;

        /// <summary>
        /// Set by RPC_EndVote from the server's approved flag and consumed once by SleepStopPrefix.
        /// </summary>
        private static bool _approvedSleepPending;

        private static bool _clientVoteActive;
        private static bool _clientSubmitted;
        private static bool _clientSubmittedYes;
        private static int _clientVoteId;
        private static float _clientVoteDuration;
        /// <summary>
        /// Local clock value; the client countdown can drift from the server's own timeout, which
        /// is what decides the result.
        /// </summary>
        private static float _clientVoteEndsAt;

        internal BetterSleepModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Better Sleep";

        /// <summary>
        /// All six game methods and all six patch methods are resolved before anything is patched,
        /// so a missing one throws without leaving partial patches.
        /// </summary>
        public void Initialize()
        {
            var gameStart = AccessTools.Method(typeof(Game), nameof(Game.Start));
            var gameVote = AccessTools.Method(typeof(Game), nameof(Game.EverybodyIsTryingToSleep));
            var gameSleepStop = AccessTools.Method(typeof(Game), nameof(Game.SleepStop));
            var gameDestroy = AccessTools.Method(typeof(Game), nameof(Game.OnDestroy));
            var hudAwake = AccessTools.Method(typeof(Hud), nameof(Hud.Awake));
            var hudUpdate = AccessTools.Method(typeof(Hud), nameof(Hud.Update));

            var gameStartPost = AccessTools.Method(typeof(BetterSleepModule), nameof(GameStartPostfix));
            var voteSleepPost = AccessTools.Method(typeof(BetterSleepModule), nameof(EverybodyIsTryingToSleepPostfix));
            var sleepStopPre = AccessTools.Method(typeof(BetterSleepModule), nameof(SleepStopPrefix));
            var gameDestroyPost = AccessTools.Method(typeof(BetterSleepModule), nameof(GameDestroyPostfix));
            var hudAwakePost = AccessTools.Method(typeof(BetterSleepModule), nameof(HudAwakePostfix));
            var hudUpdatePost = AccessTools.Method(typeof(BetterSleepModule), nameof(HudUpdatePostfix));

            if (gameStart == null || gameVote == null || gameSleepStop == null || sleepStopPre == null ||
                gameDestroy == null || hudAwake == null || hudUpdate == null || gameStartPost == null ||
                voteSleepPost == null || gameDestroyPost == null || hudAwakePost == null || hudUpdatePost == null)
            {
                throw new InvalidOperationException("Could not locate the required Better Sleep methods.");
            }

            // Patches from this instance are what UnpatchSelf removes in Shutdown.
            _harmony = new Harmony("com.taltavia.encounterqol.bettersleep");
            _harmony.Patch(gameStart, postfix: new HarmonyMethod(gameStartPost));
            _harmony.Patch(gameVote, postfix: new HarmonyMethod(voteSleepPost));
            _harmony.Patch(gameSleepStop, prefix: new HarmonyMethod(sleepStopPre));
            _harmony.Patch(gameDestroy, postfix: new HarmonyMethod(gameDestroyPost));
            _harmony.Patch(hudAwake, postfix: new HarmonyMethod(hudAwakePost));
            _harmony.Patch(hudUpdate, postfix: new HarmonyMethod(hudUpdatePost));
        }

        /// <summary>
        /// Unpatches first so no patch method runs while the state and UI are torn down.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
            ResetVoteState();
            DestroyVoteUi();
            _log = null;
        }

        /// <summary>
        /// ZRoutedRpc may not exist yet at this point; RegisterRpcs is retried from the sleep check
        /// and every Hud update.
        /// </summary>
        private static void GameStartPostfix()
        {
            _approvedSleepPending = false;
            ResetVoteState();
            RegisterRpcs();
        }

        private static void GameDestroyPostfix()
        {
            _approvedSleepPending = false;
            ResetVoteState();
            DestroyVoteUi();
            _hud = null;
        }

        /// <summary>
        /// Called every frame from HudUpdatePostfix, so the reference check returns early in the
        /// common case; on failure _registeredRpc stays null and the next call retries.
        /// </summary>
        private static void RegisterRpcs()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(_registeredRpc, rpc))
            {
                return;
            }
            try
            {
                rpc.Register<int, float>(RpcStartVote, RPC_StartVote);
                rpc.Register<int, bool>(RpcSubmitVote, RPC_SubmitVote);
                rpc.Register<int, bool>(RpcEndVote, RPC_EndVote);
                _registeredRpc = rpc;
                _log?.LogInfo("[BetterSleep] RPC handlers registered.");
            }
            catch (Exception ex)
            {
                _registeredRpc = null;
                _log?.LogError("[BetterSleep] RPC registration failed: " + ex);
            }
        }

        /// <summary>
        /// __result holds vanilla's answer on whether all players are in bed; only the server acts,
        /// and it may turn a false result into true.
        /// </summary>
        private static void EverybodyIsTryingToSleepPostfix(ref bool __result)
        {
            RegisterRpcs();

            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer())
            {
                return;
            }

            var characters = znet.GetAllCharacterZDOS();
            if (characters == null || characters.Count == 0)
            {
                return;
            }

            int activeInBed = CountPlayersInBed(characters);

            // Vanilla already allows sleep, so any running vote is closed as approved and the
            // no-vote block is lifted.
            if (__result)
            {
                if (_serverVoteActive)
                {
                    FinishServerVote(true, "everyone entered beds normally");
                }
                _serverBlockedAfterNo = false;
                return;
            }

            // With nobody in bed the vote is pointless; clearing the block lets the next player
            // who lies down start a fresh vote.
            if (activeInBed <= 0)
            {
                if (_serverVoteActive)
                {
                    FinishServerVote(false, "nobody remains in bed");
                }
                _serverBlockedAfterNo = false;
                return;
            }

            if (_serverBlockedAfterNo)
            {
                return;
            }

            // StartServerVote returns without starting when there is no ZRoutedRpc, which is why
            // the active flag is checked again below.
            if (!_serverVoteActive)
            {
                StartServerVote(characters.Count, activeInBed);
            }

            if (!_serverVoteActive)
            {
                return;
            }

            // Example: 3 yes votes needed and 3 distinct yes voters recorded, so sleep is allowed
            // this tick.
            if (ServerYesVoters.Count >= _serverRequiredYesVotes)
            {
                __result = true;
                FinishServerVote(true, "all remaining players voted yes");
            }
            else if (Time.realtimeSinceStartup - _serverVoteStartedAt >= VoteDurationSeconds)
            {
                __result = true;
                FinishServerVote(true, "30 second timeout defaulted to yes");
            }
        }

        /// <summary>
        /// Null entries are skipped; the in-bed flag is read from each character ZDO with false as
        /// default.
        /// </summary>
        private static int CountPlayersInBed(List<ZDO> characters)
        {
            int count = 0;
            for (int i = 0; i < characters.Count; i++)
            {
                var zdo = characters[i];
                if (zdo != null && zdo.GetBool(ZDOVars.s_inBed, false))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Without ZRoutedRpc no client could be told, so no vote starts at all.
        /// </summary>
        private static void StartServerVote(int playerCount, int inBedCount)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            _serverVoteId++;
            // If the counter wraps past int.MaxValue it restarts at 1, keeping 0, the reset value,
            // unused for real votes.
            if (_serverVoteId <= 0)
            {
                _serverVoteId = 1;
            }
            _serverVoteActive = true;
            _serverVoteStartedAt = Time.realtimeSinceStartup;
            // Max guards against more beds than players counted, which would give a negative
            // requirement.
            _serverRequiredYesVotes = Mathf.Max(0, playerCount - inBedCount);
            ServerYesVoters.Clear();
            // Target 0L is ZRoutedRpc's everybody address, so every peer runs RPC_StartVote.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcStartVote, _serverVoteId, VoteDurationSeconds);
            _log?.LogInfo("[BetterSleep] Vote " + _serverVoteId + " started. Players=" + playerCount +
                          ", alreadyInBed=" + inBedCount + ", explicitYesNeeded=" + _serverRequiredYesVotes + ".");
        }

        /// <summary>
        /// Returns early when no vote is active, so several end paths in one tick send only one end
        /// message; the id is kept so the next vote gets a new one.
        /// </summary>
        private static void FinishServerVote(bool approved, string reason)
        {
            if (!_serverVoteActive)
            {
                return;
            }
            int voteId = _serverVoteId;
            _serverVoteActive = false;
            _serverRequiredYesVotes = 0;
            ServerYesVoters.Clear();
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEndVote, voteId, approved);
            }
            _log?.LogInfo("[BetterSleep] Vote " + voteId + (approved ? " approved: " : " ended: ") + reason + ".");
        }

        /// <summary>
        /// Runs on each peer that receives the start; the submission flags reset so a new vote id
        /// starts unvoted, and the 1 second floor keeps the fill division and countdown above zero.
        /// </summary>
        private static void RPC_StartVote(long sender, int voteId, float duration)
        {
            _clientVoteActive = true;
            _clientSubmitted = false;
            _clientSubmittedYes = false;
            _clientVoteId = voteId;
            _clientVoteDuration = Mathf.Max(1f, duration);
            _clientVoteEndsAt = Time.realtimeSinceStartup + _clientVoteDuration;
            SetVoteUiVisible(true);
            UpdateVoteUi();
        }

        /// <summary>
        /// Only the server acts, and only for the vote currently open; late or stale votes drop
        /// silently.
        /// </summary>
        private static void RPC_SubmitVote(long sender, int voteId, bool yes)
        {
            var znet = ZNet.instance;
            if (znet == null || !znet.IsServer() || !_serverVoteActive || voteId != _serverVoteId)
            {
                return;
            }

            // One no ends the vote for everyone and blocks new votes until the bed state resets.
            if (!yes)
            {
                _serverBlockedAfterNo = true;
                FinishServerVote(false, "player " + sender + " voted no");
                return;
            }

            // Add returns false for a repeat sender, so duplicates neither log nor raise the
            // count.
            if (ServerYesVoters.Add(sender))
            {
                _log?.LogInfo("[BetterSleep] Vote " + voteId + ": player " + sender + " voted yes.");
            }
        }

        /// <summary>
        /// An end for a vote this client is not showing leaves _approvedSleepPending unchanged.
        /// </summary>
        private static void RPC_EndVote(long sender, int voteId, bool approved)
        {
            if (!_clientVoteActive || voteId != _clientVoteId)
            {
                return;
            }
            _clientVoteActive = false;
            _approvedSleepPending = approved;
            SetVoteUiVisible(false);
        }

        /// <summary>
        /// The flag is cleared before any check, so it acts at most once per approved vote even
        /// when the local player is not sleeping.
        /// </summary>
        private static void SleepStopPrefix()
        {
            if (!_approvedSleepPending)
            {
                return;
            }
            _approvedSleepPending = false;

            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !localPlayer.IsSleeping())
            {
                return;
            }

            try
            {
                // m_dreamCinematic is read by reflection as a static string; when it is missing or
                // empty, vanilla SleepStop runs unchanged.
                var field = AccessTools.Field(typeof(CinematicsManager), "m_dreamCinematic");
                if (field == null)
                {
                    _log?.LogWarning("[BetterSleep] Could not inspect queued cinematic.");
                    return;
                }
                string dream = field.GetValue(null) as string;
                if (string.IsNullOrEmpty(dream))
                {
                    return;
                }
                _log?.LogInfo("[BetterSleep] Starting pending sleep cinematic before vanilla SleepStop: " + dream);
                CinematicsManager.OnSleep();
            }
            catch (Exception ex)
            {
                _log?.LogError("[BetterSleep] Sleep cinematic fallback failed: " + ex);
            }
        }

        /// <summary>
        /// Builds the panel as soon as the Hud wakes, hidden unless a vote is already active.
        /// </summary>
        private static void HudAwakePostfix(Hud __instance)
        {
            if (__instance == null)
            {
                return;
            }
            CreateVoteUi(__instance);
        }

        /// <summary>
        /// Runs every frame: it retries RPC registration, rebuilds the panel if the Hud changed or
        /// the panel was destroyed, then refreshes and reads input.
        /// </summary>
        private static void HudUpdatePostfix(Hud __instance)
        {
            RegisterRpcs();

            if (__instance == null)
            {
                return;
            }

            if (_hud != __instance || _voteRoot == null)
            {
                CreateVoteUi(__instance);
            }

            if (!_clientVoteActive)
            {
                SetVoteUiVisible(false);
                return;
            }

            UpdateVoteUi();

            // Players already in bed give no input; the server's required count already leaves
            // them out.
            if (LocalPlayerIsAlreadyInBed())
            {
                return;
            }

            float remaining = _clientVoteEndsAt - Time.realtimeSinceStartup;
            if (remaining <= 0f)
            {
                // Only local display changes here; nothing is sent, since the server's own timeout
                // approves the vote.
                if (!_clientSubmitted)
                {
                    _clientSubmitted = true;
                    _clientSubmittedYes = true;
                    UpdateVoteUi();
                }
                return;
            }

            if (_clientSubmitted)
            {
                return;
            }

            // Keys typed into chat belong to the chat box and are not read as votes.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }

            // If both keys go down in the same frame, yes wins.
            bool yes = ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);
            bool no = ZInput.GetKeyDown(KeyCode.Backspace, true);
            if (yes)
            {
                SubmitClientVote(true);
            }
            else if (no)
            {
                SubmitClientVote(false);
            }
        }

        /// <summary>
        /// Allows one vote per vote id; the call with no target peer routes to the server, where
        /// RPC_SubmitVote handles it.
        /// </summary>
        private static void SubmitClientVote(bool yes)
        {
            if (!_clientVoteActive || _clientSubmitted || ZRoutedRpc.instance == null)
            {
                return;
            }
            _clientSubmitted = true;
            _clientSubmittedYes = yes;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSubmitVote, _clientVoteId, yes);
            UpdateVoteUi();
        }

        /// <summary>
        /// Reads the same in-bed ZDO flag the server counts, so the local view matches the server's
        /// tally.
        /// </summary>
        private static bool LocalPlayerIsAlreadyInBed()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_nview == null)
            {
                return false;
            }
            var zdo = player.m_nview.GetZDO();
            return zdo != null && zdo.GetBool(ZDOVars.s_inBed, false);
        }

        /// <summary>
        /// Any old panel is destroyed first so only one exists. The panel is 540x128, centred 70 px
        /// below the Hud's top edge. The text fills it except 18 px at the sides, 10 at the top and
        /// 29 at the bottom, leaving room for the 490x12 bar placed 10 px up.
        /// </summary>
        private static void CreateVoteUi(Hud hud)
        {
            DestroyVoteUi();
            _hud = hud;

            var rootObject = new GameObject("EncounterQoL_BetterSleepVote",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _voteRoot = rootObject.GetComponent<RectTransform>();
            _voteRoot.SetParent(hud.transform, false);
            _voteRoot.anchorMin = new Vector2(0.5f, 1f);
            _voteRoot.anchorMax = new Vector2(0.5f, 1f);
            _voteRoot.pivot = new Vector2(0.5f, 1f);
            _voteRoot.anchoredPosition = new Vector2(0f, -70f);
            _voteRoot.sizeDelta = new Vector2(540f, 128f);
            rootObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.78f);

            var textObject = new GameObject("VoteText",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            var textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(_voteRoot, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(18f, 29f);
            textRect.offsetMax = new Vector2(-18f, -10f);
            _voteText = textObject.GetComponent<TextMeshProUGUI>();
            // The health text's font is copied when present so the panel matches the Hud;
            // otherwise the TextMeshPro default stays.
            if (hud.m_healthText != null)
            {
                _voteText.font = hud.m_healthText.font;
                _voteText.fontStyle = hud.m_healthText.fontStyle;
            }
            _voteText.color = Color.white;
            _voteText.fontSize = 18f;
            _voteText.alignment = TextAlignmentOptions.Center;
            _voteText.textWrappingMode = TextWrappingModes.NoWrap;
            _voteText.overflowMode = TextOverflowModes.Overflow;
            _voteText.raycastTarget = false;

            var barBackgroundObject = new GameObject("CountdownBarBackground",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var barBackgroundRect = barBackgroundObject.GetComponent<RectTransform>();
            barBackgroundRect.SetParent(_voteRoot, false);
            barBackgroundRect.anchorMin = new Vector2(0.5f, 0f);
            barBackgroundRect.anchorMax = new Vector2(0.5f, 0f);
            barBackgroundRect.pivot = new Vector2(0.5f, 0f);
            barBackgroundRect.anchoredPosition = new Vector2(0f, 10f);
            barBackgroundRect.sizeDelta = new Vector2(490f, 12f);
            barBackgroundObject.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.12f, 0.95f);

            var barFillObject = new GameObject("CountdownBarFill",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _barFill = barFillObject.GetComponent<RectTransform>();
            _barFill.SetParent(barBackgroundRect, false);
            _barFill.anchorMin = Vector2.zero;
            _barFill.anchorMax = Vector2.one;
            _barFill.offsetMin = Vector2.zero;
            _barFill.offsetMax = Vector2.zero;
            barFillObject.GetComponent<Image>().color = new Color(0.35f, 0.8f, 0.45f, 1f);

            // Drawn after the Hud's other children, so it sits on top.
            _voteRoot.SetAsLastSibling();
            SetVoteUiVisible(_clientVoteActive);
            if (_clientVoteActive)
            {
                UpdateVoteUi();
            }
        }

        /// <summary>
        /// The fill width is remaining over duration; for example, 12.4 s left of 30 gives
        /// anchorMax.x of about 0.41, and CeilToInt shows 13s.
        /// </summary>
        private static void UpdateVoteUi()
        {
            if (_voteRoot == null || _voteText == null || _barFill == null)
            {
                return;
            }

            if (!_clientVoteActive)
            {
                SetVoteUiVisible(false);
                return;
            }

            SetVoteUiVisible(true);
            float remaining = Mathf.Max(0f, _clientVoteEndsAt - Time.realtimeSinceStartup);
            float fillAmount = _clientVoteDuration > 0f ? Mathf.Clamp01(remaining / _clientVoteDuration) : 0f;
            _barFill.anchorMax = new Vector2(fillAmount, 1f);
            // Resetting offsetMax keeps the fill's right edge exactly on its moved anchor.
            _barFill.offsetMax = Vector2.zero;

            int seconds = Mathf.CeilToInt(remaining);

            // Branch order matters: being in bed outranks a submitted vote, which outranks an
            // expired timer.
            if (LocalPlayerIsAlreadyInBed())
            {
                _voteText.text =
                    "Sleep Vote - " + seconds + "s\n" +
                    "You are already YES - waiting on the others\n" +
                    "No response = YES";
            }
            else if (_clientSubmitted)
            {
                _voteText.text =
                    "Sleep Vote - " + seconds + "s\n" +
                    (_clientSubmittedYes ? "You voted YES - waiting on the others" : "You voted NO - cancelling sleep") + "\n" +
                    "No response = YES";
            }
            else if (remaining <= 0f)
            {
                _voteText.text =
                    "Sleep Vote - 0s\n" +
                    "No response - counted as YES\n" +
                    "Starting sleep...";
            }
            else
            {
                _voteText.text =
                    "Sleep Vote - " + seconds + "s\n" +
                    "[Enter] YES     [Backspace] NO\n" +
                    "No response = YES";
            }
        }

        private static void SetVoteUiVisible(bool visible)
        {
            if (_voteRoot != null)
            {
                _voteRoot.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// References are nulled even when the object is already gone, so later null checks trigger
        /// a rebuild.
        /// </summary>
        private static void DestroyVoteUi()
        {
            if (_voteRoot != null)
            {
                UnityEngine.Object.Destroy(_voteRoot.gameObject);
            }
            _voteRoot = null;
            _voteText = null;
            _barFill = null;
        }

        /// <summary>
        /// Resets both server and client state, so the next vote id becomes 1;
        /// _approvedSleepPending and the RPC registration are left for callers to handle.
        /// </summary>
        private static void ResetVoteState()
        {
            _serverVoteActive = false;
            _serverBlockedAfterNo = false;
            _serverVoteId = 0;
            _serverRequiredYesVotes = 0;
            _serverVoteStartedAt = 0f;
            ServerYesVoters.Clear();

            _clientVoteActive = false;
            _clientSubmitted = false;
            _clientSubmittedYes = false;
            _clientVoteId = 0;
            _clientVoteDuration = 0f;
            _clientVoteEndsAt = 0f;
            SetVoteUiVisible(false);
        }
    }
}
