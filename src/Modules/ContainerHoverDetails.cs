/*
 * Postfix for a container's hover text. When the local player could open the container, it appends
 * a used/total slot count to the first line and inserts a sorted list of the contents with summed
 * amounts below it. Exceptions are swallowed, so a failure leaves the text as built so far instead
 * of breaking the hover.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EncounterQoL.Modules;

internal static class ContainerHoverDetails
{
    internal static void GetHoverTextPostfix(Container __instance, ref string __result)
    {
        if (__instance == null || string.IsNullOrEmpty(__result))
        {
            return;
        }

        try
        {
            // Contents are shown only when the guard-stone check passes (for containers that
            // require it) and the container's own access check accepts the local profile's player
            // ID.
            if (!CanRevealContents(__instance))
            {
                return;
            }

            var inventory = __instance.GetInventory();

            if (inventory == null)
            {
                return;
            }

            int usedSlots = inventory.NrOfItems();
            // Total slots is the grid size, so an 8×4 inventory reports 32; usedSlots is whatever
            // NrOfItems returns.
            int totalSlots = inventory.GetWidth() * inventory.GetHeight();

            AddCapacityToName(ref __result, usedSlots, totalSlots);

            var counts = new Dictionary<string, ContentLine>();
            var allItems = inventory.GetAllItems();

            if (allItems != null)
            {
                foreach (var item in allItems)
                {
                    if (item == null || item.m_shared == null ||
                        string.IsNullOrEmpty(item.m_shared.m_name) ||
                        item.m_stack <= 0)
                    {
                        continue;
                    }

                    var key = item.m_shared.m_name;

                    // Keyed by the unlocalized shared name, so stacks of one item in different
                    // slots merge; ContentLine is a class, so adding to line.Amount updates the
                    // entry held in the dictionary.
                    if (!counts.TryGetValue(key, out var line))
                    {
                        var displayName = Localization.instance != null
                            ? Localization.instance.Localize(key)
                            : key;

                        line = new ContentLine
                        {
                            Name = displayName,
                            Amount = 0
                        };

                        counts.Add(key, line);
                    }

                    line.Amount += item.m_stack;
                }
            }

            var sorted = new List<ContentLine>(counts.Values);

            // Sorted by the localized name, ignoring case, so the order matches what the player
            // reads.
            sorted.Sort((a, b) =>
                string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));

            string details = "";

            foreach (var line in sorted)
            {
                details += "\n" + line.Name + " x" + line.Amount;
            }

            // Runs after the capacity was inserted before the first line break, so the list lands
            // between the name line and the rest: "Chest\n[E] Open" with stacks of 10 and 5 wood
            // becomes "Chest (2/32)\nWood x15\n[E] Open".
            InsertBeforeInteraction(ref __result, details);
        }
        catch
        {
            // Keep native hover text usable if another mod changes internals unexpectedly.
        }
    }

    private static bool CanRevealContents(Container container)
    {
        if (container == null || Player.m_localPlayer == null || Game.instance == null)
        {
            return false;
        }

        if (container.m_checkGuardStone &&
            !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
        {
            return false;
        }

        var playerId = Game.instance.GetPlayerProfile().GetPlayerID();
        return container.CheckAccess(playerId);
    }

    private static void AddCapacityToName(
        ref string hoverText,
        int usedSlots,
        int totalSlots)
    {
        string capacity = " (" + usedSlots + "/" + totalSlots + ")";
        // With no line break, the capacity is simply appended at the end.
        int lineBreak = hoverText.IndexOf('\n');

        if (lineBreak < 0)
        {
            hoverText += capacity;
            return;
        }

        hoverText = hoverText.Insert(lineBreak, capacity);
    }

    private static void InsertBeforeInteraction(
        ref string hoverText,
        string details)
    {
        if (string.IsNullOrEmpty(details))
        {
            return;
        }

        int lineBreak = hoverText.IndexOf('\n');

        if (lineBreak < 0)
        {
            hoverText += details;
            return;
        }

        hoverText = hoverText.Insert(lineBreak, details);
    }
    private sealed class ContentLine
    {
        internal string Name;
        internal int Amount;
    }
}
