/*
 * An in-game IMGUI window lets the player browse and edit the BepInEx config entries that
 * ConfigRegistry discovers, grouped by plugin and then by section. Initialize must run first. It
 * stores the logger and settings, builds a full-screen uGUI shield, loads the plugin list and
 * registers this instance as the active window. It also patches Player.TakeInput so the local
 * player gets no gameplay input while the window is visible. Update toggles visibility and keeps
 * the shield in step, while OnGUI records keybinds and draws the modal window. The keybind
 * recording state is shared by both, so the toggle key and Escape are ignored while a shortcut is
 * being captured.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Configuration
{
    /// <summary>
    /// Compact IMGUI editor for all Jotunn/BepInEx configuration entries registered in this process.
    /// </summary>
    internal sealed class ConfigManagerWindow : MonoBehaviour
    {
        /// <summary>
        /// Fixed id handed to GUI.ModalWindow, which IMGUI uses to tell this window apart from any
        /// other window drawn in the same frame.
        /// </summary>
        private const int WindowId = 0x51_4F_4C;

        private ManualLogSource _log;
        private ConfigManagerSettings _settings;
        private List<PluginConfigView> _plugins = new List<PluginConfigView>();
        private PluginConfigView _selectedPlugin;
        private string _search = string.Empty;
        /// <summary>
        /// Per-entry text typed into numeric and string fields, so partial input such as "1." for a
        /// float survives between frames and is parsed only on commit.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _editBuffers =
            new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Whether each entry's text field had keyboard focus on the previous draw; a change from
        /// true to false is what commits an edit on focus loss.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, bool> _editFocus =
            new Dictionary<ConfigEntryBase, bool>();
        /// <summary>
        /// Raw open/closed flag; the window only counts as shown when IsVisible also sees the
        /// Enabled setting on.
        /// </summary>
        private bool _visible;
        private Vector2 _pluginScroll;
        private Vector2 _settingsScroll;
        private Rect _windowRect;
        private GameObject _inputBlocker;
        /// <summary>
        /// Set through SetExternalInputBlock; it keeps the shield active even while this window is
        /// closed.
        /// </summary>
        private bool _externalInputBlock;
        /// <summary>
        /// Static so the static Harmony postfix, which has no instance of its own, can reach the
        /// current window.
        /// </summary>
        private static ConfigManagerWindow _activeWindow;
        private Harmony _gameplayInputPatch;
        private GUIStyle _windowStyle;
        private GUIStyle _panelStyle;
        private GUIStyle _entryStyle;
        private GUIStyle _sectionTitleStyle;
        private GUIStyle _bodyStyle;
        private GUIStyle _keyStyle;
        private GUIStyle _primaryButtonStyle;
        private GUIStyle _secondaryButtonStyle;
        private GUIStyle _selectedButtonStyle;
        private Texture2D _windowTexture;
        private Texture2D _panelTexture;
        private Texture2D _entryTexture;
        private Texture2D _orangeTexture;
        private Texture2D _orangeHoverTexture;
        private Texture2D _darkButtonTexture;
        private Texture2D _darkButtonHoverTexture;
        /// <summary>
        /// Entry currently waiting for a key press, or null when no recording is in progress.
        /// </summary>
        private ConfigEntryBase _recordingKeybind;
        /// <summary>
        /// Frame on which the last recording ended; starting at -100 makes IsCapturingKeybind false
        /// from the first frame.
        /// </summary>
        private int _recordingEndedFrame = -100;
        /// <summary>
        /// Modifier pressed on its own during recording, remembered so that releasing it alone can
        /// bind that modifier as the whole shortcut.
        /// </summary>
        private KeyCode _pendingModifierKey;

        /// <summary>
        /// True only while a window has been registered and reports itself visible; read by the
        /// TakeInput postfix.
        /// </summary>
        internal static bool IsGameplayInputBlocked => _activeWindow != null && _activeWindow.IsVisible;

        /// <summary>
        /// Harmony postfix that runs after Player.TakeInput and forces its result to false, but
        /// only for the local player and only while the window is shown; other players' results
        /// pass through unchanged.
        /// </summary>
        private static void PlayerTakeInputPostfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && IsGameplayInputBlocked)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Stays true for the frame recording ended and the one after it. For example, if recording
        /// stops on frame 500, this holds through frame 501. The key press that finished recording
        /// is therefore not also read by Update as the toggle key or as Escape.
        /// </summary>
        internal bool IsCapturingKeybind =>
            _recordingKeybind != null || Time.frameCount <= _recordingEndedFrame + 1;

        internal void Initialize(ManualLogSource log, ConfigManagerSettings settings)
        {
            _log = log;
            _settings = settings;
            // The window is sized 1100 by 720 and centered before first use; Update re-centers it
            // each time the window opens.
            _windowRect = CenteredRect(1100f, 720f);
            CreateInputBlocker();
            RefreshPlugins();
            _activeWindow = this;

            // Looks up the parameterless overload only. When it is missing, the window still
            // works, but only the uGUI shield blocks input and gameplay keys still reach the
            // player.
            var takeInput = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
            if (takeInput == null)
            {
                _log?.LogWarning("[ConfigManager] Player.TakeInput was not found; F8 keyboard shielding unavailable.");
                return;
            }

            // The same Harmony instance is kept so OnDestroy can remove exactly this patch with
            // UnpatchSelf.
            _gameplayInputPatch = new Harmony("com.taltavia.encounterqol.config.input");
            _gameplayInputPatch.Patch(
                original: takeInput,
                postfix: new HarmonyMethod(typeof(ConfigManagerWindow), nameof(PlayerTakeInputPostfix)));
        }

        internal bool IsVisible => _visible && _settings != null && _settings.Enabled.Value;

        /// <summary>
        /// Cancels any recording first, so a half-captured keybind does not carry over to the next
        /// time the window opens. The shield stays up if an external block is still requested.
        /// </summary>
        internal void CloseWindow()
        {
            CancelKeybindRecording();
            _visible = false;
            SetInputBlocker(_externalInputBlock);
        }

        internal void SetExternalInputBlock(bool active)
        {
            _externalInputBlock = active;
            SetInputBlocker(_visible || _externalInputBlock);
        }

        /// <summary>
        /// Centers a rectangle but keeps it at least 20 pixels from the top-left corner. On a 1280
        /// by 720 screen, a 1100 by 720 window gets x = 90 and y = max(20, 0) = 20.
        /// </summary>
        private static Rect CenteredRect(float width, float height) =>
            new Rect(
                Mathf.Max(20f, (Screen.width - width) * 0.5f),
                Mathf.Max(20f, (Screen.height - height) * 0.5f),
                width,
                height);

        private void Update()
        {
            // While the manager is disabled, IsVisible is false regardless of _visible, so only
            // the external request decides whether the shield is shown.
            if (_settings == null || !_settings.Enabled.Value)
            {
                SetInputBlocker(_externalInputBlock);
                return;
            }
            // The toggle key is ignored during capture, so binding a shortcut to that same key
            // does not close the window.
            if (!IsCapturingKeybind && _settings.ToggleKey.Value.IsDown())
            {
                _visible = !_visible;
                if (_visible)
                {
                    // Each opening re-centers the window, which follows resolution changes, and
                    // rescans plugins so newly registered entries appear.
                    _windowRect = CenteredRect(1100f, 720f);
                    RefreshPlugins();
                }
            }
            // Escape closes the window only when no keybind is being captured; during capture,
            // Escape cancels the recording instead, and the grace frame keeps that same press from
            // also closing the window.
            if (_visible && !IsCapturingKeybind && Input.GetKeyDown(KeyCode.Escape))
            {
                _visible = false;
            }
            SetInputBlocker(_visible || _externalInputBlock);
        }

        /// <summary>
        /// Builds a screen-space overlay canvas with the highest sorting order, holding a
        /// full-stretch, semi-transparent black Image with raycastTarget on. It dims the view and
        /// catches pointer events so uGUI elements underneath do not receive clicks.
        /// </summary>
        private void CreateInputBlocker()
        {
            // Idempotent, so the shield is never duplicated.
            if (_inputBlocker != null) return;
            _inputBlocker = new GameObject(
                "EncounterQoL.ConfigInputBlocker",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(GraphicRaycaster));
            // Parented to this component's object so it is destroyed along with it.
            _inputBlocker.transform.SetParent(transform, false);
            var canvas = _inputBlocker.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = short.MaxValue;
            var shield = new GameObject("Shield", typeof(RectTransform), typeof(Image));
            shield.transform.SetParent(_inputBlocker.transform, false);
            var shieldRect = shield.GetComponent<RectTransform>();
            shieldRect.anchorMin = Vector2.zero;
            shieldRect.anchorMax = Vector2.one;
            shieldRect.offsetMin = Vector2.zero;
            shieldRect.offsetMax = Vector2.zero;
            var image = shield.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.45f);
            image.raycastTarget = true;
            // Starts hidden; SetInputBlocker shows it on demand.
            _inputBlocker.SetActive(false);
        }

        private void SetInputBlocker(bool active)
        {
            // SetActive is called only when the state actually changes, since Update calls this
            // every frame.
            if (_inputBlocker != null && _inputBlocker.activeSelf != active)
            {
                _inputBlocker.SetActive(active);
            }
        }

        /// <summary>
        /// Styles are built lazily on the first OnGUI call, because GUI.skin can only be read
        /// during GUI calls. A non-null _windowStyle means every style and texture has already been
        /// created.
        /// </summary>
        private void EnsureStyles()
        {
            if (_windowStyle != null) return;
            _windowTexture = MakeTexture(new Color(0.06f, 0.06f, 0.06f, 0.98f));
            _panelTexture = MakeTexture(new Color(0.09f, 0.09f, 0.09f, 1f));
            _entryTexture = MakeTexture(new Color(0.12f, 0.12f, 0.12f, 1f));
            _orangeTexture = MakeTexture(new Color(0.92f, 0.48f, 0.08f, 1f));
            _orangeHoverTexture = MakeTexture(new Color(1f, 0.58f, 0.14f, 1f));
            _darkButtonTexture = MakeTexture(new Color(0.20f, 0.20f, 0.20f, 1f));
            _darkButtonHoverTexture = MakeTexture(new Color(0.29f, 0.29f, 0.29f, 1f));

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _windowTexture;
            _windowStyle.onNormal.background = _windowTexture;
            _windowStyle.active.background = _windowTexture;
            _windowStyle.focused.background = _windowTexture;
            _windowStyle.hover.background = _windowTexture;
            // The large top padding leaves room for the title bar, the strip DrawWindow makes
            // draggable.
            _windowStyle.padding = new RectOffset(14, 14, 34, 14);
            _windowStyle.fontStyle = FontStyle.Bold;
            _windowStyle.fontSize = 15;
            ApplyTextColor(_windowStyle, new Color(1f, 0.76f, 0.28f, 1f));

            _panelStyle = new GUIStyle(GUI.skin.box);
            _panelStyle.normal.background = _panelTexture;
            _panelStyle.padding = new RectOffset(7, 7, 7, 7);

            _entryStyle = new GUIStyle(GUI.skin.box);
            _entryStyle.normal.background = _entryTexture;
            _entryStyle.padding = new RectOffset(8, 8, 7, 7);
            _entryStyle.margin = new RectOffset(0, 0, 3, 3);

            _sectionTitleStyle = new GUIStyle(GUI.skin.label);
            _sectionTitleStyle.fontSize = 16;
            _sectionTitleStyle.fontStyle = FontStyle.Bold;
            _sectionTitleStyle.wordWrap = true;
            ApplyTextColor(_sectionTitleStyle, new Color(1f, 0.70f, 0.18f, 1f));

            _bodyStyle = new GUIStyle(GUI.skin.label);
            _bodyStyle.wordWrap = true;
            ApplyTextColor(_bodyStyle, Color.white);

            _keyStyle = new GUIStyle(GUI.skin.label);
            _keyStyle.fontStyle = FontStyle.Bold;
            _keyStyle.wordWrap = true;
            ApplyTextColor(_keyStyle, new Color(1f, 0.82f, 0.44f, 1f));

            _primaryButtonStyle = new GUIStyle(GUI.skin.button);
            _primaryButtonStyle.normal.background = _orangeTexture;
            _primaryButtonStyle.hover.background = _orangeHoverTexture;
            _primaryButtonStyle.active.background = _orangeTexture;
            _primaryButtonStyle.focused.background = _orangeHoverTexture;
            _primaryButtonStyle.fontStyle = FontStyle.Bold;
            ApplyTextColor(_primaryButtonStyle, Color.black);

            _secondaryButtonStyle = new GUIStyle(GUI.skin.button);
            _secondaryButtonStyle.normal.background = _darkButtonTexture;
            _secondaryButtonStyle.hover.background = _darkButtonHoverTexture;
            _secondaryButtonStyle.active.background = _darkButtonTexture;
            _secondaryButtonStyle.focused.background = _darkButtonHoverTexture;
            _secondaryButtonStyle.fontStyle = FontStyle.Bold;
            ApplyTextColor(_secondaryButtonStyle, new Color(1f, 0.82f, 0.44f, 1f));

            // A separate copy of the primary style, used to highlight the selected plugin.
            _selectedButtonStyle = new GUIStyle(_primaryButtonStyle);
        }

        /// <summary>
        /// Assigns the color to all eight normal and "on" states, so the text does not change color
        /// on hover, press, focus or toggle.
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
        /// 1x1 solid texture that IMGUI stretches as a background. HideAndDontSave keeps it out of
        /// the scene and scene unloads, so it must be destroyed by hand, as OnDestroy does.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Destroys the texture if present and nulls the field through the ref parameter, so a
        /// repeated call does nothing.
        /// </summary>
        private static void DestroyTexture(ref Texture2D texture)
        {
            if (texture == null) return;
            Destroy(texture);
            texture = null;
        }

        private void OnDestroy()
        {
            // The static reference is cleared only if it still points here, so a newer window's
            // registration is not wiped.
            if (_activeWindow == this)
            {
                _activeWindow = null;
            }
            if (_gameplayInputPatch != null)
            {
                _gameplayInputPatch.UnpatchSelf();
                _gameplayInputPatch = null;
            }
            DestroyTexture(ref _windowTexture);
            DestroyTexture(ref _panelTexture);
            DestroyTexture(ref _entryTexture);
            DestroyTexture(ref _orangeTexture);
            DestroyTexture(ref _orangeHoverTexture);
            DestroyTexture(ref _darkButtonTexture);
            DestroyTexture(ref _darkButtonHoverTexture);
        }

        /// <summary>
        /// OnGUI runs once per GUI event. Keybind events are handled before the window is drawn, so
        /// a captured key is consumed before any control inside the window sees it. The cursor is
        /// freed on every call, which keeps it usable as long as the window is shown.
        /// </summary>
        private void OnGUI()
        {
            if (!IsVisible) return;
            EnsureStyles();
            HandleKeybindRecording();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // ModalWindow returns the rectangle after any drag, so storing it keeps the window
            // where the player moved it.
            _windowRect = GUI.ModalWindow(WindowId, _windowRect, DrawWindow,
                "Encounter QoL - Configuration", _windowStyle);
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", _keyStyle, GUILayout.Width(55f));
            // Guards against a null search string, since TextField needs text to show.
            _search = GUILayout.TextField(_search ?? string.Empty);
            if (GUILayout.Button("Refresh", _secondaryButtonStyle, GUILayout.Width(80f)))
            {
                RefreshPlugins();
            }
            if (GUILayout.Button("Close", _primaryButtonStyle, GUILayout.Width(80f)))
            {
                // Closing here only clears the flag; the rest of this draw finishes, and the next
                // OnGUI call returns early.
                CloseWindow();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(5f);
            GUILayout.BeginHorizontal();
            DrawPluginList();
            DrawSettingsList();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Only the top 24 pixels, across any width, act as the drag handle, so dragging inside
            // the lists does not move the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>
        /// Left column listing plugins that pass the search filter; clicking one selects it.
        /// </summary>
        private void DrawPluginList()
        {
            GUILayout.BeginVertical(GUILayout.Width(285f));
            GUILayout.Label("Loaded Mods", _sectionTitleStyle);
            _pluginScroll = GUILayout.BeginScrollView(_pluginScroll, _panelStyle);
            foreach (var plugin in FilterPlugins())
            {
                // Compared by reference; RefreshPlugins re-resolves the selection by GUID into the
                // new list, so the highlight survives a refresh.
                bool selected = plugin == _selectedPlugin;
                string label = plugin.DisplayName + "  v" + plugin.Version;
                var style = selected ? _selectedButtonStyle : _secondaryButtonStyle;
                if (GUILayout.Button(label, style))
                {
                    _selectedPlugin = plugin;
                    // Switching plugins scrolls the settings list back to the top.
                    _settingsScroll = Vector2.zero;
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Right column listing the selected plugin's visible entries under section headings, or a
        /// hint when nothing is selected.
        /// </summary>
        private void DrawSettingsList()
        {
            GUILayout.BeginVertical();
            if (_selectedPlugin == null)
            {
                GUILayout.Label("Select a mod on the left.", _bodyStyle);
                GUILayout.EndVertical();
                return;
            }
            GUILayout.Label(_selectedPlugin.DisplayName + "   [" + _selectedPlugin.Guid + "]", _sectionTitleStyle);
            _settingsScroll = GUILayout.BeginScrollView(_settingsScroll, _panelStyle);
            // A heading is emitted whenever the section differs from the previous entry's, so each
            // section appears under a single heading only when its entries arrive next to each
            // other.
            string lastSection = null;
            foreach (var entry in FilterEntries(_selectedPlugin.Entries))
            {
                if (!string.Equals(lastSection, entry.Definition.Section, StringComparison.Ordinal))
                {
                    lastSection = entry.Definition.Section;
                    GUILayout.Space(8f);
                    GUILayout.Label(lastSection, _sectionTitleStyle);
                }
                DrawEntry(entry);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws one entry's row: key label, value editor, Reset button, an optional read-only
        /// notice and the description.
        /// </summary>
        private void DrawEntry(ConfigEntryBase entry)
        {
            GUILayout.BeginVertical(_entryStyle);
            bool editable = IsEntryEditable(entry);
            GUILayout.BeginHorizontal();
            GUILayout.Label(entry.Definition.Key, _keyStyle, GUILayout.Width(260f));
            // With GUI.enabled off, the editor below is greyed out and takes no input; it is
            // switched back on right after so later controls stay active.
            GUI.enabled = editable;
            DrawValueEditor(entry);
            GUI.enabled = true;
            // object.Equals compares boxed values by value, so Reset is enabled only when the
            // current value really differs from the default.
            bool changed = !Equals(entry.BoxedValue, entry.DefaultValue);
            GUI.enabled = editable && changed;
            if (GUILayout.Button("Reset", _secondaryButtonStyle, GUILayout.Width(65f)))
            {
                try { entry.BoxedValue = entry.DefaultValue; }
                catch (Exception ex) { _log.LogError("Failed to reset " + entry.Definition.Section + "/" + entry.Definition.Key + ": " + ex); }
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (!editable)
            {
                GUILayout.Label("Read-only or requires permission to edit.", _sectionTitleStyle);
            }
            string description = entry.Description.Description;
            // Sync tags are stripped from descriptions only for the plugin whose GUID equals this
            // fixed string; other plugins' text is shown unchanged.
            if (_selectedPlugin != null && _selectedPlugin.Guid == "com.taltavia.encounterqol")
            {
                description = CleanQoLDescription(description);
            }
            if (!string.IsNullOrEmpty(description))
                GUILayout.Label(description, _bodyStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Removes both sync markers, each with its leading space; null or empty input is returned
        /// as-is.
        /// </summary>
        private static string CleanQoLDescription(string description)
        {
            if (string.IsNullOrEmpty(description)) return description;
            return description
                .Replace(" [Synced with Server]", string.Empty)
                .Replace(" [Not Synced with Server]", string.Empty);
        }

        /// <summary>
        /// Decides whether an entry is listed at all. Null entries and two named entries in the
        /// Core section are hidden, as is any entry carrying a tag that says Browsable is false.
        /// </summary>
        private static bool IsEntryBrowsable(ConfigEntryBase entry)
        {
            if (entry == null) return false;

            // Technical core entries are not presented as user-facing config.
            if (string.Equals(entry.Definition.Section, "Core", StringComparison.Ordinal) &&
                (string.Equals(entry.Definition.Key, "Enable Core Proof Module", StringComparison.Ordinal) ||
                 string.Equals(entry.Definition.Key, "Example Shared Value", StringComparison.Ordinal)))
            {
                return false;
            }

            // Entries tagged with Browsable=false are omitted from the UI.
            var tags = entry.Description?.Tags;
            if (tags == null) return true;
            foreach (object tag in tags)
            {
                // Tags are matched by the simple type name, so a ConfigurationManagerAttributes
                // class from any assembly is honored without a compile-time reference to it.
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") continue;
                bool? browsable = GetBooleanAttribute(tag, "Browsable");
                // Only an explicit false hides the entry; a missing or non-bool member leaves it
                // visible.
                if (browsable.HasValue && browsable.Value == false) return false;
            }
            return true;
        }

        /// <summary>
        /// An entry is editable unless a matching tag marks it ReadOnly, or marks it IsAdminOnly
        /// while the local player is not an admin. The check runs on every call, so a change in
        /// admin status takes effect on the next frame.
        /// </summary>
        private static bool IsEntryEditable(ConfigEntryBase entry)
        {
            var tags = entry.Description?.Tags;
            if (tags == null) return true;
            foreach (object tag in tags)
            {
                if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") continue;
                bool? readOnly = GetBooleanAttribute(tag, "ReadOnly");
                if (readOnly.GetValueOrDefault()) return false;
                bool? adminOnly = GetBooleanAttribute(tag, "IsAdminOnly");
                if (adminOnly.GetValueOrDefault() && !SynchronizationManager.Instance.PlayerIsAdmin) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a named member by reflection, trying an instance field first and then a property,
        /// public or not. It returns null when neither exists or the value is not a bool; for
        /// example, a bool? member holding null gives null.
        /// </summary>
        private static bool? GetBooleanAttribute(object source, string name)
        {
            var type = source.GetType();
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.GetValue(source) is bool fieldValue) return fieldValue;
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.GetValue(source, null) is bool propertyValue) return propertyValue;
            return null;
        }

        private void DrawValueEditor(ConfigEntryBase entry)
        {
            var type = entry.SettingType;
            try
            {
                // Editors are chosen by the entry's setting type: bool, enum, keyboard shortcut,
                // the text-editable scalars and string, and, for any other type, a read-only
                // label.
                if (type == typeof(bool))
                {
                    bool current = (bool)entry.BoxedValue;
                    bool next = GUILayout.Toggle(current, current ? "Enabled" : "Disabled", GUILayout.Width(130f));
                    // The entry is assigned only when the toggle actually flips, not on every
                    // draw.
                    if (next != current) entry.BoxedValue = next;
                }
                else if (type.IsEnum)
                {
                    var values = Enum.GetValues(type);
                    // IndexOf gives -1 when the current value is not among the enum's defined
                    // values, so the first click moves to index 0.
                    int index = Array.IndexOf(values, entry.BoxedValue);
                    if (GUILayout.Button(entry.BoxedValue?.ToString() ?? "<null>", _secondaryButtonStyle, GUILayout.Width(180f)) && values.Length > 0)
                    {
                        // Cycles forward and wraps around: with three values, index 2 goes to (2 +
                        // 1) % 3 = 0.
                        index = (index + 1) % values.Length;
                        entry.BoxedValue = values.GetValue(index);
                    }
                }
                else if (type == typeof(KeyboardShortcut))
                {
                    DrawKeybindEditor(entry);
                }
                else if (type == typeof(int) || type == typeof(float) ||
                         type == typeof(double) || type == typeof(long) || type == typeof(string))
                {
                    DrawBufferedTextEditor(entry);
                }
                else
                {
                    // Types without an editor are shown as their serialized text and cannot be
                    // changed here.
                    GUILayout.Label(entry.GetSerializedValue(), GUILayout.Width(220f));
                }
            }
            catch (Exception ex)
            {
                GUILayout.Label("<editor error>", GUILayout.Width(220f));
                _log.LogWarning("Config editor failed for " + entry.Definition.Section + "/" + entry.Definition.Key + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The button starts recording for this entry, or cancels it when clicked again while
        /// capturing. Focus is cleared so the next keystrokes are not typed into a text field.
        /// </summary>
        private void DrawKeybindEditor(ConfigEntryBase entry)
        {
            bool isCapturing = _recordingKeybind == entry;
            string label = isCapturing
                ? "Press a key... (Esc cancels)"
                : entry.GetSerializedValue() ?? "Not assigned";

            if (GUILayout.Button(label, isCapturing ? _primaryButtonStyle : _secondaryButtonStyle, GUILayout.Width(220f)))
            {
                if (isCapturing)
                {
                    CancelKeybindRecording();
                }
                else if (IsEntryEditable(entry))
                {
                    _pendingModifierKey = KeyCode.None;
                    _recordingKeybind = entry;
                    GUI.FocusControl(null);
                }
            }
        }

        /// <summary>
        /// Runs on each OnGUI event while recording. A key press on a non-modifier key binds that
        /// key together with the modifiers currently held; Shift held with F gives F plus
        /// LeftShift. A modifier pressed alone is only remembered, and releasing that same modifier
        /// binds it by itself; pressing and releasing RightAlt gives RightAlt with no modifiers.
        /// </summary>
        private void HandleKeybindRecording()
        {
            if (_recordingKeybind == null) return;
            // Recording stops if the entry stops being editable partway through, for example when
            // admin rights are lost.
            if (!IsEntryEditable(_recordingKeybind))
            {
                CancelKeybindRecording();
                return;
            }
            Event current = Event.current;
            // Mouse, layout and repaint events are ignored; only key events can finish a
            // recording.
            if (current == null || (current.type != EventType.KeyDown && current.type != EventType.KeyUp)) return;

            KeyCode key = current.keyCode;
            // IMGUI sends character-only key events with no key code, which cannot become a
            // shortcut.
            if (key == KeyCode.None) return;

            bool completingModifier = current.type == EventType.KeyUp &&
                IsModifierKey(key) && key == _pendingModifierKey;
            // Key-up events matter only for releasing the pending lone modifier; every other
            // release is ignored.
            if (current.type == EventType.KeyUp && !completingModifier) return;

            if (key == KeyCode.Escape)
            {
                CancelKeybindRecording();
                current.Use();
                return;
            }
            // A modifier press only records which modifier is pending; pressing another modifier
            // replaces it.
            if (IsModifierKey(key) && !completingModifier)
            {
                _pendingModifierKey = key;
                current.Use();
                return;
            }

            // Each modifier is read from both the event flags and Input.GetKey. The right-hand
            // variant is chosen if its key is held or it was the pending modifier, otherwise the
            // left one. When a lone modifier is being completed, the list stays empty.
            var modifiers = new List<KeyCode>();
            if (!completingModifier && (current.control || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                modifiers.Add(Input.GetKey(KeyCode.RightControl) || _pendingModifierKey == KeyCode.RightControl
                    ? KeyCode.RightControl : KeyCode.LeftControl);
            if (!completingModifier && (current.shift || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                modifiers.Add(Input.GetKey(KeyCode.RightShift) || _pendingModifierKey == KeyCode.RightShift
                    ? KeyCode.RightShift : KeyCode.LeftShift);
            if (!completingModifier && (current.alt || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                modifiers.Add(Input.GetKey(KeyCode.RightAlt) || _pendingModifierKey == KeyCode.RightAlt
                    ? KeyCode.RightAlt : KeyCode.LeftAlt);
            if (!completingModifier && (current.command || Input.GetKey(KeyCode.LeftWindows) || Input.GetKey(KeyCode.RightWindows)))
                modifiers.Add(Input.GetKey(KeyCode.RightWindows) || _pendingModifierKey == KeyCode.RightWindows
                    ? KeyCode.RightWindows : KeyCode.LeftWindows);

            var entry = _recordingKeybind;
            try
            {
                // Editability is checked again just before writing, because the write happens in a
                // later event than the click that started recording.
                if (IsEntryEditable(entry))
                {
                    entry.BoxedValue = new KeyboardShortcut(key, modifiers.ToArray());
                    _log?.LogInfo("[ConfigManager] Recorded keybind: " +
                        entry.Definition.Section + "/" + entry.Definition.Key + " = " +
                        entry.GetSerializedValue());
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[ConfigManager] Keybind recording failed: " + ex.Message);
            }
            finally
            {
                // Recording always ends and the event is always consumed, even when the write
                // fails, so the key does not also reach other controls.
                CancelKeybindRecording();
                current.Use();
            }
        }

        private static bool IsModifierKey(KeyCode key) =>
            key == KeyCode.LeftControl || key == KeyCode.RightControl ||
            key == KeyCode.LeftShift || key == KeyCode.RightShift ||
            key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
            key == KeyCode.LeftWindows || key == KeyCode.RightWindows;

        /// <summary>
        /// The pending modifier is always cleared, but the end frame is stamped only when a
        /// recording was actually active, so an idle call does not start the grace frame.
        /// </summary>
        private void CancelKeybindRecording()
        {
            _pendingModifierKey = KeyCode.None;
            if (_recordingKeybind == null) return;
            _recordingKeybind = null;
            _recordingEndedFrame = Time.frameCount;
        }

        /// <summary>
        /// Text editor for numeric and string entries. While the field has focus, typed text stays
        /// in the buffer; pressing Enter or leaving the field commits it. After a commit, the
        /// buffer is reloaded from the entry, so text that fails to parse is replaced by the
        /// current value. While the field is unfocused, it mirrors the committed value, so changes
        /// such as Reset show up.
        /// </summary>
        private void DrawBufferedTextEditor(ConfigEntryBase entry)
        {
            string committed = entry.GetSerializedValue() ?? string.Empty;
            if (!_editBuffers.TryGetValue(entry, out string buffer))
            {
                buffer = committed;
                _editBuffers[entry] = buffer;
            }
            // Named after the entry's hash code so that focus can be looked up for each entry.
            string controlName =
                "EncounterQoL_Config_" + entry.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Enter is detected before the field is drawn, while the current event is still the
            // key press on this focused control.
            bool submitRequested =
                GUI.GetNameOfFocusedControl() == controlName &&
                Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.Return ||
                 Event.current.keyCode == KeyCode.KeypadEnter);

            GUI.SetNextControlName(controlName);
            string next = GUILayout.TextField(buffer, GUILayout.Width(220f));
            bool focused = GUI.GetNameOfFocusedControl() == controlName;
            bool wasFocused = _editFocus.TryGetValue(entry, out bool previous) && previous;

            if (focused)
            {
                _editBuffers[entry] = next;
                if (submitRequested)
                {
                    TrySetSerialized(entry, next);
                    // The buffer is rebuilt from the entry, so it shows the value as the entry
                    // re-serializes it after the commit.
                    _editBuffers[entry] = entry.GetSerializedValue() ?? string.Empty;
                    GUI.FocusControl(null);
                    focused = false;
                    // The Enter event is consumed so nothing else in this draw reacts to it.
                    Event.current.Use();
                }
            }
            else if (wasFocused)
            {
                // Focus moved away, for example after a click elsewhere, so the last text is
                // committed just as Enter would commit it.
                TrySetSerialized(entry, next);
                _editBuffers[entry] = entry.GetSerializedValue() ?? string.Empty;
            }
            else
            {
                // Not focused now or before, so the buffer follows the live value.
                _editBuffers[entry] = committed;
            }

            // Recorded for the next draw, where a true-to-false change triggers the commit above.
            _editFocus[entry] = focused;
        }

        private void TrySetSerialized(ConfigEntryBase entry, string value)
        {
            // A parse or assignment exception leaves the entry's value unchanged.
            try { entry.SetSerializedValue(value); }
            catch { }
        }

        /// <summary>
        /// With a non-blank search, a plugin is listed if the trimmed text appears, ignoring case,
        /// in its display name, in its GUID, or in any of its entries.
        /// </summary>
        private IEnumerable<PluginConfigView> FilterPlugins()
        {
            if (string.IsNullOrWhiteSpace(_search)) return _plugins;
            string needle = _search.Trim();
            return _plugins.Where(p =>
                p.DisplayName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Guid.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Entries.Any(e => MatchesEntry(e, needle)));
        }

        private IEnumerable<ConfigEntryBase> FilterEntries(IEnumerable<ConfigEntryBase> entries)
        {
            // Non-browsable entries are always dropped; with a search term, the remaining entries
            // must also match it.
            if (string.IsNullOrWhiteSpace(_search)) return entries.Where(IsEntryBrowsable);
            string needle = _search.Trim();
            return entries.Where(e => IsEntryBrowsable(e) && MatchesEntry(e, needle));
        }

        /// <summary>
        /// Case-insensitive substring match on the section, the key or a non-empty description.
        /// </summary>
        private static bool MatchesEntry(ConfigEntryBase entry, string needle) =>
            entry.Definition.Section.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
            entry.Definition.Key.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
            (!string.IsNullOrEmpty(entry.Description.Description) &&
             entry.Description.Description.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Rebuilds the plugin list and keeps the selection by matching GUID against the new list.
        /// If that plugin is gone, the first plugin is selected; if the list is empty, the
        /// selection is null and the settings column shows its hint.
        /// </summary>
        private void RefreshPlugins()
        {
            _plugins = ConfigRegistry.DiscoverAll();
            if (_selectedPlugin != null)
            {
                string selectedGuid = _selectedPlugin.Guid;
                _selectedPlugin = _plugins.FirstOrDefault(p => p.Guid == selectedGuid);
            }
            if (_selectedPlugin == null && _plugins.Count > 0)
            {
                _selectedPlugin = _plugins[0];
            }
        }
    }
}
