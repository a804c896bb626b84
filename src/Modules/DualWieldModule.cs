/*
 * Lets the local player hold two one-handed weapons of the same family (swords, axes, knives or
 * clubs) at once, with a dedicated skill for each family. Initialize registers four custom skills
 * through Jotunn and installs Harmony patches on equipping, hand visibility, animation state,
 * back-attachment, attacks and skill queries, but only if all four skills and every target method
 * are found. The equip-side patches share the static _equipmentOperationDepth counter, so the
 * module's own nested EquipItem, UnequipItem and SetupEquipment calls are not handled again by its
 * other prefixes. Attack.Start and OnAttackTrigger open a skill-routing window, counted in
 * _skillRoutingDepth, during which lookups and raises for the vanilla family are redirected to the
 * matching dual skill. Shutdown removes the patches and clears all static state.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class DualWieldModule : IQoLModule
    {
        /// <summary>
        /// Identifiers passed to Jotunn when registering the four dual skills; GetDualSkill pairs
        /// each resulting skill with one vanilla weapon family.
        /// </summary>
        private const string DualSwordsIdentifier = "EncounterQoL_DualSwords";
        private const string DualAxesIdentifier = "EncounterQoL_DualAxes";
        private const string DualKnivesIdentifier = "EncounterQoL_DualKnives";
        private const string DualClubsIdentifier = "EncounterQoL_DualClubs";
        /// <summary>
        /// Applied to the chosen weapon's base attack stamina in AttackStartPrefix; for example, a
        /// base cost of 10 becomes 11.
        /// </summary>
        private const float DualStaminaMultiplier = 1.1f;

        /// <summary>
        /// Reflected handles on private VisEquipment fields, read by the back-attach logic; if any
        /// lookup yields null, VisEquipmentAttachItemPrefix leaves attachment unchanged.
        /// </summary>
        private static readonly FieldInfo LeftBackItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
        private static readonly FieldInfo CurrentLeftBackItemHashField = AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash");
        private static readonly FieldInfo CurrentRightBackItemHashField = AccessTools.Field(typeof(VisEquipment), "m_currentRightBackItemHash");
        /// <summary>
        /// The vanilla and dual skill pair that is active while _skillRoutingDepth is above zero;
        /// when either is None, RemapSkillPrefix does nothing.
        /// </summary>
        private static Skills.SkillType _activeVanillaSkill;
        private static Skills.SkillType _activeDualSkill;
        /// <summary>
        /// Skill types returned by Jotunn at registration. Zero means unregistered: Initialize uses
        /// it as its failure test, and Shutdown restores it.
        /// </summary>
        private static Skills.SkillType _dualSwords;
        private static Skills.SkillType _dualAxes;
        private static Skills.SkillType _dualKnives;
        private static Skills.SkillType _dualClubs;

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Above zero while this module makes its own equipment changes, or while UnequipAllItems
        /// runs for the local player; it tells UnequipItemPrefix and SetupEquipmentPrefix to stand
        /// aside.
        /// </summary>
        private static int _equipmentOperationDepth;
        /// <summary>
        /// Nesting count of the open skill-routing windows opened at attack start and attack
        /// trigger.
        /// </summary>
        private static int _skillRoutingDepth;

        internal DualWieldModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Dual Wield";

        /// <summary>
        /// Expose the registered dual skill types to other code; each reads zero before Initialize
        /// succeeds or after Shutdown.
        /// </summary>
        internal static Skills.SkillType DualSwordsSkill => _dualSwords;

        internal static Skills.SkillType DualAxesSkill => _dualAxes;

        internal static Skills.SkillType DualKnivesSkill => _dualKnives;

        internal static Skills.SkillType DualClubsSkill => _dualClubs;

        public void Initialize()
        {
            // Registration happens before any patching, and a zero result from any of the four
            // aborts setup, so no patch can run against an unregistered skill.
            _dualSwords = RegisterSkill(DualSwordsIdentifier, "Dual Swords", "Increases effectiveness while dual wielding swords.");
            _dualAxes = RegisterSkill(DualAxesIdentifier, "Dual Axes", "Increases effectiveness while dual wielding axes.");
            _dualKnives = RegisterSkill(DualKnivesIdentifier, "Dual Knives", "Increases effectiveness while dual wielding knives.");
            _dualClubs = RegisterSkill(DualClubsIdentifier, "Dual Clubs", "Increases effectiveness while dual wielding clubs.");
            if (_dualSwords == 0 || _dualAxes == 0 || _dualKnives == 0 || _dualClubs == 0)
            {
                _log.LogError("Dual Wield failed to register one or more custom skills.");
                return;
            }

            // The game targets and this class's own handlers are both looked up by reflection, and
            // parameter types pin each lookup to one specific overload.
            MethodInfo equipItem = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            MethodInfo unequipItem = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            MethodInfo setupEquipment = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
            MethodInfo unequipAllItems = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipAllItems));
            MethodInfo showHandItems = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.ShowHandItems), new[] { typeof(bool), typeof(bool) });
            MethodInfo setupAnimationState = AccessTools.Method(typeof(Humanoid), "SetupAnimationState");
            MethodInfo visEquipmentAttach = AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.AttachItem), new[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) });
            MethodInfo equipPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(EquipItemPrefix));
            MethodInfo unequipPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(UnequipItemPrefix));
            MethodInfo setupPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(SetupEquipmentPrefix));
            MethodInfo unequipAllPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(UnequipAllItemsPrefix));
            MethodInfo unequipAllFinalizer = AccessTools.Method(typeof(DualWieldModule), nameof(UnequipAllItemsFinalizer));
            MethodInfo showHandItemsPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(ShowHandItemsPrefix));
            MethodInfo setupAnimationPostfix = AccessTools.Method(typeof(DualWieldModule), nameof(SetupAnimationStatePostfix));
            MethodInfo visEquipmentAttachPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(VisEquipmentAttachItemPrefix));
            MethodInfo attackStart = AccessTools.Method(typeof(Attack), nameof(Attack.Start));
            MethodInfo attackStartPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(AttackStartPrefix));
            MethodInfo attackStartFinalizer = AccessTools.Method(typeof(DualWieldModule), nameof(AttackStartFinalizer));
            MethodInfo attackTrigger = AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger));
            MethodInfo attackTriggerPrefix = AccessTools.Method(typeof(DualWieldModule), nameof(AttackTriggerPrefix));
            MethodInfo attackTriggerFinalizer = AccessTools.Method(typeof(DualWieldModule), nameof(AttackTriggerFinalizer));
            MethodInfo skillFactor = AccessTools.Method(typeof(Player), nameof(Player.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            MethodInfo randomFactor = AccessTools.Method(typeof(Player), nameof(Player.GetRandomSkillFactor), new[] { typeof(Skills.SkillType) });
            MethodInfo skillLevel = AccessTools.Method(typeof(Character), nameof(Character.GetSkillLevel), new[] { typeof(Skills.SkillType) });
            MethodInfo raiseSkill = AccessTools.Method(typeof(Player), nameof(Player.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) });
            MethodInfo remapSkill = AccessTools.Method(typeof(DualWieldModule), nameof(RemapSkillPrefix));

            // Patching is all or nothing: if any target or handler is missing, nothing is patched
            // and the module stays inactive.
            if (equipItem == null || unequipItem == null || setupEquipment == null || unequipAllItems == null || showHandItems == null || setupAnimationState == null || visEquipmentAttach == null || attackStart == null || attackTrigger == null || skillFactor == null || randomFactor == null || skillLevel == null || raiseSkill == null ||
                equipPrefix == null || unequipPrefix == null || setupPrefix == null || unequipAllPrefix == null || unequipAllFinalizer == null || showHandItemsPrefix == null || setupAnimationPostfix == null || visEquipmentAttachPrefix == null || attackStartPrefix == null || attackStartFinalizer == null || attackTriggerPrefix == null || attackTriggerFinalizer == null || remapSkill == null)
            {
                _log.LogError("Dual Wield could not locate required equipment methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.dualwield");
            _harmony.Patch(equipItem, prefix: new HarmonyMethod(equipPrefix));
            _harmony.Patch(unequipItem, prefix: new HarmonyMethod(unequipPrefix));
            _harmony.Patch(setupEquipment, prefix: new HarmonyMethod(setupPrefix));
            // Finalizers run even when the original method throws, so the counters opened by the
            // matching prefixes are closed on failure too.
            _harmony.Patch(unequipAllItems, prefix: new HarmonyMethod(unequipAllPrefix), finalizer: new HarmonyMethod(unequipAllFinalizer));
            _harmony.Patch(showHandItems, prefix: new HarmonyMethod(showHandItemsPrefix));
            _harmony.Patch(setupAnimationState, postfix: new HarmonyMethod(setupAnimationPostfix));
            _harmony.Patch(visEquipmentAttach, prefix: new HarmonyMethod(visEquipmentAttachPrefix));
            _harmony.Patch(attackStart, prefix: new HarmonyMethod(attackStartPrefix), finalizer: new HarmonyMethod(attackStartFinalizer));
            _harmony.Patch(attackTrigger, prefix: new HarmonyMethod(attackTriggerPrefix), finalizer: new HarmonyMethod(attackTriggerFinalizer));
            // One remap prefix goes on all four skill entry points; each takes the skill type as
            // its first argument, which the prefix rewrites through __0.
            _harmony.Patch(skillFactor, prefix: new HarmonyMethod(remapSkill));
            _harmony.Patch(randomFactor, prefix: new HarmonyMethod(remapSkill));
            _harmony.Patch(skillLevel, prefix: new HarmonyMethod(remapSkill));
            _harmony.Patch(raiseSkill, prefix: new HarmonyMethod(remapSkill));
            _log.LogInfo("Dual Wield equipment, animation, and skill routing initialized. Supported matching pairs: swords, axes, knives, and clubs.");
        }

        /// <summary>
        /// Unpatches only what this module's Harmony instance applied, then zeros every static so a
        /// later Initialize starts with empty counters and unregistered skills.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _equipmentOperationDepth = 0;
            _skillRoutingDepth = 0;
            _activeVanillaSkill = 0;
            _activeDualSkill = 0;
            _dualSwords = 0;
            _dualAxes = 0;
            _dualKnives = 0;
            _dualClubs = 0;
        }

        /// <summary>
        /// Redirects the equipping of a second weapon from the same family into the left hand. It
        /// acts only for the local player, when the right hand already holds a supported one-handed
        /// weapon with the same skill type and the player is on the ground and not attacking,
        /// dodging, swimming or dead. The item must also be in the inventory, not already equipped,
        /// not at zero durability and not locked behind an uninstalled DLC. In every other case it
        /// returns true, so the game's own EquipItem runs. Returning false with __result set to
        /// true skips the original and reports success.
        /// </summary>
        private static bool EquipItemPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer || item == null || !IsSupportedWeapon(item)) return true;
            ItemDrop.ItemData rightItem = player.m_rightItem;
            if (!IsSupportedWeapon(rightItem) || rightItem.m_shared.m_skillType != item.m_shared.m_skillType) return true;
            if (player.IsItemEquiped(item) || player.m_inventory == null || !player.m_inventory.ContainsItem(item) || player.InAttack() || player.InDodge() || player.IsDead() || player.IsSwimming() || !player.IsOnGround() || (item.m_shared.m_useDurability && item.m_durability <= 0f)) return true;
            if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)) return true;

            // The depth guard keeps the nested UnequipItem and SetupEquipment calls below from
            // being handled by UnequipItemPrefix and SetupEquipmentPrefix, which would otherwise
            // swap or move the weapons being placed.
            _equipmentOperationDepth++;
            try
            {
                // Whatever already sits in the left hand is unequipped first, using the caller's
                // effect setting.
                if (player.m_leftItem != null) player.UnequipItem(player.m_leftItem, triggerEquipEffects);
                player.m_leftItem = item;
                player.m_leftItem.m_equipped = true;
                // Both hidden hand items are cleared, so a later ShowHandItems cannot restore them
                // over the new pair.
                player.m_hiddenLeftItem = null;
                player.m_hiddenRightItem = null;
                player.SetupEquipment();
                if (triggerEquipEffects) player.TriggerEquipEffect(item);
                __result = true;
                return false;
            }
            finally
            {
                _equipmentOperationDepth--;
            }
        }

        /// <summary>
        /// When the right-hand item of a matching pair is being unequipped, swaps the two hands
        /// first, so the item being removed sits in the left slot and its partner sits in the
        /// right. Example: with sword A on the right and sword B on the left, unequipping A puts B
        /// on the right and A on the left before the original runs. This is skipped during this
        /// module's own equipment operations.
        /// </summary>
        private static void UnequipItemPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer || item == null || _equipmentOperationDepth > 0) return;
            if (player.m_rightItem != item || !AreMatchingWeapons(player.m_rightItem, player.m_leftItem)) return;
            ItemDrop.ItemData leftItem = player.m_rightItem;
            player.m_rightItem = player.m_leftItem;
            player.m_leftItem = leftItem;
        }

        /// <summary>
        /// Before the game sets up equipment for the local player, moves a supported weapon that
        /// sits alone in the left hand into the empty right hand. Setup therefore never sees such a
        /// weapon alone on the left, except during this module's own operations.
        /// </summary>
        private static void SetupEquipmentPrefix(Humanoid __instance)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer || _equipmentOperationDepth > 0 || player.m_rightItem != null)
            return;
            if (!IsSupportedWeapon(player.m_leftItem)) return;
            ItemDrop.ItemData weapon = player.m_leftItem;
            _equipmentOperationDepth++;
            try
            {
                player.m_leftItem = null;
                player.m_rightItem = weapon;
                weapon.m_equipped = true;
            }
            finally
            {
                _equipmentOperationDepth--;
            }
        }

        /// <summary>
        /// Brackets the game's UnequipAllItems with the depth guard, so any UnequipItem or
        /// SetupEquipment calls made inside it are left to the game. The finalizer decrements
        /// without going below zero and returns the exception unchanged.
        /// </summary>
        private static void UnequipAllItemsPrefix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
                _equipmentOperationDepth++;
        }

        private static Exception UnequipAllItemsFinalizer(Humanoid __instance, Exception __exception)
        {
            if (__instance == Player.m_localPlayer && _equipmentOperationDepth > 0)
                _equipmentOperationDepth--;
            return __exception;
        }

        /// <summary>
        /// Redirects back-attached weapons of a matching pair onto extra anchors. The pair is read
        /// from the current left and right back item hashes, and the left back instance shows
        /// whether one weapon of the pair is already attached. Swords and axes aimed at the melee
        /// back joint, and knives aimed at the tool joint, move to a second anchor only once that
        /// left instance exists. Clubs always go to a hip anchor: the Left-named one first, then
        /// the Right-named one once the left instance exists.
        /// </summary>
        private static void VisEquipmentAttachItemPrefix(VisEquipment __instance, ref Transform joint, bool backAttach)
        {
            if (__instance == null || !backAttach || joint == null || LeftBackItemInstanceField == null || CurrentLeftBackItemHashField == null || CurrentRightBackItemHashField == null)
                return;
            if (!TryGetCurrentMatchingBackWeaponFamily(__instance, out Skills.SkillType skillType))
                return;

            // After the cast, the expression uses Unity's overloaded != operator, so a destroyed
            // instance also counts as absent.
            bool hasLeftBackWeapon = LeftBackItemInstanceField.GetValue(__instance) as GameObject != null;
            if ((skillType == Skills.SkillType.Swords || skillType == Skills.SkillType.Axes) && hasLeftBackWeapon && __instance.m_backMelee != null && joint == __instance.m_backMelee)
            {
                Transform opposite = GetOrCreateSecondBackMeleeAnchor(__instance);
                if (opposite != null) joint = opposite;
                return;
            }

            if (skillType == Skills.SkillType.Clubs)
            {
                Transform clubHip = GetOrCreateClubHipAnchor(__instance, hasLeftBackWeapon);
                if (clubHip != null) joint = clubHip;
                return;
            }

            if (skillType == Skills.SkillType.Knives && hasLeftBackWeapon && __instance.m_backTool != null && joint == __instance.m_backTool)
            {
                Transform opposite = GetOrCreateSecondKnifeHipAnchor(__instance);
                if (opposite != null) joint = opposite;
            }
        }

        /// <summary>
        /// Reports the shared family only when both back hashes are set; a zero hash on either side
        /// means there is no pair.
        /// </summary>
        private static bool TryGetCurrentMatchingBackWeaponFamily(VisEquipment visEquipment, out Skills.SkillType family)
        {
            family = Skills.SkillType.None;
            if (visEquipment == null || CurrentLeftBackItemHashField == null || CurrentRightBackItemHashField == null) return false;
            int leftHash = (int)CurrentLeftBackItemHashField.GetValue(visEquipment);
            int rightHash = (int)CurrentRightBackItemHashField.GetValue(visEquipment);
            if (leftHash == 0 || rightHash == 0) return false;
            return TryGetMatchingBackWeaponSkill(leftHash, rightHash, out family);
        }

        /// <summary>
        /// Resolves each hash to its item prefab through ObjectDB and requires both to be
        /// one-handed weapons with the same supported skill type. Any missing prefab, component or
        /// data yields false with family set to None.
        /// </summary>
        private static bool TryGetMatchingBackWeaponSkill(int leftHash, int rightHash, out Skills.SkillType family)
        {
            family = Skills.SkillType.None;
            ObjectDB objectDB = ObjectDB.instance;
            if (objectDB == null) return false;
            GameObject leftPrefab = objectDB.GetItemPrefab(leftHash);
            GameObject rightPrefab = objectDB.GetItemPrefab(rightHash);
            if (leftPrefab == null || rightPrefab == null) return false;
            ItemDrop left = leftPrefab.GetComponent<ItemDrop>();
            ItemDrop right = rightPrefab.GetComponent<ItemDrop>();
            if (left == null || right == null || left.m_itemData == null || right.m_itemData == null || left.m_itemData.m_shared == null || right.m_itemData.m_shared == null)
                return false;
            ItemDrop.ItemData.SharedData leftShared = left.m_itemData.m_shared;
            ItemDrop.ItemData.SharedData rightShared = right.m_itemData.m_shared;
            if (leftShared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon || rightShared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon || leftShared.m_skillType != rightShared.m_skillType || !IsSupportedFamily(leftShared.m_skillType))
                return false;
            family = leftShared.m_skillType;
            return true;
        }

        /// <summary>
        /// Returns a named child of the melee back joint's parent. The child is created on first
        /// use with a fixed local pose and the primary joint's scale, and later calls find it by
        /// name instead of creating duplicates.
        /// </summary>
        private static Transform GetOrCreateSecondBackMeleeAnchor(VisEquipment visEquipment)
        {
            Transform primary = visEquipment.m_backMelee;
            if (primary == null || primary.parent == null) return null;
            Transform existing = primary.parent.Find("EncounterDualBackOneHanded_attach");
            if (existing != null) return existing;
            GameObject go = new GameObject("EncounterDualBackOneHanded_attach");
            Transform opposite = go.transform;
            opposite.SetParent(primary.parent, false);
            opposite.localPosition = new Vector3(-0.0028f, 0.0047f, -0.0022f);
            opposite.localRotation = Quaternion.Euler(117.401f, -91.143f, -85.99f);
            opposite.localScale = primary.localScale;
            return opposite;
        }

        /// <summary>
        /// Finds or creates a knife anchor mirrored from the tool back joint across the parent's
        /// up-forward plane. Example: with parent.right along x, an offset of (0.1, 0.2, 0) has
        /// side 0.1 and mirrors to (-0.1, 0.2, 0). The rotation is turned 180 degrees about
        /// parent.up.
        /// </summary>
        private static Transform GetOrCreateSecondKnifeHipAnchor(VisEquipment visEquipment)
        {
            if (visEquipment == null || visEquipment.m_backTool == null || visEquipment.m_backTool.parent == null) return null;
            Transform primary = visEquipment.m_backTool;
            Transform parent = primary.parent;
            Transform existing = parent.Find("EncounterDualKnifeHipOpposite");
            if (existing != null) return existing;
            GameObject go = new GameObject("EncounterDualKnifeHipOpposite");
            Transform opposite = go.transform;
            opposite.SetParent(parent, false);
            Vector3 offset = primary.position - parent.position;
            float side = Vector3.Dot(offset, parent.right);
            Vector3 mirrored = offset - (2f * side * parent.right);
            opposite.position = parent.position + mirrored;
            opposite.rotation = Quaternion.AngleAxis(180f, parent.up) * primary.rotation;
            opposite.localScale = primary.localScale;
            return opposite;
        }

        /// <summary>
        /// Builds one of two club hip anchors under the tool joint's parent, cached by name for
        /// each side. The rightSide anchor starts from the tool joint's own pose, and the other
        /// starts from its mirror, computed as in GetOrCreateSecondKnifeHipAnchor. Both are then
        /// shifted 0.07 along -parent.forward and 0.08 along parent.up, and tilted about
        /// parent.forward by +18 degrees for rightSide and -18 degrees otherwise.
        /// </summary>
        private static Transform GetOrCreateClubHipAnchor(VisEquipment visEquipment, bool rightSide)
        {
            if (visEquipment == null || visEquipment.m_backTool == null || visEquipment.m_backTool.parent == null) return null;
            Transform primary = visEquipment.m_backTool;
            Transform parent = primary.parent;
            string name = rightSide ? "EncounterDualClubHipRight" : "EncounterDualClubHipLeft";
            Transform existing = parent.Find(name);
            if (existing != null) return existing;
            GameObject go = new GameObject(name);
            Transform anchor = go.transform;
            anchor.SetParent(parent, false);
            Vector3 offset = primary.position - parent.position;
            float side = Vector3.Dot(offset, parent.right);
            Vector3 mirrored = offset - (2f * side * parent.right);
            if (rightSide)
            {
                anchor.position = primary.position;
                anchor.rotation = primary.rotation;
            }
            else
            {
                anchor.position = parent.position + mirrored;
                anchor.rotation = Quaternion.AngleAxis(180f, parent.up) * primary.rotation;
            }
            anchor.position += (-parent.forward * 0.07f) + (parent.up * 0.08f);
            anchor.rotation = Quaternion.AngleAxis(rightSide ? 18f : -18f, parent.forward) * anchor.rotation;
            anchor.localScale = primary.localScale;
            return anchor;
        }

        /// <summary>
        /// Runs after the game chooses the animation state and overrides it for a matching pair:
        /// knives get the Knives state, while swords, axes and clubs share DualAxes.
        /// </summary>
        private static void SetupAnimationStatePostfix(Humanoid __instance)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer || !AreMatchingWeapons(player.m_rightItem, player.m_leftItem)) return;
            Skills.SkillType skillType = player.m_rightItem.m_shared.m_skillType;
            if (skillType == Skills.SkillType.Knives)
                player.SetAnimationState(ItemDrop.ItemData.AnimationState.Knives);
            else if (skillType == Skills.SkillType.Swords || skillType == Skills.SkillType.Axes || skillType == Skills.SkillType.Clubs)
                player.SetAnimationState(ItemDrop.ItemData.AnimationState.DualAxes);
        }

        /// <summary>
        /// When both hands are restored (onlyRightHand is false) and the hidden items form a
        /// matching pair, puts both back directly and skips the original; otherwise the game's
        /// ShowHandItems runs unchanged.
        /// </summary>
        private static bool ShowHandItemsPrefix(Humanoid __instance, bool onlyRightHand, bool animation)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer || onlyRightHand) return true;
            ItemDrop.ItemData rightItem = player.m_hiddenRightItem;
            ItemDrop.ItemData leftItem = player.m_hiddenLeftItem;
            if (!AreMatchingWeapons(rightItem, leftItem)) return true;
            player.m_hiddenRightItem = null;
            player.m_hiddenLeftItem = null;
            player.m_rightItem = rightItem;
            player.m_leftItem = leftItem;
            rightItem.m_equipped = true;
            leftItem.m_equipped = true;
            // SetupEquipment runs under the depth guard, so SetupEquipmentPrefix does not touch
            // the freshly restored hands.
            _equipmentOperationDepth++;
            try { player.SetupEquipment(); }
            finally { _equipmentOperationDepth--; }
            // Only the right item's equip effect plays, at the right hand, and the equip_hip
            // trigger fires only when animation was requested and an animator exists.
            if (rightItem.m_shared.m_equipEffect != null)
                rightItem.m_shared.m_equipEffect.Create(player.m_visEquipment.m_rightHand.position, player.m_visEquipment.m_rightHand.rotation);
            if (animation && player.m_zanim != null)
                player.m_zanim.SetTrigger("equip_hip");
            return false;
        }

        /// <summary>
        /// Rewrites an attack by the local player holding a matching pair before the game starts
        /// it. It opens a skill-routing window, recorded in __state for the finalizer, swaps in the
        /// dual animation and sets the chain length. It then chooses which hand's weapon performs
        /// this swing and recomputes stamina from that weapon.
        /// </summary>
        private static void AttackStartPrefix(Attack __instance, Humanoid character, ref ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, out bool __state)
        {
            __state = false;
            if (!(character is Player player) || player != Player.m_localPlayer || __instance == null || !AreMatchingWeapons(player.m_rightItem, player.m_leftItem)) return;
            __state = BeginSkillRouting(player);
            Skills.SkillType skillType = player.m_rightItem.m_shared.m_skillType;
            string animationName = __instance.m_attackAnimation ?? string.Empty;
            // An animation name ending in _secondary marks a secondary attack; a null name is
            // treated as empty and counts as a primary attack.
            bool secondaryAttack = animationName.EndsWith("_secondary", System.StringComparison.Ordinal) || animationName == "axe_secondary" || animationName == "mace_secondary";
            bool knives = skillType == Skills.SkillType.Knives;
            __instance.m_attackAnimation = secondaryAttack ? (knives ? "dual_knives_secondary" : "dualaxes_secondary") : (knives ? "dual_knives" : "dualaxes");
            // Secondary attacks are single hits; primary chains have three swings for knives and
            // four for the other families.
            __instance.m_attackChainLevels = secondaryAttack ? 1 : (knives ? 3 : 4);
            ItemDrop.ItemData selectedItem = player.m_rightItem;
            // Alternation continues only when the previous attack used the same rewritten
            // animation. Its next chain level restarts at 0 if it reaches the chain length or if
            // more than 0.2 has passed since the last attack, and levels 1 and 3 use the left
            // weapon. Example: an axe chain of 4 runs right, left, right, left; a knife chain of 3
            // runs right, left, right.
            if (!secondaryAttack && previousAttack != null && previousAttack.m_attackAnimation == __instance.m_attackAnimation)
            {
                int nextChain = previousAttack.m_nextAttackChainLevel;
                if (nextChain >= __instance.m_attackChainLevels || timeSinceLastAttack > 0.2f)
                    nextChain = 0;
                if (nextChain == 1 || nextChain == 3)
                    selectedItem = player.m_leftItem;
            }
            // Replacing the by-ref weapon makes the original Start run with the chosen hand's
            // item.
            weapon = selectedItem;
            Attack selectedAttack = secondaryAttack ? selectedItem.m_shared.m_secondaryAttack : selectedItem.m_shared.m_attack;
            // Stamina comes from the chosen weapon's primary or secondary attack, multiplied by
            // 1.1; if that attack is null, the cost is left as it was.
            if (selectedAttack != null)
                __instance.m_attackStamina = selectedAttack.m_attackStamina * DualStaminaMultiplier;
        }

        /// <summary>
        /// Closes the routing window only if the prefix opened one, and returns the exception so
        /// any failure still propagates.
        /// </summary>
        private static Exception AttackStartFinalizer(bool __state, Exception __exception)
        {
            if (__state) EndSkillRouting();
            return __exception;
        }

        /// <summary>
        /// Opens a routing window around OnAttackTrigger when the attack's character is the local
        /// player and that player holds a matching pair; __state tells the finalizer whether to
        /// close it.
        /// </summary>
        private static void AttackTriggerPrefix(Attack __instance, out bool __state)
        {
            __state = false;
            Player player = Player.m_localPlayer;
            if (__instance == null || player == null || __instance.m_character != player || !AreMatchingWeapons(player.m_rightItem, player.m_leftItem)) return;
            __state = BeginSkillRouting(player);
        }

        private static Exception AttackTriggerFinalizer(bool __state, Exception __exception)
        {
            if (__state) EndSkillRouting();
            return __exception;
        }

        /// <summary>
        /// Opens or nests a routing window that maps the right hand's vanilla skill to its dual
        /// skill. A nested call must carry the same pair; otherwise it returns false and changes
        /// nothing, so the outer window keeps its mapping. A false result also means the caller's
        /// finalizer must not call EndSkillRouting.
        /// </summary>
        private static bool BeginSkillRouting(Player player)
        {
            if (player == null || !AreMatchingWeapons(player.m_rightItem, player.m_leftItem)) return false;
            Skills.SkillType vanillaSkill = player.m_rightItem.m_shared.m_skillType;
            Skills.SkillType dualSkill = GetDualSkill(vanillaSkill);
            if (dualSkill == Skills.SkillType.None) return false;
            if (_skillRoutingDepth > 0 && (_activeVanillaSkill != vanillaSkill || _activeDualSkill != dualSkill)) return false;
            if (_skillRoutingDepth == 0)
            {
                _activeVanillaSkill = vanillaSkill;
                _activeDualSkill = dualSkill;
            }
            _skillRoutingDepth++;
            return true;
        }

        /// <summary>
        /// Closes one routing level and clears the active pair when the last level closes; an
        /// unbalanced call resets everything to the inactive state instead of going negative.
        /// </summary>
        private static void EndSkillRouting()
        {
            if (_skillRoutingDepth <= 0) { _skillRoutingDepth = 0; _activeVanillaSkill = Skills.SkillType.None; _activeDualSkill = Skills.SkillType.None; return; }
            _skillRoutingDepth--;
            if (_skillRoutingDepth == 0) { _activeVanillaSkill = Skills.SkillType.None; _activeDualSkill = Skills.SkillType.None; }
        }

        /// <summary>
        /// Prefix on the game's skill factor, random skill factor, skill level and raise-skill
        /// methods. While a routing window is open, a request for the active vanilla skill is
        /// replaced by its dual skill; for example, Swords becomes the registered dual swords type.
        /// Other skills pass through unchanged.
        /// </summary>
        private static void RemapSkillPrefix(ref Skills.SkillType __0)
        {
            if (_skillRoutingDepth <= 0 || _activeVanillaSkill == Skills.SkillType.None || _activeDualSkill == Skills.SkillType.None || __0 != _activeVanillaSkill) return;
            __0 = _activeDualSkill;
        }

        internal static bool IsSupportedFamily(Skills.SkillType skillType)
        {
            return skillType == Skills.SkillType.Swords || skillType == Skills.SkillType.Axes || skillType == Skills.SkillType.Knives || skillType == Skills.SkillType.Clubs;
        }

        /// <summary>
        /// Supported means a non-null one-handed weapon whose skill type is one of the four
        /// families.
        /// </summary>
        internal static bool IsSupportedWeapon(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && IsSupportedFamily(item.m_shared.m_skillType);
        }

        /// <summary>
        /// Arguments come right first, then left; both must be supported and share a skill type, so
        /// mixed families never pair.
        /// </summary>
        internal static bool AreMatchingWeapons(ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            if (!IsSupportedWeapon(right) || !IsSupportedWeapon(left)) return false;
            return right.m_shared.m_skillType == left.m_shared.m_skillType;
        }

        /// <summary>
        /// For the four families, returns the stored registered type, which is zero before
        /// Initialize registers it or after Shutdown; any other skill yields None.
        /// </summary>
        internal static Skills.SkillType GetDualSkill(Skills.SkillType vanillaSkill)
        {
            if (vanillaSkill == Skills.SkillType.Swords) return _dualSwords;
            if (vanillaSkill == Skills.SkillType.Axes) return _dualAxes;
            if (vanillaSkill == Skills.SkillType.Knives) return _dualKnives;
            if (vanillaSkill == Skills.SkillType.Clubs) return _dualClubs;
            return Skills.SkillType.None;
        }

        /// <summary>
        /// Combines the pairing check with the lookup, returning false when the hands do not match
        /// or the lookup yields None.
        /// </summary>
        internal static bool TryGetDualSkill(ItemDrop.ItemData right, ItemDrop.ItemData left, out Skills.SkillType dualSkill)
        {
            dualSkill = Skills.SkillType.None;
            if (!AreMatchingWeapons(right, left)) return false;
            dualSkill = GetDualSkill(right.m_shared.m_skillType);
            return dualSkill != Skills.SkillType.None;
        }

        /// <summary>
        /// Registers one skill with Jotunn's SkillManager, using an increase step of 1, and returns
        /// the type it assigns; Initialize treats a zero result as failure.
        /// </summary>
        private static Skills.SkillType RegisterSkill(string identifier, string name, string description)
        {
            SkillConfig config = new SkillConfig
            {
                Identifier = identifier,
                Name = name,
                Description = description,
                IncreaseStep = 1f
            };
            return SkillManager.Instance.AddSkill(config);
        }
    }
}
