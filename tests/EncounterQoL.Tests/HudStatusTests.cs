/*
 * Checks how the status-effect list and the sailing indicators are arranged around the small
 * minimap. StartHud passes HudWorld a setup callback that builds everything before the Hud wakes:
 * a status list anchored top-right, an inactive row template with Icon, Name and TimeText
 * children, and a ship HUD holding the wind and power indicators. Effects are added to the local
 * player's SEMan and laid out after one frame. The no-map case instead calls Game.UpdateNoMap
 * directly and reads the indicators straight away.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class HudStatusTests : IDisposable
    {
        /// <summary>
        /// The status list's offset from its top-right anchor. The large-map test expects the list
        /// to stay exactly here.
        /// </summary>
        private static readonly Vector2 StatusHome = new Vector2(-300f, -250f);
        private readonly HudWorld _world = new HudWorld();
        /// <summary>
        /// Both are set inside the StartHud callback, so they stay null until StartHud has run.
        /// </summary>
        private RectTransform _wind;
        private RectTransform _power;

        public void Dispose()
        {
            _world.Dispose();
        }

        /// <summary>The Hud with a status list in the top-right corner, its row template and the sailing HUD.</summary>
        private Hud StartHud()
        {
            return _world.StartHud(hud =>
            {
                RectTransform root = (RectTransform)_world.HudRoot.transform;
                // Anchors at (1, 1) measure StatusHome from the HUD root's top-right corner.
                hud.m_statusEffectListRoot = _world.Rect("StatusEffects", root, Vector2.zero);
                hud.m_statusEffectListRoot.anchorMin = Vector2.one;
                hud.m_statusEffectListRoot.anchorMax = Vector2.one;
                hud.m_statusEffectListRoot.anchoredPosition = StatusHome;
                RectTransform template = _world.Rect("StatusEffect", root, new Vector2(32f, 32f));
                _world.Rect("Icon", template, new Vector2(32f, 32f)).gameObject.AddComponent<Image>();
                _world.Rect("Name", template, new Vector2(100f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
                _world.Rect("TimeText", template, new Vector2(100f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
                // The template is deactivated so that it does not itself show as a visible row.
                template.gameObject.SetActive(false);
                hud.m_statusEffectTemplate = template;
                hud.m_shipHudRoot = _world.Rect("ShipHud", root, Vector2.zero).gameObject;
                _wind = _world.Rect("WindIndicator", hud.m_shipHudRoot.transform, new Vector2(50f, 50f));
                _power = _world.Rect("PowerIcon", hud.m_shipHudRoot.transform, new Vector2(50f, 50f));
                // Only the wind indicator is assigned to a Hud field. The power icon is just a
                // sibling under m_shipHudRoot, yet its position and scale are checked too.
                hud.m_shipWindIndicatorRoot = _wind;
            });
        }

        private void AddEffects(params string[] names)
        {
            foreach (string name in names)
            {
                // Object name and m_name get the same string, so the Name text check holds
                // whichever of the two the row shows.
                StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
                effect.name = name;
                effect.m_name = name;
                _world.Player.GetSEMan().AddStatusEffect(effect);
            }
        }

        /// <summary>The right and top edges of the visible icons and texts, in HUD-root space.</summary>
        private Vector2 StatusTopRight(Hud hud)
        {
            // Starting from float.MinValue lets the first corner win. With no rows at all, the
            // result stays at MinValue.
            Vector2 topRight = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform entry in hud.m_statusEffects)
            {
                foreach (string child in new[] { "Icon", "Name", "TimeText" })
                {
                    ((RectTransform)entry.Find(child)).GetWorldCorners(corners);
                    foreach (Vector3 corner in corners)
                    {
                        // Corners come back in world space and are converted to HUD-root local
                        // space. That space has its origin at the root's centre, so x runs
                        // -960..960 and y -540..540.
                        Vector3 local = _world.HudRoot.transform.InverseTransformPoint(corner);
                        topRight = new Vector2(Mathf.Max(topRight.x, local.x), Mathf.Max(topRight.y, local.y));
                    }
                }
            }
            return topRight;
        }

        [Fact]
        public void StatusEffectsFormOneNamedColumnUnderTheSmallMinimap()
        {
            Hud hud = StartHud();
            AddEffects("Rested", "Wet", "Cold");

            EngineHost.RunFrames(1);

            Assert.Equal(3, hud.m_statusEffects.Count);
            // Rows 1 and 2 at -40 and -80 mean each row sits 40 below the one before.
            Assert.Equal(new Vector2(0f, -40f), hud.m_statusEffects[1].anchoredPosition);
            Assert.Equal(new Vector2(0f, -80f), hud.m_statusEffects[2].anchoredPosition);
            Transform name = hud.m_statusEffects[2].Find("Name");
            Assert.Equal("Cold", name.GetComponent<TMP_Text>().text);
            // The name text is expected 64 to the right of its row's origin, beyond the 32-wide
            // icon.
            Assert.Equal(64f, name.localPosition.x);
            // The map's lower edge is at y 320 and its right edge at x 940: the column's right
            // edge lines up with the map's and its top sits 41 below it.
            Vector2 topRight = StatusTopRight(hud);
            // In local space the map's right edge is 1900 - 960 = 940 and its lower edge is 860 -
            // 540 = 320, so a top edge of 279 is 41 below the map.
            Assert.Equal(940f, topRight.x, 0);
            Assert.Equal(279f, topRight.y, 0);

            // With the map shown, the indicators keep these positions at normal scale. The no-map
            // test expects both 30 lower and scaled by 1.1.
            Assert.Equal(new Vector2(-350f, -140f), _wind.anchoredPosition);
            Assert.Equal(new Vector2(-350f, -290f), _power.anchoredPosition);
            Assert.Equal(Vector3.one, _power.localScale);
        }

        [Fact]
        public void WithTheLargeMapTheColumnStaysInItsOwnPlace()
        {
            Hud hud = StartHud();
            AddEffects("Rested", "Wet");
            // The large map is set after the Hud starts but before the frame, so the first layout
            // already sees it.
            _world.Minimap.m_mode = Minimap.MapMode.Large;

            EngineHost.RunFrames(1);

            // The list root keeps StatusHome while the rows keep their 40 step, so only the
            // column's placement depends on the small map.
            Assert.Equal(StatusHome, hud.m_statusEffectListRoot.anchoredPosition);
            Assert.Equal(new Vector2(0f, -40f), hud.m_statusEffects[1].anchoredPosition);
        }

        [Fact]
        public void WithNoMapTheSailingIndicatorsMoveDownAndGrow()
        {
            StartHud();
            GameObject go = _world.Add("World", Vector3.zero);
            ZoneSystem zones = go.AddComponent<ZoneSystem>();
            Game game = go.AddComponent<Game>();
            go.SetActive(true);
            // The NoMap key is added to the ZoneSystem's global keys before UpdateNoMap runs. No
            // frame is run, so the moves come from that call alone.
            zones.m_globalKeysEnums.Add(GlobalKeys.NoMap);

            game.UpdateNoMap();

            Assert.Equal(new Vector2(-350f, -170f), _wind.anchoredPosition);
            Assert.Equal(new Vector2(-350f, -320f), _power.anchoredPosition);
            Assert.Equal(Vector3.one * 1.1f, _wind.localScale);
            Assert.Equal(Vector3.one * 1.1f, _power.localScale);
        }
    }
}
