/*
 * Holds back the local player's respawn after a death with at least two players online, so they
 * can wait for a living player to revive them or respawn normally. Initialize resolves the game
 * methods, creates a persistent GameObject that hosts the prompt and the hold-interaction
 * component, then patches death, spawn, game teardown, the black-screen update and mouse capture,
 * and installs the recovery coordinator's hooks. The static _waitingForRevive flag is the shared
 * switch. The death postfix sets it; the HUD prefix, the camera prefix and the prompt read it;
 * spawning, RespawnNow, game destruction and Shutdown clear it.
 */
using System;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>Multiplayer-only respawn prompt; solo death flow remains untouched.</summary>
    internal sealed class ReviveOtherPlayersModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Static because Harmony calls the patch methods below as static methods. _activeLog is
        /// null before Initialize succeeds and after Shutdown, which is why logging uses ?.
        /// throughout.
        /// </summary>
        private static ManualLogSource _activeLog;
        private static bool _waitingForRevive;
        private static Vector3 _deathPosition;
        private static ReviveRespawnPrompt _prompt;

        internal ReviveOtherPlayersModule(ManualLogSource log) { _log = log; }
        public string Name { get { return "Revive Other Players"; } }
        /// <summary>
        /// Read each frame by ReviveRespawnPrompt, and by ReviveRecoveryCoordinator.TryStartRevive,
        /// which rejects revive requests while this is false.
        /// </summary>
        internal static bool IsWaiting { get { return _waitingForRevive; } }
        internal static Vector3 DeathPosition { get { return _deathPosition; } }

        public void Initialize()
        {
            var onDeath = AccessTools.Method(typeof(Player), "OnDeath", Type.EmptyTypes);
            var onSpawned = AccessTools.Method(typeof(Player), "OnSpawned", new[] { typeof(bool) });
            var blackScreen = AccessTools.Method(typeof(Hud), "UpdateBlackScreen");
            var mouseCapture = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes);
            var gameDestroyed = AccessTools.Method(typeof(Game), "OnDestroy", Type.EmptyTypes);
            var deathPostfix = AccessTools.Method(typeof(ReviveOtherPlayersModule), "PlayerDeathPostfix");
            var spawnedPostfix = AccessTools.Method(typeof(ReviveOtherPlayersModule), "PlayerSpawnedPostfix");
            var blackScreenPrefix = AccessTools.Method(typeof(ReviveOtherPlayersModule), "HudUpdateBlackScreenPrefix");
            var mousePrefix = AccessTools.Method(typeof(ReviveOtherPlayersModule), "MouseCapturePrefix");
            var gameDestroyedPostfix = AccessTools.Method(typeof(ReviveOtherPlayersModule), "GameDestroyedPostfix");

            // Every target and patch method is checked before anything is created or patched, so a
            // missing method leaves the game unpatched.
            if (onDeath == null || onSpawned == null || gameDestroyed == null || blackScreen == null || mouseCapture == null ||
                deathPostfix == null || spawnedPostfix == null || blackScreenPrefix == null || mousePrefix == null ||
                gameDestroyedPostfix == null)
            {
                _log.LogError("[Revive] Required Valheim methods not found. No changes applied.");
                return;
            }

            _activeLog = _log;
            _waitingForRevive = false;
            try
            {
                var promptObject = new GameObject("EncounterQoL_RevivePrompt");
                UnityEngine.Object.DontDestroyOnLoad(promptObject);
                _prompt = promptObject.AddComponent<ReviveRespawnPrompt>();
                promptObject.AddComponent<ReviveHoldInteraction>();
                // A throw here, or from Install, lands in the catch below. Its Shutdown call
                // removes any patches already applied and destroys the prompt object.
                if (_prompt == null) throw new InvalidOperationException("Could not create respawn UI.");
                _harmony = new Harmony("com.taltavia.encounterqol.reviveotherplayers");
                _harmony.Patch(onDeath, postfix: new HarmonyMethod(deathPostfix));
                _harmony.Patch(onSpawned, postfix: new HarmonyMethod(spawnedPostfix));
                _harmony.Patch(gameDestroyed, postfix: new HarmonyMethod(gameDestroyedPostfix));
                _harmony.Patch(blackScreen, prefix: new HarmonyMethod(blackScreenPrefix));
                _harmony.Patch(mouseCapture, prefix: new HarmonyMethod(mousePrefix));
                ReviveRecoveryCoordinator.Install(_harmony);
                _log.LogInfo("[Revive] Multiplayer death prompt initialized. Solo death unchanged.");
            }
            catch (Exception ex)
            {
                _log.LogError("[Revive] Initialization failed: " + ex);
                Shutdown();
            }
        }

        public void Shutdown()
        {
            ReviveRecoveryCoordinator.Reset();
            ReviveHoldInteraction.ResetSession();
            _waitingForRevive = false;
            _deathPosition = Vector3.zero;
            if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; }
            if (_prompt != null) { UnityEngine.Object.Destroy(_prompt.gameObject); _prompt = null; }
            _activeLog = null;
        }

        /// <summary>
        /// Runs after Player.OnDeath, once the coordinator's BeforeDeath prefix has recorded the
        /// death and any gravestone set up for this player has been captured.
        /// </summary>
        private static void PlayerDeathPostfix(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer && ZNet.instance != null)
                _activeLog?.LogInfo("[ReviveTrace] Local OnDeath; host=" + ZNet.instance.IsServer() + ", online=" + ZNet.instance.GetNrOfPlayers() + ", promptReady=" + (_prompt != null));
            // With one player, a non-local player or no prompt, vanilla death handling is kept.
            // EndDeathCapture still closes capture so later gravestone setups are not tied to this
            // death.
            if (__instance == null || __instance != Player.m_localPlayer || Game.instance == null || ZNet.instance == null || ZNet.instance.GetNrOfPlayers() < 2 || _prompt == null)
            { ReviveRecoveryCoordinator.EndDeathCapture(); return; }
            // Returning here skips CancelInvoke, so the vanilla automatic respawn stays scheduled.
            if (!ReviveRecoveryCoordinator.PrepareDeath(__instance)) return;

            // Unity's CancelInvoke stops any pending Invoke of _RequestRespawn on Game, so the
            // scheduled respawn does not fire while the player waits.
            Game.instance.CancelInvoke("_RequestRespawn");
            _deathPosition = __instance.transform.position;
            _waitingForRevive = true;
            ReviveHoldInteraction.OnLocalDeath();
            _activeLog?.LogInfo("[ReviveTrace] Death wait entered; host=" + ZNet.instance.IsServer() + ", online=" + ZNet.instance.GetNrOfPlayers() + ", player=" + __instance.GetPlayerID());
            _activeLog?.LogInfo("[Revive] Multiplayer death detected. Automatic respawn deferred; Respawn Now remains available.");
        }

        /// <summary>
        /// Skips the vanilla black-screen update only while waiting and while the local player is
        /// still dead; meanwhile the loading screen is forced hidden.
        /// </summary>
        private static bool HudUpdateBlackScreenPrefix(Hud __instance, Player player)
        {
            if (!_waitingForRevive || __instance == null || player == null || player != Player.m_localPlayer || !player.IsDead() || Game.instance == null) return true;
            if (__instance.m_loadingScreen != null) { __instance.m_loadingScreen.alpha = 0f; __instance.m_loadingScreen.gameObject.SetActive(false); }
            return false;
        }

        private static bool MouseCapturePrefix()
        {
            if (!_waitingForRevive) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }

        /// <summary>
        /// The coordinator runs first so it can consume a pending revive spawn before the waiting
        /// state is cleared. The clear applies to every local spawn, revived or vanilla.
        /// </summary>
        private static void PlayerSpawnedPostfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                ReviveRecoveryCoordinator.OnSpawned(__instance);
                ClearWaitingState();
            }
        }

        private static void GameDestroyedPostfix()
        {
            ReviveRecoveryCoordinator.Reset();
            ClearWaitingState();
            ReviveHoldInteraction.ResetSession();
        }

        private static void ClearWaitingState()
        {
            ReviveHoldInteraction.StopWaiting();
            _waitingForRevive = false; _deathPosition = Vector3.zero;
        }

        /// <summary>
        /// Called from the prompt's button. Cancel runs before RequestRespawn so
        /// FindSpawnPointPrefix stops redirecting to the death spot and vanilla picks the spawn
        /// point.
        /// </summary>
        internal static void RespawnNow()
        { if (!_waitingForRevive) return; ReviveRecoveryCoordinator.Cancel(); ReviveHoldInteraction.StopWaiting(); _waitingForRevive = false; if (Game.instance != null) { _activeLog?.LogInfo("[Revive] Player chose normal respawn."); Game.instance.RequestRespawn(0f, true); } }
    }

    /// <summary>
    /// Draws the Respawn Now button with IMGUI while the module waits, and keeps the cursor free
    /// during that time. When the wait ends, it restores the cursor state it found when the wait
    /// began.
    /// </summary>
    public sealed class ReviveRespawnPrompt : MonoBehaviour
    {
        /// <summary>
        /// Set once the pre-wait cursor state is saved, so later frames do not overwrite the saved
        /// state and restoring happens only once.
        /// </summary>
        private bool _cursorCaptured;
        private CursorLockMode _previousLockMode;
        private bool _previousCursorVisibility;

        private void Update()
        {
            if (ReviveOtherPlayersModule.IsWaiting)
            {
                if (!_cursorCaptured)
                {
                    _previousLockMode = Cursor.lockState;
                    _previousCursorVisibility = Cursor.visible;
                    _cursorCaptured = true;
                }

                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return;
            }

            RestoreCursor();
        }

        private void OnGUI()
        {
            if (!ReviveOtherPlayersModule.IsWaiting) return;
            // Button of 260x56 centred horizontally at 65% of screen height: at 1920x1080 it sits
            // at x=830, y=702. The box adds 12 pixels on each side (284 = 260 + 24, 80 = 56 + 24).
            Rect button = new Rect((Screen.width - 260f) * 0.5f, Screen.height * 0.65f, 260f, 56f);
            GUI.Box(new Rect(button.x - 12f, button.y - 12f, 284f, 80f), GUIContent.none);
            if (GUI.Button(button, "Respawn Now")) ReviveOtherPlayersModule.RespawnNow();
        }

        /// <summary>
        /// Restoring on disable and on destroy means Shutdown's Destroy still returns the cursor to
        /// its saved state.
        /// </summary>
        private void OnDisable()
        {
            RestoreCursor();
        }

        private void OnDestroy()
        {
            RestoreCursor();
        }

        private void RestoreCursor()
        {
            if (!_cursorCaptured) return;
            ZCursor.LockState = _previousLockMode;
            if (_previousCursorVisibility) ZCursor.Show(); else ZCursor.Hide();
            _cursorCaptured = false;
        }
    }
}
