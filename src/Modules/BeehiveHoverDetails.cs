/*
 * Extends a beehive's hover text with honey status and timing, as a Harmony postfix that edits the
 * already-built string through ref. It reads the hive's stored production seconds and last-update
 * timestamp from its networked object, adds the time passed since then, and turns that total into
 * honey banked but not yet credited. From there it reports either the blocking condition, via
 * AppendBlockedProgress, or the time to the next honey and to a full hive, formatted by
 * HoverDetailsModule.FormatRemainingTime. Any exception is swallowed so the base text is kept.
 */
using System;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    internal static class BeehiveHoverDetails
    {
        internal static void GetHoverTextPostfix(Beehive __instance, ref string __result)
        {
            // Bail out before any work when there is no base text to extend or the hive's network
            // view is not live, because every later step reads its ZDO.
            if (__instance == null || string.IsNullOrEmpty(__result) || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            try
            {
                // Details are appended only when the private-area access check passes at the
                // hive's position; otherwise the unmodified text is shown.
                if (!PrivateArea.CheckAccess(__instance.transform.position))
                {
                    return;
                }

                int honeyLevel = __instance.GetHoneyLevel();
                // Clamped so a negative maximum shows as 0, and the check below then stops before
                // the timing math.
                int honeyCapacity = Math.Max(0, __instance.m_maxHoney);
                __result += $"\nHoney: {honeyLevel}/{honeyCapacity}";

                if (honeyCapacity <= 0)
                {
                    return;
                }

                if (honeyLevel >= honeyCapacity)
                {
                    __result += "\nFull";
                    return;
                }

                bool validBiome = __instance.CheckBiome();
                bool hasFreeSpace = __instance.HaveFreeSpace();

                ZDO zdo = __instance.m_nview.GetZDO();
                // A zero or negative production interval would divide by zero in the banking step,
                // so the timing lines are skipped.
                if (zdo == null || ZNet.instance == null || __instance.m_secPerUnit <= 0f)
                {
                    return;
                }

                DateTime currentTime = ZNet.instance.GetTime();
                // When no timestamp is stored, the current tick count is the default, so elapsed
                // time comes out as zero rather than counting from tick zero.
                long lastTimeTicks = zdo.GetLong(ZDOVars.s_lastTime, currentTime.Ticks);
                double elapsedSeconds = 0d;
                if (lastTimeTicks > 0L)
                {
                    // The DateTime constructor throws on tick values outside its range; a damaged
                    // stamp then counts as no elapsed time.
                    try
                    {
                        DateTime lastTime = new DateTime(lastTimeTicks);
                        elapsedSeconds = Math.Max(0d, (currentTime - lastTime).TotalSeconds);
                    }
                    catch
                    {
                        elapsedSeconds = 0d;
                    }
                }

                double storedProduct = zdo.GetFloat(ZDOVars.s_product, 0f);

                // Progress is the seconds already stored on the ZDO plus the seconds since its
                // last update. Example: 500 stored + 1000 elapsed with 600 per unit gives 1500, so
                // 2 honey are banked.
                double effectiveProgress = Math.Max(0d, storedProduct + elapsedSeconds);
                double secondsPerUnit = __instance.m_secPerUnit;
                int honeyNeeded = honeyCapacity - honeyLevel;
                int bankedHoney = 0;

                if (effectiveProgress > secondsPerUnit)
                {
                    bankedHoney = (int)(effectiveProgress / secondsPerUnit);
                    // Capped at the honey still needed, so the catch-up count never predicts past
                    // capacity.
                    bankedHoney = Math.Max(0, Math.Min(honeyNeeded, bankedHoney));
                }

                if (!validBiome)
                {
                    __result += "\nBlocked: Wrong biome";
                    AppendBlockedProgress(ref __result, effectiveProgress, secondsPerUnit, honeyNeeded, bankedHoney);
                    return;
                }

                if (!hasFreeSpace)
                {
                    __result += "\nBlocked: Needs more open space";
                    AppendBlockedProgress(ref __result, effectiveProgress, secondsPerUnit, honeyNeeded, bankedHoney);
                    return;
                }

                // With anything banked, the next honey is reported as ready; otherwise the wait is
                // the rest of one interval, e.g. 600 - 450 = 150 seconds.
                double nextHoneySeconds = bankedHoney > 0
                    ? 0d
                    : Math.Max(0d, secondsPerUnit - effectiveProgress);

                if (nextHoneySeconds <= 0d)
                {
                    __result += "\nNext honey: Ready now";
                }
                else
                {
                    __result += $"\nNext honey: {HoverDetailsModule.FormatRemainingTime(nextHoneySeconds)}";
                }

                if (honeyNeeded <= 0)
                {
                    return;
                }

                if (bankedHoney >= honeyNeeded)
                {
                    __result += "\nFull: Ready now";
                    return;
                }

                if (bankedHoney > 0)
                {
                    // Only the honey not yet banked is timed at full intervals: needing 5 with 2
                    // banked at 600 seconds each gives 1800 seconds.
                    double afterCatchUp = (honeyNeeded - bankedHoney) * secondsPerUnit;
                    __result += $"\nFull after catch-up: {HoverDetailsModule.FormatRemainingTime(afterCatchUp)}";
                    return;
                }

                // The first honey takes the partial wait and each further one a full interval: 150
                // + 4 * 600 = 2550 seconds when 5 are needed.
                double timeUntilFull = nextHoneySeconds + (Math.Max(0, honeyNeeded - 1) * secondsPerUnit);
                __result += $"\nFull in: {HoverDetailsModule.FormatRemainingTime(timeUntilFull)}";
            }
            catch
            {
                // Hover details are informational only. Never let an exception
                // interrupt Valheim's hover text rendering.
            }
        }

        /// <summary>
        /// Reports what has built up while the hive is blocked; the caller has already written the
        /// blocking reason. Every path that passes the guard ends with the accumulation line.
        /// </summary>
        private static void AppendBlockedProgress(ref string result, double effectiveProgress, double secondsPerHoney, int honeyNeeded, int bankedHoney)
        {
            if (secondsPerHoney <= 0d || honeyNeeded <= 0)
            {
                return;
            }

            if (bankedHoney >= honeyNeeded)
            {
                result += "\nFull when conditions are valid";
            }
            else if (bankedHoney == 1)
            {
                result += "\n1 honey ready when conditions are valid";
            }
            else if (bankedHoney > 1)
            {
                result += $"\n{bankedHoney} honey ready when conditions are valid";
            }
            else
            {
                // Uses the same partial-interval wait as the unblocked branch, under a banked
                // label.
                double nextBankedHoneySeconds = Math.Max(0d, secondsPerHoney - effectiveProgress);
                result += $"\nNext honey banked in: {HoverDetailsModule.FormatRemainingTime(nextBankedHoneySeconds)}";
            }

            result += "\nTime continues accumulating";
        }
    }
}
