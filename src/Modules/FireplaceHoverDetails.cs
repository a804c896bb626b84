/*
 * Appends the remaining burn time and, when the fire is not burning, a pause reason to a
 * fireplace's hover text. The postfix reads stored fuel from the fireplace's ZDO and converts it
 * to seconds with m_secPerFuel. While the fire burns, it subtracts the time since the ZDO's
 * last-time stamp, which GetPendingBurnTime supplies. GetPauseReason checks blocked, submerged,
 * wet and off in that order and returns the first match. Infinite-fuel fireplaces and invalid
 * network views add nothing, and an exception keeps whatever text was already appended.
 */
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Shows the remaining burn time of Fireplaces and, when not burning, the reason it is paused.
    /// </summary>
    internal static class FireplaceHoverDetails
    {
        internal static void GetHoverTextPostfix(Fireplace __instance, ref string __result)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_infiniteFuel)
            {
                return;
            }

            try
            {
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // Zero or negative stored fuel ends with an out-of-fuel line and no burn time.
                float storedFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                if (storedFuel <= 0f)
                {
                    __result += "\nOut of fuel";
                    return;
                }

                // Guards the multiplication below, since zero seconds per fuel gives no meaningful
                // time.
                if (__instance.m_secPerFuel <= 0f)
                {
                    return;
                }

                // While burning, subtract the time elapsed since the last stored fuel update.
                bool burning = __instance.IsBurning();
                // Example: 3.5 fuel at 5000 seconds per fuel gives 17500 seconds before pending
                // burn is subtracted, which is shown as 4h 52m.
                double remainingSeconds = storedFuel * __instance.m_secPerFuel;
                if (burning)
                {
                    remainingSeconds -= GetPendingBurnTime(__instance, zdo);
                }

                // Pending time larger than the stored amount would make the result negative, so it
                // is clamped at zero.
                remainingSeconds = System.Math.Max(0d, remainingSeconds);
                __result += "\nBurn time: " + FormatTime(remainingSeconds);

                if (!burning)
                {
                    string pauseReason = GetPauseReason(__instance, zdo);
                    if (!string.IsNullOrEmpty(pauseReason))
                    {
                        __result += "\nPaused: " + pauseReason;
                    }
                }
            }
            catch
            {
                // Never let the hover display break the base game.
            }
        }

        /// <summary>
        /// Returns the seconds between the ZDO's last-time stamp and the current network time, both
        /// in DateTime ticks. The result is 0 in each of these cases: no ZNet, a missing stamp (the
        /// default of now gives 0), a zero stamp, or a stamp in the future.
        /// </summary>
        private static double GetPendingBurnTime(Fireplace fireplace, ZDO zdo)
        {
            if (ZNet.instance == null)
            {
                return 0d;
            }

            long now = ZNet.instance.GetTime().Ticks;
            long lastTime = zdo.GetLong(ZDOVars.s_lastTime, now);
            if (lastTime <= 0L || lastTime > now)
            {
                return 0d;
            }

            // The DateTime constructor throws for ticks outside its range, and such values count
            // as no elapsed time.
            try
            {
                System.DateTime currentTime = new System.DateTime(now);
                System.DateTime previousTime = new System.DateTime(lastTime);
                double elapsed = (currentTime - previousTime).TotalSeconds;
                return System.Math.Max(0d, elapsed);
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Order matters: a blocked fire reports smoke or obstruction even if it is also wet or
        /// submerged. The state default of 1 counts a missing value as on, which falls through to
        /// the generic reason.
        /// </summary>
        private static string GetPauseReason(Fireplace fireplace, ZDO zdo)
        {
            if (fireplace.m_blocked)
            {
                return fireplace.m_smokeSpawner != null && fireplace.m_smokeSpawner.IsBlocked() ? "Smoke blocked" : "Obstructed";
            }

            if (IsSubmerged(fireplace))
            {
                return "Submerged";
            }

            if (fireplace.m_wet)
            {
                return "Wet";
            }

            if (zdo.GetInt(ZDOVars.s_state, 1) != 1)
            {
                return "Off";
            }

            return "Not burning";
        }

        private static bool IsSubmerged(Fireplace fireplace)
        {
            if (!fireplace.m_checkWaterLevel)
            {
                return false;
            }

            // Uses the enabled object's position when there is one, otherwise the fireplace root.
            // The previous water volume is copied into a local, so the ref argument can only
            // reassign the local.
            Vector3 position = fireplace.m_enabledObject != null ? fireplace.m_enabledObject.transform.position : fireplace.transform.position;
            WaterVolume waterVolume = fireplace.m_previousWaterVolume;
            return Floating.IsUnderWater(position, ref waterVolume);
        }

        /// <summary>
        /// Rounds up to whole seconds, then shows the two largest units. For example, 3661.2
        /// becomes 3662 and shows as 1h 1m, while 59.1 becomes 60 and shows as 1m 0s.
        /// </summary>
        private static string FormatTime(double seconds)
        {
            seconds = System.Math.Max(0d, seconds);
            int rounded = (int)System.Math.Ceiling(seconds);
            int hours = rounded / 3600;
            int minutes = (rounded % 3600) / 60;
            int secs = rounded % 60;

            if (hours > 0)
            {
                return hours + "h " + minutes + "m";
            }

            if (minutes > 0)
            {
                return minutes + "m " + secs + "s";
            }

            return secs + "s";
        }
    }
}
