/*
 * Shows the local player's lifetime death count in a text label in the top-left of the HUD.
 * Postfixes on Hud.Awake and Hud.Update share static state. Awake builds the label under the Hud's
 * root object. Update rebuilds it if a different Hud is running or the objects are gone, hides it
 * when there is no local player, and rewrites the text only when the count changes. Shutdown
 * removes the patches before destroying the label.
 */
using System;
using System.Reflection;
using EncounterQoL.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    /// <summary>
    ///     Shows the local player's lifetime death count near the top-left corner of the HUD.
    /// </summary>
    internal sealed class PersonalDeathCounterModule : IQoLModule
    {
        private Harmony _harmony;
        private static Hud _hud;
        private static RectTransform _root;
        private static TextMeshProUGUI _text;
        /// <summary>
        /// int.MinValue never equals a real count, so the next Update always writes the text.
        /// </summary>
        private static int _lastDeaths = int.MinValue;

        public string Name
        {
            get { return "Personal Death Counter"; }
        }

        public void Initialize()
        {
            // All four methods are resolved by name before any patch is applied, so a missing one
            // throws and nothing is half patched.
            MethodInfo awake = AccessTools.Method(typeof(Hud), "Awake");
            MethodInfo update = AccessTools.Method(typeof(Hud), "Update");
            MethodInfo awakePostfix = AccessTools.Method(typeof(PersonalDeathCounterModule), "HudAwakePostfix");
            MethodInfo updatePostfix = AccessTools.Method(typeof(PersonalDeathCounterModule), "HudUpdatePostfix");

            if (awake == null || update == null || awakePostfix == null || updatePostfix == null)
            {
                throw new InvalidOperationException("Could not locate the required Hud methods for Personal Death Counter.");
            }

            _harmony = new Harmony("com.taltavia.encounterqol.personaldeathcounter");
            _harmony.Patch(awake, null, new HarmonyMethod(awakePostfix), null, null, null);
            _harmony.Patch(update, null, new HarmonyMethod(updatePostfix), null, null, null);
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Runs after unpatching so the Update postfix cannot rebuild the label afterwards.
            DestroyHud();
        }

        private static void HudAwakePostfix(Hud __instance)
        {
            CreateHud(__instance);
        }

        private static void HudUpdatePostfix(Hud __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Unity's == null is also true for destroyed objects, so a new Hud or a torn-down
            // label leads to a rebuild here.
            if (_hud != __instance || _root == null || _text == null)
            {
                CreateHud(__instance);
            }

            // CreateHud leaves _text null when the Hud has no root object, so there is nothing to
            // update.
            if (_text == null)
            {
                return;
            }

            // Player.m_localPlayer is null outside gameplay, and then the label is hidden.
            bool inGameplay = Player.m_localPlayer != null;
            _text.gameObject.SetActive(inGameplay);
            if (!inGameplay)
            {
                return;
            }

            int deaths = GetLifetimeDeaths();
            // Text is assigned only on a change. The first frame after a build compares
            // int.MinValue with the real count, for example 0, and writes "Deaths: 0".
            if (_lastDeaths != deaths)
            {
                _lastDeaths = deaths;
                _text.text = "Deaths: " + deaths;
            }
        }

        private static void CreateHud(Hud hud)
        {
            if (hud == null || hud.m_rootObject == null)
            {
                return;
            }

            // Destroys any earlier label and resets state, so there is only ever one label.
            DestroyHud();
            _hud = hud;

            GameObject rootObject = new GameObject("EncounterQoL_PersonalDeathCounter", typeof(RectTransform));
            _root = rootObject.GetComponent<RectTransform>();
            _root.SetParent(hud.m_rootObject.transform, false);
            // The root fills its parent with zero offsets, so the text's corner anchors match the
            // HUD's corners.
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            GameObject textObject = new GameObject("Deaths", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            RectTransform textTransform = textObject.GetComponent<RectTransform>();
            textTransform.SetParent(_root, false);
            // The anchor and pivot are both top-left, so the 240x32 box sits 18 units right of and
            // 18 units below the HUD's top-left corner.
            textTransform.anchorMin = new Vector2(0f, 1f);
            textTransform.anchorMax = new Vector2(0f, 1f);
            textTransform.pivot = new Vector2(0f, 1f);
            textTransform.anchoredPosition = new Vector2(18f, -18f);
            textTransform.sizeDelta = new Vector2(240f, 32f);

            _text = textObject.GetComponent<TextMeshProUGUI>();
            // Copies font, colour and style from the health text when it exists; otherwise the
            // text is white.
            TMP_Text referenceText = hud.m_healthText;
            if (referenceText != null)
            {
                _text.font = referenceText.font;
                _text.color = referenceText.color;
                _text.fontStyle = referenceText.fontStyle;
            }
            else
            {
                _text.color = Color.white;
            }

            _text.fontSize = 18f;
            _text.alignment = TextAlignmentOptions.TopLeft;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.raycastTarget = false;

            // Resetting the marker makes the next Update replace the placeholder with the real
            // count.
            _lastDeaths = int.MinValue;
            _text.text = "Deaths: 0";
        }

        private static int GetLifetimeDeaths()
        {
            if (Game.instance == null)
            {
                return 0;
            }

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0)
            {
                return 0;
            }

            // Only the first stats entry in the profile is read.
            PlayerProfile.PlayerStats stats = profile.m_playerStats[0];
            if (stats == null || stats.m_stats == null)
            {
                return 0;
            }

            float deaths;
            if (!stats.m_stats.TryGetValue(PlayerStatType.Deaths, out deaths))
            {
                return 0;
            }

            // The stat is stored as a float and rounded to the nearest int, for example 4.0
            // becomes 4.
            return Mathf.RoundToInt(deaths);
        }

        private static void DestroyHud()
        {
            if (_root != null)
            {
                // Destroying the root also destroys the text object under it.
                UnityEngine.Object.Destroy(_root.gameObject);
            }

            _hud = null;
            _root = null;
            _text = null;
            _lastDeaths = int.MinValue;
        }
    }
}
