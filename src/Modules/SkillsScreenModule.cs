/*
 * Extends the game's skills dialog so it lists every defined skill, not only the ones the player
 * holds, and sorts that list by level or by name. Harmony patches around SkillsDialog.Setup frame
 * the dialog build: the prefix raises a depth counter and refreshes icons and descriptions on
 * skill definitions, GetSkillList's postfix adds placeholder entries and sorts, and
 * GetSkillLevel's prefix reports zero for those placeholders. The Setup postfix then adds the
 * Level/Name toggle, dims a locked Hauling row and lowers the counter. Clicking a toggle changes
 * the shared static sort mode and runs Setup again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Shows every skill in the vanilla skills list and adds a level-first / name-second
    /// sort toggle.
    /// </summary>
    internal sealed class SkillsScreenModule : IQoLModule
    {
        /// <summary>
        /// Chooses the comparison CompareSkills uses: Level sorts by level from high to low and
        /// breaks ties by name, while Name sorts by name alone.
        /// </summary>
        private enum SkillSortMode
        {
            Level,
            Name
        }

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        /// <summary>
        /// Static copy of the instance logger, because the Harmony patch methods are static and
        /// cannot reach _log.
        /// </summary>
        private static ManualLogSource _staticLog;
        /// <summary>
        /// Static, so the chosen order is kept when the dialog is closed and opened again; it
        /// starts as Level.
        /// </summary>
        private static SkillSortMode _sortMode = SkillSortMode.Level;
        /// <summary>
        /// Above zero only while SkillsDialog.Setup is running, so the GetSkillList and
        /// GetSkillLevel patches change results only for the dialog build and leave other callers
        /// untouched.
        /// </summary>
        private static int _skillsDialogSetupDepth;
        /// <summary>
        /// Skill types that GetSkillListPostfix added for the current build only;
        /// GetSkillLevelPrefix reports level 0 for these types.
        /// </summary>
        private static readonly HashSet<Skills.SkillType> SyntheticSkillTypes = new HashSet<Skills.SkillType>();
        /// <summary>
        /// One entry per dialog, keyed by the dialog's Unity instance ID, so the toggle is built
        /// once and reused each time Setup runs again.
        /// </summary>
        private static readonly Dictionary<int, SkillsUiState> UiStates = new Dictionary<int, SkillsUiState>();
        /// <summary>
        /// Cached after the first successful lookup; a null result is not stored, so a failed
        /// lookup is tried again on the next build.
        /// </summary>
        private static Sprite _haulingIcon;

        /// <summary>
        /// Holds the dialog and player a toggle click needs to run Setup again, plus the button
        /// backgrounds that are recoloured to show the selected mode.
        /// </summary>
        private sealed class SkillsUiState
        {
            internal SkillsDialog Dialog;
            internal Player Player;
            internal GameObject Root;
            internal Button LevelButton;
            internal Button NameButton;
            internal Image LevelBackground;
            internal Image NameBackground;
        }

        internal SkillsScreenModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name
        {
            get { return "Skills Screen"; }
        }

        /// <summary>
        /// Looks up all target and patch methods by name before patching anything, so a missing
        /// method leaves the game with no patches at all rather than only some of them.
        /// </summary>
        public void Initialize()
        {
            _staticLog = _log;

            var setup = AccessTools.Method(typeof(SkillsDialog), "Setup", new[] { typeof(Player) });
            var setupPrefix = AccessTools.Method(typeof(SkillsScreenModule), "SkillsDialogSetupPrefix");
            var setupPostfix = AccessTools.Method(typeof(SkillsScreenModule), "SkillsDialogSetupPostfix");

            var getSkillList = AccessTools.Method(typeof(Skills), "GetSkillList");
            var getSkillListPostfix = AccessTools.Method(typeof(SkillsScreenModule), "GetSkillListPostfix");

            var getSkillLevel = AccessTools.Method(typeof(Skills), "GetSkillLevel", new[] { typeof(Skills.SkillType) });
            var getSkillLevelPrefix = AccessTools.Method(typeof(SkillsScreenModule), "GetSkillLevelPrefix");

            if (setup == null || setupPrefix == null || setupPostfix == null ||
                getSkillList == null || getSkillListPostfix == null ||
                getSkillLevel == null || getSkillLevelPrefix == null)
            {
                _log.LogError("Skills Screen could not locate required Valheim methods.");
                return;
            }

            // One Harmony instance with its own ID, so Shutdown's UnpatchSelf removes only these
            // three patches.
            _harmony = new Harmony("com.taltavia.encounterqol.skillsscreen");

            _harmony.Patch(
                setup,
                prefix: new HarmonyMethod(setupPrefix),
                postfix: new HarmonyMethod(setupPostfix));

            _harmony.Patch(
                getSkillList,
                postfix: new HarmonyMethod(getSkillListPostfix));

            _harmony.Patch(
                getSkillLevel,
                prefix: new HarmonyMethod(getSkillLevelPrefix));

            _log.LogInfo("Skills Screen initialized. All skills are shown; default sort is Level.");
        }

        /// <summary>
        /// Removes the patches first so no further dialog build can create controls, then destroys
        /// the toggle objects and resets the shared static state.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            foreach (var state in UiStates.Values)
            {
                if (state != null && state.Root != null)
                    UnityEngine.Object.Destroy(state.Root);
            }

            UiStates.Clear();
            SyntheticSkillTypes.Clear();
            _skillsDialogSetupDepth = 0;
            _staticLog = null;
        }

        /// <summary>
        /// Runs before the dialog reads the skill list: entering the build scope here is what turns
        /// on the GetSkillList and GetSkillLevel patches.
        /// </summary>
        private static void SkillsDialogSetupPrefix(SkillsDialog __instance, Player player)
        {
            _skillsDialogSetupDepth++;
            // Clears the previous build's placeholders so a type added last time is not reported
            // as level 0 if the player has since gained it.
            SyntheticSkillTypes.Clear();
            UpdateHaulingDefinition(player);
            UpdateDualWieldDefinitions(player);
        }

        /// <summary>
        /// The finally block lowers the depth and clears the placeholders even if building the UI
        /// throws, so the list and level patches never stay switched on after Setup.
        /// </summary>
        private static void SkillsDialogSetupPostfix(SkillsDialog __instance, Player player)
        {
            try
            {
                EnsureSortControls(__instance, player);
                ApplyHaulingLockedVisual(__instance, player);
            }
            catch (Exception ex)
            {
                if (_staticLog != null)
                    _staticLog.LogError("Skills Screen UI setup failed: " + ex);
            }
            finally
            {
                // The guard keeps the counter from going below zero, which would otherwise switch
                // the patches off for the next build.
                if (_skillsDialogSetupDepth > 0)
                    _skillsDialogSetupDepth--;

                SyntheticSkillTypes.Clear();
            }
        }

        /// <summary>
        /// Changes the shared skill definition, not a copy for the dialog, so the icon and the
        /// locked or unlocked description hold for any later reader of that definition; it stops at
        /// the first matching definition.
        /// </summary>
        private static void UpdateHaulingDefinition(Player player)
        {
            var skillType = HaulingModule.SkillType;
            if (skillType == Skills.SkillType.None || player == null)
                return;

            var skills = player.GetSkills();
            if (skills == null || skills.m_skills == null)
                return;

            for (int i = 0; i < skills.m_skills.Count; i++)
            {
                var def = skills.m_skills[i];
                if (def == null || def.m_skill != skillType)
                    continue;

                def.m_icon = ResolveHaulingIcon();
                if (HaulingModule.IsUnlocked(player))
                    def.m_description = "Increases maximum carry weight by 25 per level. Train Hauling by traveling while carrying within 50 weight of your maximum.";
                else
                    def.m_description = "Locked - Equip Megingjord once to permanently unlock Hauling.";

                return;
            }
        }

        /// <summary>
        /// Takes the icon from the item data of the ObjectDB prefab named BeltStrength; it returns
        /// null while ObjectDB is not loaded or the prefab or its item data is missing.
        /// </summary>
        private static Sprite ResolveHaulingIcon()
        {
            if (_haulingIcon != null)
                return _haulingIcon;

            if (ObjectDB.instance == null)
                return null;

            var prefab = ObjectDB.instance.GetItemPrefab("BeltStrength");
            if (prefab == null)
                return null;

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null)
                return null;

            _haulingIcon = drop.m_itemData.GetIcon();
            return _haulingIcon;
        }

        // Use the vanilla weapon skill icons for the dual-wield entries.
        private static void UpdateDualWieldDefinitions(Player player)
        {
            // Each dual-wield skill is paired with one weapon skill whose icon it borrows: swords,
            // axes, knives and clubs.
            if (player == null)
                return;

            Skills skills = player.GetSkills();
            if (skills == null || skills.m_skills == null)
                return;

            ApplyDualWieldIcon(skills, DualWieldModule.DualSwordsSkill, Skills.SkillType.Swords);
            ApplyDualWieldIcon(skills, DualWieldModule.DualAxesSkill, Skills.SkillType.Axes);
            ApplyDualWieldIcon(skills, DualWieldModule.DualKnivesSkill, Skills.SkillType.Knives);
            ApplyDualWieldIcon(skills, DualWieldModule.DualClubsSkill, Skills.SkillType.Clubs);
        }

        /// <summary>
        /// Makes one pass over the definitions to find both entries. The icon is copied only when
        /// both exist and the weapon skill has an icon, so a missing entry leaves the dual-wield
        /// icon as it was.
        /// </summary>
        private static void ApplyDualWieldIcon(Skills skills, Skills.SkillType dualSkill, Skills.SkillType vanillaSkill)
        {
            if (skills == null || skills.m_skills == null || dualSkill == Skills.SkillType.None)
                return;

            Skills.SkillDef dualDef = null;
            Sprite vanillaIcon = null;

            for (int i = 0; i < skills.m_skills.Count; i++)
            {
                var def = skills.m_skills[i];
                if (def == null)
                    continue;

                if (def.m_skill == dualSkill)
                    dualDef = def;

                if (def.m_skill == vanillaSkill && def.m_icon != null)
                    vanillaIcon = def.m_icon;
            }

            if (dualDef != null && vanillaIcon != null)
                dualDef.m_icon = vanillaIcon;
        }


        /// <summary>
        /// Finds the Hauling row by its visible label text, compared ignoring case in the current
        /// culture, because the rows carry no skill type. Only the first matching row is changed.
        /// </summary>
        private static void ApplyHaulingLockedVisual(SkillsDialog dialog, Player player)
        {
            if (dialog == null || player == null || dialog.m_listRoot == null)
                return;

            if (HaulingModule.SkillType == Skills.SkillType.None)
                return;

            bool unlocked = HaulingModule.IsUnlocked(player);
            Transform root = dialog.m_listRoot;

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                    continue;

                TMP_Text[] labels = child.GetComponentsInChildren<TMP_Text>(true);
                bool isHauling = false;
                for (int j = 0; j < labels.Length; j++)
                {
                    TMP_Text label = labels[j];
                    if (label != null && string.Equals(label.text, "Hauling", StringComparison.CurrentCultureIgnoreCase))
                    {
                        isHauling = true;
                        break;
                    }
                }

                if (!isHauling)
                    continue;

                // A locked row gets alpha 0.45. An unlocked row needs no CanvasGroup, so one is
                // added only to dim it; a group that is already there is set back to alpha 1.
                CanvasGroup group = child.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    if (unlocked)
                        return;

                    group = child.gameObject.AddComponent<CanvasGroup>();
                }

                group.alpha = unlocked ? 1f : 0.45f;
                return;
            }
        }

        /// <summary>
        /// Outside Setup the result is left unchanged. Inside Setup, every defined skill the player
        /// lacks is added as a new entry built from its definition and recorded as a placeholder,
        /// and then the whole list is sorted.
        /// </summary>
        private static void GetSkillListPostfix(Skills __instance, ref List<Skills.Skill> __result)
        {
            if (_skillsDialogSetupDepth <= 0 || __instance == null)
                return;

            if (__result == null)
                __result = new List<Skills.Skill>();

            // Maps each skill type the player already holds to its entry, so those types are not
            // added a second time.
            var existing = new Dictionary<Skills.SkillType, Skills.Skill>();
            for (int i = 0; i < __result.Count; i++)
            {
                var skill = __result[i];
                if (skill != null && skill.m_info != null)
                    existing[skill.m_info.m_skill] = skill;
            }

            if (__instance.m_skills != null)
            {
                for (int i = 0; i < __instance.m_skills.Count; i++)
                {
                    var def = __instance.m_skills[i];
                    if (def == null)
                        continue;

                    var skillType = def.m_skill;
                    // None and All are left out, since they are not real skills that can be shown
                    // as a row.
                    if (skillType == Skills.SkillType.None || skillType == Skills.SkillType.All)
                        continue;

                    if (!existing.ContainsKey(skillType))
                    {
                        var entry = new Skills.Skill(def);
                        __result.Add(entry);
                        existing[skillType] = entry;
                        SyntheticSkillTypes.Add(skillType);
                    }
                }
            }

            __result.Sort(CompareSkills);
        }

        /// <summary>
        /// Returning false skips the game's own GetSkillLevel and gives back __result. For example,
        /// if Fishing was added as a placeholder, its row reads level 0, while held skills still go
        /// through the game's own method.
        /// </summary>
        private static bool GetSkillLevelPrefix(Skills.SkillType skillType, ref float __result)
        {
            if (_skillsDialogSetupDepth <= 0 || !SyntheticSkillTypes.Contains(skillType))
                return true;

            // Pure UI preview rows only. Never write this zero into Player::m_skills.
            __result = 0f;
            return false;
        }

        /// <summary>
        /// Nulls go to the end of the list. In Level mode the comparison is reversed: left level 20
        /// and right level 35 gives 35.CompareTo(20) &gt; 0, so left sorts after right and higher
        /// levels come first.
        /// </summary>
        private static int CompareSkills(Skills.Skill left, Skills.Skill right)
        {
            if (ReferenceEquals(left, right))
                return 0;

            if (left == null)
                return 1;

            if (right == null)
                return -1;

            string leftName = GetLocalizedSkillName(left);
            string rightName = GetLocalizedSkillName(right);

            if (_sortMode == SkillSortMode.Level)
            {
                int levelCompare = right.m_level.CompareTo(left.m_level);
                if (levelCompare != 0)
                    return levelCompare;
            }

            // Equal levels, or Name mode, fall through to a name comparison that ignores case.
            return StringComparer.CurrentCultureIgnoreCase.Compare(leftName, rightName);
        }

        /// <summary>
        /// Sorts by the name the player sees. For Swords this builds "$skill_swords"; if
        /// localization returns an empty string or the same token, the enum name "Swords" is used.
        /// </summary>
        private static string GetLocalizedSkillName(Skills.Skill skill)
        {
            if (skill == null || skill.m_info == null)
                return string.Empty;

            Skills.SkillType skillType = skill.m_info.m_skill;
            string fallback = "$skill_" + skillType.ToString().ToLower();

            if (Localization.instance != null)
            {
                string localized = Localization.instance.Localize(fallback);
                if (!string.IsNullOrEmpty(localized) && !string.Equals(localized, fallback, StringComparison.Ordinal))
                    return localized;
            }

            return skillType.ToString();
        }

        /// <summary>
        /// Recreates the controls when no entry exists or when the stored root object has been
        /// destroyed. Dialog and Player are updated on every build, so clicks use the latest
        /// player.
        /// </summary>
        private static void EnsureSortControls(SkillsDialog dialog, Player player)
        {
            if (dialog == null || player == null || dialog.m_listRoot == null)
                return;

            int id = dialog.GetInstanceID();
            SkillsUiState state;

            if (!UiStates.TryGetValue(id, out state) || state == null || state.Root == null)
            {
                state = CreateSortControls(dialog);
                if (state == null)
                    return;

                UiStates[id] = state;
            }

            state.Dialog = dialog;
            state.Player = player;
            UpdateSortControlVisuals(state);
        }

        /// <summary>
        /// Places the toggle in the parent of the list's scroll viewport, so it is not clipped by
        /// the viewport mask; if there is no ScrollRect, it uses the dialog itself.
        /// </summary>
        private static SkillsUiState CreateSortControls(SkillsDialog dialog)
        {
            var scrollRect = dialog.m_listRoot.GetComponentInParent<ScrollRect>();
            RectTransform viewport = scrollRect != null ? scrollRect.transform as RectTransform : null;
            RectTransform host = viewport != null ? viewport.parent as RectTransform : dialog.transform as RectTransform;

            if (host == null)
            {
                if (_staticLog != null)
                    _staticLog.LogWarning("Skills Screen could not locate a parent for sort controls.");
                return null;
            }

            var root = new GameObject("EncounterQoL_SkillSortControls", typeof(RectTransform));
            var rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(host, false);
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.sizeDelta = new Vector2(154f, 22f);

            // With a viewport, the root is placed in world space at the midpoint of the viewport's
            // top edge, moved 16 units up and 118 units left. Without one, it uses a fixed
            // anchored offset.
            if (viewport != null)
            {
                Vector3[] corners = new Vector3[4];
                viewport.GetWorldCorners(corners);
                Vector3 top = Vector3.Lerp(corners[1], corners[2], 0.5f);
                rootRect.position = top + Vector3.up * 16f + Vector3.left * 118f;
            }
            else
            {
                rootRect.anchoredPosition = new Vector2(-118f, 104f);
            }

            var font = dialog.m_totalSkillText != null ? dialog.m_totalSkillText.font : null;
            float fontSize = dialog.m_totalSkillText != null ? Mathf.Clamp(dialog.m_totalSkillText.fontSize, 14f, 20f) : 16f;

            var state = new SkillsUiState
            {
                Dialog = dialog,
                Root = root
            };

            // Two 72-wide buttons centred at -39 and +39 cover -75 to +75 with a 6-unit gap
            // between them, inside the 154-wide root.
            state.LevelButton = CreateSortButton(rootRect, "Level", -39f, font, fontSize, out state.LevelBackground);
            state.NameButton = CreateSortButton(rootRect, "Name", 39f, font, fontSize, out state.NameBackground);

            // Each listener keeps a reference to this state object, so a click acts on the dialog
            // this toggle was built for.
            state.LevelButton.onClick.AddListener(delegate { SetSortMode(state, SkillSortMode.Level); });
            state.NameButton.onClick.AddListener(delegate { SetSortMode(state, SkillSortMode.Name); });

            return state;
        }

        /// <summary>
        /// Builds one button: an Image that serves as the coloured background and click target, and
        /// a centred bold TextMeshPro label that stretches to fill the button.
        /// </summary>
        private static Button CreateSortButton(RectTransform parent, string label, float x, TMP_FontAsset font, float fontSize, out Image background)
        {
            var buttonObject = new GameObject("Sort" + label,
                typeof(RectTransform), typeof(Image), typeof(Button));
            var buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.SetParent(parent, false);
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            buttonRect.anchoredPosition = new Vector2(x, 0f);
            buttonRect.sizeDelta = new Vector2(72f, 22f);

            background = buttonObject.GetComponent<Image>();
            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = background;

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(buttonRect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var text = textObject.GetComponent<TextMeshProUGUI>();
            text.text = label;
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = 13f;
            text.fontStyle = FontStyles.Bold;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            // Turns off raycasts on the label so clicks pass through to the button's Image.
            text.raycastTarget = false;
            if (font != null)
                text.font = font;

            return button;
        }

        /// <summary>
        /// Clicking the mode that is already selected only recolours the buttons. A new mode is
        /// stored and Setup runs again, so the patched GetSkillList sorts the list again and the
        /// Setup postfix recolours the buttons.
        /// </summary>
        private static void SetSortMode(SkillsUiState state, SkillSortMode mode)
        {
            if (state == null || state.Dialog == null || state.Player == null)
                return;

            if (_sortMode == mode)
            {
                UpdateSortControlVisuals(state);
                return;
            }

            _sortMode = mode;
            state.Dialog.Setup(state.Player);
        }

        /// <summary>
        /// The selected mode gets an amber background and the other gets a dark grey one.
        /// </summary>
        private static void UpdateSortControlVisuals(SkillsUiState state)
        {
            if (state == null)
                return;

            var selected = new Color(0.78f, 0.52f, 0.16f, 0.95f);
            var deselected = new Color(0.12f, 0.12f, 0.12f, 0.9f);

            if (state.LevelBackground != null)
                state.LevelBackground.color = (_sortMode == SkillSortMode.Level) ? selected : deselected;

            if (state.NameBackground != null)
                state.NameBackground.color = (_sortMode == SkillSortMode.Name) ? selected : deselected;
        }
    }
}
