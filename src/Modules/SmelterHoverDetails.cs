/*
 * Adds extra smelter status lines below the hover text the game has already produced, never
 * replacing it. Three entry points with postfix-style signatures, one per hover target, call
 * AppendStatus with flags that include or omit the input, fuel and ready lines. AppendStatus reads
 * the queue, fuel, bake timer and any windmill output and derives remaining times and extra fuel
 * needed. It collects the lines in a StringBuilder and appends them after a newline. Any exception
 * while building them leaves the original text untouched.
 */
using System.Text;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Displays worker-only smelter progress without replacing Valheim's hover text.
    /// </summary>
    internal static class SmelterHoverDetails
    {
        /// <summary>
        /// Add-ore hover: shows fuel and ready output but not the input count.
        /// </summary>
        internal static void OnHoverAddOrePostfix(Smelter __instance, ref string __result)
        {
            AppendStatus(__instance, ref __result, includeInput: false, includeFuel: true, includeReady: true);
        }

        /// <summary>
        /// Add-fuel hover: shows input and ready output but not the fuel count.
        /// </summary>
        internal static void OnHoverAddFuelPostfix(Smelter __instance, ref string __result)
        {
            AppendStatus(__instance, ref __result, includeInput: true, includeFuel: false, includeReady: true);
        }

        /// <summary>
        /// Empty-ore hover: shows input and fuel but not the ready count.
        /// </summary>
        internal static void OnHoverEmptyOrePostfix(Smelter __instance, ref string __result)
        {
            AppendStatus(__instance, ref __result, includeInput: true, includeFuel: true, includeReady: false);
        }

        private static void AppendStatus(Smelter smelter, ref string result,
            bool includeInput, bool includeFuel, bool includeReady)
        {
            // Nothing is added when there is no base text to extend or the smelter's network view
            // is missing or invalid.
            if (smelter == null || string.IsNullOrEmpty(result) ||
                smelter.m_nview == null || !smelter.m_nview.IsValid())
                return;

            try
            {
                var queueSize = smelter.GetQueueSize();
                var processedQueueSize = smelter.GetProcessedQueueSize();
                var fuel = smelter.GetFuel();
                var status = new StringBuilder();

                if (includeInput && smelter.m_maxOre > 0)
                    AppendLine(status, "Input: " + queueSize + "/" + smelter.m_maxOre);

                if (includeFuel && smelter.m_maxFuel > 0)
                {
                    // Fuel is a float, so it is rounded up and negative values are clamped to
                    // zero. For example, 2.3 is shown as 3.
                    int displayedFuel = Mathf.CeilToInt(Mathf.Max(0f, fuel));
                    AppendLine(status, "Fuel: " + displayedFuel + "/" + smelter.m_maxFuel);
                }

                if (queueSize > 0)
                {
                    // When no conversion matches the queued token, the raw token is shown as the
                    // source and no product name is given.
                    string sourceToken = smelter.GetQueuedOre();
                    Smelter.ItemConversion conversion = string.IsNullOrEmpty(sourceToken)
                        ? null : smelter.GetItemConversion(sourceToken);
                    string sourceName = conversion != null
                        ? GetItemName(conversion.m_from) : sourceToken;
                    string productName = conversion != null
                        ? GetItemName(conversion.m_to) : string.Empty;
                    if (!string.IsNullOrEmpty(sourceName) && !string.IsNullOrEmpty(productName))
                        AppendLine(status, "Processing: " + sourceName + " → " + productName);
                    else if (!string.IsNullOrEmpty(sourceName))
                        AppendLine(status, "Processing: " + sourceName);
                }

                if (smelter.m_windmill != null)
                {
                    // Wind output is clamped to 0–1 and shown as a percentage, so 0.456 becomes
                    // 46%.
                    int windPercent = Mathf.RoundToInt(
                        Mathf.Clamp01(smelter.m_windmill.GetPowerOutput()) * 100f);
                    AppendLine(status, "Wind power: " + windPercent + "%");
                }

                if (includeReady && processedQueueSize > 0)
                    AppendLine(status, "Ready: " + processedQueueSize);

                float productionSeconds = 0f;
                float fullQueueSeconds = 0f;
                // productionSeconds is the time left on the item now baking, and each further
                // queued item adds a full cycle. For example, with 30 s per product, a bake timer
                // of 10 and 3 queued items, the next output is 20 s away and all output is 20 +
                // 2×30 = 80 s away.
                if (queueSize > 0 && smelter.m_secPerProduct > 0f)
                {
                    productionSeconds = Mathf.Max(
                        0f, smelter.m_secPerProduct - smelter.GetBakeTimer());
                    fullQueueSeconds = productionSeconds +
                        Mathf.Max(0, queueSize - 1) * smelter.m_secPerProduct;
                }

                // A pause reason takes precedence, and no times are shown while paused.
                string pauseReason = GetPauseReason(smelter, queueSize, fuel);
                if (!string.IsNullOrEmpty(pauseReason))
                    AppendLine(status, "Paused: " + pauseReason);
                else if (fullQueueSeconds > 0f)
                {
                    // With a windmill, times are divided by the current wind power and prefixed
                    // with "~". For example, 80 s at 0.5 power shows as about 160 s.
                    // GetPauseReason uses the same 0.0001 threshold, so zero wind is reported as
                    // "No wind" before this branch is reached.
                    if (smelter.m_windmill != null)
                    {
                        float currentWind = smelter.m_windmill.GetPowerOutput();
                        if (currentWind > 0.0001f)
                        {
                            AppendLine(status, "Next output: ~" +
                                HoverDetailsModule.FormatRemainingTime(productionSeconds / currentWind));
                            AppendLine(status, "All output: ~" +
                                HoverDetailsModule.FormatRemainingTime(fullQueueSeconds / currentWind));
                        }
                    }
                    else
                    {
                        AppendLine(status, "Next output: " +
                            HoverDetailsModule.FormatRemainingTime(productionSeconds));
                        AppendLine(status, "All output: " +
                            HoverDetailsModule.FormatRemainingTime(fullQueueSeconds));
                    }
                }

                if (smelter.m_maxFuel > 0 && queueSize > 0 &&
                    smelter.m_secPerProduct > 0f && smelter.m_fuelPerProduct > 0)
                {
                    // Total time divided by seconds per product gives the number of products still
                    // to make, including a fraction for the one in progress. With the example
                    // above, 80 / 30 ≈ 2.67 products at 1 fuel each, less 1 fuel on hand, gives
                    // 1.67, which is shown as 2.
                    float requiredTotalFuel = fullQueueSeconds / smelter.m_secPerProduct *
                        smelter.m_fuelPerProduct;
                    float additionalFuel = Mathf.Max(0f, requiredTotalFuel - fuel);
                    // Subtracting 0.0001 keeps tiny float error, such as 2.00001, from being
                    // rounded up to 3.
                    int displayedFuelNeed = Mathf.CeilToInt(Mathf.Max(0f, additionalFuel - 0.0001f));
                    if (displayedFuelNeed > 0)
                        AppendLine(status, "Fuel needed: " + displayedFuelNeed);
                }

                // With no lines there is nothing to add, which avoids appending a bare newline.
                if (status.Length == 0)
                    return;
                result += "\n" + status;
            }
            catch
            {
                // On any failure, keep the original hover text.
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. Fuel and input are checked only
        /// when the smelter has a capacity for them.
        /// </summary>
        private static string GetPauseReason(Smelter smelter, int queueSize, float fuel)
        {
            if (smelter.m_maxFuel > 0 && fuel <= 0f)
                return "Needs fuel";
            if (smelter.m_maxOre > 0 && queueSize <= 0)
                return "No input";
            if (smelter.m_requiresRoof && !smelter.m_haveRoof)
                return "Needs roof";
            if (smelter.m_blockedSmoke)
                return "Smoke blocked";
            if (smelter.m_windmill != null && smelter.m_windmill.GetPowerOutput() <= 0.0001f)
                return "No wind";
            return string.Empty;
        }

        /// <summary>
        /// Returns the localized display name when Localization is available, otherwise the raw
        /// name token, and an empty string when the item data is missing.
        /// </summary>
        private static string GetItemName(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                return string.Empty;
            string name = item.m_itemData.m_shared.m_name;
            if (Localization.instance != null)
                name = Localization.instance.Localize(name);
            return name;
        }

        /// <summary>
        /// Puts a newline between lines but never before the first one, so the caller adds the
        /// single separating newline.
        /// </summary>
        private static void AppendLine(StringBuilder builder, string line)
        {
            if (string.IsNullOrEmpty(line))
                return;
            if (builder.Length > 0)
                builder.Append('\n');
            builder.Append(line);
        }
    }
}
