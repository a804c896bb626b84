/*
 * Appends a "Next sap" line to a sap collector's hover text, estimating how long until the next
 * unit is produced. Nothing is added when the collector is full, has no root, has a non-positive
 * seconds-per-unit value or has no ZDO. Progress is the stored product value plus the seconds
 * since the ZDO's last-time stamp, and it is compared against seconds-per-unit. Any exception is
 * swallowed, so the original hover text is kept.
 */
using System;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal static class SapCollectorHoverDetails
    {
        internal static void GetHoverTextPostfix(SapCollector __instance, ref string __result)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            try
            {
                // Once the stored level reaches the maximum, no countdown is shown.
                if (__instance.GetLevel() >= __instance.m_maxLevel)
                {
                    return;
                }

                ResourceRoot root = __instance.m_root;
                if (root == null)
                {
                    return;
                }

                // When the root reports it cannot drain one unit, a waiting message replaces the
                // countdown.
                if (!root.CanDrain(1f))
                {
                    __result += "\nNext sap: Waiting for root energy";
                    return;
                }

                float raw = __instance.m_secPerUnit;
                if (raw <= 0f)
                {
                    return;
                }

                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // Stored progress is clamped to non-negative and combined with the time elapsed
                // since the last stamp to estimate current progress.
                double product = Math.Max(0.0, zdo.GetFloat(ZDOVars.s_product));
                product += GetPendingTime(__instance);

                // The comparison is strict, so progress exactly equal to the cost falls through
                // and shows "0s".
                if (product > raw)
                {
                    __result += "\nNext sap: Ready now";
                    return;
                }

                // Example: raw 60 and product 45.2 give 14.8, which FormatTime shows as "15s".
                double remaining = Math.Max(0.0, raw - product);
                __result += "\nNext sap: " + FormatTime(remaining);
            }
            catch
            {
            }
        }

        private static double GetPendingTime(SapCollector collector)
        {
            if (ZNet.instance == null || collector == null || collector.m_nview == null || !collector.m_nview.IsValid())
            {
                return 0.0;
            }

            ZDO zdo = collector.m_nview.GetZDO();
            if (zdo == null)
            {
                return 0.0;
            }

            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(ZDOVars.s_lastTime, now);
            // A missing stamp defaults to now and yields zero, and non-positive or future stamps
            // also give zero instead of negative time.
            if (last <= 0L || last > now)
            {
                return 0.0;
            }

            try
            {
                DateTime currentTime = new DateTime(now);
                DateTime lastTime = new DateTime(last);
                return Math.Max(0.0, (currentTime - lastTime).TotalSeconds);
            }
            catch
            {
                return 0.0;
            }
        }

        private static string FormatTime(double seconds)
        {
            seconds = Math.Max(0.0, seconds);
            // Seconds are rounded up, so a fraction still shows as a full second. For example,
            // 125.3 becomes 126 and shows as "2m 6s", while 42 shows as "42s".
            int totalSeconds = (int)Math.Ceiling(seconds);
            int minutes = totalSeconds / 60;
            int remainingSeconds = totalSeconds % 60;

            return minutes <= 0
                ? remainingSeconds + "s"
                : minutes + "m " + remainingSeconds + "s";
        }
    }
}
