/*
 * Stands in for Inventory item queries, extending counts, lookups and removals on the local
 * player's inventory to containers within the configured range. Each public method consults the
 * given inventory first. Only when that inventory is the local player's does it go on to the
 * containers from GetNearby, which also runs quality normalization on them. Per-inventory access
 * goes through the Usable helpers; these defer to FavoriteItemsModule except for the local
 * inventory when favorite build resources are allowed. Removals from a container happen only after
 * TryTakeOwnership succeeds for it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal static class NearbyInventoryBridge
    {
        /// <summary>
        /// True only for the local player's own inventory, so lookups on any other inventory never
        /// reach nearby containers.
        /// </summary>
        private static bool ShouldExtend(Inventory inventory)
        {
            if (inventory == null)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            return player != null && inventory == player.GetInventory();
        }

        /// <summary>
        /// Container inventories always fail ShouldExtend and so always take the
        /// FavoriteItemsModule count; only the local inventory with favorite build resources
        /// allowed uses the plain vanilla count.
        /// </summary>
        private static int CountUsableItems(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            if (ShouldExtend(inventory) && FavoriteItemsModule.AllowFavoriteBuildResources)
            {
                return inventory.CountItems(name, quality, matchWorldLevel);
            }

            return FavoriteItemsModule.CountAvailableItems(inventory, name, quality, matchWorldLevel);
        }

        private static bool HaveUsableItem(Inventory inventory, string name, bool matchWorldLevel)
        {
            if (ShouldExtend(inventory) && FavoriteItemsModule.AllowFavoriteBuildResources)
            {
                return inventory.HaveItem(name, matchWorldLevel);
            }

            return FavoriteItemsModule.HaveAvailableItem(inventory, name, matchWorldLevel);
        }

        private static ItemDrop.ItemData GetUsableItem(Inventory inventory, string name, int quality, bool isPrefabName)
        {
            if (ShouldExtend(inventory) && FavoriteItemsModule.AllowFavoriteBuildResources)
            {
                return inventory.GetItem(name, quality, isPrefabName);
            }

            return FavoriteItemsModule.GetAvailableItem(inventory, name, quality, isPrefabName);
        }

        /// <summary>
        /// Removes through FavoriteItemsModule first. For the local inventory with favorite build
        /// resources allowed, any shortfall is then taken with vanilla RemoveItem and measured by
        /// the change in count. Example: amount 10, 6 removed by the first step and 5 counted
        /// before; 4 are removed, after is 1, so 6 + 4 = 10 is returned.
        /// </summary>
        private static int RemoveUsableItems(Inventory inventory, string name, int amount, int quality, bool matchWorldLevel)
        {
            if (inventory == null || amount <= 0)
            {
                return 0;
            }

            int removed = FavoriteItemsModule.RemoveAvailableItems(inventory, name, amount, quality, matchWorldLevel);
            int remaining = amount - removed;

            if (remaining <= 0 || !ShouldExtend(inventory) || !FavoriteItemsModule.AllowFavoriteBuildResources)
            {
                return removed;
            }

            int before = inventory.CountItems(name, quality, matchWorldLevel);
            int takeAll = Mathf.Min(remaining, before);
            if (takeAll <= 0)
            {
                return removed;
            }

            inventory.RemoveItem(name, takeAll, quality, matchWorldLevel);
            int after = inventory.CountItems(name, quality, matchWorldLevel);
            // The amount is measured rather than assumed, and clamped at 0 so a count that rose
            // cannot lower the total.
            removed += Mathf.Max(0, before - after);
            return removed;
        }

        /// <summary>
        /// Returns an empty list when there is no local player or Range is not yet bound.
        /// Normalization runs on every query, before callers count by quality.
        /// </summary>
        private static List<Container> GetNearby()
        {
            Player player = Player.m_localPlayer;
            if (player == null || NearbyContainersModule.Range == null)
            {
                return new List<Container>();
            }

            List<Container> nearby = NearbyContainerRegistry.GetNearby(
                player.transform.position,
                NearbyContainersModule.Range.Value);
            MaterialQualityNormalizationModule.NormalizeAccessibleContainers(nearby);
            return nearby;
        }

        /// <summary>
        /// Example: 5 matching items locally and 12 in one nearby chest give 17. For any inventory
        /// other than the local player's, only its own count is returned.
        /// </summary>
        public static int CountItems(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            int total = CountUsableItems(inventory, name, quality, matchWorldLevel);
            if (!ShouldExtend(inventory))
            {
                return total;
            }

            foreach (Container container in GetNearby())
            {
                Inventory other = container.GetInventory();
                if (other != null)
                {
                    total += CountUsableItems(other, name, quality, matchWorldLevel);
                }
            }

            return total;
        }

        /// <summary>
        /// Short-circuits: the inventory itself first, then the first nearby container holding the
        /// item.
        /// </summary>
        public static bool HaveItem(Inventory inventory, string name, bool matchWorldLevel)
        {
            if (HaveUsableItem(inventory, name, matchWorldLevel))
            {
                return true;
            }

            if (!ShouldExtend(inventory))
            {
                return false;
            }

            foreach (Container container in GetNearby())
            {
                Inventory other = container.GetInventory();
                if (other != null && HaveUsableItem(other, name, matchWorldLevel))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The returned item belongs to whichever inventory held it, which may be a nearby
        /// container rather than the inventory passed in.
        /// </summary>
        public static ItemDrop.ItemData GetItem(Inventory inventory, string name, int quality, bool isPrefabName)
        {
            ItemDrop.ItemData local = GetUsableItem(inventory, name, quality, isPrefabName);
            if (local != null || !ShouldExtend(inventory))
            {
                return local;
            }

            foreach (Container container in GetNearby())
            {
                Inventory other = container.GetInventory();
                if (other != null)
                {
                    local = GetUsableItem(other, name, quality, isPrefabName);
                    if (local != null)
                    {
                        return local;
                    }
                }
            }

            return null;
        }
/// <summary>
/// Takes up to amount items, local stacks first and then nearby containers in GetNearby order, and
/// returns how many were actually removed. requested falls only by the amounts really removed.
/// </summary>
internal static int TakeItems(
    Inventory inventory,
    string name,
    int amount,
    int itemQuality,
    bool worldLevelBased)
{
    if (inventory == null || string.IsNullOrEmpty(name) || amount <= 0)
    {
        return 0;
    }

    int requested = amount;
    int removed = 0;

    // Local stacks are consumed first and need no container ownership.
    int localAvailable = CountUsableItems(inventory, name, itemQuality, worldLevelBased);
    int localTake = UnityEngine.Mathf.Min(requested, localAvailable);

    if (localTake > 0)
    {
        int removedLocal = RemoveUsableItems(
            inventory,
            name,
            localTake,
            itemQuality,
            worldLevelBased);

        removed += removedLocal;
        requested -= removedLocal;
    }

    if (requested <= 0 || !ShouldExtend(inventory))
    {
        return removed;
    }

    foreach (Container container in GetNearby())
    {
        if (requested <= 0)
        {
            break;
        }

        Inventory other = container.GetInventory();
        if (other == null)
        {
            continue;
        }

        int available = FavoriteItemsModule.CountAvailableItems(
            other,
            name,
            itemQuality,
            worldLevelBased);

        if (available <= 0)
        {
            continue;
        }

        // A container whose ownership cannot be taken is skipped, and the next container is tried.
        if (!NearbyContainerRegistry.TryTakeOwnership(container))
        {
            continue;
        }

        int take = UnityEngine.Mathf.Min(requested, available);
        int removedRemote = RemoveUsableItems(
            other,
            name,
            take,
            itemQuality,
            worldLevelBased);

        removed += removedRemote;
        requested -= removedRemote;
    }

    return removed;
}

        /// <summary>
        /// removed holds the amount still outstanding, not the amount taken. Example: 10 needed, 4
        /// held locally, containers holding 3 and 5; 4 come from the inventory, 3 from the first
        /// container and 3 from the second. Any remainder after all containers is only logged.
        /// </summary>
        public static void RemoveItem(Inventory inventory, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            if (amount <= 0)
            {
                return;
            }

            // Non-local inventories are handled entirely by RemoveUsableItems, with no containers
            // involved.
            if (!ShouldExtend(inventory))
            {
                RemoveUsableItems(inventory, name, amount, itemQuality, worldLevelBased);
                return;
            }

            int removed = amount;
            int localAvailable = CountUsableItems(inventory, name, itemQuality, worldLevelBased);
            int localTake = Mathf.Min(removed, localAvailable);
            if (localTake > 0)
            {
                int removedLocal = RemoveUsableItems(inventory, name, localTake, itemQuality, worldLevelBased);
                removed -= removedLocal;
            }

            if (removed <= 0)
            {
                return;
            }

            foreach (Container container in GetNearby())
            {
                if (removed <= 0)
                {
                    break;
                }

                Inventory other = container.GetInventory();
                if (other == null)
                {
                    continue;
                }

                int available = FavoriteItemsModule.CountAvailableItems(other, name, itemQuality, worldLevelBased);
                if (available <= 0 || !NearbyContainerRegistry.TryTakeOwnership(container))
                {
                    continue;
                }

                int take = Mathf.Min(removed, available);
                int removedRemote = RemoveUsableItems(other, name, take, itemQuality, worldLevelBased);
                removed -= removedRemote;
            }

            if (removed > 0 && Plugin.Log != null)
            {
                Plugin.Log.LogWarning("Nearby Containers could not satisfy " + removed + "x " + name + " after material consumption began.");
            }
        }
    }
}
