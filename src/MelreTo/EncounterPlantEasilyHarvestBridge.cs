/*
 * Replants crops automatically after a player harvests them. On each ZNetScene.Awake it rebuilds a
 * name-to-prefab map and a registry of plantable pieces whose grown forms are all pickables
 * without Vine or TreeBase components, keyed by the pickable's name. A harvest passes through two
 * prefixes. Interact by a player marks the pickable's instance ID if its prefab is registered. A
 * later SetPicked(true) consumes that mark and tries to place the matching plant through
 * PlacementController. The PendingReplants set is the only state linking the two steps, and both
 * steps require ReplantOnHarvest to be on.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace MelreTo;

[HarmonyPatch]
internal static class EncounterPlantEasilyHarvestBridge
{
    /// <summary>
    /// Holds the Unity instance IDs of pickables a player has interacted with. An ID leaves the set
    /// only when SetPicked(true) runs for it while replanting is on.
    /// </summary>
    private static readonly HashSet<int> PendingReplants = new HashSet<int>();

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    [HarmonyPostfix]
    private static void ZNetSceneAwakePostfix(ZNetScene __instance)
    {
        RebuildRegistry(__instance);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    [HarmonyPrefix]
    private static void PickableInteractPrefix(Pickable __instance, Humanoid character)
    {
        // Only interactions by a Player are marked; other Humanoid callers are ignored.
        if (__instance == null || character is not Player)
            return;

        if (ModContext.config == null || !ModContext.config.ReplantOnHarvest)
            return;

        string prefabName = Utils.GetPrefabName(__instance.gameObject);
        // Registry keys are grown pickable names, so only pickables grown from a registered plant
        // get marked.
        if (!ReplantDB.Registry.ContainsKey(prefabName))
            return;

        PendingReplants.Add(__instance.GetInstanceID());
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
    [HarmonyPrefix]
    private static void PickableSetPickedPrefix(Pickable __instance, bool picked)
    {
        if (__instance == null || !picked)
            return;

        if (ModContext.config == null || !ModContext.config.ReplantOnHarvest)
            return;

        int instanceId = __instance.GetInstanceID();
        // Remove both tests for the mark and consumes it. A SetPicked call without a preceding
        // marked Interact does nothing, and each mark yields at most one replant attempt.
        if (!PendingReplants.Remove(instanceId))
            return;

        TryReplant(__instance);
    }

    private static void RebuildRegistry(ZNetScene scene)
    {
        if (scene == null)
            return;

        // Both maps are emptied before refilling so entries from an earlier scene do not survive.
        ModContext.PrefabRefs.Clear();
        ReplantDB.Registry.Clear();

        List<UnityEngine.GameObject> prefabs = scene.m_prefabs;
        if (prefabs == null)
            return;

        // The first pass maps every non-null prefab by name. If two prefabs share a name, the
        // later one in the list wins.
        for (int i = 0; i < prefabs.Count; i++)
        {
            UnityEngine.GameObject prefab = prefabs[i];
            if (prefab == null)
                continue;

            ModContext.PrefabRefs[prefab.name] = prefab;
        }

        // The second pass keeps only prefabs with a Piece and a Plant and a non-empty grown list.
        // A single null grown prefab, or one lacking Pickable or having Vine or TreeBase, rejects
        // the whole plant.
        for (int i = 0; i < prefabs.Count; i++)
        {
            UnityEngine.GameObject prefab = prefabs[i];
            if (prefab == null)
                continue;

            if (prefab.GetComponent<Piece>() == null)
                continue;

            Plant plant = prefab.GetComponent<Plant>();
            if (plant == null)
                continue;

            if (plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0)
                continue;

            bool compatible = true;
            for (int g = 0; g < plant.m_grownPrefabs.Length; g++)
            {
                UnityEngine.GameObject grownPrefab = plant.m_grownPrefabs[g];
                if (grownPrefab == null)
                {
                    compatible = false;
                    break;
                }

                if (grownPrefab.GetComponent<Pickable>() == null)
                {
                    compatible = false;
                    break;
                }

                if (grownPrefab.GetComponent<Vine>() != null)
                {
                    compatible = false;
                    break;
                }

                if (grownPrefab.GetComponent<TreeBase>() != null)
                {
                    compatible = false;
                    break;
                }
            }

            if (!compatible)
                continue;

            // Exceptions from building a ReplantDB are swallowed so one bad prefab does not stop
            // the scan. If two plants yield the same pickable name, the later one overwrites the
            // earlier.
            try
            {
                ReplantDB data = new ReplantDB(prefab);
                if (data.Pickable == null)
                    continue;

                ReplantDB.Registry[data.Pickable.name] = data;
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// Resolves the harvested pickable to its registry entry, then turns the entry's PlantName into
    /// a prefab through PrefabRefs. It places that prefab's Piece via PlacementController, passing
    /// the harvested object as the reference. Any missing link along the way stops it silently.
    /// </summary>
    private static void TryReplant(Pickable pickable)
    {
        Player player = Player.m_localPlayer;
        if (player == null || pickable == null)
            return;

        // The harvested pickable's prefab name is used as the registry key. If that key is not
        // registered, nothing is replanted.
        string prefabName = Utils.GetPrefabName(pickable.gameObject);
        if (!ReplantDB.Registry.TryGetValue(prefabName, out ReplantDB replantData))
            return;

        if (string.IsNullOrEmpty(replantData.PlantName) || !ModContext.PrefabRefs.TryGetValue(replantData.PlantName, out UnityEngine.GameObject plantPrefab) || plantPrefab == null)
            return;

        Piece pieceComponent = plantPrefab.GetComponent<Piece>();
        if (pieceComponent == null)
            return;

        // Building requirements are checked only when the player is not in no-placement-cost mode.
        // If the player lacks the materials, no replant happens.
        if (!player.m_noPlacementCost && !player.HaveRequirements(pieceComponent, Player.RequirementMode.CanBuild))
            return;

        PlacementController.PlacePiece(player, pickable.gameObject, pieceComponent.gameObject);
    }
}
