/*
 * Lets the local player press G while hovering a piece in the build menu, hammer in hand, to pull
 * the materials for one placement out of nearby chests. Initialize finds the hovered-button field
 * and its Piece getter by reflection, then adds a postfix to BuildUi.Update. That postfix reads
 * the hovered piece and passes it to the registered instance. TryQuickPull totals the piece's
 * requirements, fills each shortfall from containers that NearbyContainerRegistry returns within
 * 30 m, then recounts and shows what is still missing on the center HUD. The reflection handles,
 * the instance and the last-handled frame are static state shared with the patch and cleared by
 * Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class HammerQuickPullModule : IQoLModule
    {
        /// <summary>
        /// Radius in metres passed to NearbyContainerRegistry.GetNearby; the config description and
        /// the log text also say 30 m, so all three must change together.
        /// </summary>
        private const float PullRange = 30f;

        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;

        private HarmonyLib.Harmony _harmony;
        private ConfigEntry<bool> _enabled;
        /// <summary>
        /// Gives the static Harmony postfix a way to reach the config-bound instance; Initialize
        /// sets it, and Shutdown clears it only while it still points at this module.
        /// </summary>
        private static HammerQuickPullModule _instance;
        private static FieldInfo _buildUiHoveredButtonField;
        private static MethodInfo _buildUiGetPieceMethod;
        /// <summary>
        /// Time.frameCount of the last press that was acted on, so a piece is handled at most once
        /// per frame; -1 matches no frame.
        /// </summary>
        private static int _lastHandledFrame = -1;

        internal HammerQuickPullModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name => "Hammer Quick Pull";

        public void Initialize()
        {
            _enabled = _config.BindConfig(
                Name,
                "Enabled",
                true,
                "Press G while hovering a known Hammer build piece to pull the missing materials for one placement from usable chests within 30 m.");

            // Set before the reflection checks, so a failed lookup below leaves the instance
            // registered but with no patch installed, and the postfix never runs.
            _instance = this;
            // The hovered button's type is not named in code; its Piece getter is looked up on the
            // field's declared type.
            _buildUiHoveredButtonField = AccessTools.Field(typeof(BuildUi), "m_currentHoveredPieceButton");
            var hoveredType = _buildUiHoveredButtonField?.FieldType;
            _buildUiGetPieceMethod = hoveredType == null
                ? null
                : AccessTools.Method(hoveredType, "get_Piece", Type.EmptyTypes);

            var updateMethod = AccessTools.Method(typeof(BuildUi), "Update", Type.EmptyTypes);
            var patch = AccessTools.Method(typeof(HammerQuickPullModule), nameof(BuildUiUpdatePostfix));
            // If any lookup fails, nothing is patched and the module stays inert instead of
            // failing inside BuildUi.Update every frame.
            if (_buildUiHoveredButtonField == null || _buildUiGetPieceMethod == null || updateMethod == null || patch == null)
            {
                _log.LogError("Hammer Quick Pull could not locate the modern Valheim BuildUi hover/input methods.");
                return;
            }

            _harmony = new HarmonyLib.Harmony("com.taltavia.encounterqol.hammerquickpull");
            _harmony.Patch(updateMethod, postfix: new HarmonyLib.HarmonyMethod(patch));
            _log.LogInfo("Hammer Quick Pull initialized. Press G over a Hammer build piece to pull one placement's materials from 30 m.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }

            _buildUiHoveredButtonField = null;
            _buildUiGetPieceMethod = null;
            _lastHandledFrame = -1;
        }

        private static void BuildUiUpdatePostfix(BuildUi __instance)
        {
            var module = _instance;
            // Cheapest checks come first: without a G press this frame, the reflection below is
            // never touched.
            if (module == null || __instance == null || !ZInput.GetKeyDown(KeyCode.G))
            {
                return;
            }

            var hoveredButton = _buildUiHoveredButtonField?.GetValue(__instance);
            if (hoveredButton == null)
            {
                return;
            }

            // The `as Piece` cast turns a getter result of any other type into null, which is
            // handled like no hover.
            var piece = _buildUiGetPieceMethod?.Invoke(hoveredButton, null) as Piece;
            if (piece == null)
            {
                return;
            }

            module.TryQuickPull(piece);
        }

        private void TryQuickPull(Piece piece)
        {
            // _enabled is null if Initialize never ran; the config value is read on every press,
            // so toggling it takes effect at once.
            if (_enabled == null || !_enabled.Value || piece == null)
            {
                return;
            }

            if (_lastHandledFrame == Time.frameCount)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || !IsHammerEquipped(player))
            {
                return;
            }

            var playerInventory = player.GetInventory();
            if (playerInventory == null)
            {
                return;
            }

            // Requirement totals for one placement, merged per item name and kept in the order the
            // piece lists them.
            var needs = BuildMaterialNeeds(piece);
            if (needs.Count == 0)
            {
                // Marked handled even when nothing is needed, so the message appears only once per
                // frame.
                _lastHandledFrame = Time.frameCount;
                ShowMessage("No materials required.");
                return;
            }

            // Recorded before pulling, so a second call in the same frame returns early instead of
            // pulling twice.
            _lastHandledFrame = Time.frameCount;
            var containers = NearbyContainerRegistry.GetNearby(player.transform.position, PullRange);

            for (var i = 0; i < needs.Count; i++)
            {
                var need = needs[i];
                // The shortfall is measured against what the player already carries: needing 10
                // while holding 4 gives missing 6; holding 12 gives max(0, -2) = 0 and the item is
                // skipped.
                var current = playerInventory.CountItems(need.Name);
                var missing = Mathf.Max(0, need.Required - current);
                if (missing <= 0)
                {
                    continue;
                }

                // With no containers in range nothing is pulled, and the recount below reports
                // every shortfall.
                if (containers != null && containers.Count > 0)
                {
                    PullMaterial(playerInventory, containers, need.Name, missing);
                }
            }

            // Counts are taken again after all pulls, since a full inventory, refused ownership or
            // too little stock can leave shortfalls.
            var remaining = new List<string>();
            for (var i = 0; i < needs.Count; i++)
            {
                var need = needs[i];
                var current = playerInventory.CountItems(need.Name);
                var missing = Mathf.Max(0, need.Required - current);
                if (missing > 0)
                {
                    remaining.Add(LocalizedName(need.Name) + " x" + missing);
                }
            }

            if (remaining.Count == 0)
            {
                ShowMessage("All materials gathered.");
                return;
            }

            ShowMessage("Missing: " + string.Join(", ", remaining.ToArray()));
        }

        private static List<MaterialNeed> BuildMaterialNeeds(Piece piece)
        {
            var needs = new List<MaterialNeed>();
            if (piece == null || piece.m_resources == null)
            {
                return needs;
            }

            // Ordinal keys merge requirements that share an item name; the list keeps first-seen
            // order for the message.
            var byName = new Dictionary<string, MaterialNeed>(StringComparer.Ordinal);
            for (var i = 0; i < piece.m_resources.Length; i++)
            {
                var requirement = piece.m_resources[i];
                if (requirement == null || requirement.m_resItem == null || requirement.m_resItem.m_itemData == null || requirement.m_resItem.m_itemData.m_shared == null)
                {
                    continue;
                }

                // GetAmount(1) gives the amount for quality level 1, which is used here as the
                // cost of one placement.
                var amount = requirement.GetAmount(1);
                if (amount <= 0)
                {
                    continue;
                }

                var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (byName.TryGetValue(name, out var existing))
                {
                    // MaterialNeed is a class, so this updates the same object already in the
                    // list: entries of 2 and 3 for one item become one need of 5.
                    existing.Required += amount;
                }
                else
                {
                    var need = new MaterialNeed { Name = name, Required = amount };
                    byName.Add(name, need);
                    needs.Add(need);
                }
            }

            return needs;
        }

        private static void PullMaterial(Inventory playerInventory, List<Container> containers, string name, int amount)
        {
            // Containers are walked in the order the registry returned them, and the walk stops as
            // soon as the amount is met.
            var remainingToPull = amount;
            for (var ci = 0; ci < containers.Count && remainingToPull > 0; ci++)
            {
                var container = containers[ci];
                if (container == null)
                {
                    continue;
                }

                var containerInventory = container.GetInventory();
                if (containerInventory == null)
                {
                    continue;
                }

                // The item list is copied first because AddItem and RemoveItem below change the
                // container's inventory while it is being walked.
                var slots = new List<ItemDrop.ItemData>(containerInventory.GetAllItems());
                var ownershipAttempted = false;
                var ownershipSucceeded = false;

                for (var si = 0; si < slots.Count && remainingToPull > 0; si++)
                {
                    var slot = slots[si];
                    if (slot == null || slot.m_shared == null || slot.m_stack <= 0 || slot.m_shared.m_name != name)
                    {
                        continue;
                    }

                    // Ownership is requested once per container, and only when that container
                    // holds a matching stack, so chests without the item are never claimed.
                    if (!ownershipAttempted)
                    {
                        ownershipAttempted = true;
                        ownershipSucceeded = NearbyContainerRegistry.TryTakeOwnership(container);
                    }

                    if (!ownershipSucceeded)
                    {
                        // Without ownership the whole container is abandoned, and the outer loop
                        // moves on to the next one.
                        break;
                    }

                    // Example: with 6 still needed and a stack of 4, wanted is 4; the next
                    // matching stack supplies the other 2.
                    var wanted = Mathf.Min(remainingToPull, slot.m_stack);
                    var addable = GetMaximumAddable(playerInventory, slot, wanted);
                    if (addable <= 0)
                    {
                        continue;
                    }

                    // A clone carrying the addable count is offered to the player, so the chest's
                    // own item object is not moved; the chest is debited separately below.
                    var moveCopy = slot.Clone();
                    moveCopy.m_stack = addable;

                    // Success is judged by the counts before and after, not only by AddItem's
                    // return value, since the amount actually added can differ from the request.
                    var playerBefore = playerInventory.CountItems(name);
                    var accepted = playerInventory.AddItem(moveCopy);
                    if (!accepted)
                    {
                        continue;
                    }

                    var playerAfter = playerInventory.CountItems(name);
                    var actuallyAdded = Mathf.Max(0, playerAfter - playerBefore);
                    if (actuallyAdded <= 0)
                    {
                        continue;
                    }

                    var chestBefore = containerInventory.CountItems(name);
                    // RemoveItem works by name, so it can draw from any matching stack in the
                    // chest, not just this slot; the recount captures what really left.
                    containerInventory.RemoveItem(name, actuallyAdded);
                    var chestAfter = containerInventory.CountItems(name);
                    var actuallyRemoved = Mathf.Max(0, chestBefore - chestAfter);

                    // Never allow the player to gain more than the chest reports removing.
                    if (actuallyRemoved < actuallyAdded)
                    {
                        // Example: the player gained 4 but the chest count dropped by only 3, so
                        // duplicate is 1; that 1 is taken back from the player, leaving a net
                        // transfer of 3.
                        var duplicate = actuallyAdded - actuallyRemoved;
                        playerInventory.RemoveItem(name, duplicate);
                        actuallyAdded = actuallyRemoved;
                    }

                    remainingToPull -= actuallyAdded;
                }
            }
        }

        /// <summary>
        /// Returns the largest count of item, up to wanted, that CanAddItem accepts, or 0 when
        /// nothing fits.
        /// </summary>
        private static int GetMaximumAddable(Inventory inventory, ItemDrop.ItemData item, int wanted)
        {
            if (inventory == null || item == null || wanted <= 0)
            {
                return 0;
            }

            if (inventory.CanAddItem(item, wanted))
            {
                return wanted;
            }

            // Binary search over 1..wanted-1, since wanted itself already failed; it relies on
            // smaller counts fitting whenever a larger one does. Example: wanted 20 with room for
            // 7 tests 10 (no), 5 (yes), 7 (yes), 8 (no) and returns 7.
            var low = 1;
            var high = wanted - 1;
            var best = 0;
            while (low <= high)
            {
                var middle = low + ((high - low) / 2);
                if (inventory.CanAddItem(item, middle))
                {
                    best = middle;
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return best;
        }

        private static bool IsHammerEquipped(Player player)
        {
            if (player == null || player.m_rightItem == null || player.m_rightItem.m_shared == null)
            {
                return false;
            }

            // Compares the shared item name token of the right-hand item, so any item carrying
            // that token counts as the hammer.
            return player.m_rightItem.m_shared.m_name == "$item_hammer";
        }

        private static string LocalizedName(string name)
        {
            if (string.IsNullOrEmpty(name) || Localization.instance == null)
            {
                // Without a localization instance, the raw token is shown unchanged.
                return name ?? string.Empty;
            }

            return Localization.instance.Localize(name);
        }

        private static void ShowMessage(string message)
        {
            if (MessageHud.instance == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            // Shows a center-screen message; the arguments after the text are passed straight
            // through to MessageHud.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }

        /// <summary>
        /// A mutable reference type, so BuildMaterialNeeds can add to Required through its
        /// dictionary while the list holds the same object.
        /// </summary>
        private sealed class MaterialNeed
        {
            internal string Name;
            internal int Required;
        }
    }
}
