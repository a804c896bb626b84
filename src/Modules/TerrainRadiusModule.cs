/*
 * Lets the local player scale the radius of hoe and cultivator terrain operations by 1x, 2x or 3x.
 * A Player.Update prefix resets the multiplier whenever the right-hand item changes. When a
 * terrain-op piece is selected and the build menu is closed, it advances the multiplier on a Left
 * Ctrl press. A PlacePiece prefix scales the selected prefab's TerrainOp settings in place and
 * hands snapshots of the original radii to the postfix, which writes them back, so the prefab
 * carries enlarged radii only during the placement call. The multiplier and last item are static,
 * shared by both patches and reset by Initialize and Shutdown.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using EncounterQoL.Core;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Multiplies terrain-tool radius; Left Ctrl cycles the multiplier.
    /// Runtime values are restored immediately after piece placement.
    /// </summary>
    internal sealed class TerrainRadiusModule : IQoLModule
    {
        private const int MinimumMultiplier = 1;
        private const int MaximumMultiplier = 3;
        private const string HoeName = "$item_hoe";
        private const string CultivatorName = "$item_cultivator";

        private Harmony _harmony;
        /// <summary>
        /// Shared by both patches. It stays within 1..3 because the Update prefix wraps 3 back to 1
        /// and every reset writes MinimumMultiplier.
        /// </summary>
        private static int _radiusMultiplier = MinimumMultiplier;
        /// <summary>
        /// Compared by reference, so any swap of the right-hand item resets the multiplier,
        /// including to another hoe instance or to nothing.
        /// </summary>
        private static ItemDrop.ItemData _lastRightItem;

        public string Name
        {
            get { return "Terrain Radius"; }
        }

        public void Initialize()
        {
            _radiusMultiplier = MinimumMultiplier;
            _lastRightItem = null;
            _harmony = new Harmony("com.taltavia.encounterqol.terrainradius");
            _harmony.PatchAll(typeof(PlayerUpdatePatch));
            _harmony.PatchAll(typeof(PlacePiecePatch));
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            _radiusMultiplier = MinimumMultiplier;
            _lastRightItem = null;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Runs before every Player.Update but acts only for the local player.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                ItemDrop.ItemData rightItem = __instance.GetRightItem();
                // Runs before the tool check so that switching away from a hoe or cultivator also
                // resets the multiplier, not only switching to one.
                UpdateToolState(rightItem);

                if (!IsSupportedTool(rightItem))
                {
                    return;
                }

                // While the piece menu is open the key press is ignored and the multiplier is
                // kept.
                if (Hud.IsPieceSelectionVisible())
                {
                    return;
                }

                GameObject selectedPrefab;
                if (!TryGetSelectedTerrainOp(__instance, out selectedPrefab))
                {
                    return;
                }

                // GetKeyDown fires on the frame of the press, so holding Ctrl advances the
                // multiplier only once.
                if (!ZInput.GetKeyDown(KeyCode.LeftControl, true))
                {
                    return;
                }

                // Cycle: 1 -> 2 -> 3 -> 1.
                if (_radiusMultiplier >= MaximumMultiplier)
                {
                    _radiusMultiplier = MinimumMultiplier;
                }
                else
                {
                    _radiusMultiplier++;
                }

                __instance.Message(MessageHud.MessageType.Center, "Terrain radius: " + _radiusMultiplier + "x");
            }
        }

        /// <summary>
        /// Keeps a reference to the live Settings object plus its four radii from before scaling,
        /// so Restore writes them back onto that same object.
        /// </summary>
        private sealed class TerrainOpSnapshot
        {
            internal TerrainOp.Settings Settings;
            internal float LevelRadius;
            internal float RaiseRadius;
            internal float SmoothRadius;
            internal float PaintRadius;
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacePiecePatch
        {
            /// <summary>
            /// Harmony hands whatever is assigned to __state to the Postfix of the same PlacePiece
            /// call. It stays null unless scaling is applied, so at multiplier 1 nothing is touched
            /// or restored.
            /// </summary>
            private static void Prefix(Player __instance, Piece __0, out List<TerrainOpSnapshot> __state)
            {
                __state = null;

                if (__instance == null || __instance != Player.m_localPlayer || __0 == null || _radiusMultiplier <= MinimumMultiplier)
                {
                    return;
                }

                if (!IsSupportedTool(__instance.GetRightItem()))
                {
                    return;
                }

                GameObject selectedPrefab;
                if (!TryGetSelectedTerrainOp(__instance, out selectedPrefab))
                {
                    return;
                }

                // Scales only when the piece being placed is the very prefab selected in the build
                // menu; any other placement passes through unchanged.
                if (selectedPrefab != __0.gameObject)
                {
                    return;
                }

                // Includes inactive children, matching the lookup in TryGetSelectedTerrainOp.
                TerrainOp[] terrainOps = __0.gameObject.GetComponentsInChildren<TerrainOp>(true);

                if (terrainOps == null || terrainOps.Length == 0)
                {
                    return;
                }

                __state = new List<TerrainOpSnapshot>(terrainOps.Length);

                foreach (TerrainOp terrainOp in terrainOps)
                {
                    if (terrainOp == null || terrainOp.m_settings == null)
                    {
                        continue;
                    }

                    TerrainOp.Settings settings = terrainOp.m_settings;

                    TerrainOpSnapshot snapshot = new TerrainOpSnapshot
                    {
                        Settings = settings,
                        LevelRadius = settings.m_levelRadius,
                        RaiseRadius = settings.m_raiseRadius,
                        SmoothRadius = settings.m_smoothRadius,
                        PaintRadius = settings.m_paintRadius
                    };

                    // The snapshot is stored before any write, so every settings object that may
                    // be changed is covered by Restore.
                    __state.Add(snapshot);

                    // Only radii of enabled operations are scaled; for example, a level radius of
                    // 2 becomes 6 at 3x. Disabled ones keep their value, and Restore rewrites them
                    // with that same value.
                    if (settings.m_level)
                    {
                        settings.m_levelRadius = snapshot.LevelRadius * _radiusMultiplier;
                    }

                    if (settings.m_raise)
                    {
                        settings.m_raiseRadius = snapshot.RaiseRadius * _radiusMultiplier;
                    }

                    if (settings.m_smooth)
                    {
                        settings.m_smoothRadius = snapshot.SmoothRadius * _radiusMultiplier;
                    }

                    if (settings.m_paintCleared)
                    {
                        settings.m_paintRadius = snapshot.PaintRadius * _radiusMultiplier;
                    }
                }
            }

            /// <summary>
            /// Receives the list built by Prefix; when it is null, nothing is restored.
            /// </summary>
            private static void Postfix(List<TerrainOpSnapshot> __state)
            {
                Restore(__state);
            }

            private static void Restore(List<TerrainOpSnapshot> snapshots)
            {
                if (snapshots == null)
                {
                    return;
                }

                foreach (TerrainOpSnapshot snapshot in snapshots)
                {
                    if (snapshot == null || snapshot.Settings == null)
                    {
                        continue;
                    }

                    snapshot.Settings.m_levelRadius = snapshot.LevelRadius;
                    snapshot.Settings.m_raiseRadius = snapshot.RaiseRadius;
                    snapshot.Settings.m_smoothRadius = snapshot.SmoothRadius;
                    snapshot.Settings.m_paintRadius = snapshot.PaintRadius;
                }
            }
        }

        /// <summary>
        /// Matches the shared item name token, not a localized string.
        /// </summary>
        private static bool IsSupportedTool(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string itemName = item.m_shared.m_name;
            return itemName == HoeName || itemName == CultivatorName;
        }

        /// <summary>
        /// Returns true only when the build selection has a TerrainOp somewhere in its hierarchy.
        /// The out prefab can be non-null even when false is returned.
        /// </summary>
        private static bool TryGetSelectedTerrainOp(Player player, out GameObject selectedPrefab)
        {
            selectedPrefab = null;

            if (player == null || player.m_buildPieces == null)
            {
                return false;
            }

            selectedPrefab = player.m_buildPieces.GetSelectedPrefab();

            if (selectedPrefab == null)
            {
                return false;
            }

            TerrainOp terrainOp = selectedPrefab.GetComponentInChildren<TerrainOp>(true);
            return terrainOp != null;
        }

        /// <summary>
        /// Called on every local Update. Only a reference change of the right-hand item resets the
        /// multiplier to 1.
        /// </summary>
        private static void UpdateToolState(ItemDrop.ItemData rightItem)
        {
            if (rightItem == _lastRightItem)
            {
                return;
            }

            _lastRightItem = rightItem;
            _radiusMultiplier = MinimumMultiplier;
        }
    }
}
