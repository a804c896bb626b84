/*
 * Adds a clock, a next-weather countdown and a row of future wind arrows to the game HUD by
 * patching Hud.Awake and Hud.Update with Harmony postfixes. Initialize installs the patches. Each
 * Awake, and any Update that finds a different Hud or a destroyed overlay, rebuilds the whole
 * overlay under the Hud root through ResetForHud. Every visible Update then places the panels
 * against the small minimap's on-screen bounds and refreshes the clock, weather and wind, each on
 * its own unscaled-time throttle. Weather and wind are predicted by reseeding Unity's shared
 * Random for future periods and restoring its state afterwards, and Shutdown removes the patches
 * and clears the static UI references.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// The instance keeps only the logger and the Harmony handle; everything the patches touch is
    /// static, because Harmony calls the static postfix methods without any module instance.
    /// </summary>
    internal sealed class HudInformationModule : IQoLModule
    {
        /// <summary>
        /// Coarse weather categories; each gets its own icon shape and tint, and GetWeatherState
        /// gives them a fixed precedence when an environment matches more than one.
        /// </summary>
        private enum WeatherState
        {
            Clear,
            Rain,
            Snow,
            Thunder,
            Mist,
            AshRain
        }

        /// <summary>
        /// Number of future wind slots shown; it sizes WindArrows and splits the wind panel width
        /// into equal columns in UpdateLayout.
        /// </summary>
        private const int WindCount = 5;

        /// <summary>
        /// Icon sprites built lazily by SetWeatherDisplay the first time each state is shown, then
        /// reused across overlay rebuilds.
        /// </summary>
        private static readonly Dictionary<WeatherState, Sprite> WeatherSprites =
            new Dictionary<WeatherState, Sprite>();

        /// <summary>
        /// Arrow images for the wind slots, refilled by CreateWinds on every rebuild; index i shows
        /// the wind i + 1 slots ahead. Entries are null before the first build and after Shutdown,
        /// so every reader skips null slots.
        /// </summary>
        private static readonly Image[] WindArrows = new Image[WindCount];

        /// <summary>
        /// Matches compares these names case-insensitively against an environment's name, its
        /// environment object's name and each particle system object's name; a hit on any of the
        /// three counts.
        /// </summary>
        private static readonly HashSet<string> RainSystems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Rain",
                "LightRain",
                "MistlandsRain",
                "SlimeRain"
            };

        private static readonly HashSet<string> SnowSystems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "SnowStorm"
            };

        private static readonly HashSet<string> ThunderSystems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Thunder", "MistlandsThunder", "AshlandsThunder"
            };

        private static readonly HashSet<string> MistSystems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Mist",
                "Ashlands_Misty"
            };

        /// <summary>
        /// Checked first in GetWeatherState, so an environment that also matches a later set is
        /// still reported as AshRain.
        /// </summary>
        private static readonly HashSet<string> AshRainSystems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Ashlands_RainCinder",
                "Ashlands_CinderRain"
            };

        private readonly ManualLogSource _log;

        /// <summary>
        /// Stays null unless Initialize found all four methods and patched; Shutdown uses it to
        /// remove only the patches made under this ID.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The Hud the current overlay was built for; when Update sees a different instance, the
        /// overlay is rebuilt.
        /// </summary>
        private static Hud _hud;
        /// <summary>
        /// Full-stretch container under the Hud root that owns every overlay object, so destroying
        /// it removes the whole overlay. A destroyed Unity object compares equal to null, which
        /// lets Update notice and rebuild.
        /// </summary>
        private static RectTransform _canvasRoot;
        private static RectTransform _clockRoot;
        private static TextMeshProUGUI _timeText;
        private static TextMeshProUGUI _dayText;
        private static RectTransform _forecastRoot;
        private static TextMeshProUGUI _weatherLabel;
        private static Image _weatherIcon;
        private static TextMeshProUGUI _weatherText;
        private static RectTransform _windsRoot;
        private static Image _windProgress;
        private static Image _windProgressBackground;
        private static Sprite _solidSprite;
        private static Sprite _arrowSprite;

        /// <summary>
        /// Deadlines in unscaled time, which keeps advancing while Time.timeScale is 0, so the
        /// panels still refresh when the game is paused. ResetForHud zeroes them so the first
        /// visible frame after a rebuild fills every panel at once.
        /// </summary>
        private static float _nextClockUpdate;
        private static float _nextForecastUpdate;
        private static float _nextWindUpdate;

        internal HudInformationModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "HUD Information";

        /// <summary>
        /// Resolves Hud.Awake and Hud.Update by name, plus this class's private postfixes, and
        /// patches only if all four are found. On failure it logs and returns with _harmony still
        /// null, so nothing is patched and Shutdown skips unpatching.
        /// </summary>
        public void Initialize()
        {
            var awake = AccessTools.Method(typeof(Hud), "Awake");
            var update = AccessTools.Method(typeof(Hud), "Update");
            var awakePostfix = AccessTools.Method(typeof(HudInformationModule), nameof(HudAwakePostfix));
            var updatePostfix = AccessTools.Method(typeof(HudInformationModule), nameof(HudUpdatePostfix));

            if (awake == null || update == null || awakePostfix == null || updatePostfix == null)
            {
                _log.LogError("HUD Information could not locate the required Hud methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.hudinformation");
            _harmony.Patch(awake, postfix: new HarmonyMethod(awakePostfix));
            _harmony.Patch(update, postfix: new HarmonyMethod(updatePostfix));
            _log.LogInfo("HUD Information initialized.");
        }

        /// <summary>
        /// Harmony fills __instance with the Hud being woken, so each new Hud gets a fresh overlay
        /// as soon as it starts.
        /// </summary>
        private static void HudAwakePostfix(Hud __instance)
        {
            ResetForHud(__instance);
        }

        /// <summary>
        /// Runs after every Hud.Update: makes sure an overlay exists for this Hud, shows or hides
        /// it, lays it out, then refreshes the clock, forecast and winds on independent throttles.
        /// </summary>
        private static void HudUpdatePostfix(Hud __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Covers a Hud that woke before the patch was installed, a switch to another Hud, and
            // an overlay destroyed by something else.
            if (_hud != __instance || _canvasRoot == null)
            {
                ResetForHud(__instance);
            }

            // ResetForHud builds nothing when the Hud has no root object, so the overlay can still
            // be missing at this point.
            if (_canvasRoot == null)
            {
                return;
            }

            // Shown only with a local player and a minimap, and then either when the world has no
            // map at all or while the minimap is in Small mode; any other map mode, such as the
            // large map, hides the panels.
            bool shouldShow = Player.m_localPlayer != null &&
                              Minimap.instance != null &&
                              (Game.m_noMap ||
                               Minimap.instance.m_mode ==
                               Minimap.MapMode.Small);

            SetVisible(shouldShow);
            if (!shouldShow)
            {
                return;
            }

            // Layout runs every visible frame rather than on a throttle, so the panels follow the
            // minimap if it moves or resizes.
            UpdateLayout();

            float now = Time.unscaledTime;
            if (now >= _nextClockUpdate)
            {
                // 0.25s keeps the rounded clock responsive enough while avoiding
                // needless text rebuilds every frame.
                _nextClockUpdate = now + 0.25f;
                UpdateClock();
            }

            if (now >= _nextForecastUpdate)
            {
                // One second is frequent enough for a countdown shown in minutes
                // and seconds.
                _nextForecastUpdate = now + 1f;
                UpdateWeatherForecast();
            }

            if (now >= _nextWindUpdate)
            {
                // Retargeting four times per second keeps the arrows in step with
                // the upcoming wind.
                _nextWindUpdate = now + 0.25f;
                UpdateWindForecast();
            }
        }

        /// <summary>
        /// Tears down any previous overlay and builds a new one under hud.m_rootObject; a null Hud
        /// or root leaves the old state untouched. _hud and _canvasRoot are set before the builders
        /// run because they parent to _canvasRoot and ApplyTextStyle may read _hud.
        /// </summary>
        private static void ResetForHud(Hud hud)
        {
            if (hud == null || hud.m_rootObject == null)
            {
                return;
            }

            if (_canvasRoot != null)
            {
                // Unity defers the destruction to the end of the frame, but every static reference
                // to the old objects is replaced during this rebuild, so they are not touched
                // again.
                UnityEngine.Object.Destroy(_canvasRoot.gameObject);
            }

            _hud = hud;

            _canvasRoot =
                new GameObject("EncounterQoL_HudInformation",
                               typeof(RectTransform))
                    .GetComponent<RectTransform>();

            _canvasRoot.SetParent(hud.m_rootObject.transform, false);
            // Stretching to the parent with zero offsets makes this rect the same size as the Hud
            // root, which the fallback layout and TryGetMinimapBounds both rely on.
            _canvasRoot.anchorMin = Vector2.zero;
            _canvasRoot.anchorMax = Vector2.one;
            _canvasRoot.pivot = new Vector2(0.5f, 0.5f);
            _canvasRoot.offsetMin = Vector2.zero;
            _canvasRoot.offsetMax = Vector2.zero;

            CreateClock();
            CreateWeather();
            CreateWinds();

            _nextClockUpdate = 0f;
            _nextForecastUpdate = 0f;
            _nextWindUpdate = 0f;
        }

        /// <summary>
        /// Builds the clock panel: time left-aligned in the left half, day number right-aligned in
        /// the right half, both stretching with the panel. The panel's own position and size are
        /// set later by UpdateLayout.
        /// </summary>
        private static void CreateClock()
        {
            _clockRoot = CreateRect("EncounterQoL_Clock", _canvasRoot);

            _timeText = CreateText("Time", _clockRoot,
                                   TextAlignmentOptions.Left);
            _dayText = CreateText("Day", _clockRoot,
                                  TextAlignmentOptions.Right);

            RectTransform timeRect = _timeText.rectTransform;
            timeRect.anchorMin = new Vector2(0f, 0f);
            timeRect.anchorMax = new Vector2(0.5f, 1f);
            timeRect.offsetMin = Vector2.zero;
            timeRect.offsetMax = Vector2.zero;

            RectTransform dayRect = _dayText.rectTransform;
            dayRect.anchorMin = new Vector2(0.5f, 0f);
            dayRect.anchorMax = new Vector2(1f, 1f);
            dayRect.offsetMin = Vector2.zero;
            dayRect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds the forecast panel: a small label above it, a 24x24 icon pinned to its left
        /// middle and a timer text filling the rest. The icon starts hidden and is shown only once
        /// SetWeatherDisplay assigns a sprite.
        /// </summary>
        private static void CreateWeather()
        {
            _forecastRoot = CreateRect("EncounterQoL_WeatherForecast",
                                      _canvasRoot);

            _weatherLabel = CreateText("WeatherLabel", _forecastRoot,
                                       TextAlignmentOptions.Center);
            RectTransform labelRect = _weatherLabel.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 0f);
            labelRect.pivot = new Vector2(0.5f, 0f);
            // Anchored to the bottom edge and raised 23 units, the 18-unit label spans 23 to 41
            // units above the bottom, so within the 25-unit panel height from UpdateLayout it
            // extends past the panel's top.
            labelRect.anchoredPosition = new Vector2(0f, 23f);
            labelRect.sizeDelta = new Vector2(0f, 18f);
            _weatherLabel.fontSize = 13f;
            _weatherLabel.text = "";

            GameObject iconObject =
                new GameObject("WeatherIcon",
                               typeof(RectTransform),
                               typeof(CanvasRenderer),
                               typeof(Image));

            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(_forecastRoot, false);
            iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(0f, 0f);
            iconRect.sizeDelta = new Vector2(24f, 24f);

            _weatherIcon = iconObject.GetComponent<Image>();
            _weatherIcon.raycastTarget = false;
            _weatherIcon.preserveAspect = true;
            _weatherIcon.gameObject.SetActive(false);

            _weatherText = CreateText("WeatherTimer", _forecastRoot,
                                      TextAlignmentOptions.Left);
            RectTransform timerRect = _weatherText.rectTransform;
            timerRect.anchorMin = new Vector2(0f, 0f);
            timerRect.anchorMax = new Vector2(1f, 1f);
            // The 27-unit left inset clears the 24-unit icon plus a 3-unit gap, leaving 48 units
            // for the timer in the 75-unit-wide panel.
            timerRect.offsetMin = new Vector2(27f, 0f);
            timerRect.offsetMax = Vector2.zero;
            _weatherText.fontSize = Mathf.Max(14f, _weatherText.fontSize);
            _weatherText.text = "";
        }

        /// <summary>
        /// Builds WindCount arrow images and a two-unit progress bar along the bottom of the wind
        /// panel. UpdateLayout sets the arrow x positions each frame; UpdateWindForecast sets their
        /// rotation, visibility and alpha.
        /// </summary>
        private static void CreateWinds()
        {
            _windsRoot = CreateRect("EncounterQoL_WindForecast", _canvasRoot);

            for (int i = 0; i < WindCount; i++)
            {
                GameObject arrowObject =
                    new GameObject("Wind_" + i,
                                   typeof(RectTransform),
                                   typeof(CanvasRenderer),
                                   typeof(Image));
                RectTransform arrowRect =
                    arrowObject.GetComponent<RectTransform>();
                arrowRect.SetParent(_windsRoot, false);
                arrowRect.anchorMin = new Vector2(0f, 0.5f);
                arrowRect.anchorMax = new Vector2(0f, 0.5f);
                arrowRect.pivot = new Vector2(0.5f, 0.5f);
                arrowRect.sizeDelta = new Vector2(18f, 18f);

                Image arrow = arrowObject.GetComponent<Image>();
                arrow.raycastTarget = false;
                // The arrow texture is drawn once and then shared by every arrow and every later
                // rebuild.
                if (_arrowSprite == null)
                {
                    _arrowSprite = CreateArrowSprite();
                }
                arrow.sprite = _arrowSprite;
                arrow.preserveAspect = true;
                WindArrows[i] = arrow;
            }

            _solidSprite = CreateSolidSprite();

            // The background is parented before the fill, so as the earlier sibling it renders
            // underneath the fill.
            GameObject backgroundObject =
                new GameObject("WindProgressBackground",
                               typeof(RectTransform),
                               typeof(CanvasRenderer),
                               typeof(Image));
            RectTransform backgroundRect =
                backgroundObject.GetComponent<RectTransform>();
            backgroundRect.SetParent(_windsRoot, false);
            backgroundRect.anchorMin = new Vector2(0f, 0f);
            backgroundRect.anchorMax = new Vector2(1f, 0f);
            backgroundRect.pivot = new Vector2(0.5f, 0f);
            backgroundRect.anchoredPosition = Vector2.zero;
            backgroundRect.sizeDelta = new Vector2(0f, 2f);
            _windProgressBackground = backgroundObject.GetComponent<Image>();
            _windProgressBackground.sprite = _solidSprite;
            _windProgressBackground.color = new Color(0f, 0f, 0f, 0.5f);
            _windProgressBackground.raycastTarget = false;

            GameObject progressObject =
                new GameObject("WindProgress",
                               typeof(RectTransform),
                               typeof(CanvasRenderer),
                               typeof(Image));
            RectTransform progressRect =
                progressObject.GetComponent<RectTransform>();
            progressRect.SetParent(_windsRoot, false);
            progressRect.anchorMin = new Vector2(0f, 0f);
            progressRect.anchorMax = new Vector2(1f, 0f);
            progressRect.pivot = new Vector2(0.5f, 0f);
            progressRect.anchoredPosition = Vector2.zero;
            progressRect.sizeDelta = new Vector2(0f, 2f);
            _windProgress = progressObject.GetComponent<Image>();
            _windProgress.sprite = _solidSprite;
            _windProgress.color = new Color(1f, 1f, 1f, 0.8f);
            // A Filled image with horizontal fill from the left draws only the leftmost fillAmount
            // fraction of the bar; UpdateWindForecast sets that to the progress through the
            // current wind slot.
            _windProgress.type = Image.Type.Filled;
            _windProgress.fillMethod = Image.FillMethod.Horizontal;
            _windProgress.fillOrigin = 0;
            _windProgress.raycastTarget = false;
        }

        /// <summary>
        /// Bottom-left anchors and pivot make anchoredPosition an offset from the parent's
        /// bottom-left corner, the coordinate space used by SetRect and TryGetMinimapBounds.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent)
        {
            RectTransform rect =
                new GameObject(name, typeof(RectTransform))
                    .GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Creates a non-wrapping, overflowing text child that ignores raycasts and is styled like
        /// the game's own HUD text; callers set its rect afterwards.
        /// </summary>
        private static TextMeshProUGUI CreateText(string name,
                                                  Transform parent,
                                                  TextAlignmentOptions
                                                      alignment)
        {
            GameObject textObject =
                new GameObject(name,
                               typeof(RectTransform),
                               typeof(CanvasRenderer),
                               typeof(TextMeshProUGUI));
            textObject.GetComponent<RectTransform>().SetParent(parent, false);

            TextMeshProUGUI text =
                textObject.GetComponent<TextMeshProUGUI>();
            ApplyTextStyle(text);
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Copies font, material, colour and style from the small-map biome label, or from the
        /// Hud's health text when that label is missing, with a size of at least 14; with neither
        /// source it uses 16-point white. The health-text source is only reachable once ResetForHud
        /// has set _hud.
        /// </summary>
        private static void ApplyTextStyle(TextMeshProUGUI text)
        {
            TMP_Text source = null;
            if (Minimap.instance != null &&
                Minimap.instance.m_biomeNameSmall != null)
            {
                // Reuses the vanilla small-map biome label's font asset, material,
                // colour and style so the HUD overlay visually matches existing
                // game text. Its point size is overridden below.
                source = Minimap.instance.m_biomeNameSmall;
            }
            else if (_hud != null && _hud.m_healthText != null)
            {
                source = _hud.m_healthText;
            }

            if (source == null)
            {
                text.fontSize = 16f;
                text.color = Color.white;
                return;
            }

            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.color = source.color;
            text.fontStyle = source.fontStyle;
            text.fontSize = Mathf.Max(14f, source.fontSize);
        }

        /// <summary>
        /// Only the three panels are toggled; the canvas root itself stays active, and any panel
        /// that is null is skipped.
        /// </summary>
        private static void SetVisible(bool visible)
        {
            if (_clockRoot != null)
            {
                _clockRoot.gameObject.SetActive(visible);
            }

            if (_forecastRoot != null)
            {
                _forecastRoot.gameObject.SetActive(visible);
            }

            if (_windsRoot != null)
            {
                _windsRoot.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Places the clock 3 units above the minimap's top edge and the wind and forecast row 29
        /// units below its bottom edge, in the canvas's bottom-left-origin space. The panels get at
        /// least 150 units of width even when the minimap is narrower.
        /// </summary>
        private static void UpdateLayout()
        {
            if (_canvasRoot == null)
            {
                return;
            }

            Vector2 min = Vector2.zero;
            Vector2 max = Vector2.zero;

            // With Game.m_noMap set, the minimap bounds are never read, even if a minimap object
            // exists.
            if (Game.m_noMap || !TryGetMinimapBounds(out min, out max))
            {
                // Without a minimap to attach to, place the bar in the top-right
                // corner as if a minimap frame were there.
                const float fallbackWidth = 184f;
                // For a 1920x1080 canvas this gives right 1902 and top 1068, so min is (1718, 884)
                // and max is (1902, 1068), and the clock lands at (1718, 1071), 184 units wide.
                float right = _canvasRoot.rect.width - 18f;
                float top = _canvasRoot.rect.height - 12f;
                min = new Vector2(right - fallbackWidth,
                                  top - fallbackWidth);
                max = new Vector2(right, top);
            }

            float width = Mathf.Max(150f, max.x - min.x);
            const float clockHeight = 24f;
            SetRect(_clockRoot, min.x, max.y + 3f, width, clockHeight);

            // Winds start at the minimap's left edge and the forecast ends at its right edge. With
            // a width of 184 the winds get 184 - 75 - 3 = 106 units, and the status row sits at
            // 884 - 29 = 855 in the fallback example.
            float statusY = min.y - 29f;
            const float forecastWidth = 75f;
            const float gap = 3f;
            float windWidth = Mathf.Max(80f, width - forecastWidth - gap);
            SetRect(_windsRoot, min.x, statusY, windWidth,
                    clockHeight + 1f);
            SetRect(_forecastRoot, max.x - forecastWidth, statusY,
                    forecastWidth, clockHeight + 1f);

            // Arrows are centred in equal columns: with 106 units each column is 21.2 wide, so the
            // centres fall at 10.6, 31.8, 53, 74.2 and 95.4.
            float columnWidth = windWidth / WindCount;
            for (int i = 0; i < WindArrows.Length; i++)
            {
                Image arrow = WindArrows[i];
                if (arrow == null)
                {
                    continue;
                }

                arrow.rectTransform.anchoredPosition =
                    new Vector2(columnWidth * (i + 0.5f), 13f);
            }
        }

        /// <summary>
        /// Resets anchors and pivot to the bottom-left before placing, so (x, y) is always the
        /// rect's bottom-left corner relative to the parent's bottom-left; a null rect is ignored.
        /// </summary>
        private static void SetRect(RectTransform rect,
                                    float x,
                                    float y,
                                    float width,
                                    float height)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Returns the small minimap's bottom-left and top-right corners in the overlay's
        /// bottom-left-origin space. It returns false with zero vectors when the minimap, its small
        /// root, that root's RectTransform or the overlay is missing.
        /// </summary>
        private static bool TryGetMinimapBounds(out Vector2 minimum,
                                                out Vector2 maximum)
        {
            minimum = Vector2.zero;
            maximum = Vector2.zero;
            if (Minimap.instance == null ||
                Minimap.instance.m_smallRoot == null ||
                _canvasRoot == null)
            {
                return false;
            }

            RectTransform mapRect =
                Minimap.instance.m_smallRoot.GetComponent<RectTransform>();
            if (mapRect == null)
            {
                return false;
            }

            Vector3[] corners = new Vector3[4];
            // GetWorldCorners fills the array clockwise from bottom-left, so index 0 is
            // bottom-left and index 2 is top-right.
            mapRect.GetWorldCorners(corners);

            // Convert the native minimap's actual world-space bounds into this
            // overlay's coordinate space. Reading the positions each layout pass
            // keeps the clock and wind bars attached if the map size changes.
            Vector3 localMin =
                _canvasRoot.InverseTransformPoint(corners[0]);
            Vector3 localMax =
                _canvasRoot.InverseTransformPoint(corners[2]);
            // InverseTransformPoint gives coordinates around the canvas pivot, which is its
            // centre; subtracting rect.xMin and rect.yMin moves the origin to the bottom-left
            // corner. On a 1920-wide canvas xMin is -960, so a local x of 800 becomes 1760.
            minimum = new Vector2(localMin.x - _canvasRoot.rect.xMin,
                                  localMin.y - _canvasRoot.rect.yMin);
            maximum = new Vector2(localMax.x - _canvasRoot.rect.xMin,
                                  localMax.y - _canvasRoot.rect.yMin);
            return true;
        }

        /// <summary>
        /// Writes the in-game time as HH:MM and the day counter; until EnvMan or the texts exist it
        /// does nothing and the previous text stays.
        /// </summary>
        private static void UpdateClock()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || _timeText == null || _dayText == null)
            {
                return;
            }

            // Rounds the day fraction down to five-minute steps of a 24-hour day.
            int totalMinutes =
                (Mathf.FloorToInt(Mathf.Repeat(
                    env.m_smoothDayFraction, 1f) *
                    24f * 60f / 5f) * 5 % 1440 + 1440) % 1440;
            // Example: a day fraction of 0.2604 gives 0.2604 * 288 = 74.99, floored to 74
            // five-minute steps, so 370 minutes, shown as 06:10. A fraction of exactly 1 wraps
            // through Repeat to 00:00.
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;
            _timeText.text = hours.ToString("00") + ":" +
                             minutes.ToString("00");
            _dayText.text = "Day " + env.GetCurrentDay();
        }

        /// <summary>
        /// Predicts when the weather category will next change and shows that category with a
        /// countdown. It replays the environment pick for each of the next 30 periods in the
        /// current biome and stops at the first one whose category differs; if none does, the panel
        /// is emptied.
        /// </summary>
        private static void UpdateWeatherForecast()
        {
            EnvMan env = EnvMan.instance;
            // A missing EnvMan, timer text or biome empties the panel rather than leaving a stale
            // countdown.
            if (env == null || _weatherText == null || env.m_currentBiome == null)
            {
                ClearWeatherDisplay();
                return;
            }

            // While a forced environment name resolves to a real setup, the panel is emptied
            // instead of showing a countdown from the period schedule.
            if (!string.IsNullOrEmpty(env.m_forceEnv) &&
                env.GetEnv(env.m_forceEnv) != null)
            {
                ClearWeatherDisplay();
                return;
            }

            // m_nextEnv is preferred when set, so a change already queued counts as the current
            // state and the search looks for the category after it.
            WeatherState current = GetWeatherState(env.m_nextEnv ??
                                                   env.GetCurrentEnvironment());
            long period = env.m_environmentPeriod;
            // Clamped to at least one second so the product below is never zero because of the
            // duration.
            long duration = Math.Max(1L, env.m_environmentDuration);
            // The Ashlands and deep-north flags come from the main camera position, or the world
            // origin when there is no camera; they decide whether override entries replace the
            // weighted pick.
            Camera camera = Utils.GetMainCamera();
            Vector3 playerPosition =
                camera != null ? camera.transform.position : Vector3.zero;
            bool ashlands =
                WorldGenerator.IsAshlands(playerPosition.x, playerPosition.z);
            bool deepNorth =
                WorldGenerator.IsDeepnorth(playerPosition.x, playerPosition.z);

            WeatherState foundState = current;
            double transitionTime = 0d;
            const int searchPeriods = 30;

            for (int offset = 1; offset <= searchPeriods; offset++)
            {
                // The environment for a period is picked after seeding Random with
                // the period number, so the same pick can be repeated for future
                // periods to find the next distinct weather state.
                EnvSetup futureEnv = GetEnvironmentForPeriod(period + offset,
                                                             env.m_currentBiome,
                                                             ashlands,
                                                             deepNorth);
                WeatherState futureState = GetWeatherState(futureEnv);
                if (futureState == current)
                {
                    continue;
                }

                foundState = futureState;
                // The change happens at the start of that period: with period 10, offset 2 and a
                // duration of 666, that is 12 * 666 = 7992 seconds of world time, so at 7000
                // seconds the timer shows 992 seconds as 16:32.
                transitionTime = (period + offset) * duration;
                break;
            }

            // Still zero when no differing period was found in the 30-period window, or when the
            // computed start was not positive.
            if (transitionTime <= 0d)
            {
                ClearWeatherDisplay();
                return;
            }

            double remaining = Math.Max(0d,
                                        transitionTime -
                                        env.m_totalSeconds);
            SetWeatherDisplay(foundState, FormatTimer(remaining));
        }

        /// <summary>
        /// Replays the environment choice for one period by seeding Unity's shared Random with the
        /// period number. The previous Random state is restored in finally, so random draws made
        /// afterwards are unaffected even if a call throws. Returns null when EnvMan, the biome or
        /// its environment list is missing or empty.
        /// </summary>
        private static EnvSetup GetEnvironmentForPeriod(long period,
                                                        BiomeSector biome,
                                                        bool ashlands,
                                                        bool deepNorth)
        {
            EnvMan env = EnvMan.instance;
            if (env == null || biome == null)
            {
                return null;
            }

            Random.State original = Random.state;
            try
            {
                Random.InitState((int)period);
                List<EnvEntry> available =
                    env.GetAvailableEnvironments(biome);
                if (available == null || available.Count == 0)
                {
                    return null;
                }

                EnvSetup chosen = env.SelectWeightedEnvironment(available);
                // After the weighted pick, an entry flagged as an Ashlands override while in the
                // Ashlands, or as a deep-north override while in the deep north, replaces the
                // choice; the last such entry in the list wins.
                foreach (EnvEntry entry in available)
                {
                    if (entry.m_ashlandsOverride && ashlands)
                    {
                        chosen = entry.m_env;
                    }

                    if (entry.m_deepnorthOverride && deepNorth)
                    {
                        chosen = entry.m_env;
                    }
                }

                return chosen;
            }
            finally
            {
                Random.state = original;
            }
        }

        /// <summary>
        /// Classifies in two passes: first the exact name sets, in the order ash rain, mist,
        /// thunder, snow, rain; then lower-case substrings of m_name, in the order thunder, snow,
        /// mist, cinder or ashrain, rain. Null or unmatched environments count as Clear; a name
        /// like ThunderRain that hits no set becomes Thunder because "thunder" is tested before
        /// "rain".
        /// </summary>
        private static WeatherState GetWeatherState(EnvSetup env)
        {
            if (env == null)
            {
                return WeatherState.Clear;
            }

            if (Matches(env, AshRainSystems))
            {
                return WeatherState.AshRain;
            }

            if (Matches(env, MistSystems))
            {
                return WeatherState.Mist;
            }

            if (Matches(env, ThunderSystems))
            {
                return WeatherState.Thunder;
            }

            if (Matches(env, SnowSystems))
            {
                return WeatherState.Snow;
            }

            if (Matches(env, RainSystems))
            {
                return WeatherState.Rain;
            }

            string name = (env.m_name ?? "").ToLowerInvariant();
            if (name.Contains("thunder"))
            {
                return WeatherState.Thunder;
            }

            if (name.Contains("snow"))
            {
                return WeatherState.Snow;
            }

            if (name.Contains("mist"))
            {
                return WeatherState.Mist;
            }

            // These are tested before plain "rain", so a name such as heavy_ashrain becomes
            // AshRain rather than Rain.
            if (name.Contains("cinder") || name.Contains("ashrain"))
            {
                return WeatherState.AshRain;
            }

            if (name.Contains("rain"))
            {
                return WeatherState.Rain;
            }

            return WeatherState.Clear;
        }

        /// <summary>
        /// True when the environment's name, its environment object's name or any non-null particle
        /// system object's name is in the set; the set's case-insensitive comparer lets "rain"
        /// match "Rain".
        /// </summary>
        private static bool Matches(EnvSetup env, HashSet<string> names)
        {
            if (env == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(env.m_name) &&
                names.Contains(env.m_name))
            {
                return true;
            }

            if (env.m_envObject != null &&
                names.Contains(env.m_envObject.name))
            {
                return true;
            }

            if (env.m_psystems != null)
            {
                foreach (GameObject system in env.m_psystems)
                {
                    if (system != null && names.Contains(system.name))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the "Next" label, the timer text and the category icon tinted by GetWeatherColor.
        /// Icons are built on first request and cached per state, and a cached null entry is built
        /// again.
        /// </summary>
        private static void SetWeatherDisplay(WeatherState state,
                                              string timer)
        {
            if (_weatherLabel != null)
            {
                _weatherLabel.text = "Next";
            }

            if (_weatherText != null)
            {
                _weatherText.text = timer ?? "";
            }

            if (_weatherIcon == null)
            {
                return;
            }

            Sprite sprite;
            if (!WeatherSprites.TryGetValue(state, out sprite) ||
                sprite == null)
            {
                sprite = CreateWeatherSprite(state);
                WeatherSprites[state] = sprite;
            }

            _weatherIcon.sprite = sprite;
            _weatherIcon.color = GetWeatherColor(state);
            // Shows the icon only when a sprite exists, undoing the hiding done by
            // ClearWeatherDisplay.
            _weatherIcon.gameObject.SetActive(sprite != null);
        }

        /// <summary>
        /// Tints for the white icon shapes; Clear, like any state without its own case, uses the
        /// default yellow.
        /// </summary>
        private static Color GetWeatherColor(WeatherState state)
        {
            switch (state)
            {
                case WeatherState.Rain:
                    return new Color(0.45f, 0.72f, 1f, 1f);
                case WeatherState.Snow:
                    return new Color(0.82f, 0.94f, 1f, 1f);
                case WeatherState.Thunder:
                    return new Color(1f, 0.78f, 0.22f, 1f);
                case WeatherState.Mist:
                    return new Color(0.68f, 0.75f, 0.82f, 1f);
                case WeatherState.AshRain:
                    return new Color(1f, 0.38f, 0.16f, 1f);
                default:
                    return new Color(1f, 0.82f, 0.2f, 1f);
            }
        }

        /// <summary>
        /// Blanks both texts and hides the icon but leaves the forecast panel active, so the clock
        /// and wind panels are unaffected.
        /// </summary>
        private static void ClearWeatherDisplay()
        {
            if (_weatherLabel != null)
            {
                _weatherLabel.text = "";
            }

            if (_weatherText != null)
            {
                _weatherText.text = "";
            }

            if (_weatherIcon != null)
            {
                _weatherIcon.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Draws a 32x32 white icon for the state on a transparent background and wraps it in a
        /// sprite at 32 pixels per unit with a centred pivot. The shapes are white so the Image
        /// colour alone sets the hue.
        /// </summary>
        private static Sprite CreateWeatherSprite(WeatherState state)
        {
            // Draw each weather primitive directly into an RGBA texture and leave
            // the remaining pixels transparent.
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "EncounterQoL_Weather_" + state;

            Color[] clear = new Color[32 * 32];
            for (int i = 0; i < clear.Length; i++)
            {
                clear[i] = Color.clear;
            }

            texture.SetPixels(clear);

            switch (state)
            {
                // Texture y grows upward from the bottom row, so rain streaks at y 3 to 8 fall
                // below the cloud, whose body starts at y 12.
                case WeatherState.Rain:
                    DrawCloud(texture);
                    DrawLine(texture, 9, 8, 6, 3, 2);
                    DrawLine(texture, 16, 8, 13, 3, 2);
                    DrawLine(texture, 23, 8, 20, 3, 2);
                    break;
                case WeatherState.Snow:
                    DrawSnowflake(texture, 16, 16, 11);
                    break;
                // The bolt is three strokes zig-zagging from (18, 12) at the cloud's base down to
                // (14, 0) on the bottom edge.
                case WeatherState.Thunder:
                    DrawCloud(texture);
                    DrawLine(texture, 18, 12, 13, 5, 3);
                    DrawLine(texture, 13, 5, 19, 5, 3);
                    DrawLine(texture, 19, 5, 14, 0, 3);
                    break;
                case WeatherState.Mist:
                    DrawLine(texture, 4, 22, 27, 22, 2);
                    DrawLine(texture, 8, 16, 29, 16, 2);
                    DrawLine(texture, 3, 10, 23, 10, 2);
                    break;
                case WeatherState.AshRain:
                    DrawCloud(texture);
                    DrawFilledCircle(texture, 9, 5, 2);
                    DrawFilledCircle(texture, 16, 3, 2);
                    DrawFilledCircle(texture, 23, 6, 2);
                    break;
                default:
                    DrawSun(texture);
                    break;
            }

            // Apply uploads the SetPixel changes to the GPU; without it the sprite would not show
            // the drawn shapes.
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f),
                                 new Vector2(0.5f, 0.5f), 32f);
        }

        /// <summary>
        /// Three overlapping discs form the top of the cloud, and a filled band from x 6 to 27, y
        /// 12 to 18 flattens its base.
        /// </summary>
        private static void DrawCloud(Texture2D texture)
        {
            DrawFilledCircle(texture, 11, 18, 6);
            DrawFilledCircle(texture, 18, 20, 7);
            DrawFilledCircle(texture, 24, 17, 5);
            for (int y = 12; y <= 18; y++)
            {
                for (int x = 6; x <= 27; x++)
                {
                    texture.SetPixel(x, y, Color.white);
                }
            }
        }

        /// <summary>
        /// A radius-6 disc with eight rays: four along the axes from 8 to 12 pixels out, and four
        /// diagonals spanning offsets 6 to 9 on each axis.
        /// </summary>
        private static void DrawSun(Texture2D texture)
        {
            DrawFilledCircle(texture, 16, 16, 6);
            DrawLine(texture, 16, 28, 16, 24, 2);
            DrawLine(texture, 16, 8, 16, 4, 2);
            DrawLine(texture, 4, 16, 8, 16, 2);
            DrawLine(texture, 24, 16, 28, 16, 2);
            DrawLine(texture, 7, 25, 10, 22, 2);
            DrawLine(texture, 22, 10, 25, 7, 2);
            DrawLine(texture, 7, 7, 10, 10, 2);
            DrawLine(texture, 22, 22, 25, 25, 2);
        }

        /// <summary>
        /// The vertical and horizontal arms reach radius pixels each way, while the diagonals
        /// always span 8 pixels per axis; with radius 11 at (16, 16) the arms run from 5 to 27 and
        /// the diagonals from (8, 8) to (24, 24).
        /// </summary>
        private static void DrawSnowflake(Texture2D texture,
                                          int centerX,
                                          int centerY,
                                          int radius)
        {
            DrawLine(texture, centerX, centerY - radius,
                     centerX, centerY + radius, 2);
            DrawLine(texture, centerX - radius, centerY,
                     centerX + radius, centerY, 2);
            DrawLine(texture, centerX - 8, centerY - 8,
                     centerX + 8, centerY + 8, 2);
            DrawLine(texture, centerX - 8, centerY + 8,
                     centerX + 8, centerY - 8, 2);
        }

        /// <summary>
        /// Sets every pixel whose offset satisfies x * x + y * y &lt;= radius * radius and skips
        /// any that fall outside the texture, so shapes near the edge are clipped. A radius of 0
        /// sets only the centre pixel.
        /// </summary>
        private static void DrawFilledCircle(Texture2D texture,
                                             int centerX,
                                             int centerY,
                                             int radius)
        {
            int radiusSquared = radius * radius;
            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    if (x * x + y * y > radiusSquared)
                    {
                        continue;
                    }

                    int px = centerX + x;
                    int py = centerY + y;
                    if (px >= 0 && px < texture.width &&
                        py >= 0 && py < texture.height)
                    {
                        texture.SetPixel(px, py, Color.white);
                    }
                }
            }
        }

        /// <summary>
        /// Bresenham's integer line walk from (x0, y0) to (x1, y1), stamping a disc of radius
        /// thickness / 2 at each step; thickness 2 and 3 both give radius 1, and thickness 1 gives
        /// single pixels. The endpoint test comes after stamping, so both ends are always drawn.
        /// </summary>
        private static void DrawLine(Texture2D texture,
                                     int x0,
                                     int y0,
                                     int x1,
                                     int y1,
                                     int thickness)
        {
            int dx = Math.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int error = dx + dy;

            while (true)
            {
                int radius = Math.Max(0, thickness / 2);
                DrawFilledCircle(texture, x0, y0, radius);

                if (x0 == x1 && y0 == y1)
                {
                    break;
                }

                // Comparing twice the running error against dy and dx decides whether to step in
                // x, in y or in both, keeping the walk within half a pixel of the ideal line.
                int twoError = 2 * error;
                if (twoError >= dy)
                {
                    error += dy;
                    x0 += sx;
                }

                if (twoError <= dx)
                {
                    error += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Maps each category to a short word; Thunder reads as Storm and AshRain as Ash.
        /// </summary>
        private static string GetWeatherLabel(WeatherState state)
        {
            switch (state)
            {
                case WeatherState.Rain:
                    return "Rain";
                case WeatherState.Snow:
                    return "Snow";
                case WeatherState.Thunder:
                    return "Storm";
                case WeatherState.Mist:
                    return "Mist";
                case WeatherState.AshRain:
                    return "Ash";
                default:
                    return "Clear";
            }
        }

        /// <summary>
        /// Formats as HH:MM from one hour up and as MM:SS below it, with negative input clamped to
        /// zero. For 3725 seconds it returns 01:02 and for 125 seconds 02:05; hours above 99 just
        /// take more digits.
        /// </summary>
        private static string FormatTimer(double seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
            if (span.TotalHours >= 1.0)
            {
                return ((int)span.TotalHours).ToString("00") + ":" +
                       span.Minutes.ToString("00");
            }

            return span.Minutes.ToString("00") + ":" +
                   span.Seconds.ToString("00");
        }

        /// <summary>
        /// Points each arrow at the predicted wind for successive future slots and fills the bar
        /// with the elapsed part of the current slot. Example: with a wind period of 100, interval
        /// is 100 / 8 = 12 by integer division; at 1000 seconds basePeriod is 83, the arrows show
        /// slots 84 to 88, and the bar fills to 1000 % 12 = 4 over 12, about 0.33.
        /// </summary>
        private static void UpdateWindForecast()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || _windsRoot == null)
            {
                return;
            }

            // Each arrow shows the wind for one eighth of the wind period,
            // starting with the next slot.
            long interval = Math.Max(1L,
                                      env.m_windPeriodDuration / 8L);
            long now = (long)env.m_totalSeconds;
            long basePeriod = now / interval;

            for (int i = 0; i < WindArrows.Length; i++)
            {
                Image arrow = WindArrows[i];
                if (arrow == null)
                {
                    continue;
                }

                // The wind is evaluated at the slot's start time, slot * interval, so in the
                // example above the first arrow shows the wind at 84 * 12 = 1008 seconds.
                Vector4 targetWind =
                    GetFutureWind(basePeriod + i + 1L, interval);

                Vector3 direction =
                    new Vector3(targetWind.x, targetWind.y, targetWind.z);
                if (direction.sqrMagnitude < 0.0001f)
                {
                    arrow.gameObject.SetActive(false);
                    continue;
                }

                arrow.gameObject.SetActive(true);
                // The direction is (sin a, 0, cos a), so LookRotation's yaw is the wind angle in
                // degrees. The arrow sprite points up, and negating yaw turns the UI's
                // counter-clockwise z rotation into a clockwise heading: yaw 0 points up, yaw 90
                // points right.
                Quaternion directionRotation =
                    Quaternion.LookRotation(direction);
                // RectTransform rotations are planar. Convert yaw into a 2D
                // compass heading.
                arrow.rectTransform.localRotation =
                    Quaternion.Euler(0f, 0f, -directionRotation.eulerAngles.y);

                // With intensity clamped to 0.05..1 by GetFutureWind, alpha runs from 0.525 to 1.
                Color colour = Color.white;
                // Alpha follows the wind intensity. Keep a soft minimum so
                // slower future wind remains visible in this HUD.
                colour.a = Mathf.Lerp(0.5f, 1f, targetWind.w);
                arrow.color = colour;
            }

            if (_windProgress != null)
            {
                // Uses the same interval as the arrows, so the bar restarts from empty exactly
                // when basePeriod advances and the arrows shift by one slot.
                double elapsed = env.m_totalSeconds % interval;
                _windProgress.fillAmount =
                    Mathf.Clamp01((float)(elapsed / interval));
            }
        }

        /// <summary>
        /// Builds the wind at time period * duration by accumulating four AddWindOctave calls, at
        /// octaves 1, 2, 4 and 8, from angle 0 and intensity 0.5. Returns a unit direction on the
        /// XZ plane in xyz and the intensity, clamped to 0.05..1, in w. Random.state is saved and
        /// restored in finally so these calls leave the game's random sequence as it was.
        /// </summary>
        private static Vector4 GetFutureWind(long period, long duration)
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return Vector4.zero;
            }

            Random.State original = Random.state;
            try
            {
                float angle = 0f;
                float intensity = 0.5f;
                long time = period * duration;

                env.AddWindOctave(time, 1, ref angle, ref intensity);
                env.AddWindOctave(time, 2, ref angle, ref intensity);
                env.AddWindOctave(time, 4, ref angle, ref intensity);
                env.AddWindOctave(time, 8, ref angle, ref intensity);

                return new Vector4(
                    Mathf.Sin(angle), 0f, Mathf.Cos(angle),
                    Mathf.Clamp(intensity, 0.05f, 1f));
            }
            finally
            {
                Random.state = original;
            }
        }

        /// <summary>
        /// Draws an upward arrow: a shaft four pixels wide at x 14 to 17, y 4 to 22, and a
        /// three-pixel-thick chevron with its tip at (16, 27) whose arms widen by one pixel per row
        /// down to about x 6 and 26 at y 17. Up is the heading that UpdateWindForecast treats as
        /// rotation zero.
        /// </summary>
        private static Sprite CreateArrowSprite()
        {
            Texture2D texture =
                new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "EncounterQoL_WindArrow";

            Color[] clear = new Color[32 * 32];
            for (int i = 0; i < clear.Length; i++)
            {
                clear[i] = Color.clear;
            }

            texture.SetPixels(clear);
            Color white = Color.white;

            for (int y = 4; y <= 22; y++)
            {
                for (int x = 14; x <= 17; x++)
                {
                    texture.SetPixel(x, y, white);
                }
            }

            for (int step = 0; step <= 10; step++)
            {
                int y = 27 - step;
                int left = 16 - step;
                int right = 16 + step;
                for (int offset = -1; offset <= 1; offset++)
                {
                    if (left + offset >= 0 && left + offset < 32 &&
                        y >= 0 && y < 32)
                    {
                        texture.SetPixel(left + offset, y, white);
                    }

                    if (right + offset >= 0 && right + offset < 32 &&
                        y >= 0 && y < 32)
                    {
                        texture.SetPixel(right + offset, y, white);
                    }
                }
            }

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f),
                                 new Vector2(0.5f, 0.5f), 32f);
        }

        /// <summary>
        /// Wraps Unity's built-in white texture in a sprite covering the whole texture, giving the
        /// progress bar images a plain shape that their colour tints.
        /// </summary>
        private static Sprite CreateSolidSprite()
        {
            Texture2D texture = Texture2D.whiteTexture;
            return Sprite.Create(texture,
                                 new Rect(0f, 0f,
                                          texture.width,
                                          texture.height),
                                 new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Removes this module's Harmony patches, destroys the overlay and drops every UI reference
        /// so nothing keeps pointing at destroyed objects. A null _harmony, as left by a failed
        /// Initialize, is simply skipped.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            if (_canvasRoot != null)
            {
                UnityEngine.Object.Destroy(_canvasRoot.gameObject);
            }

            _hud = null;
            _canvasRoot = null;
            _clockRoot = null;
            _timeText = null;
            _dayText = null;
            _forecastRoot = null;
            _weatherLabel = null;
            _weatherIcon = null;
            _weatherText = null;
            _windsRoot = null;
            _windProgress = null;
            _windProgressBackground = null;
            // The arrow slots are nulled in place because the readonly array itself is shared by
            // every rebuild.
            for (int i = 0; i < WindArrows.Length; i++)
            {
                WindArrows[i] = null;
            }
        }
    }
}
