/*
 * Shows the selected profile's player statistics as an orange text block on the character
 * selection screen. Initialize patches FejdStartup.UpdateCharacterList with a Harmony postfix, so
 * the text is refreshed whenever the game rebuilds its character list. The postfix is static, so
 * the text object lives in static fields. It is created on first need, copying its font from an
 * existing label. Stats come from the profile's first stats entry: four headline counts always
 * show, and four groups follow, each shown only when it has a nonzero value. Shutdown removes the
 * patch and destroys the text object.
 */
using System;
using System.Text;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal sealed class CharacterSelectionStatsModule : IQoLModule
    {
        private const string StatsObjectName = "EncounterQoL_CharacterStats";
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        private static GameObject _statsObject;
        private static TMP_Text _statsText;

        internal CharacterSelectionStatsModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name
        {
            get { return "Character Selection Stats"; }
        }

        public void Initialize()
        {
            System.Reflection.MethodInfo source = AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList");
            // The postfix is looked up by its name string, so renaming the method makes Initialize
            // log an error and skip patching.
            System.Reflection.MethodInfo replacement = AccessTools.Method(typeof(CharacterSelectionStatsModule), "UpdateCharacterListPostfix");
            if (source == null || replacement == null)
            {
                _log.LogError("Character Selection Stats could not locate FejdStartup.UpdateCharacterList.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.characterselectionstats");
            _harmony.Patch(source, postfix: new HarmonyMethod(replacement));
            _log.LogInfo("Character Selection Stats initialized.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                // UnpatchSelf removes only patches made under this module's Harmony ID.
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            if (_statsObject != null)
            {
                UnityEngine.Object.Destroy(_statsObject);
            }

            _statsObject = null;
            _statsText = null;
        }

        private static void UpdateCharacterListPostfix(FejdStartup __instance)
        {
            if (__instance == null) return;

            TMP_Text text = EnsureStatsText(__instance);
            if (text == null) return;

            // An out-of-range selection, such as index -1 with no characters, hides the text
            // instead of showing stale stats.
            if (__instance.m_profiles == null ||
                __instance.m_profileIndex < 0 ||
                __instance.m_profileIndex >= __instance.m_profiles.Count)
            {
                text.gameObject.SetActive(false);
                return;
            }

            PlayerProfile profile = __instance.m_profiles[__instance.m_profileIndex];
            if (profile == null)
            {
                text.gameObject.SetActive(false);
                return;
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder combatGroup = new StringBuilder();
            StringBuilder survivalGroup = new StringBuilder();
            StringBuilder natureGroup = new StringBuilder();
            StringBuilder otherGroup = new StringBuilder();

            // The last argument true keeps these four lines even when their value is zero.
            AppendStat(sb, profile, "Kills", PlayerStatType.EnemyKills, true);
            AppendStat(sb, profile, "Deaths", PlayerStatType.Deaths, true);
            AppendStat(sb, profile, "Crafts", PlayerStatType.CraftsOrUpgrades, true);
            AppendStat(sb, profile, "Builds", PlayerStatType.Builds, true);

            AppendStat(combatGroup, profile, "Player Hits", PlayerStatType.PlayerHits, false);
            AppendStat(combatGroup, profile, "Player Kills", PlayerStatType.PlayerKills, false);
            AppendStat(combatGroup, profile, "Boss Kills", PlayerStatType.BossKills, false);
            AppendStat(combatGroup, profile, "Guardian Power Uses", PlayerStatType.UseGuardianPower, false);
            AppendGroup(sb, combatGroup);

            AppendStat(survivalGroup, profile, "Jumps", PlayerStatType.Jumps, false);
            AppendStat(survivalGroup, profile, "Sleep", PlayerStatType.Sleep, false);
            AppendStat(survivalGroup, profile, "Food Eaten", PlayerStatType.FoodEaten, false);
            AppendGroup(sb, survivalGroup);

            AppendStat(natureGroup, profile, "Trees", PlayerStatType.Tree, false);
            AppendStat(natureGroup, profile, "Logs", PlayerStatType.Logs, false);
            AppendStat(natureGroup, profile, "Mines", PlayerStatType.Mines, false);
            AppendStat(natureGroup, profile, "Bees Harvested", PlayerStatType.BeesHarvested, false);
            AppendStat(natureGroup, profile, "Sap Harvested", PlayerStatType.SapHarvested, false);
            AppendStat(natureGroup, profile, "Creatures Tamed", PlayerStatType.CreatureTamed, false);
            AppendGroup(sb, natureGroup);

            AppendStat(otherGroup, profile, "Portals Used", PlayerStatType.PortalsUsed, false);
            AppendStat(otherGroup, profile, "Arrows Shot", PlayerStatType.ArrowsShot, false);
            AppendGroup(sb, otherGroup);

            // TrimEnd drops the final line break left by AppendLine.
            text.text = sb.ToString().TrimEnd();
            text.gameObject.SetActive(true);
        }

        private static TMP_Text EnsureStatsText(FejdStartup startup)
        {
            // Unity's overloaded null check treats a destroyed text object as null, so a new one
            // is built after the old one is destroyed.
            if (_statsText != null)
            {
                return _statsText;
            }

            if (startup == null || startup.m_characterSelectScreen == null)
            {
                return null;
            }

            _statsObject = new GameObject(
                StatsObjectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            _statsObject.transform.SetParent(startup.m_characterSelectScreen.transform, false);
            _statsText = _statsObject.GetComponent<TextMeshProUGUI>();
            if (_statsText == null)
            {
                UnityEngine.Object.Destroy(_statsObject);
                _statsObject = null;
                return null;
            }

            // The font comes from an existing label: first m_csSourceInfo, then m_csName, then the
            // first text under the screen that has a font. Without any font, the object is
            // discarded and null is returned, so the postfix shows nothing and tries again on the
            // next list update.
            TMP_Text template = startup.m_csSourceInfo != null ? startup.m_csSourceInfo : startup.m_csName;
            if (template == null || template.font == null)
            {
                TMP_Text[] texts = startup.m_characterSelectScreen.GetComponentsInChildren<TMP_Text>(true);
                if (texts != null)
                {
                    for (int i = 0; i < texts.Length; i++)
                    {
                        TMP_Text candidate = texts[i];
                        if (candidate != null && candidate.font != null)
                        {
                            template = candidate;
                            break;
                        }
                    }
                }
            }

            if (template == null || template.font == null)
            {
                UnityEngine.Object.Destroy(_statsObject);
                _statsObject = null;
                _statsText = null;
                return null;
            }

            _statsText.font = template.font;
            _statsText.fontSharedMaterial = template.fontSharedMaterial;
            _statsText.fontSize = 18f;
            _statsText.fontStyle = FontStyles.Normal;
            _statsText.alignment = TextAlignmentOptions.TopLeft;
            _statsText.color = new Color(1f, 0.6f, 0.1f, 1f);
            _statsText.raycastTarget = false;
            _statsText.richText = true;
            _statsText.textWrappingMode = TextWrappingModes.NoWrap;
            _statsText.overflowMode = TextOverflowModes.Overflow;

            RectTransform rect = _statsText.rectTransform;
            // Anchor and pivot at the top-right corner, so the offset (-90,-360) places the
            // 330×600 box down and left from the screen's top-right.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-90f, -360f);
            rect.sizeDelta = new Vector2(330f, 600f);
            return _statsText;
        }

        /// <summary>
        /// Reads one stat from the profile's first stats entry only; a missing key counts as 0.
        /// Values are rounded for display, so 12.6 prints as 13. Zero values are skipped unless
        /// always is true.
        /// </summary>
        private static void AppendStat(StringBuilder builder, PlayerProfile profile, string label, PlayerStatType type, bool always)
        {
            if (builder == null || profile == null)
            {
                return;
            }

            if (profile.m_playerStats == null || profile.m_playerStats.Length == 0)
            {
                return;
            }

            PlayerProfile.PlayerStats statsEntry = profile.m_playerStats[0];
            if (statsEntry == null || statsEntry.m_stats == null)
            {
                return;
            }

            float value;
            if (!statsEntry.m_stats.TryGetValue(type, out value))
            {
                value = 0f;
            }

            // Approximately treats values within float precision of zero as zero, so such stats
            // are not listed.
            if (!always && Mathf.Approximately(value, 0f))
            {
                return;
            }

            int display = Mathf.RoundToInt(value);
            builder.Append(label).Append(": ").Append(display).AppendLine();
        }

        /// <summary>
        /// Adds a blank line and then the group only when the group has at least one line, so empty
        /// groups leave no extra gap.
        /// </summary>
        private static void AppendGroup(StringBuilder target, StringBuilder group)
        {
            if (target == null || group == null || group.Length == 0)
            {
                return;
            }

            target.AppendLine();
            target.Append(group.ToString());
        }
    }
}
