/*
 * Sets every recipe and piece in the player's seasonal item groups to enabled just before
 * UpdateKnownRecipesList runs, so that update sees them as available. The group list is read
 * through a reflected field resolved in Initialize, which throws when the field is absent. After
 * Player.Load, the module calls UpdateKnownRecipesList once by reflection so a loaded character
 * gets the seasonal entries right away. A static flag blocks nested refreshes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using EncounterQoL.Core;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Keeps seasonal recipes and buildable seasonal pieces available all year.
    /// </summary>
    internal sealed class YearRoundSeasonalItemsModule : IQoLModule
    {
        /// <summary>
        /// Resolved once, when the type is initialized, for the parameterless overload. If it is
        /// null, the Load refresh does nothing.
        /// </summary>
        private static readonly MethodInfo UpdateKnownRecipesListMethod =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList", new System.Type[0]);

        private Harmony _harmony;
        private static FieldInfo _seasonalItemGroupsField;
        private static bool _refreshingKnowledge;

        public string Name
        {
            get { return "Year-Round Seasonal Items"; }
        }

        public void Initialize()
        {
            _seasonalItemGroupsField =
                AccessTools.Field(typeof(Player), "m_seasonalItemGroups");

            if (_seasonalItemGroupsField == null)
            {
                throw new System.InvalidOperationException(
                    "Could not locate Player.m_seasonalItemGroups.");
            }

            _harmony = new Harmony("com.taltavia.encounterqol.yearroundseasonalitems");
            _harmony.PatchAll(typeof(PlayerUpdateKnownRecipesListPatch));
            _harmony.PatchAll(typeof(PlayerLoadPatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _seasonalItemGroupsField = null;
            _refreshingKnowledge = false;
        }

        [HarmonyPatch(typeof(Player), "Load", new[] { typeof(ZPackage) })]
        private static class PlayerLoadPatch
        {
            private static void Postfix(Player __instance)
            {
                RefreshPlayerKnowledge(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList", new System.Type[0])]
        private static class PlayerUpdateKnownRecipesListPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == null || _seasonalItemGroupsField == null)
                {
                    return;
                }

                // as returns null for a value of any other type, which ends the prefix without
                // changes.
                List<SeasonalItemGroup> groups =
                    _seasonalItemGroupsField.GetValue(__instance)
                    as List<SeasonalItemGroup>;

                if (groups == null)
                {
                    return;
                }

                foreach (SeasonalItemGroup group in groups)
                {
                    if (group == null)
                    {
                        continue;
                    }

                    if (group.Recipes != null)
                    {
                        foreach (Recipe recipe in group.Recipes)
                        {
                            if (recipe != null)
                            {
                                // Shutdown does not reset these flags; they stay enabled after the
                                // module stops.
                                recipe.m_enabled = true;
                            }
                        }
                    }

                    if (group.Pieces != null)
                    {
                        foreach (GameObject prefab in group.Pieces)
                        {
                            if (prefab == null)
                            {
                                continue;
                            }

                            // Only a Piece on the prefab root is checked; pieces on children are
                            // left as they are.
                            Piece piece = prefab.GetComponent<Piece>();

                            if (piece != null)
                            {
                                piece.m_enabled = true;
                            }
                        }
                    }
                }
            }
        }

        private static void RefreshPlayerKnowledge(Player player)
        {
            if (player == null ||
                UpdateKnownRecipesListMethod == null ||
                _refreshingKnowledge)
            {
                return;
            }

            try
            {
                _refreshingKnowledge = true;
                UpdateKnownRecipesListMethod.Invoke(player, null);
            }
            finally
            {
                // finally clears the flag even if Invoke throws, so one failed refresh does not
                // block later ones.
                _refreshingKnowledge = false;
            }
        }
    }
}
