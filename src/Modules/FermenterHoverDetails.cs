/*
 * Appends fermentation details to a fermenter's hover text as a Harmony-style postfix.
 * GetHoverTextPostfix does nothing unless the network view is valid, the player has access, the
 * fermenter holds content with a known conversion, and both item names resolve. It then collects
 * extra lines through AppendLine and adds them after one newline. Any exception leaves the vanilla
 * text as it was.
 */
using System.Text;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Adds fermentation state, remaining time and output details to vanilla Fermenter hover text.
    /// </summary>
    internal static class FermenterHoverDetails
    {
        /// <summary>
        /// Harmony binds __instance and __result by name, and because __result is by ref, appending
        /// to it changes the text shown. Empty vanilla text is left alone.
        /// </summary>
        internal static void GetHoverTextPostfix(Fermenter __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result) || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            try
            {
                // Players without access to the surrounding private area see only the vanilla
                // text.
                if (!PrivateArea.CheckAccess(__instance.transform.position))
                {
                    return;
                }

                int content = __instance.GetContent();
                // Zero content means nothing is fermenting, so there is no conversion to describe.
                if (content == 0)
                {
                    return;
                }

                Fermenter.ItemConversion conversion = __instance.GetItemConversion(content);
                if (conversion == null)
                {
                    return;
                }

                string from = GetItemName(conversion.m_from);
                string to = GetItemName(conversion.m_to);
                // If either name is missing, the whole details block is skipped rather than
                // showing a half-empty line.
                if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
                {
                    return;
                }

                StringBuilder details = new StringBuilder();
                Fermenter.Status status = __instance.GetStatus();

                // Only Ready and Fermenting add lines. Other statuses leave the builder empty, so
                // the length check below appends nothing.
                if (status == Fermenter.Status.Ready)
                {
                    AppendLine(details, "Ready: " + to);
                    AppendLine(details, "Output: " + conversion.m_producedItems);
                }
                else if (status == Fermenter.Status.Fermenting)
                {
                    AppendLine(details, "Fermenting: " + from + " → " + to);

                    // The roof is checked first, so an uncovered fermenter reports that even when
                    // it is also exposed. Only a covered, unexposed one gets a countdown.
                    if (!__instance.m_hasRoof)
                    {
                        AppendLine(details, "Progress resets while uncovered");
                    }
                    else if (__instance.m_exposed)
                    {
                        AppendLine(details, "Progress resets while exposed");
                    }
                    else
                    {
                        double elapsed = __instance.GetFermentationTime();
                        // A negative elapsed time is treated as no valid start, and the countdown
                        // line is skipped.
                        if (elapsed >= 0d)
                        {
                            // Clamped at zero: a duration of 2400 with 2500 elapsed gives 0 rather
                            // than -100.
                            double remaining = System.Math.Max(0d, __instance.m_fermentationDuration - elapsed);
                            AppendLine(details, "Ready in: " + HoverDetailsModule.FormatRemainingTime(remaining));
                        }
                    }

                    AppendLine(details, "Output: " + conversion.m_producedItems);
                }

                if (details.Length > 0)
                {
                    __result += "\n" + details.ToString();
                }
            }
            catch
            {
                // Keep the vanilla hover text if anything fails.
            }
        }

        /// <summary>
        /// Returns empty if the item, its item data or its shared data is missing, which makes the
        /// caller skip. Otherwise the raw name is localized when a Localization instance exists, or
        /// returned as is.
        /// </summary>
        private static string GetItemName(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return string.Empty;
            }

            string name = item.m_itemData.m_shared.m_name;
            if (Localization.instance != null)
            {
                name = Localization.instance.Localize(name);
            }

            return name;
        }

        /// <summary>
        /// Puts '\n' only between entries, so the block has no leading or trailing newline; the
        /// caller adds the one before it. Empty lines are dropped.
        /// </summary>
        private static void AppendLine(StringBuilder builder, string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            if (builder.Length > 0)
            {
                builder.Append('\n');
            }

            builder.Append(line);
        }
    }
}
