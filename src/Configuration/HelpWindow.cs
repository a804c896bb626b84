/*
 * Shows two modal IMGUI windows during a Valheim world session and freezes gameplay while either
 * is open: a welcome panel that appears one second after the local player first exists, and a
 * keybind reference toggled by a configured shortcut. Update runs the per-frame state machine: it
 * tracks the session, syncs the welcome setting with the character's custom data, handles the open
 * and close keys, and sets the full-screen blocker. Three Harmony prefixes read the shared
 * BlocksGameplayInput flag through the static _instance. OnGUI draws the visible window, and every
 * close goes through CloseAll, which keeps input blocked briefly.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Configuration
{
    /// <summary>
    /// Initialize has to run before the component does any work: until it assigns _settings, Update
    /// only clears the blocker and returns, and the patch prefixes see a null _instance and let the
    /// game run normally.
    /// </summary>
    internal sealed class HelpWindow : MonoBehaviour
    {
        /// <summary>
        /// The two window IDs are distinct so GUI.ModalWindow keeps separate state for each window.
        /// </summary>
        private const int WelcomeWindowId = 5328717;
        private const int ReferenceWindowId = 5328718;
        /// <summary>
        /// The dismissal is stored on the Player's custom data under this key with the value
        /// "true", so it belongs to the character rather than being global.
        /// </summary>
        private const string WelcomeDismissedKey = "EncounterQoL.WelcomeDismissed";
        /// <summary>
        /// The Harmony prefixes are static, so they reach the live component through this field.
        /// OnDestroy clears it, but only if it still points at this instance.
        /// </summary>
        private static HelpWindow _instance;

        private ManualLogSource _log;
        private ConfigManagerSettings _settings;
        private ConfigManagerWindow _configWindow;
        private Harmony _harmony;
        private bool _welcomeVisible;
        private bool _referenceVisible;
        /// <summary>
        /// Becomes true once a local player exists in a world. It is reset when ZNet.instance goes
        /// away, so the next world checks the welcome again.
        /// </summary>
        private bool _worldSessionStarted;
        /// <summary>
        /// A pending welcome opens once Time.unscaledTime reaches _welcomeShowTime.
        /// </summary>
        private bool _welcomePending;
        private float _welcomeShowTime;
        /// <summary>
        /// The setting value last written to or read from the character.
        /// ApplyWelcomeSettingToCharacter compares against it to detect user edits without echoing
        /// its own writes.
        /// </summary>
        private bool _welcomeSettingInitialized;
        private bool _lastWelcomeSettingValue;
        /// <summary>
        /// The unscaled time until which gameplay input stays blocked. It is extended by
        /// SuppressGameplayInputFor and is never shortened.
        /// </summary>
        private float _inputSuppressedUntil;
        private Rect _welcomeRect;
        private Rect _referenceRect;
        private Vector2 _referenceScroll;
        /// <summary>
        /// This is an overlay canvas with a dimming image. It is created inactive in Initialize and
        /// shown only while blocking.
        /// </summary>
        private GameObject _inputBlocker;

        /// <summary>
        /// Styles are built lazily in EnsureStyles because GUI.skin can only be read inside OnGUI.
        /// </summary>
        private GUIStyle _windowStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _headingStyle;
        private GUIStyle _bodyStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _sectionTitleStyle;
        private GUIStyle _rowStyle;
        private GUIStyle _keyStyle;
        private GUIStyle _valueStyle;
        private GUIStyle _closeButtonStyle;
        private GUIStyle _secondaryButtonStyle;
        private GUIStyle _scrollViewStyle;
        /// <summary>
        /// Each one is a 1x1 texture owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _windowTexture;
        private Texture2D _sectionTexture;
        private Texture2D _rowTexture;
        private Texture2D _closeButtonTexture;
        private Texture2D _closeButtonHoverTexture;
        private Texture2D _closeButtonActiveTexture;
        private Texture2D _secondaryButtonTexture;
        private Texture2D _secondaryButtonHoverTexture;
        private Texture2D _secondaryButtonActiveTexture;
        private Texture2D _scrollViewTexture;

        /// <summary>
        /// Patches three game methods so they can be vetoed while the help UI is up, then sets the
        /// starting window positions and the blocker. If any of the six lookups fails, nothing is
        /// patched. The windows still work, but they are then held back only by the blocker and
        /// Input.ResetInputAxes.
        /// </summary>
        internal void Initialize(ManualLogSource log, ConfigManagerSettings settings, ConfigManagerWindow configWindow)
        {
            _log = log;
            _settings = settings;
            _configWindow = configWindow;
            _instance = this;
            // The explicit parameter-type arrays select one overload each. If a signature changes,
            // the lookup returns null and the branch below logs an error.
            var takeInput = AccessTools.Method(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) });
            var captureMouse = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes);
            var updateCamera = AccessTools.Method(typeof(GameCamera), "UpdateCamera", new Type[] { typeof(float) });
            var takeInputPrefix = AccessTools.Method(typeof(HelpWindow), nameof(PlayerControllerTakeInputPrefix));
            var captureMousePrefix = AccessTools.Method(typeof(HelpWindow), nameof(GameCameraUpdateMouseCapturePrefix));
            var updateCameraPrefix = AccessTools.Method(typeof(HelpWindow), nameof(GameCameraUpdateCameraPrefix));
            if (takeInput == null || captureMouse == null || updateCamera == null || takeInputPrefix == null || captureMousePrefix == null || updateCameraPrefix == null)
            {
                _log.LogError("Encounter QoL UI input lock could not locate all required Valheim methods.");
            }
            else
            {
                // A dedicated Harmony id lets UnpatchSelf in OnDestroy remove just these three
                // prefixes.
                _harmony = new Harmony("com.taltavia.encounterqol.uiinputlock");
                _harmony.Patch(takeInput, prefix: new HarmonyMethod(takeInputPrefix));
                _harmony.Patch(captureMouse, prefix: new HarmonyMethod(captureMousePrefix));
                _harmony.Patch(updateCamera, prefix: new HarmonyMethod(updateCameraPrefix));
                _log.LogInfo("Encounter QoL UI gameplay, camera, and cursor input lock initialized.");
            }
            // These are provisional positions. Each window is centred again every time it opens,
            // so a change in screen size is picked up.
            _welcomeRect = CenteredRect(700f, 430f);
            _referenceRect = CenteredRect(1050f, 760f);
            CreateInputBlocker();
        }

        /// <summary>
        /// Centres a window and clamps its top-left corner to at least 20 pixels. For example,
        /// 1050x760 on a 1920x1080 screen gives (435, 160). On a 1280x720 screen y is (720-760)/2 =
        /// -20, which clamps to 20, and the bottom of the window runs off-screen.
        /// </summary>
        private static Rect CenteredRect(float width, float height)
        {
            var x = Mathf.Max(20f, (Screen.width - width) * 0.5f);
            var y = Mathf.Max(20f, (Screen.height - height) * 0.5f);
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Order matters here. Session tracking comes first so the welcome can open this frame,
        /// setting sync comes next, then key handling, and the blocker is set last from the final
        /// flags. The key branches return early, leaving the blocker as it was for that frame.
        /// </summary>
        private void Update()
        {
            TrackWorldSession();
            ApplyWelcomeSettingToCharacter();
            // Before Initialize there is nothing to show, so the blocker and the config window's
            // external block are released.
            if (_settings == null)
            {
                SetInputBlocker(false);
                return;
            }

            // BlocksGameplayInput also covers the config manager being visible, so the cursor
            // stays free for it even when no help window is open.
            if (BlocksGameplayInput)
            {
                ForceCursorVisible();
            }

            // Only one UI is kept up at a time. While a help window is visible, the config manager
            // is closed on every frame.
            if (_welcomeVisible || _referenceVisible)
            {
                if (_configWindow != null)
                {
                    _configWindow.CloseWindow();
                }
                ForceCursorVisible();
            }

            // The reference key is ignored while the welcome is shown, before the player exists,
            // or while the config window is capturing a keybind, so the pressed key gets recorded
            // instead of toggling. A second press closes the reference.
            if (!_welcomeVisible && Player.m_localPlayer != null && (_configWindow == null || !_configWindow.IsCapturingKeybind) && _settings.KeybindReferenceKey.Value.IsDown())
            {
                if (_referenceVisible)
                {
                    CloseAll();
                    return;
                }
                _welcomeVisible = false;
                _referenceVisible = true;
                _referenceRect = CenteredRect(1050f, 760f);
                _referenceScroll = Vector2.zero;
                if (_configWindow != null) _configWindow.CloseWindow();
                // A 0.2 s grace period keeps the key press that opened the window from reaching
                // gameplay on the next frames.
                SuppressGameplayInputFor(0.2f);
                return;
            }

            // ToggleKey and Escape close only the reference window. The welcome closes only
            // through its buttons.
            if (_referenceVisible && _settings.ToggleKey.Value.IsDown())
            {
                CloseAll();
                return;
            }

            if (_referenceVisible && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseAll();
                return;
            }

            // This deliberately leaves out config-window visibility. A config window open on its
            // own gets only the Harmony veto, not the shield or the axis reset. After CloseAll,
            // the block lasts about 0.2 s longer, then drops here.
            var shouldBlock = _welcomeVisible || _referenceVisible || Time.unscaledTime < _inputSuppressedUntil;
            if (shouldBlock)
            {
                SuppressGameplayInput();
            }
            SetInputBlocker(shouldBlock);
        }

        /// <summary>
        /// When no ZNet instance exists, all session and window state is cleared, so a welcome
        /// shown in one world does not carry into the next.
        /// </summary>
        private void TrackWorldSession()
        {
            if (ZNet.instance == null)
            {
                _worldSessionStarted = false;
                _welcomeSettingInitialized = false;
                _welcomePending = false;
                _welcomeVisible = false;
                _referenceVisible = false;
                SetInputBlocker(false);
                return;
            }

            // The session starts only once a local player exists, because the dismissal flag is
            // read from that player.
            if (Player.m_localPlayer == null) return;

            if (!_worldSessionStarted)
            {
                _worldSessionStarted = true;
                var player = Player.m_localPlayer;
                SyncWelcomeSettingFromCharacter(player);
                // The welcome is scheduled one second ahead on the unscaled clock, so a time scale
                // of zero cannot delay it.
                if (_settings != null && !IsWelcomeDismissed(player))
                {
                    _welcomePending = true;
                    _welcomeShowTime = Time.unscaledTime + 1f;
                }
            }

            // Clearing _welcomePending makes this fire once per session. It also hides the
            // reference and closes the config window so the welcome is the only UI.
            if (_welcomePending && Time.unscaledTime >= _welcomeShowTime)
            {
                _welcomePending = false;
                _referenceVisible = false;
                _welcomeVisible = true;
                _welcomeRect = CenteredRect(700f, 430f);
                if (_configWindow != null) _configWindow.CloseWindow();
                SuppressGameplayInputFor(0.2f);
            }
        }

        /// <summary>
        /// Missing data, or any value other than "true" (compared case-insensitively), counts as
        /// not dismissed. For example, "TRUE" counts as dismissed and "yes" does not.
        /// </summary>
        private static bool IsWelcomeDismissed(Player player)
        {
            if (player == null || player.m_customData == null) return false;
            return player.m_customData.TryGetValue(WelcomeDismissedKey, out var value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passing true creates the dictionary if needed and writes "true". Passing false removes
        /// the key. A null player does nothing.
        /// </summary>
        private static void SetWelcomeDismissed(Player player, bool dismissed)
        {
            if (player == null) return;
            if (dismissed)
            {
                if (player.m_customData == null)
                {
                    player.m_customData = new Dictionary<string, string>();
                }
                player.m_customData[WelcomeDismissedKey] = "true";
                return;
            }
            if (player.m_customData != null)
            {
                player.m_customData.Remove(WelcomeDismissedKey);
            }
        }

        /// <summary>
        /// At session start the character is the source of truth, and the config entry is
        /// overwritten to match it. Recording _lastWelcomeSettingValue stops the next Apply call
        /// from treating this write as a user change.
        /// </summary>
        private void SyncWelcomeSettingFromCharacter(Player player)
        {
            if (_settings == null || player == null) return;
            var shouldShow = !IsWelcomeDismissed(player);
            if (_settings.ShowWelcomeOnLogin.Value != shouldShow)
            {
                _settings.ShowWelcomeOnLogin.Value = shouldShow;
            }
            _lastWelcomeSettingValue = shouldShow;
            _welcomeSettingInitialized = true;
        }

        /// <summary>
        /// After the first sync, edits to ShowWelcomeOnLogin (for example from the config manager)
        /// are pushed onto the current character. Writes happen only when the value differs from
        /// the last one seen.
        /// </summary>
        private void ApplyWelcomeSettingToCharacter()
        {
            if (!_welcomeSettingInitialized || _settings == null || Player.m_localPlayer == null) return;
            var shouldShow = _settings.ShowWelcomeOnLogin.Value;
            if (shouldShow == _lastWelcomeSettingValue) return;
            _lastWelcomeSettingValue = shouldShow;
            SetWelcomeDismissed(Player.m_localPlayer, !shouldShow);
        }

        /// <summary>
        /// The blocker is raised right away rather than waiting for Update, so the click or key
        /// that closed the window cannot reach the game. Update lowers it once the 0.2 s grace
        /// period ends.
        /// </summary>
        private void CloseAll()
        {
            _welcomeVisible = false;
            _referenceVisible = false;
            SuppressGameplayInputFor(0.2f);
            SetInputBlocker(true);
        }

        /// <summary>
        /// The Harmony prefixes evaluate this on every patched call, so it must stay cheap and must
        /// not depend on OnGUI state.
        /// </summary>
        private bool BlocksGameplayInput => _welcomeVisible || _referenceVisible || (_configWindow != null && _configWindow.IsVisible) || Time.unscaledTime < _inputSuppressedUntil;

        private static void ForceCursorVisible()
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>
        /// Returning false skips the original mouse-capture update. The cursor is then unlocked and
        /// shown, so the game cannot re-capture it while a window is up.
        /// </summary>
        private static bool GameCameraUpdateMouseCapturePrefix()
        {
            var instance = _instance;
            if (instance == null || !instance.BlocksGameplayInput) return true;
            ForceCursorVisible();
            return false;
        }

        /// <summary>
        /// Skipping UpdateCamera freezes the camera, so mouse movement over a window does not
        /// rotate the view.
        /// </summary>
        private static bool GameCameraUpdateCameraPrefix()
        {
            var instance = _instance;
            if (instance == null || !instance.BlocksGameplayInput) return true;
            return false;
        }

        /// <summary>
        /// Setting __result to false and skipping the original makes TakeInput report that the
        /// player may not take input.
        /// </summary>
        private static bool PlayerControllerTakeInputPrefix(ref bool __result)
        {
            var instance = _instance;
            if (instance == null || !instance.BlocksGameplayInput) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Max means a later, shorter request never cuts an existing block short. For example, if
        /// the block runs until 10.5 and it is now 10.2, 10.2 + 0.2 = 10.4, so 10.5 is kept. At
        /// 10.4 the new end is 10.6.
        /// </summary>
        private void SuppressGameplayInputFor(float duration)
        {
            _inputSuppressedUntil = Mathf.Max(_inputSuppressedUntil, Time.unscaledTime + duration);
        }

        private static void SuppressGameplayInput()
        {
            // Clears Unity's current-frame button state immediately after menu/configuration
            // input is consumed and before the next player-control update can read it.
            Input.ResetInputAxes();
        }

        /// <summary>
        /// Builds a screen-space overlay canvas at sorting order 32767, the top of the 16-bit
        /// range. Its stretched, raycast-target image catches uGUI clicks so they don't reach game
        /// UI underneath, and it dims the screen to 45% black. Parenting it to this object ties its
        /// lifetime to the component. It starts inactive.
        /// </summary>
        private void CreateInputBlocker()
        {
            if (_inputBlocker != null) return;
            _inputBlocker = new GameObject("EncounterQoL.HelpInputBlocker", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            _inputBlocker.transform.SetParent(transform, false);
            var canvas = _inputBlocker.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32767;
            var shield = new GameObject("Shield", typeof(RectTransform), typeof(Image));
            shield.transform.SetParent(_inputBlocker.transform, false);
            var rt = shield.GetComponent<RectTransform>();
            // Anchors at 0 and 1 with zero offsets make the shield fill the whole canvas at any
            // resolution.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var image = shield.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.45f);
            image.raycastTarget = true;
            _inputBlocker.SetActive(false);
        }

        /// <summary>
        /// The config window is told about the block on every call. The shield is toggled only when
        /// its active state actually changes.
        /// </summary>
        private void SetInputBlocker(bool active)
        {
            if (_configWindow != null)
            {
                _configWindow.SetExternalInputBlock(active);
            }
            if (_inputBlocker != null && _inputBlocker.activeSelf != active)
            {
                _inputBlocker.SetActive(active);
            }
        }

        /// <summary>
        /// Runs once. A non-null _windowStyle marks that every style and texture has been built.
        /// </summary>
        private void EnsureStyles()
        {
            if (_windowStyle != null) return;
            _windowTexture = MakeTexture(new Color(0.06f, 0.06f, 0.06f, 0.98f));
            _sectionTexture = MakeTexture(new Color(0.13f, 0.08f, 0.03f, 1f));
            _rowTexture = MakeTexture(new Color(0.12f, 0.12f, 0.12f, 1f));
            _closeButtonTexture = MakeTexture(new Color(0.92f, 0.48f, 0.08f, 1f));
            _closeButtonHoverTexture = MakeTexture(new Color(1f, 0.58f, 0.14f, 1f));
            _closeButtonActiveTexture = MakeTexture(new Color(0.80f, 0.38f, 0.04f, 1f));
            _secondaryButtonTexture = MakeTexture(new Color(0.22f, 0.22f, 0.22f, 1f));
            _secondaryButtonHoverTexture = MakeTexture(new Color(0.30f, 0.30f, 0.30f, 1f));
            _secondaryButtonActiveTexture = MakeTexture(new Color(0.18f, 0.18f, 0.18f, 1f));
            _scrollViewTexture = MakeTexture(new Color(0.09f, 0.09f, 0.09f, 1f));

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _windowTexture;
            _windowStyle.onNormal.background = _windowTexture;
            _windowStyle.active.background = _windowTexture;
            _windowStyle.focused.background = _windowTexture;
            _windowStyle.hover.background = _windowTexture;
            _windowStyle.border = new RectOffset(2, 2, 2, 2);
            // The large top padding leaves room for the window title, and the 28-pixel drag strip
            // used by both windows sits in that area.
            _windowStyle.padding = new RectOffset(16, 16, 34, 16);
            _windowStyle.fontStyle = FontStyle.Bold;
            _windowStyle.fontSize = 15;
            ApplyTextColor(_windowStyle, new Color(1f, 0.76f, 0.28f, 1f));

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.fontSize = 24;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.wordWrap = true;
            ApplyTextColor(_titleStyle, new Color(1f, 0.80f, 0.34f, 1f));

            _headingStyle = new GUIStyle(GUI.skin.label);
            _headingStyle.fontSize = 17;
            _headingStyle.fontStyle = FontStyle.Bold;
            _headingStyle.wordWrap = true;
            ApplyTextColor(_headingStyle, new Color(1f, 0.74f, 0.24f, 1f));

            _bodyStyle = new GUIStyle(GUI.skin.label);
            _bodyStyle.fontSize = 14;
            _bodyStyle.wordWrap = true;
            ApplyTextColor(_bodyStyle, Color.white);

            _sectionStyle = new GUIStyle(GUI.skin.box);
            _sectionStyle.normal.background = _sectionTexture;
            _sectionStyle.border = new RectOffset(1, 1, 1, 1);
            _sectionStyle.padding = new RectOffset(10, 10, 8, 8);
            _sectionStyle.margin = new RectOffset(0, 0, 4, 4);

            _sectionTitleStyle = new GUIStyle(GUI.skin.label);
            _sectionTitleStyle.fontSize = 16;
            _sectionTitleStyle.fontStyle = FontStyle.Bold;
            _sectionTitleStyle.wordWrap = true;
            ApplyTextColor(_sectionTitleStyle, new Color(1f, 0.70f, 0.18f, 1f));

            _rowStyle = new GUIStyle(GUI.skin.box);
            _rowStyle.normal.background = _rowTexture;
            _rowStyle.border = new RectOffset(1, 1, 1, 1);
            _rowStyle.padding = new RectOffset(8, 8, 8, 8);
            _rowStyle.margin = new RectOffset(0, 0, 3, 3);

            _keyStyle = new GUIStyle(GUI.skin.label);
            _keyStyle.fontSize = 14;
            _keyStyle.fontStyle = FontStyle.Bold;
            _keyStyle.wordWrap = true;
            ApplyTextColor(_keyStyle, new Color(1f, 0.84f, 0.54f, 1f));

            _valueStyle = new GUIStyle(GUI.skin.label);
            _valueStyle.fontSize = 14;
            _valueStyle.wordWrap = true;
            ApplyTextColor(_valueStyle, Color.white);

            _closeButtonStyle = new GUIStyle(GUI.skin.button);
            _closeButtonStyle.normal.background = _closeButtonTexture;
            _closeButtonStyle.hover.background = _closeButtonHoverTexture;
            _closeButtonStyle.active.background = _closeButtonActiveTexture;
            _closeButtonStyle.focused.background = _closeButtonHoverTexture;
            _closeButtonStyle.fontStyle = FontStyle.Bold;
            _closeButtonStyle.fontSize = 14;
            ApplyTextColor(_closeButtonStyle, Color.black);

            _secondaryButtonStyle = new GUIStyle(GUI.skin.button);
            _secondaryButtonStyle.normal.background = _secondaryButtonTexture;
            _secondaryButtonStyle.hover.background = _secondaryButtonHoverTexture;
            _secondaryButtonStyle.active.background = _secondaryButtonActiveTexture;
            _secondaryButtonStyle.focused.background = _secondaryButtonHoverTexture;
            _secondaryButtonStyle.fontStyle = FontStyle.Bold;
            _secondaryButtonStyle.fontSize = 13;
            ApplyTextColor(_secondaryButtonStyle, new Color(1f, 0.82f, 0.44f, 1f));

            _scrollViewStyle = new GUIStyle(GUI.skin.box);
            _scrollViewStyle.normal.background = _scrollViewTexture;
            _scrollViewStyle.padding = new RectOffset(8, 8, 8, 8);
            _scrollViewStyle.margin = new RectOffset(0, 0, 4, 4);
        }

        /// <summary>
        /// All eight states get the same color so text does not shift on hover, focus or press.
        /// </summary>
        private static void ApplyTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// A single-pixel texture is stretched to fill any background. HideAndDontSave keeps it out
        /// of the hierarchy and out of unused-asset unloading, so it has to be destroyed by hand.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Passing by ref nulls the field after Destroy, so a second call does nothing.
        /// </summary>
        private static void DestroyTexture(ref Texture2D texture)
        {
            if (texture == null) return;
            UnityEngine.Object.Destroy(texture);
            texture = null;
        }

        /// <summary>
        /// Tear-down removes the patches first, drops the static handle, and releases the config
        /// window's external block so it is not left on. The textures are destroyed last.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
            if (_instance == this) _instance = null;
            if (_configWindow != null)
            {
                _configWindow.SetExternalInputBlock(false);
            }
            DestroyTexture(ref _windowTexture);
            DestroyTexture(ref _sectionTexture);
            DestroyTexture(ref _rowTexture);
            DestroyTexture(ref _closeButtonTexture);
            DestroyTexture(ref _closeButtonHoverTexture);
            DestroyTexture(ref _closeButtonActiveTexture);
            DestroyTexture(ref _secondaryButtonTexture);
            DestroyTexture(ref _secondaryButtonHoverTexture);
            DestroyTexture(ref _secondaryButtonActiveTexture);
            DestroyTexture(ref _scrollViewTexture);
        }

        /// <summary>
        /// Nothing is drawn, and no styles are built, until a window is visible. The Unity cursor
        /// is unlocked on every GUI event while a window is open. Assigning the returned rect keeps
        /// the position after the user drags the window.
        /// </summary>
        private void OnGUI()
        {
            if (!_welcomeVisible && !_referenceVisible) return;
            EnsureStyles();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (_welcomeVisible)
            {
                _welcomeRect = GUI.ModalWindow(WelcomeWindowId, _welcomeRect, DrawWelcomeWindow, "Welcome to Encounter QoL!", _windowStyle);
            }
            if (_referenceVisible)
            {
                _referenceRect = GUI.ModalWindow(ReferenceWindowId, _referenceRect, DrawReferenceWindow, "Encounter QoL - Keybind Reference", _windowStyle);
            }
        }

        /// <summary>
        /// Reads _settings without a null check. This is reachable only after Initialize, because
        /// TrackWorldSession schedules the welcome only when _settings is set.
        /// </summary>
        private void DrawWelcomeWindow(int id)
        {
            GUILayout.BeginVertical();
            GUILayout.Space(6f);
            GUILayout.Label("Thanks for using Encounter QoL!", _titleStyle);
            GUILayout.Space(10f);
            GUILayout.Label("Encounter QoL combines its settings and configurable hotkeys in the built-in configuration manager.", _bodyStyle);
            GUILayout.Space(12f);
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("Quick Access", _sectionTitleStyle);
            GUILayout.Space(4f);
            // Shows the current bindings each time the window is drawn, so a rebind made in the
            // config manager appears the next time the window opens.
            DrawWelcomeShortcut(CurrentShortcut(_settings.ToggleKey), "Open the Encounter QoL configuration manager.");
            DrawWelcomeShortcut(CurrentShortcut(_settings.KeybindReferenceKey), "Open the Keybind Reference. It lists built-in controls that are not configurable in F8, plus every configurable Encounter QoL hotkey and its current binding.");
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("Ideas, Feedback & Feature Requests", _sectionTitleStyle);
            GUILayout.Space(4f);
            GUILayout.Label("Have an idea for Encounter QoL or a feature you would like to see? Reach out on Discord:", _bodyStyle);
            GUILayout.Space(4f);
            GUILayout.Label("Vallaro", _headingStyle);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Writes the dismissal both to the character and to the config entry, and updates
            // _lastWelcomeSettingValue so ApplyWelcomeSettingToCharacter sees no change to write
            // back. Any exception is logged, and the window closes either way.
            if (GUILayout.Button("Do Not Show Again", _secondaryButtonStyle, GUILayout.Width(190f), GUILayout.Height(34f)))
            {
                try
                {
                    var localPlayer = Player.m_localPlayer;
                    if (localPlayer != null)
                    {
                        SetWelcomeDismissed(localPlayer, true);
                        if (_settings != null)
                        {
                            _settings.ShowWelcomeOnLogin.Value = false;
                            _lastWelcomeSettingValue = false;
                            _welcomeSettingInitialized = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null) _log.LogError("Failed to disable the welcome popup: " + ex);
                }
                CloseAll();
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", _closeButtonStyle, GUILayout.Width(120f), GUILayout.Height(34f)))
            {
                CloseAll();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // A drag strip 10000 pixels wide covers the full title-bar width of either window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 28f));
        }

        private void DrawWelcomeShortcut(string shortcut, string description)
        {
            GUILayout.BeginHorizontal(_rowStyle);
            GUILayout.Label(shortcut, _keyStyle, GUILayout.Width(150f));
            GUILayout.Label(description, _valueStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The content is rebuilt on every GUI event. UseKey and HideKey read the live game
        /// bindings, so the built-in rows show the keys currently assigned.
        /// </summary>
        private void DrawReferenceWindow(int id)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Complete Encounter QoL controls", _headingStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", _closeButtonStyle, GUILayout.Width(90f), GUILayout.Height(28f)))
            {
                CloseAll();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            GUILayout.Label("Built-in controls below are fixed behaviors. The configurable section is read directly from Encounter QoL's F8 settings, so it always shows your current bindings.", _bodyStyle);
            GUILayout.Space(8f);
            // The vertical scrollbar is always shown and the horizontal one only when needed. The
            // configurable section is inside the scroll view, so long hotkey lists stay reachable.
            _referenceScroll = GUILayout.BeginScrollView(_referenceScroll, false, true, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, _scrollViewStyle);
            GUILayout.Label("Built-In Controls - Not Configurable in F8", _sectionTitleStyle);
            GUILayout.Space(4f);
            DrawControl("Alt + Left Click", "Move a full stack between your inventory and the currently open storage container.");
            DrawControl("Middle Mouse", "Favorite or unfavorite the hovered item in your player inventory.");
            DrawControl("Hold " + UseKey() + " for 1 second", "Revive a nearby fallen teammate while playing multiplayer.");
            DrawControl("Left Click - Respawn Now", "While waiting for revival, click Respawn Now to respawn normally instead.");
            DrawControl("G", "While hovering a known Hammer build piece, pull the materials needed for one placement from usable chests within 30 m.");
            DrawControl("L while dragging an item", "Begin Item Linking with a shield or compatible second weapon, then click the one-handed weapon to link or unlink the pair.");
            DrawControl("Shift + " + UseKey(), "Open the Better Portals destination list while interacting with a named portal.");
            DrawControl("Shift + " + UseKey(), "Mass Gather nearby compatible resources when interacting with a supported resource.");
            DrawControl("Shift + " + UseKey(), "Max-fill a supported processor's material or fuel input.");
            DrawControl("Left Ctrl", "While hovering a processor material input with multiple valid materials, cycle the selected material.");
            DrawControl("Left Ctrl + " + UseKey(), "Command a tame to Follow or Stay.");
            DrawControl("Left Ctrl", "While using a Hoe or Cultivator terrain action, cycle the terrain-effect radius.");
            DrawControl("W / A / S / D", "Move while Build Camera is active.");
            DrawControl("Mouse", "Look around while Build Camera is active.");
            DrawControl("Space", "Move upward while Build Camera is active.");
            DrawControl("Shift", "Move faster while Build Camera is active.");
            DrawControl("1-8 / " + HideKey(), "Leave Build Camera when switching hotbar equipment or using the game's Hide action.");
            DrawControl("Left Mouse Drag", "While the Valheim menu is open, drag the compact Inventory HUD to reposition it.");
            DrawControl("Mouse Wheel", "Zoom the character preview on the character selection screen.");
            GUILayout.Space(14f);
            GUILayout.Label("Configurable Keybinds - Available in F8", _sectionTitleStyle);
            GUILayout.Space(4f);
            DrawConfigurableKeybinds();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 28f));
        }

        private void DrawControl(string key, string description)
        {
            GUILayout.BeginHorizontal(_rowStyle);
            GUILayout.Label(key, _keyStyle, GUILayout.Width(190f));
            GUILayout.Label(description, _valueStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Finds this plugin by exact, case-sensitive GUID among the discovered configs, then lists
        /// each KeyboardShortcut entry as its binding plus "Section / Key". Null entries and other
        /// setting types are skipped, and if none remain a notice is shown instead.
        /// </summary>
        private void DrawConfigurableKeybinds()
        {
            var plugins = ConfigRegistry.DiscoverAll();
            PluginConfigView encounterQoL = null;
            foreach (var view in plugins)
            {
                if (string.Equals(view.Guid, "com.taltavia.encounterqol", StringComparison.Ordinal))
                {
                    encounterQoL = view;
                    break;
                }
            }
            if (encounterQoL == null)
            {
                GUILayout.Label("Encounter QoL configuration entries could not be discovered.", _bodyStyle);
                return;
            }

            var shown = 0;
            foreach (var entry in encounterQoL.Entries)
            {
                if (entry == null || entry.SettingType != typeof(KeyboardShortcut)) continue;
                shown++;
                // A null value or a blank string form is shown as "Unbound".
                var binding = entry.BoxedValue != null ? entry.BoxedValue.ToString() : "Unbound";
                if (string.IsNullOrWhiteSpace(binding)) binding = "Unbound";
                var setting = entry.Definition.Section + " / " + entry.Definition.Key;
                DrawConfigurableControl(binding, setting);
            }
            if (shown == 0)
            {
                GUILayout.Label("No configurable Encounter QoL hotkeys were found.", _bodyStyle);
            }
        }

        private void DrawConfigurableControl(string binding, string setting)
        {
            GUILayout.BeginHorizontal(_rowStyle);
            GUILayout.Label(binding, _keyStyle, GUILayout.Width(190f));
            GUILayout.Label(setting, _valueStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A null entry, or a shortcut whose string form is empty, is shown as "Unbound".
        /// </summary>
        private static string CurrentShortcut(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return "Unbound";
            var value = entry.Value.ToString();
            return string.IsNullOrEmpty(value) ? "Unbound" : value;
        }

        /// <summary>
        /// Asks the game's input system for the key bound to the Use action. If there is no
        /// instance, the result is empty, or the call throws, it falls back to the literal action
        /// name.
        /// </summary>
        private static string UseKey()
        {
            try { if (ZInput.instance != null) { var key = ZInput.instance.GetBoundKeyString("Use", false); if (!string.IsNullOrEmpty(key)) return key; } } catch { }
            return "Use";
        }

        /// <summary>
        /// Same lookup as UseKey, for the Hide action.
        /// </summary>
        private static string HideKey()
        {
            try { if (ZInput.instance != null) { var key = ZInput.instance.GetBoundKeyString("Hide", false); if (!string.IsNullOrEmpty(key)) return key; } } catch { }
            return "Hide";
        }
    }
}
