/*
 * Adds a comparison against currently equipped gear to item tooltips in the inventory grid and in
 * the crafting recipe panel. Two Harmony postfixes feed the hovered or selected item into
 * SafeBuildComparison. It picks the matching equipped items by item type, builds one rich-text
 * block per target with a row for each stat that differs, and appends the result to the game's own
 * text. Every block starts with ComparisonMarker. The crafting patch can therefore cut off the
 * block it added on an earlier call before it appends a fresh one. Initialize must run before any
 * of this takes effect, and Shutdown removes both patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Linq;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Plugs into the host through IQoLModule; all comparison helpers are static because Harmony
    /// postfixes are static methods and call them directly.
    /// </summary>
    internal sealed class ItemComparisonModule : IQoLModule
    {
        /// <summary>
        /// Threshold below which a stat value or a difference counts as zero, so float noise never
        /// produces a "+0" row.
        /// </summary>
        private const float Epsilon = 0.0001f;
        /// <summary>
        /// Opens every comparison header and doubles as the search key in StripComparison, so both
        /// uses depend on this exact text; the leading line breaks are cut off together with the
        /// block, and the color and bold tags are closed in BuildTargetBlock after the equipped
        /// item's name.
        /// </summary>
        private const string ComparisonMarker = "\n\n<color=#FFC266><b>Compared to Equipped:";

        /// <summary>
        /// MemberwiseClone is protected on object and cannot be called on another type from here,
        /// so it is resolved once through reflection for GetPreviewWeight.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMethod =
            AccessTools.Method(typeof(object), "MemberwiseClone");

        /// <summary>
        /// Static flag that limits failure logging to the first exception; nothing in this file
        /// resets it, not even Shutdown.
        /// </summary>
        private static bool _loggedComparisonFailure;

        private Harmony _harmony;

        public string Name => "Item Comparison Tooltips";

        public void Initialize()
        {
            // Applies only the patches declared on the two nested classes, all under this Harmony
            // instance's ID.
            _harmony = new Harmony("com.taltavia.encounterqol.itemcomparison");
            _harmony.PatchAll(typeof(InventoryGridTooltipPatch));
            _harmony.PatchAll(typeof(CraftingTooltipPatch));
        }

        public void Shutdown()
        {
            // UnpatchSelf removes only patches made under this instance's ID; clearing the field
            // makes a second Shutdown call do nothing.
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        /// <summary>
        /// Wraps BuildComparison for the patches: any exception is logged once and turned into an
        /// empty string, so the game's tooltip is left as it was instead of the postfix throwing.
        /// </summary>
        private static string SafeBuildComparison(
            Player player,
            ItemDrop.ItemData candidate,
            int candidateQuality,
            int candidateWorldLevel)
        {
            try
            {
                return BuildComparison(player, candidate, candidateQuality, candidateWorldLevel);
            }
            catch (Exception ex)
            {
                if (!_loggedComparisonFailure)
                {
                    _loggedComparisonFailure = true;
                    Plugin.Log?.LogWarning("Item comparison tooltip failed: " + ex);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string when the player or item is missing, when the item type is not
        /// comparable, or when nothing is equipped to compare against; otherwise it returns the
        /// concatenated blocks for every target, plus the Alt hint when dual wielding applies.
        /// </summary>
        private static string BuildComparison(
            Player player,
            ItemDrop.ItemData candidate,
            int candidateQuality,
            int candidateWorldLevel)
        {
            if (player == null || candidate == null || candidate.m_shared == null || !IsComparableType(candidate.m_shared.m_itemType))
            {
                return string.Empty;
            }

            // The Alt hint is shown only when DualWieldModule accepts the player's current right
            // and left items and the candidate is a hand item; the skill value itself is
            // discarded.
            bool dualWieldAvailable = DualWieldModule.TryGetDualSkill(
                player.m_rightItem,
                player.m_leftItem,
                out _) &&
                IsHandComparisonType(candidate.m_shared.m_itemType);
            bool altHeld = dualWieldAvailable && IsAltHeld();
            // The target choice also reads the Alt key on its own (see GetComparisonTargets), so
            // holding Alt changes which hand is compared.
            List<ItemDrop.ItemData> targets = GetComparisonTargets(player, candidate);
            if (targets.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder comparison = new StringBuilder();
            foreach (ItemDrop.ItemData equipped in targets)
            {
                // Hovering an item that is already equipped would only compare it with itself, so
                // such entries are skipped.
                if (equipped == null || equipped.m_shared == null || equipped == candidate)
                {
                    continue;
                }

                string block = BuildTargetBlock(candidate, candidateQuality, candidateWorldLevel, equipped);
                if (!string.IsNullOrEmpty(block))
                {
                    comparison.Append(block);
                }
            }

            // The hint goes in only after at least one block was written, so it never stands alone
            // under the tooltip.
            if (comparison.Length > 0 && dualWieldAvailable)
            {
                comparison.Append("\n<color=#B0B0B0><i>");
                comparison.Append(altHeld ? "Release Alt: Compare Main Hand" : "Hold Alt: Compare Offhand");
                comparison.Append("</i></color>");
            }

            return comparison.ToString();
        }

        /// <summary>
        /// Builds one header-plus-rows block for a single equipped item. The candidate is evaluated
        /// at the quality and world level passed in, and the equipped item at its own. Each helper
        /// appends a row only when the two values differ, so the result is empty when every stat
        /// matches.
        /// </summary>
        private static string BuildTargetBlock(
            ItemDrop.ItemData candidate,
            int candidateQuality,
            int candidateWorldLevel,
            ItemDrop.ItemData equipped)
        {
            StringBuilder rows = new StringBuilder();

            AppendDamageRows(rows, candidate, candidateQuality, candidateWorldLevel, equipped);
            AppendDelta(rows, "Armor",
                candidate.GetArmor(candidateQuality, candidateWorldLevel),
                equipped.GetArmor(equipped.m_quality, equipped.m_worldLevel),
                true, "0.#");
            AppendDelta(rows, "Block Armor",
                candidate.GetBlockPowerTooltip(candidateQuality),
                equipped.GetBlockPowerTooltip(equipped.m_quality),
                true, "0.#");
            AppendDelta(rows, "Block Force",
                candidate.GetDeflectionForce(candidateQuality),
                equipped.GetDeflectionForce(equipped.m_quality),
                true, "0.#");
            AppendDelta(rows, "Parry Bonus",
                candidate.m_shared.m_timedBlockBonus,
                equipped.m_shared.m_timedBlockBonus,
                true, "0.#", "x");
            // Durability rows appear only if either item uses durability; otherwise both maxima
            // would differ with no meaning to the player.
            if (candidate.m_shared.m_useDurability || equipped.m_shared.m_useDurability)
            {
                AppendDelta(rows, "Durability",
                    candidate.GetMaxDurability(candidateQuality),
                    equipped.GetMaxDurability(equipped.m_quality),
                    true, "0");
            }

            // The candidate's weight may need a temporary copy at another quality
            // (GetPreviewWeight), while the equipped item is weighed as it is.
            AppendDelta(
                rows,
                "Weight",
                GetPreviewWeight(candidate, candidateQuality, candidateWorldLevel),
                equipped.GetWeight(1),
                false,
                "0.0",
                string.Empty,
                true);
            // Fractional modifiers are scaled to percent; e.g. candidate -0.05 and equipped -0.1
            // become -5 and -10, a delta of +5, shown as "-5% (+5%)" in the improvement color.
            AppendDelta(rows, "Movement",
                candidate.m_shared.m_movementModifier * 100f,
                equipped.m_shared.m_movementModifier * 100f,
                true, "0.#", "%");
            AppendDelta(rows, "Eitr Regen",
                candidate.m_shared.m_eitrRegenModifier * 100f,
                equipped.m_shared.m_eitrRegenModifier * 100f,
                true, "0.#", "%");
            // For the four stamina modifiers a lower value counts as the improvement, so
            // higherIsBetter is false.
            AppendDelta(rows, "Attack Stamina Modifier",
                candidate.m_shared.m_attackStaminaModifier * 100f,
                equipped.m_shared.m_attackStaminaModifier * 100f,
                false, "0.#", "%");
            AppendDelta(rows, "Block Stamina Modifier",
                candidate.m_shared.m_blockStaminaModifier * 100f,
                equipped.m_shared.m_blockStaminaModifier * 100f,
                false, "0.#", "%");
            AppendDelta(rows, "Dodge Stamina Modifier",
                candidate.m_shared.m_dodgeStaminaModifier * 100f,
                equipped.m_shared.m_dodgeStaminaModifier * 100f,
                false, "0.#", "%");
            AppendDelta(rows, "Run Stamina Modifier",
                candidate.m_shared.m_runStaminaModifier * 100f,
                equipped.m_shared.m_runStaminaModifier * 100f,
                false, "0.#", "%");
            AppendDelta(rows, "Knockback",
                candidate.m_shared.m_attackForce,
                equipped.m_shared.m_attackForce,
                true, "0.#");
            AppendDelta(rows, "Backstab",
                candidate.m_shared.m_backstabBonus,
                equipped.m_shared.m_backstabBonus,
                true, "0.#", "x");
            // Primary and secondary attacks get the same rows, told apart by the label prefix.
            AppendAttackRows(rows, candidate.m_shared.m_attack, equipped.m_shared.m_attack, string.Empty);
            AppendAttackRows(rows, candidate.m_shared.m_secondaryAttack, equipped.m_shared.m_secondaryAttack, "Secondary ");
            AppendResistanceRows(rows, candidate, equipped);

            // If no stat differs, no header is written, which lets BuildComparison drop this
            // target entirely.
            if (rows.Length == 0)
            {
                return string.Empty;
            }

            // Header layout: marker, a space, the equipped item's localized name, then the closing
            // tags for the marker's bold and color, followed by the rows.
            StringBuilder block = new StringBuilder();
            block.Append(ComparisonMarker);
            block.Append(" ");
            block.Append(GetLocalizedName(equipped));
            block.Append("</b></color>");
            block.Append(rows);

            return block.ToString();
        }

        /// <summary>
        /// Compares each damage type from GetDamage separately; types that are zero on both items
        /// are dropped by AppendDelta.
        /// </summary>
        private static void AppendDamageRows(
            StringBuilder rows,
            ItemDrop.ItemData candidate,
            int candidateQuality,
            int candidateWorldLevel,
            ItemDrop.ItemData equipped)
        {
            HitData.DamageTypes candidateDamage = candidate.GetDamage(candidateQuality, candidateWorldLevel);
            HitData.DamageTypes equippedDamage = equipped.GetDamage(equipped.m_quality, equipped.m_worldLevel);

            AppendDelta(rows, "Damage", candidateDamage.m_damage, equippedDamage.m_damage, true, "0.#");
            AppendDelta(rows, "Blunt", candidateDamage.m_blunt, equippedDamage.m_blunt, true, "0.#");
            AppendDelta(rows, "Slash", candidateDamage.m_slash, equippedDamage.m_slash, true, "0.#");
            AppendDelta(rows, "Pierce", candidateDamage.m_pierce, equippedDamage.m_pierce, true, "0.#");
            AppendDelta(rows, "Chop", candidateDamage.m_chop, equippedDamage.m_chop, true, "0.#");
            AppendDelta(rows, "Pickaxe", candidateDamage.m_pickaxe, equippedDamage.m_pickaxe, true, "0.#");
            AppendDelta(rows, "Fire", candidateDamage.m_fire, equippedDamage.m_fire, true, "0.#");
            AppendDelta(rows, "Frost", candidateDamage.m_frost, equippedDamage.m_frost, true, "0.#");
            AppendDelta(rows, "Lightning", candidateDamage.m_lightning, equippedDamage.m_lightning, true, "0.#");
            AppendDelta(rows, "Poison", candidateDamage.m_poison, equippedDamage.m_poison, true, "0.#");
            AppendDelta(rows, "Spirit", candidateDamage.m_spirit, equippedDamage.m_spirit, true, "0.#");
        }

        /// <summary>
        /// A missing Attack on one side counts as 0 for every row, so a weapon without a secondary
        /// attack still shows the other's costs as differences; if both are missing nothing is
        /// written.
        /// </summary>
        private static void AppendAttackRows(StringBuilder rows, Attack candidate, Attack equipped, string prefix)
        {
            if (candidate == null && equipped == null)
            {
                return;
            }

            AppendDelta(rows, prefix + "Stamina Use", candidate?.m_attackStamina ?? 0f, equipped?.m_attackStamina ?? 0f, false, "0.#");
            AppendDelta(rows, prefix + "Eitr Use", candidate?.m_attackEitr ?? 0f, equipped?.m_attackEitr ?? 0f, false, "0.#");
            AppendDelta(rows, prefix + "Health Use", candidate?.m_attackHealth ?? 0f, equipped?.m_attackHealth ?? 0f, false, "0.#");
            AppendDelta(rows, prefix + "Health Use %", (candidate?.m_attackHealthPercentage ?? 0f) * 100f, (equipped?.m_attackHealthPercentage ?? 0f) * 100f, false, "0.#", "%");
            AppendDelta(rows, prefix + "Reload Time", candidate?.m_reloadTime ?? 0f, equipped?.m_reloadTime ?? 0f, false, "0.##", "s");
            // Draw time only counts when the attack uses bow drawing; otherwise it is treated as 0
            // so non-bows add no row.
            AppendDelta(rows, prefix + "Draw Time", candidate != null && candidate.m_bowDraw ? candidate.m_drawDurationMin : 0f, equipped != null && equipped.m_bowDraw ? equipped.m_drawDurationMin : 0f, false, "0.##", "s");
        }

        private static void AppendResistanceRows(StringBuilder rows, ItemDrop.ItemData candidate, ItemDrop.ItemData equipped)
        {
            AppendResistance(rows, "Blunt Resist", candidate, equipped, HitData.DamageType.Blunt);
            AppendResistance(rows, "Slash Resist", candidate, equipped, HitData.DamageType.Slash);
            AppendResistance(rows, "Pierce Resist", candidate, equipped, HitData.DamageType.Pierce);
            AppendResistance(rows, "Fire Resist", candidate, equipped, HitData.DamageType.Fire);
            AppendResistance(rows, "Frost Resist", candidate, equipped, HitData.DamageType.Frost);
            AppendResistance(rows, "Lightning Resist", candidate, equipped, HitData.DamageType.Lightning);
            AppendResistance(rows, "Poison Resist", candidate, equipped, HitData.DamageType.Poison);
            AppendResistance(rows, "Spirit Resist", candidate, equipped, HitData.DamageType.Spirit);
        }

        /// <summary>
        /// Shows a resistance change as "equipped -&gt; candidate" instead of a number delta,
        /// colored by comparing ranks from GetModifierRank.
        /// </summary>
        private static void AppendResistance(
            StringBuilder rows,
            string label,
            ItemDrop.ItemData candidate,
            ItemDrop.ItemData equipped,
            HitData.DamageType type)
        {
            HitData.DamageModifier candidateModifier = GetDamageModifier(candidate, type);
            HitData.DamageModifier equippedModifier = GetDamageModifier(equipped, type);
            // No row when both items leave the damage type unmodified or both use the same
            // modifier.
            if (candidateModifier == HitData.DamageModifier.Normal && equippedModifier == HitData.DamageModifier.Normal)
            {
                return;
            }

            if (candidateModifier == equippedModifier)
            {
                return;
            }

            rows.Append("\n");
            rows.Append(label);
            rows.Append(": ");

            int candidateRank = GetModifierRank(candidateModifier);
            int equippedRank = GetModifierRank(equippedModifier);
            // Higher rank uses the improvement color from AppendDelta and lower rank the worse
            // color; equal ranks with different modifiers (Normal against Ignore, both rank 0)
            // fall back to the neutral color of the Alt hint.
            string color = candidateRank > equippedRank ? "#70FF70" : candidateRank < equippedRank ? "#FF7070" : "#B0B0B0";
            rows.Append("<color=" + color + ">");
            rows.Append(GetModifierName(equippedModifier));
            rows.Append(" -> ");
            rows.Append(GetModifierName(candidateModifier));
            rows.Append("</color>");
        }

        /// <summary>
        /// Finds the modifier an item applies to one damage type. When several entries match, the
        /// highest-ranked one wins; e.g. Weak (-2) and Resistant (2) both matching Fire gives
        /// Resistant. With no entries or no match it reports Normal.
        /// </summary>
        private static HitData.DamageModifier GetDamageModifier(ItemDrop.ItemData item, HitData.DamageType type)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_damageModifiers == null)
            {
                return HitData.DamageModifier.Normal;
            }

            bool found = false;
            HitData.DamageModifier best = HitData.DamageModifier.Normal;
            int bestRank = int.MinValue;
            foreach (HitData.DamageModPair pair in item.m_shared.m_damageModifiers)
            {
                // Treats m_type as a bit set: a pair applies only if it has every bit of the
                // requested type.
                if ((pair.m_type & type) != type)
                {
                    continue;
                }

                int rank = GetModifierRank(pair.m_modifier);
                // The found flag lets the first match be taken whatever its rank.
                if (!found || rank > bestRank)
                {
                    found = true;
                    best = pair.m_modifier;
                    bestRank = rank;
                }
            }

            return found ? best : HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// Orders modifiers from weakest (-3) to Immune (4) so two of them can be compared as
        /// better or worse.
        /// </summary>
        private static int GetModifierRank(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.VeryWeak:
                    return -3;
                case HitData.DamageModifier.Weak:
                    return -2;
                case HitData.DamageModifier.SlightlyWeak:
                    return -1;
                case HitData.DamageModifier.Normal:
                // Ignore ranks like Normal, and so does any value not listed, through the default
                // branch.
                case HitData.DamageModifier.Ignore:
                    return 0;
                case HitData.DamageModifier.SlightlyResistant:
                    return 1;
                case HitData.DamageModifier.Resistant:
                    return 2;
                case HitData.DamageModifier.VeryResistant:
                    return 3;
                case HitData.DamageModifier.Immune:
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Adds spaces to the multi-word enum names; all others use the enum's own name.
        /// </summary>
        private static string GetModifierName(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.SlightlyWeak:
                    return "Slightly Weak";
                case HitData.DamageModifier.VeryWeak:
                    return "Very Weak";
                case HitData.DamageModifier.SlightlyResistant:
                    return "Slightly Resistant";
                case HitData.DamageModifier.VeryResistant:
                    return "Very Resistant";
                default:
                    return modifier.ToString();
            }
        }

        /// <summary>
        /// Appends "label: value suffix (delta suffix)" with the delta colored as better or worse.
        /// E.g. Damage 52 against 48 with higherIsBetter gives "Damage: 52 (+4)" in the improvement
        /// color; with higherIsBetter false the same numbers get the worse color.
        /// </summary>
        private static void AppendDelta(
            StringBuilder rows,
            string label,
            float candidate,
            float equipped,
            bool higherIsBetter,
            string format,
            string suffix = "",
            bool showWhenBothZero = false)
        {
            // When showWhenBothZero is false, stats that are near zero on both items are skipped
            // before the delta is taken.
            if (!showWhenBothZero && Math.Abs(candidate) < Epsilon && Math.Abs(equipped) < Epsilon)
            {
                return;
            }

            float delta = candidate - equipped;
            if (Math.Abs(delta) < Epsilon)
            {
                return;
            }

            // A difference within Epsilon has already returned, so improved is decided only for
            // real changes.
            bool improved = higherIsBetter ? delta > 0f : delta < 0f;
            rows.Append("\n");
            rows.Append(label);
            rows.Append(": ");
            rows.Append(candidate.ToString(format));
            rows.Append(suffix);
            rows.Append(" ");
            rows.Append(improved ? "<color=#70FF70>(" : "<color=#FF7070>(");
            // Positive deltas get an explicit plus; negative ones already carry the minus sign
            // from ToString.
            if (delta > 0f)
            {
                rows.Append("+");
            }

            rows.Append(delta.ToString(format));
            rows.Append(suffix);
            rows.Append(")</color>");
        }

        /// <summary>
        /// Returns the item's weight as it would be at the given quality and world level without
        /// changing the item passed in.
        /// </summary>
        private static float GetPreviewWeight(ItemDrop.ItemData item, int quality, int worldLevel)
        {
            if (item == null)
            {
                return 0f;
            }

            // No copy is needed when the requested quality and world level already match the item.
            if (item.m_quality == quality && item.m_worldLevel == worldLevel)
            {
                return item.GetWeight(1);
            }

            if (MemberwiseCloneMethod == null)
            {
                throw new InvalidOperationException("Could not resolve MemberwiseClone.");
            }

            // A shallow copy is enough here: only the quality and world level fields are
            // overwritten on it, so the source item, which may be recipe data, keeps its values.
            // The exceptions below are turned into an empty tooltip by SafeBuildComparison.
            ItemDrop.ItemData clone = MemberwiseCloneMethod.Invoke(item, null) as ItemDrop.ItemData;
            if (clone == null)
            {
                throw new InvalidOperationException("Could not clone item data.");
            }

            clone.m_quality = quality;
            clone.m_worldLevel = worldLevel;
            return clone.GetWeight(1);
        }

        /// <summary>
        /// Picks the equipped items to compare against by the candidate's type. Armor types map to
        /// their fixed player slot. Trinket and Utility also look up slots through
        /// ExtraSlotsModule. Shields and ammo compare only if the equipped item really has that
        /// type. Types outside the switch yield an empty list.
        /// </summary>
        private static List<ItemDrop.ItemData> GetComparisonTargets(Player player, ItemDrop.ItemData candidate)
        {
            List<ItemDrop.ItemData> targets = new List<ItemDrop.ItemData>();
            switch (candidate.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    AddUnique(targets, player.m_helmetItem, candidate);
                    break;
                case ItemDrop.ItemData.ItemType.Chest:
                    AddUnique(targets, player.m_chestItem, candidate);
                    break;
                case ItemDrop.ItemData.ItemType.Legs:
                    AddUnique(targets, player.m_legItem, candidate);
                    break;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    AddUnique(targets, player.m_shoulderItem, candidate);
                    break;
                case ItemDrop.ItemData.ItemType.Trinket:
                    // Slot numbers are passed to ExtraSlotsModule.GetSpecialItem as they stand;
                    // only items flagged as equipped are kept.
                    AddSpecialIfEquipped(targets, player, 23, candidate);
                    break;
                // A utility candidate can match the normal utility slot plus several extra slots;
                // AddUnique removes an item found under more than one of them.
                case ItemDrop.ItemData.ItemType.Utility:
                    AddUnique(targets, player.m_utilityItem, candidate);
                    AddSpecialIfEquipped(targets, player, 22, candidate);
                    for (int i = 0; i < 4; i++)
                    {
                        AddSpecialIfEquipped(targets, player, 14 + i, candidate);
                    }
                    break;
                case ItemDrop.ItemData.ItemType.Shield:
                    // The left hand may hold something other than a shield, so it is checked
                    // before being used as a target.
                    if (IsType(player.m_leftItem, ItemDrop.ItemData.ItemType.Shield))
                    {
                        AddUnique(targets, player.m_leftItem, candidate);
                    }
                    break;
                case ItemDrop.ItemData.ItemType.Ammo:
                    if (IsType(player.m_ammoItem, ItemDrop.ItemData.ItemType.Ammo))
                    {
                        AddUnique(targets, player.m_ammoItem, candidate);
                    }
                    break;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Holding Alt compares against the left-hand item instead of the right-hand
                    // one; AddHandTarget then drops it unless the two types are comparable.
                    AddHandTarget(targets, candidate, IsAltHeld() ? player.m_leftItem : player.m_rightItem);
                    break;
            }

            return targets;
        }

        /// <summary>
        /// Adds the equipped hand item only if AreHandTypesComparable accepts the pair, so e.g. a
        /// one-handed candidate against an equipped two-handed weapon yields no target and no
        /// tooltip block.
        /// </summary>
        private static void AddHandTarget(List<ItemDrop.ItemData> targets, ItemDrop.ItemData candidate, ItemDrop.ItemData equipped)
        {
            if (equipped == null || equipped.m_shared == null)
            {
                return;
            }

            if (!AreHandTypesComparable(candidate.m_shared.m_itemType, equipped.m_shared.m_itemType))
            {
                return;
            }

            AddUnique(targets, equipped, candidate);
        }

        /// <summary>
        /// Either Alt key counts.
        /// </summary>
        private static bool IsAltHeld()
        {
            return ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
        }

        private static bool IsHandComparisonType(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Hand items compare only within their own type. TwoHandedWeapon and TwoHandedWeaponLeft
        /// are treated as one group, and any other candidate type is never comparable.
        /// </summary>
        private static bool AreHandTypesComparable(
            ItemDrop.ItemData.ItemType candidate,
            ItemDrop.ItemData.ItemType equipped)
        {
            switch (candidate)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return equipped == ItemDrop.ItemData.ItemType.OneHandedWeapon;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return equipped == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || equipped == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                case ItemDrop.ItemData.ItemType.Bow:
                    return equipped == ItemDrop.ItemData.ItemType.Bow;
                case ItemDrop.ItemData.ItemType.Tool:
                    return equipped == ItemDrop.ItemData.ItemType.Tool;
                case ItemDrop.ItemData.ItemType.Torch:
                    return equipped == ItemDrop.ItemData.ItemType.Torch;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gate for BuildComparison: hand types plus the armor, shield, trinket, ammo and utility
        /// types handled in GetComparisonTargets.
        /// </summary>
        private static bool IsComparableType(ItemDrop.ItemData.ItemType type)
        {
            return IsHandComparisonType(type)
                || type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder
                || type == ItemDrop.ItemData.ItemType.Trinket
                || type == ItemDrop.ItemData.ItemType.Ammo
                || type == ItemDrop.ItemData.ItemType.Utility;
        }

        private static bool IsType(ItemDrop.ItemData item, ItemDrop.ItemData.ItemType type)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == type;
        }

        /// <summary>
        /// Looks up an extra slot through ExtraSlotsModule and adds its item only while it is
        /// equipped.
        /// </summary>
        private static void AddSpecialIfEquipped(List<ItemDrop.ItemData> targets, Player player, int slot, ItemDrop.ItemData candidate)
        {
            ItemDrop.ItemData item = ExtraSlotsModule.GetSpecialItem(player, slot);
            if (item == null || !item.m_equipped)
            {
                return;
            }

            AddUnique(targets, item, candidate);
        }

        /// <summary>
        /// Uses reference equality: the candidate itself and items already in the list are not
        /// added again.
        /// </summary>
        private static void AddUnique(List<ItemDrop.ItemData> targets, ItemDrop.ItemData item, ItemDrop.ItemData candidate)
        {
            if (item == null || item == candidate)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] == item)
                {
                    return;
                }
            }

            targets.Add(item);
        }

        /// <summary>
        /// Falls back to the raw shared name when no Localization instance exists yet, and to
        /// "Unknown" when the item has no shared data.
        /// </summary>
        private static string GetLocalizedName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return "Unknown";
            }

            string name = item.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>
        /// Cuts the text at the first ComparisonMarker, removing any comparison appended earlier
        /// along with its leading line breaks; null comes back as an empty string.
        /// </summary>
        private static string StripComparison(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            // Ordinal search, so the marker matches exactly whatever the current culture is.
            int index = text.IndexOf(ComparisonMarker, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index);
        }

        /// <summary>
        /// Runs after the inventory grid builds an item tooltip; the parameters are bound by
        /// position, with __0 as the item and __1 as the tooltip.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        private static class InventoryGridTooltipPatch
        {
            /// <summary>
            /// The comparison is always made for the local player, at the hovered item's own
            /// quality and world level.
            /// </summary>
            private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData __0, UITooltip __1)
            {
                if (__instance == null || __0 == null || __1 == null || __0.m_shared == null)
                {
                    return;
                }

                string comparison = SafeBuildComparison(
                    Player.m_localPlayer,
                    __0,
                    __0.m_quality,
                    __0.m_worldLevel);

                if (string.IsNullOrEmpty(comparison))
                {
                    return;
                }

                // Replaces the text the original method set with the item's regular tooltip plus
                // the comparison; when the comparison is empty the tooltip is left exactly as the
                // game built it.
                __1.Set(
                    __0.m_shared.m_name,
                    __0.GetTooltip(-1) + comparison,
                    __instance.m_tooltipAnchor,
                    Vector2.zero);
            }
        }

        /// <summary>
        /// Targets the UpdateRecipe overload that takes a Player and a float, which rewrites the
        /// recipe description while a recipe is selected.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new Type[] { typeof(Player), typeof(float) })]
        private static class CraftingTooltipPatch
        {
            private static void Postfix(InventoryGui __instance, Player __0)
            {
                if (__instance == null || __instance.m_recipeDecription == null)
                {
                    return;
                }

                // Stripping comes first and runs even when no comparison follows, so repeated
                // calls never stack blocks and a stale comparison is removed when the selection no
                // longer qualifies.
                __instance.m_recipeDecription.text = StripComparison(__instance.m_recipeDecription.text);

                // Only the local player's equipment is compared.
                if (__0 == null || __0 != Player.m_localPlayer)
                {
                    return;
                }

                Recipe recipe = __instance.m_selectedRecipe.Recipe;
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null)
                {
                    return;
                }

                ItemDrop.ItemData existing = __instance.m_selectedRecipe.ItemData;
                // When the selection carries an existing item it is treated as an upgrade and
                // previewed one quality higher (e.g. quality 2 becomes 3); otherwise a new item at
                // quality 1 is assumed, always at the current Game.m_worldLevel.
                int quality = existing == null ? 1 : existing.m_quality + 1;
                string comparison = SafeBuildComparison(
                    __0,
                    recipe.m_item.m_itemData,
                    quality,
                    Game.m_worldLevel);

                if (!string.IsNullOrEmpty(comparison))
                {
                    __instance.m_recipeDecription.text += comparison;
                }
            }
        }
    }
}
