/*
 * Adds a buildable chest, cloned from the Blackmetal Chest, that automatically supplies nearby
 * kilns, smelters and furnaces, and restricts what may be put into it. Harmony postfixes on the
 * ZNetScene, ObjectDB and Player startup methods all call into TryInitialize, which registers the
 * chest prefab once its base prefab, build table and ingredient items all exist. Container Awake
 * records every chest of this kind, and each smelter update then pulls fuel and inputs from the
 * nearest such chests within 20 m of the processor. A prefix on Smelter.Spawn diverts kiln Coal
 * output back into those chests. Prefixes on Inventory.MoveItemToThis reject any item that none of
 * the supported processors uses as fuel or input. All state is static and shared by these patches,
 * and Shutdown clears it.
 */
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using Jotunn.Managers;
using EncounterQoL.Core;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Blacksmith's Chest: a Blackmetal Chest variant that feeds loaded charcoal kilns,
    /// smelters, and blast furnaces from chests of this kind within automation range.
    /// </summary>
    internal sealed class BlacksmithChestModule : IQoLModule
    {
        private const string PrefabName = "EncounterQoL_BlacksmithChest";
        private const string BasePrefabName = "piece_chest_blackmetal";
        private const string DisplayName = "Blacksmith's Chest";
        /// <summary>
        /// Radius in metres, compared as a squared distance: 20 gives 400, so a chest 15 m away
        /// (225) qualifies and one 21 m away (441) does not.
        /// </summary>
        private const float AutomationRange = 20f;

        /// <summary>
        /// Names of the processor prefabs after the "(Clone)" suffix is stripped. The list is used
        /// both to gate feeding and to build the allowed-item set from each prefab's Smelter
        /// settings.
        /// </summary>
        private static readonly string[] SupportedProcessorPrefabs =
        {
            "charcoal_kiln",
            "smelter",
            "blastfurnace",
            "piece_FrostKiln"
        };

        /// <summary>
        /// Shared m_name values of every fuel and conversion input of the supported processors,
        /// compared exactly. BuildAllowedItemSet fills it, and the MoveItemToThis prefixes check
        /// against it.
        /// </summary>
        private static readonly HashSet<string> AllowedItemSharedNames =
            new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Every container that IsBlacksmithChest accepted in Container Awake. Destroyed entries
        /// compare equal to null under Unity and are pruned lazily before scans.
        /// </summary>
        private static readonly HashSet<Container> BlacksmithContainers =
            new HashSet<Container>();

        /// <summary>
        /// Cache of the inventories that belong to registered chests, so the move filters can
        /// usually answer with one set lookup.
        /// </summary>
        private static readonly HashSet<Inventory> BlacksmithInventories =
            new HashSet<Inventory>();

        /// <summary>
        /// Reusable result list for GetNearbyBlacksmithChests. Its contents are overwritten on
        /// every call, so a caller must finish with one result before asking for another.
        /// </summary>
        private static readonly List<Container> NearbyScratch =
            new List<Container>();

        /// <summary>
        /// Resolved by reflection because the method is called directly. It may be null if no
        /// parameterless overload is found, and RefreshPlayerKnowledge checks for that.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdateKnownRecipesListMethod
            = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList", System.Type.EmptyTypes);

        private readonly ManualLogSource _logSource;
        private Harmony _harmony;

        /// <summary>
        /// Static copy of the logger so the static Harmony patch methods can log. It is null after
        /// Shutdown, which is why every use goes through ?.
        /// </summary>
        private static ManualLogSource _log;
        private static ZNetScene _registeredScene;
        private static GameObject _prefab;
        /// <summary>
        /// Re-entrancy flag. While it is set, RefreshPlayerKnowledge and the UpdateKnownRecipesList
        /// prefix do not start another initialization pass.
        /// </summary>
        private static bool _refreshingKnowledge;

        internal BlacksmithChestModule(ManualLogSource log)
        {
            _logSource = log;
        }

        public string Name { get { return DisplayName; } }

        public void Initialize()
        {
            // Publish the logger before patching so that patches firing immediately can already
            // log.
            _log = _logSource;
            _harmony = new Harmony("com.taltavia.encounterqol.blacksmithchest");
            _harmony.PatchAll(typeof(ZNetSceneAwakePatch));
            _harmony.PatchAll(typeof(ObjectDbAwakePatch));
            _harmony.PatchAll(typeof(PlayerAwakePatch));
            _harmony.PatchAll(typeof(PlayerLoadPatch));
            _harmony.PatchAll(typeof(PlayerKnownRecipesPatch));
            _harmony.PatchAll(typeof(ContainerAwakePatch));
            _harmony.PatchAll(typeof(SmelterUpdatePatch));
            _harmony.PatchAll(typeof(SmelterSpawnCoalPatch));
            _harmony.PatchAll(typeof(MoveItemToThisWholePatch));
            _harmony.PatchAll(typeof(MoveItemToThisAmountPatch));

            // When the module starts after a world is already loaded, the Awake postfixes have
            // already fired, so registration is attempted directly here.
            if (ZNetScene.instance != null)
            {
                TryInitialize(ZNetScene.instance);
            }

            _logSource.LogInfo("Blacksmith's Chest initialized. Loaded kilns and smelters can pull valid fuel and materials from special chests within 20 meters; kiln Coal outputs can return to those chests.");
        }

        /// <summary>
        /// Removes every patch installed under this module's Harmony id and resets all shared
        /// static state, so a later Initialize starts clean.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            AllowedItemSharedNames.Clear();
            BlacksmithContainers.Clear();
            BlacksmithInventories.Clear();
            NearbyScratch.Clear();
            _registeredScene = null;
            _prefab = null;
            _refreshingKnowledge = false;
            _log = null;
        }

        /// <summary>
        /// Identifies a chest by its GameObject name with "(Clone)" removed, so both the registered
        /// prefab and its spawned instances match.
        /// </summary>
        internal static bool IsBlacksmithChest(Container container)
        {
            return container != null
                && string.Equals(GetPrefabName(container.gameObject), PrefabName, System.StringComparison.Ordinal);
        }

        private static bool IsSupportedProcessor(Smelter smelter)
        {
            if (smelter == null) return false;

            string prefabName = GetPrefabName(smelter.gameObject);
            for (int i = 0; i < SupportedProcessorPrefabs.Length; i++)
            {
                if (string.Equals(prefabName, SupportedProcessorPrefabs[i], System.StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unity names instances "&lt;prefab&gt;(Clone)". For example, "smelter(Clone)" becomes
        /// "smelter" and an uncloned "smelter" is returned unchanged. A null object yields an empty
        /// string, which matches no prefab name here.
        /// </summary>
        private static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null) return string.Empty;

            string name = gameObject.name ?? string.Empty;
            if (name.EndsWith("(Clone)", System.StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }

            return name;
        }

        /// <summary>
        /// Drops one leading '$' so that "$item_bronze" and "item_bronze" compare equal. Null or
        /// empty input becomes an empty string.
        /// </summary>
        private static string NormalizeLocalizationKey(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value[0] == '$' ? value.Substring(1) : value;
        }

        /// <summary>
        /// Linear search of ObjectDB for the first item whose shared name matches the key, ignoring
        /// case and any leading '$'. It returns null if ObjectDB is not ready or no item matches.
        /// </summary>
        private static ItemDrop FindItemByLocalizationKey(string key)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return null;

            string normalized = NormalizeLocalizationKey(key);
            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
            {
                GameObject go = ObjectDB.instance.m_items[i];
                if (go == null) continue;

                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;

                if (string.Equals(NormalizeLocalizationKey(item.m_itemData.m_shared.m_name), normalized, System.StringComparison.OrdinalIgnoreCase))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Finds the build tool whose piece table already contains the base chest, matching it by
        /// reference or by its exact prefab name. The new chest is then added to that same table.
        /// The first matching table in ObjectDB order wins.
        /// </summary>
        private static PieceTable FindBuildTable(GameObject sourcePiece)
        {
            if (sourcePiece == null || ObjectDB.instance == null || ObjectDB.instance.m_items == null) return null;

            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
            {
                GameObject go = ObjectDB.instance.m_items[i];
                if (go == null) continue;

                ItemDrop item = go.GetComponent<ItemDrop>();
                PieceTable table = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    ? item.m_itemData.m_shared.m_buildPieces
                    : null;
                if (table == null || table.m_pieces == null) continue;

                for (int j = 0; j < table.m_pieces.Count; j++)
                {
                    GameObject piece = table.m_pieces[j];
                    if (piece == sourcePiece || (piece != null && string.Equals(piece.name, BasePrefabName, System.StringComparison.Ordinal)))
                        return table;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the allowed set from scratch. For every supported processor prefab it collects
        /// the fuel item's shared name plus the input item of each conversion. A missing prefab or
        /// Smelter component is logged and skipped, so the set can end up partial or empty.
        /// </summary>
        private static void BuildAllowedItemSet(ZNetScene scene)
        {
            AllowedItemSharedNames.Clear();

            for (int i = 0; i < SupportedProcessorPrefabs.Length; i++)
            {
                string prefabName = SupportedProcessorPrefabs[i];
                GameObject prefab = scene.GetPrefab(prefabName);
                Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                if (smelter == null)
                {
                    _log?.LogWarning("Blacksmith's Chest could not find a Smelter component on " + prefabName + ".");
                    continue;
                }

                if (smelter.m_fuelItem != null
                    && smelter.m_fuelItem.m_itemData != null
                    && smelter.m_fuelItem.m_itemData.m_shared != null)
                {
                    // The HashSet removes duplicates, for example a fuel shared by several
                    // processors.
                    AllowedItemSharedNames.Add(smelter.m_fuelItem.m_itemData.m_shared.m_name);
                }

                if (smelter.m_conversion == null) continue;
                for (int c = 0; c < smelter.m_conversion.Count; c++)
                {
                    Smelter.ItemConversion conversion = smelter.m_conversion[c];
                    if (conversion == null || conversion.m_from == null) continue;
                    if (conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null) continue;
                    AllowedItemSharedNames.Add(conversion.m_from.m_itemData.m_shared.m_name);
                }
            }
        }

        /// <summary>
        /// Called from several hooks, so it must be safe to repeat. Each early return leaves things
        /// unchanged so a later hook can retry once the scene, ObjectDB, items and build table are
        /// all available.
        /// </summary>
        private static void TryInitialize(ZNetScene scene)
        {
            if (scene == null) return;
            if (ObjectDB.instance == null) return;
            // Already fully registered for this scene; nothing to redo.
            if (_registeredScene == scene && _prefab != null) return;

            GameObject basePrefab = scene.GetPrefab(BasePrefabName);
            if (basePrefab == null) return;

            PieceTable buildTable = FindBuildTable(basePrefab);
            if (buildTable == null)
            {
                _log?.LogWarning("Blacksmith's Chest could not locate the build table containing piece_chest_blackmetal.");
                return;
            }

            ItemDrop bronze = FindItemByLocalizationKey("item_bronze");
            ItemDrop finewood = FindItemByLocalizationKey("item_finewood");
            if (bronze == null || finewood == null)
            {
                _log?.LogWarning("Blacksmith's Chest is waiting for Bronze and Finewood item definitions.");
                return;
            }

            // The allowed set is built before the prefab is touched, so an empty result aborts
            // without registering a chest that could hold nothing.
            BuildAllowedItemSet(scene);
            if (AllowedItemSharedNames.Count == 0)
            {
                _log?.LogWarning("Blacksmith's Chest found no valid processor input definitions yet.");
                return;
            }

            // A new scene means the chests tracked for the old scene are gone, so both caches are
            // reset. Chests in the new scene register again through Container Awake.
            if (_registeredScene != scene)
            {
                BlacksmithContainers.Clear();
                BlacksmithInventories.Clear();
            }

            // The clone is created only once and reused across scene changes. Later passes only
            // re-apply its settings and re-insert it.
            if (_prefab == null)
            {
                _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, basePrefab);
            }

            if (_prefab == null)
            {
                _log?.LogError("Blacksmith's Chest failed to clone piece_chest_blackmetal.");
                return;
            }

            // Forces the exact name, because the prefab-name checks and the stable-hash key below
            // both depend on it.
            _prefab.name = PrefabName;
            Piece piece = _prefab.GetComponent<Piece>();
            Container container = _prefab.GetComponent<Container>();

            if (piece == null || container == null)
            {
                _log?.LogError("Blacksmith's Chest clone is missing its Piece or Container component.");
                return;
            }

            piece.m_name = DisplayName;
            piece.m_description = "Stores kiln and smelter materials. Loaded processors within 20 meters automatically pull compatible fuel and inputs from it.";
            piece.m_enabled = true;
            // Build cost is 5 Bronze and 10 Finewood, both returned when the piece is
            // deconstructed (m_recover).
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = bronze, m_amount = 5,  m_recover = true },
                new Piece.Requirement { m_resItem = finewood, m_amount = 10, m_recover = true }
            };

            container.m_name = DisplayName;

            // The Contains checks keep repeated initialization from adding duplicate entries to
            // the scene prefab list or the build table.
            if (!scene.m_prefabs.Contains(_prefab))
            {
                scene.m_prefabs.Add(_prefab);
            }

            // Keyed by the stable hash of the name so the scene can resolve the chest prefab by
            // its hash.
            scene.m_namedPrefabs[_prefab.name.GetStableHashCode()] = _prefab;

            if (!buildTable.m_pieces.Contains(_prefab))
            {
                buildTable.m_pieces.Add(_prefab);
            }

            // Set only after every step has succeeded, so the early-return check at the top treats
            // a half-finished pass as not done.
            _registeredScene = scene;
            _log?.LogInfo("Registered Blacksmith's Chest: 5 Bronze + 10 Finewood, " + AutomationRange.ToString("0") + "m range, " + AllowedItemSharedNames.Count.ToString() + " accepted processor material types.");
            // The local player, if one exists, re-evaluates known recipes so the new piece can
            // appear in the build menu right away.
            RefreshPlayerKnowledge(Player.m_localPlayer);
        }

        /// <summary>
        /// Re-runs TryInitialize and then Player.UpdateKnownRecipesList on the given player. The
        /// flag is held for the whole call, so the UpdateKnownRecipesList prefix skips its own
        /// initialize. It also makes the RefreshPlayerKnowledge call at the end of a nested
        /// TryInitialize return at once. The finally block always clears the flag, even on an early
        /// return or an exception.
        /// </summary>
        private static void RefreshPlayerKnowledge(Player player)
        {
            if (player == null || UpdateKnownRecipesListMethod == null || _refreshingKnowledge) return;

            try
            {
                _refreshingKnowledge = true;
                if (ZNetScene.instance != null)
                {
                    TryInitialize(ZNetScene.instance);
                }
                // Nothing to learn until the chest prefab exists.
                if (_prefab == null) return;

                UpdateKnownRecipesListMethod.Invoke(player, null);
            }
            catch (System.Exception ex)
            {
                _log?.LogWarning("Blacksmith's Chest could not refresh player build-piece knowledge: " + ex.Message);
            }
            finally
            {
                _refreshingKnowledge = false;
            }
        }

        /// <summary>
        /// Called for every container that wakes. Only Blacksmith chests are kept, and their
        /// inventory is cached when it already exists.
        /// </summary>
        private static void RegisterContainer(Container container)
        {
            if (!IsBlacksmithChest(container)) return;
            BlacksmithContainers.Add(container);

            Inventory inventory = container.GetInventory();
            if (inventory != null)
            {
                BlacksmithInventories.Add(inventory);
            }
        }

        /// <summary>
        /// The fast path is the cached set. Otherwise destroyed containers are pruned and the
        /// remaining ones are scanned, and a match is cached so the next check is a single lookup.
        /// </summary>
        private static bool IsBlacksmithInventory(Inventory inventory)
        {
            if (inventory == null) return false;
            if (BlacksmithInventories.Contains(inventory)) return true;

            BlacksmithContainers.RemoveWhere(container => container == null);
            foreach (Container container in BlacksmithContainers)
            {
                if (container.GetInventory() == inventory)
                {
                    BlacksmithInventories.Add(inventory);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Allowed means the item's shared name is in the set built from the processors' fuel and
        /// inputs. A null item or null shared data is rejected.
        /// </summary>
        private static bool IsAllowedItem(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_shared != null
                && AllowedItemSharedNames.Contains(item.m_shared.m_name);
        }

        /// <summary>
        /// Returns registered chests within range of origin that have an inventory and are not in
        /// use, nearest first. Equal distances are ordered by instance ID, so every call yields a
        /// stable order.
        /// </summary>
        private static List<Container> GetNearbyBlacksmithChests(Vector3 origin)
        {
            NearbyScratch.Clear();
            BlacksmithContainers.RemoveWhere(container => container == null);

            float rangeSquared = AutomationRange * AutomationRange;
            foreach (Container container in BlacksmithContainers)
            {
                if (container == null) continue;
                if (container.GetInventory() == null) continue;
                if (container.IsInUse()) continue;

                if ((container.transform.position - origin).sqrMagnitude > rangeSquared) continue;

                NearbyScratch.Add(container);
            }

            NearbyScratch.Sort((a, b) =>
            {
                float da = (a.transform.position - origin).sqrMagnitude;
                float db = (b.transform.position - origin).sqrMagnitude;
                int comparison = da.CompareTo(db);
                return comparison != 0 ? comparison : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });
            return NearbyScratch;
        }

        /// <summary>
        /// Walks the chests in the given order and each grid row by row, and removes one unit from
        /// the first stack whose shared name equals the fuel name. It returns false when no chest
        /// could give one.
        /// </summary>
        private static bool TryConsumeFuelItem(List<Container> containers, string fuelSharedName)
        {
            if (containers == null || string.IsNullOrEmpty(fuelSharedName)) return false;

            for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
            {
                Container container = containers[containerIndex];
                if (container == null || container.IsInUse()) continue;

                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;

                int height = inventory.GetHeight();
                int width = inventory.GetWidth();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                        if (item == null || item.m_stack <= 0 || item.m_shared == null) continue;
                        if (!string.Equals(item.m_shared.m_name, fuelSharedName, System.StringComparison.Ordinal)) continue;

                        // Removal is attempted only after NearbyContainerRegistry.TryTakeOwnership
                        // succeeds for this container. If it fails, the break leaves only the
                        // current x loop.
                        if (!NearbyContainerRegistry.TryTakeOwnership(container)) break;
                        if (inventory.RemoveItem(item, 1)) return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first conversion whose input shares the item's name, or null if the
        /// processor cannot accept the item.
        /// </summary>
        private static Smelter.ItemConversion FindConversionForItem(Smelter smelter, ItemDrop.ItemData item)
        {
            if (smelter == null || item == null || item.m_shared == null || smelter.m_conversion == null) return null;

            for (int i = 0; i < smelter.m_conversion.Count; i++)
            {
                Smelter.ItemConversion conversion = smelter.m_conversion[i];
                if (conversion == null || conversion.m_from == null) continue;
                if (conversion.m_from.m_itemData == null || conversion.m_from.m_itemData.m_shared == null) continue;
                if (string.Equals(conversion.m_from.m_itemData.m_shared.m_name, item.m_shared.m_name, System.StringComparison.Ordinal))
                    return conversion;
            }

            return null;
        }

        /// <summary>
        /// Like TryConsumeFuelItem, but it takes any item this processor can convert. It reports
        /// the input prefab's GameObject name, which is what the RPC_AddOre call in FillMaterials
        /// passes on.
        /// </summary>
        private static bool TryConsumeMaterialItem(Smelter smelter, List<Container> containers, out string prefabName)
        {
            prefabName = string.Empty;
            if (smelter == null || containers == null) return false;

            for (int containerIndex = 0; containerIndex < containers.Count; containerIndex++)
            {
                Container container = containers[containerIndex];
                if (container == null || container.IsInUse()) continue;

                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;

                int height = inventory.GetHeight();
                int width = inventory.GetWidth();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                        if (item == null || item.m_stack <= 0) continue;

                        Smelter.ItemConversion conversion = FindConversionForItem(smelter, item);
                        if (conversion == null || conversion.m_from == null) continue;

                        if (!NearbyContainerRegistry.TryTakeOwnership(container)) break;
                        if (inventory.RemoveItem(item, 1))
                        {
                            prefabName = conversion.m_from.gameObject.name;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tops fuel up to m_maxFuel one unit at a time, and stops at the first unit no chest can
        /// supply.
        /// </summary>
        private static void FillFuel(Smelter smelter, List<Container> containers)
        {
            if (smelter == null || smelter.m_maxFuel <= 0 || smelter.m_fuelItem == null) return;
            if (smelter.m_fuelItem.m_itemData == null || smelter.m_fuelItem.m_itemData.m_shared == null) return;

            float fuel = smelter.GetFuel();
            // The small epsilon keeps float error from losing a unit. With maxFuel 20 and fuel 17,
            // 3.0001 floors to 3, while a gap stored as 2.99999 would otherwise floor to 2. With
            // fuel 17.5 the result is 2.
            int needed = Mathf.FloorToInt(Mathf.Max(0f, smelter.m_maxFuel - fuel + 0.0001f));
            if (needed <= 0) return;

            string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            for (int i = 0; i < needed; i++)
            {
                if (!TryConsumeFuelItem(containers, fuelName)) break;
                // Each consumed item is matched by one RPC_AddFuel call, so the chest stock and
                // the processor fuel move together.
                smelter.m_nview.InvokeRPC("RPC_AddFuel");
            }
        }

        /// <summary>
        /// Fills the queue to m_maxOre. For example, with a maximum of 10 and 7 queued, up to 3
        /// inputs are pulled, and the loop stops early once the chests run out.
        /// </summary>
        private static void FillMaterials(Smelter smelter, List<Container> containers)
        {
            if (smelter == null || smelter.m_maxOre <= 0) return;

            int needed = Mathf.Max(0, smelter.m_maxOre - smelter.GetQueueSize());
            for (int i = 0; i < needed; i++)
            {
                string producedPrefab;
                if (!TryConsumeMaterialItem(smelter, containers, out producedPrefab)) break;

                smelter.m_nview.InvokeRPC("RPC_AddOre", producedPrefab, false);
            }
        }

        /// <summary>
        /// Runs after every UpdateSmelter call. It re-registers if the scene changed and acts only
        /// on the owning peer of the processor, so the same chest is not drained by several
        /// clients.
        /// </summary>
        private static void FeedProcessor(Smelter smelter)
        {
            if (smelter == null || !IsSupportedProcessor(smelter)) return;
            if (ZNetScene.instance != null && _registeredScene != ZNetScene.instance)
            {
                TryInitialize(ZNetScene.instance);
            }

            if (smelter.m_nview == null || !smelter.m_nview.IsValid() || !smelter.m_nview.IsOwner()) return;

            List<Container> nearby = GetNearbyBlacksmithChests(smelter.transform.position);
            if (nearby == null || nearby.Count == 0) return;

            // Fuel is topped up before inputs are queued.
            FillFuel(smelter, nearby);
            FillMaterials(smelter, nearby);
        }

        /// <summary>
        /// Moves a kiln's Coal output into nearby chests and returns how many units were stored,
        /// with 0 meaning the normal spawn should run. It handles only charcoal_kiln and
        /// piece_FrostKiln, only on the owning peer, and only when the selected conversion produces
        /// the prefab named Coal.
        /// </summary>
        private static int TryStoreKilnCoal(Smelter kiln, string ore, int amount)
        {
            if (kiln == null || amount <= 0 || kiln.m_nview == null || !kiln.m_nview.IsValid()
                || !kiln.m_nview.IsOwner() || kiln.m_nview.GetZDO() == null)
                return 0;

            string prefabName = GetPrefabName(kiln.gameObject);
            bool supportedKiln = string.Equals(prefabName, "charcoal_kiln", System.StringComparison.Ordinal)
                || string.Equals(prefabName, "piece_FrostKiln", System.StringComparison.Ordinal);
            if (!supportedKiln || kiln.m_conversion == null) return 0;

            // Picks the first conversion whose input is null or whose input GameObject name equals
            // the ore name that Spawn received.
            Smelter.ItemConversion selected = null;
            foreach (Smelter.ItemConversion conversion in kiln.m_conversion)
            {
                if (conversion == null) continue;
                if (conversion.m_from == null
                    || string.Equals(conversion.m_from.gameObject.name, ore, System.StringComparison.Ordinal))
                {
                    selected = conversion;
                    break;
                }
            }

            if (selected == null || selected.m_to == null || selected.m_to.m_itemData == null
                || selected.m_to.m_itemData.m_shared == null
                || !string.Equals(GetPrefabName(selected.m_to.gameObject), "Coal", System.StringComparison.Ordinal))
                return 0;

            if (ZNetScene.instance != null && _registeredScene != ZNetScene.instance)
                TryInitialize(ZNetScene.instance);

            // A clone with its stack set to the whole amount, so one AddItem call deposits
            // everything and the kiln's own item data is not modified.
            ItemDrop.ItemData coalTemplate = selected.m_to.m_itemData.Clone();
            coalTemplate.m_stack = amount;

            List<Container> containers = GetNearbyBlacksmithChests(kiln.transform.position);
            for (int i = 0; i < containers.Count; i++)
            {
                Container container = containers[i];
                if (container == null || container.IsInUse()) continue;
                if (!IsBlacksmithChest(container)) continue;

                // The network view may sit on a root override object instead of on the container
                // itself. The ZDO in-use flag is checked as well as IsInUse, so a chest that
                // another peer has open is skipped.
                ZNetView view = container.m_rootObjectOverride != null
                    ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                    : container.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                ZDO zdo = view.GetZDO();
                if (zdo == null || zdo.GetInt(ZDOVars.s_inUse, 0) == 1) continue;

                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;

                try
                {
                    // A chest is used only if it can take the whole amount. There is no splitting
                    // across chests.
                    if (!inventory.CanAddItem(coalTemplate, amount)) continue;

                    if (!NearbyContainerRegistry.TryTakeOwnership(container)) continue;
                    // In-use state is checked again after ownership is taken, since it may have
                    // changed.
                    if (container.IsInUse() || zdo.GetInt(ZDOVars.s_inUse, 0) == 1) continue;

                    // The amount stored is measured as the change in matching Coal. For example,
                    // 30 before and 40 after gives 10, clamped to 0..amount, so a failed or
                    // partial AddItem is never counted as more than was actually added.
                    int before = CountCoal(inventory, coalTemplate);
                    try
                    {
                        inventory.AddItem(coalTemplate);
                    }
                    catch (System.Exception ex)
                    {
                        _log?.LogWarning("Blacksmith kiln Coal deposit failed: " + ex.Message);
                    }

                    int stored = Mathf.Clamp(CountCoal(inventory, coalTemplate) - before, 0, amount);
                    if (stored > 0) return stored;
                }
                catch (System.Exception ex)
                {
                    // Any failure here falls through to the next chest and finally to the normal
                    // Spawn.
                    _log?.LogWarning("Blacksmith kiln Coal storage check failed; using vanilla output: " + ex.Message);
                }
            }

            return 0;
        }

        /// <summary>
        /// Totals the stacks whose shared name, quality and world level all match the template,
        /// meaning items that Coal from the kiln would merge with.
        /// </summary>
        private static int CountCoal(Inventory inventory, ItemDrop.ItemData coal)
        {
            int total = 0;
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                    if (item == null || item.m_shared == null || coal.m_shared == null) continue;
                    if (!string.Equals(item.m_shared.m_name, coal.m_shared.m_name, System.StringComparison.Ordinal)) continue;
                    if (item.m_quality != coal.m_quality || item.m_worldLevel != coal.m_worldLevel) continue;
                    total += item.m_stack;
                }
            }

            return total;
        }

        /// <summary>
        /// Either Awake may run first, so both the ZNetScene and ObjectDB hooks try registration,
        /// and whichever comes second completes it.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            private static void Postfix(ZNetScene __instance)
            {
                TryInitialize(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbAwakePatch
        {
            private static void Postfix()
            {
                if (ZNetScene.instance != null) TryInitialize(ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                RefreshPlayerKnowledge(__instance);
            }
        }

        /// <summary>
        /// Refreshes after a character loads as well, since known recipes are rebuilt from saved
        /// data.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load", new[] { typeof(ZPackage) })]
        private static class PlayerLoadPatch
        {
            private static void Postfix(Player __instance)
            {
                RefreshPlayerKnowledge(__instance);
            }
        }

        /// <summary>
        /// Ensures the chest is registered before any recipe-list rebuild, unless
        /// RefreshPlayerKnowledge is already driving one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        private static class PlayerKnownRecipesPatch
        {
            private static void Prefix()
            {
                if (_refreshingKnowledge || ZNetScene.instance == null) return;
                TryInitialize(ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwakePatch
        {
            private static void Postfix(Container __instance)
            {
                RegisterContainer(__instance);
            }
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static class SmelterUpdatePatch
        {
            private static void Postfix(Smelter __instance)
            {
                FeedProcessor(__instance);
            }
        }

        [HarmonyPatch(typeof(Smelter), "Spawn", new[] { typeof(string), typeof(int) })]
        private static class SmelterSpawnCoalPatch
        {
            // Returning true lets the original Spawn run with the possibly reduced stack. For
            // example, 10 produced with 10 stored skips the spawn entirely, while 10 produced with
            // 0 stored spawns all 10 normally. When everything is stored, the produce effect is
            // played here so output still looks the same, and false skips the original.
            private static bool Prefix(Smelter __instance, string ore, ref int stack)
            {
                int stored = TryStoreKilnCoal(__instance, ore, stack);
                if (stored <= 0) return true;

                stack -= stored;
                if (stack > 0) return true;

                try
                {
                    if (__instance.m_produceEffects != null)
                        __instance.m_produceEffects.Create(
                            __instance.transform.position,
                            __instance.transform.rotation,
                            null, 1f, -1);
                }
                catch (System.Exception ex)
                {
                    _log?.LogWarning("Kiln Coal production effect failed: " + ex.Message);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static class MoveItemToThisWholePatch
        {
            // __1 binds to the second parameter, the item being moved. A prefix returning false
            // skips the original, so disallowed items never enter a Blacksmith inventory, and
            // other inventories are untouched.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData __1)
            {
                if (!IsBlacksmithInventory(__instance)) return true;
                return IsAllowedItem(__1);
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        private static class MoveItemToThisAmountPatch
        {
            // Same filter for the overload that takes an amount and grid position. __result is set
            // to false so callers see the move as refused.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData __1, ref bool __result)
            {
                if (!IsBlacksmithInventory(__instance)) return true;
                if (IsAllowedItem(__1)) return true;

                __result = false;
                return false;
            }
        }
    }
}
