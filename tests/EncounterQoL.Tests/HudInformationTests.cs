/*
 * Builds a canvas-based HUD scene and checks the overlay that appears under the HUD root: a clock,
 * a weather forecast and a row of wind slots placed beside the small minimap. HudWorld makes the
 * canvas, the minimap and the local player when it is constructed. It makes the Hud only when a
 * test calls StartHud, so each test can first change the minimap mode, the no-map flag or the
 * EnvMan state. One frame then lays the overlay out. Results are read by path below the HUD root's
 * EncounterQoL_HudInformation child, and disposing the world destroys the tracked objects and
 * resets the statics it touched.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// The HUD scene: a 1920x1080 canvas holding the HUD root and the small minimap (200 square in
    /// the top-right corner, 20 in), a local player, and the Hud itself, woken as a prefab would be
    /// (its fields set before Awake). Dispose destroys everything it made and resets the statics.
    /// </summary>
    internal sealed class HudWorld : Scene
    {
        public readonly RectTransform Canvas;
        public readonly GameObject HudRoot;
        public readonly Minimap Minimap;
        public readonly Player Player;
        public Hud Hud;

        public HudWorld()
            : base(false)
        {
            // The canvas has no parent, so Rect tracks it and destroying it takes the whole tree
            // with it. Its size sets the 1920x1080 space that every position check is measured in.
            Canvas = Rect("Canvas", null, new Vector2(1920f, 1080f));
            HudRoot = Rect("HudRoot", Canvas, Vector2.zero).gameObject;
            RectTransform hudRoot = (RectTransform)HudRoot.transform;
            // A zero sizeDelta with anchors spanning 0..1 stretches the HUD root over the full
            // canvas, so both share one coordinate space.
            hudRoot.anchorMin = Vector2.zero;
            hudRoot.anchorMax = Vector2.one;

            GameObject map = Add("Minimap", Vector3.zero);
            Minimap = map.AddComponent<Minimap>();
            RectTransform small = Rect("SmallMap", Canvas, new Vector2(200f, 200f));
            // Anchor and pivot at the top-right corner plus an offset of -20 on each axis put the
            // 200-square map at x 1700..1900 and y 860..1060, measured from the canvas's
            // bottom-left corner.
            small.anchorMin = Vector2.one;
            small.anchorMax = Vector2.one;
            small.pivot = Vector2.one;
            small.anchoredPosition = new Vector2(-20f, -20f);
            Minimap.m_smallRoot = small.gameObject;
            // The map object is activated only after m_smallRoot is assigned, so the Minimap wakes
            // with its small map already in place.
            map.SetActive(true);

            Player = AddLocalPlayer(new Vector3(0f, 0f, -500f), false, false);
        }

        public RectTransform Rect(string name, Transform parent, Vector2 size)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Only parentless rects are tracked; children are destroyed along with their root.
            if (parent == null)
            {
                Track(rect.gameObject);
            }
            // With worldPositionStays set to false, the new rect keeps its local values instead of
            // having them adjusted to preserve its world position.
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>Wakes the Hud with its fields set by <paramref name="setup"/> first.</summary>
        public Hud StartHud(Action<Hud> setup = null)
        {
            GameObject go = Add("Hud", Vector3.zero);
            Hud = go.AddComponent<Hud>();
            // The root and the setup callback are applied while the object is still inactive,
            // which is what lets fields be set before Awake.
            Hud.m_rootObject = HudRoot;
            setup?.Invoke(Hud);
            go.SetActive(true);
            return Hud;
        }

        public static string Text(Transform root, string path)
        {
            // Returns null when nothing exists at the path, so a missing element can be told apart
            // from an empty text.
            Transform found = root.Find(path);
            return found != null ? found.GetComponent<TMP_Text>().text : null;
        }

        protected override void ResetStatics()
        {
            // Game.m_noMap and the cursor state are static, so they would carry into the next test
            // if they were not put back here.
            Game.m_noMap = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which keeps them from racing on
    /// these shared statics.
    /// </summary>
    [Collection("Plugin")]
    public sealed class HudInformationTests : IDisposable
    {
        private const string Overlay = "EncounterQoL_HudInformation/";
        private readonly HudWorld _world = new HudWorld();
        private readonly EnvMan _env;

        public HudInformationTests()
        {
            // Day 2 at 0.5437 of the day; the weather period 152 of 20 s runs until 3060 s. The
            // current weather is clear and the biome offers only rain, so rain comes next.
            GameObject go = _world.Add("EnvMan", Vector3.zero);
            _env = go.AddComponent<EnvMan>();
            go.SetActive(true);
            EnvSetup clear = new EnvSetup { m_name = "Clear" };
            EnvSetup rain = new EnvSetup { m_name = "Rain" };
            BiomeSector biome = new BiomeSector();
            biome.m_environments.Add(new EnvEntry { m_environment = "Rain", m_env = rain });
            _env.m_environments.Add(clear);
            _env.m_environments.Add(rain);
            _env.m_biomes.Add(biome);
            _env.m_currentBiome = biome;
            _env.m_currentEnv = clear;
            // With 20 s periods, 3052.44 s falls in period 152 (3040..3060 s), which leaves 7.56
            // s. The forecast timer shows this truncated as 00:07.
            _env.m_environmentDuration = 20L;
            _env.m_environmentPeriod = 152L;
            // The wind check expects 15 s slots, the integer quotient of 125 / 8. Dividing 3052.44
            // s by 15 lands in slot 203, which began at 3045 s.
            _env.m_windPeriodDuration = 125L;
            // Two whole 1200 s days plus 652.44 s gives 3052.44 s in total, which the clock's Day
            // text reports as Day 2.
            _env.m_totalSeconds = 2 * 1200 + 652.44;
            _env.m_smoothDayFraction = 0.5437f;
        }

        public void Dispose()
        {
            _world.Dispose();
        }

        [Fact]
        public void ClockForecastAndWindsShowBesideTheSmallMinimap()
        {
            Hud hud = _world.StartHud();

            // One frame lets the Hud build and lay out the overlay before anything is read.
            EngineHost.RunFrames(1);

            Transform root = hud.m_rootObject.transform;
            Assert.Equal("13:00", HudWorld.Text(root, Overlay + "EncounterQoL_Clock/Time"));
            Assert.Equal("Day 2", HudWorld.Text(root, Overlay + "EncounterQoL_Clock/Day"));
            // The map spans x 1700..1900 and y 860..1060 of the HUD; the clock sits 3 above it.
            Assert.Equal(new Vector2(1700f, 1063f), ((RectTransform)root.Find(Overlay + "EncounterQoL_Clock")).anchoredPosition);

            Transform forecast = root.Find(Overlay + "EncounterQoL_WeatherForecast");
            // The label reads Next because the constructor's biome can only turn the clear weather
            // into rain.
            Assert.Equal("Next", HudWorld.Text(forecast, "WeatherLabel"));
            Assert.Equal("00:07", HudWorld.Text(forecast, "WeatherTimer"));
            // The icon must be active and carry a sprite, the opposite of what the empty-forecast
            // theory expects.
            Image icon = forecast.Find("WeatherIcon").GetComponent<Image>();
            Assert.True(icon.gameObject.activeSelf);
            Assert.NotNull(icon.sprite);

            Transform winds = root.Find(Overlay + "EncounterQoL_WindForecast");
            // All five wind slots must be active. Find returns null for a missing slot, so the
            // loop also fails if fewer than five exist.
            for (int i = 0; i < 5; i++)
            {
                Assert.True(winds.Find("Wind_" + i).gameObject.activeSelf);
            }
            // Slots of 125 / 8 = 15 s: 3052.44 s is 7.44 s into its slot.
            Assert.Equal(7.44f / 15f, winds.Find("WindProgress").GetComponent<Image>().fillAmount, 3);
        }

        /// <summary>
        /// Only the large-map mode is tried. With Game.m_noMap false the overlay hides; with it
        /// true the overlay shows even though the large map is open.
        /// </summary>
        [Theory]
        [InlineData(Minimap.MapMode.Large, false, false)]
        [InlineData(Minimap.MapMode.Large, true, true)]
        public void OverlayShowsOnlyWithTheSmallMapOrWithNoMap(Minimap.MapMode mode, bool noMap, bool shown)
        {
            Hud hud = _world.StartHud();
            // Mode and flag change after StartHud but before the frame, so the single frame
            // already sees them.
            _world.Minimap.m_mode = mode;
            Game.m_noMap = noMap;

            EngineHost.RunFrames(1);

            Transform clock = hud.m_rootObject.transform.Find(Overlay + "EncounterQoL_Clock");
            Assert.Equal(shown, clock.gameObject.activeSelf);
        }

        [Theory]
        [InlineData("Rain", "")]
        [InlineData("", "Rain")]
        public void ForecastIsEmptyWhileForcedOrWhenTheWeatherCannotChange(string forced, string current)
        {
            // The first case forces rain while clear is current. The second forces nothing but
            // makes rain current, and since the biome offers only rain, no change can come.
            _env.m_forceEnv = forced;
            if (current != "")
            {
                _env.m_currentEnv = _env.GetEnv(current);
            }
            Hud hud = _world.StartHud();

            EngineHost.RunFrames(1);

            Transform forecast = hud.m_rootObject.transform.Find(Overlay + "EncounterQoL_WeatherForecast");
            // Label and timer are blanked to empty strings rather than left showing old values,
            // and the icon is hidden.
            Assert.Equal("", HudWorld.Text(forecast, "WeatherLabel"));
            Assert.Equal("", HudWorld.Text(forecast, "WeatherTimer"));
            Assert.False(forecast.Find("WeatherIcon").gameObject.activeSelf);
        }
    }
}
