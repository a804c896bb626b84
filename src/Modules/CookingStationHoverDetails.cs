/*
 * Postfix for a cooking station's hover text. It appends a slot count, a pause reason when cooking
 * has stopped, and one line per occupied slot with the cooked result and the time until ready or
 * until burnt. Stored cook times are topped up with the seconds elapsed since the station's saved
 * start time, but only when IsActivelyCooking says the station is running, so a paused station
 * shows only its stored progress. Item names are resolved from prefab names through the object
 * database and localization, falling back to the raw prefab name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EncounterQoL.Modules;

internal static class CookingStationHoverDetails
{
    internal static void HoverTextPostfix(CookingStation __instance, ref string __result)
    {
        // A station without a valid network view has no slot data to read, so the text is left
        // untouched.
        if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() ||
            __instance.m_slots == null)
        {
            return;
        }

        try
        {
            int capacity = __instance.m_slots.Length;
            int occupied = 0;
            var details = new List<string>();
            bool isActive = IsActivelyCooking(__instance, out string? pausedReason);
            double pendingCookingTime = isActive ? GetPendingCookingTime(__instance) : 0.0;
            bool knowsProgress = false;

            for (int slot = 0; slot < capacity; slot++)
            {
                __instance.GetSlot(slot, out string itemName,
                    out float submittedCookTime, out CookingStation.Status status, out bool _);

                if (string.IsNullOrEmpty(itemName))
                {
                    continue;
                }

                occupied++;
                string name = GetLocalizedItemName(itemName);

                // Burnt slots need no timing; slots whose item has no conversion are listed by
                // name only.
                if (status == CookingStation.Status.Burnt)
                {
                    details.Add(name + " — Burnt");
                    continue;
                }

                var conversion = __instance.GetItemConversion(itemName);

                if (conversion == null)
                {
                    details.Add(name);
                    continue;
                }

                // Set only for slots that are not burnt and have a conversion, so the paused line
                // appears only when some shown timing depends on it.
                knowsProgress = true;
                double displayedCookTime = Math.Max(0.0, submittedCookTime + pendingCookingTime);

                if (status == CookingStation.Status.Done)
                {
                    if (!__instance.m_canOvercookItems)
                    {
                        details.Add(name + " — Ready");
                    }
                    else
                    {
                        // Overcooking is treated as burning at twice the cook time: with a
                        // 30-second cook time and 45 seconds counted, untilBurnt is 15 and the
                        // line reads "Burns in: 15s".
                        double untilBurnt = conversion.m_cookTime * 2.0 - displayedCookTime;
                        details.Add(name + " — " + (untilBurnt > 0.0
                            ? "Burns in: " + FormatTime(untilBurnt)
                            : "Burns now"));
                    }

                    continue;
                }

                string resultName = conversion.m_to != null
                    ? GetLocalizedItemName(conversion.m_to.gameObject.name)
                    : string.Empty;

                double remaining = conversion.m_cookTime - displayedCookTime;
                string line = name;

                // The arrow and result name are added only when the result name differs from the
                // input name, ignoring case.
                if (!string.IsNullOrEmpty(resultName) &&
                    !string.Equals(name, resultName, StringComparison.OrdinalIgnoreCase))
                {
                    line += " → " + resultName;
                }

                line += " — " + (remaining > 0.0
                    ? "Ready in: " + FormatTime(remaining)
                    : "Ready now");
                details.Add(line);
            }

            __result += "\nSlots: " + occupied + "/" + capacity;

            if (!isActive && knowsProgress && !string.IsNullOrEmpty(pausedReason))
            {
                __result += "\nPaused: " + pausedReason;
            }

            for (int index = 0; index < details.Count; index++)
            {
                __result += "\n" + details[index];
            }
        }
        catch
        {
            // Preserve vanilla hover text if another mod changes internals unexpectedly.
        }
    }

    /// <summary>
    /// When a fire is required, only a lit fire counts. Otherwise a fuelled station is active when
    /// it has fuel and either burns fuel while empty or holds an uncooked item. A station that
    /// needs neither fire nor fuel is reported inactive with no reason, so it gets no paused line
    /// and no added time.
    /// </summary>
    private static bool IsActivelyCooking(CookingStation station, out string? pausedReason)
    {
        pausedReason = null;

        if (station.m_requireFire)
        {
            if (station.IsFireLit())
            {
                return true;
            }

            pausedReason = "No fire";
            return false;
        }

        if (station.m_useFuel)
        {
            if (station.GetFuel() <= 0f)
            {
                pausedReason = "No fuel";
                return false;
            }

            if (station.m_useFueldWhileEmpty || station.HaveUncookedItem())
            {
                return true;
            }
        }

        return false;
    }

    private static double GetPendingCookingTime(CookingStation station)
    {
        if (ZNet.instance == null || station.m_nview == null || !station.m_nview.IsValid())
        {
            return 0.0;
        }

        ZDO zdo = station.m_nview.GetZDO();

        if (zdo == null)
        {
            return 0.0;
        }

        // The start time is read as DateTime ticks and defaults to now, so a missing value gives
        // zero elapsed; a start time that is not positive or lies in the future also gives zero.
        long now = ZNet.instance.GetTime().Ticks;
        long startTime = zdo.GetLong(ZDOVars.s_startTime, now);

        if (startTime <= 0 || startTime > now)
        {
            return 0.0;
        }

        try
        {
            // Example: a start time 12.5 seconds before now returns 12.5.
            return Math.Max(0.0, new DateTime(now).Subtract(new DateTime(startTime)).TotalSeconds);
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Looks the prefab up in the object database and localizes its shared name key; each missing
    /// piece along the way falls back to the prefab name itself.
    /// </summary>
    private static string GetLocalizedItemName(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return string.Empty;
        }

        if (ObjectDB.instance == null)
        {
            return prefabName;
        }

        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);

        if (prefab == null)
        {
            return prefabName;
        }

        var itemDrop = prefab.GetComponent<ItemDrop>();

        if (itemDrop == null)
        {
            return prefabName;
        }

        var itemData = itemDrop.m_itemData;
        var shared = itemData != null ? itemData.m_shared : null;
        string? localizationKey = shared != null ? shared.m_name : null;

        if (string.IsNullOrEmpty(localizationKey))
        {
            return prefabName;
        }

        return Localization.instance != null
            ? Localization.instance.Localize(localizationKey)
            : localizationKey!;
    }

    private static string FormatTime(double seconds)
    {
        seconds = Math.Max(0.0, seconds);

        // Use ceiling so a piece with a second or more remaining never displays
        // a zero-second countdown merely because some milliseconds remain.
        int wholeSeconds = (int)Math.Ceiling(seconds);
        // Example: 61.2 seconds rounds up to 62, giving "1m 2s"; 0.3 seconds gives "1s".
        int minutes = wholeSeconds / 60;
        int remainingSeconds = wholeSeconds % 60;

        return minutes > 0
            ? minutes + "m " + remainingSeconds + "s"
            : remainingSeconds + "s";
    }
}
