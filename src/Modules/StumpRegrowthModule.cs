/*
 * Hooks stump regrowth into Valheim through Harmony patches. When a tree spawns its log, the
 * prefix records the tree's prefab hash and position. The postfix then finds the stump prefab
 * within a short distance of that spot and stamps the stump's ZDO with the tree hash and a start
 * time, then attaches StumpRegrowthBehaviour. A ZNetView Awake postfix re-attaches the behaviour
 * to any object whose ZDO carries both keys, so stumps that load later keep counting down. A
 * HoverText postfix appends the countdown, and Shutdown removes every patch.
 */
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace EncounterQoL.Modules;

internal sealed class StumpRegrowthModule : EncounterQoL.Core.IQoLModule
{
    /// <summary>
    /// ZDO keys shared with StumpRegrowthBehaviour. An object counts as a regrowing stump only when
    /// both keys are set.
    /// </summary>
    internal const string TreePrefabKey = "encounterqol_stump_tree_prefab";
    internal const string RegrowStartKey = "encounterqol_stump_regrow_start";
    /// <summary>
    /// Metres between the tree's position and a candidate stump; it is compared squared, so 0.35
    /// becomes 0.1225.
    /// </summary>
    private const float MatchDistance = 0.35f;

    private readonly BepInEx.Configuration.ConfigFile _config;
    private readonly BepInEx.Logging.ManualLogSource _log;
    private Harmony _harmony;

    /// <summary>
    /// Static so that the behaviour can read it; null until Initialize runs.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<int> RegrowthMinutes { get; private set; }

    internal StumpRegrowthModule(BepInEx.Configuration.ConfigFile config, BepInEx.Logging.ManualLogSource log)
    {
        _config = config;
        _log = log;
    }

    public string Name => "Stump Regrowth";

    public void Initialize()
    {
        // Bound as a synced entry with a default of 5 and limited to the range 1–60 minutes.
        RegrowthMinutes = _config.BindConfig(
            "Stump Regrowth",
            "Stump Regrowth Time (1-60 min)",
            5,
            "Real-time gameplay minutes before an intact tree stump regrows its original tree. Destroying the stump permanently prevents regrowth.",
            synced: true,
            acceptableValues: new BepInEx.Configuration.AcceptableValueRange<int>(1, 60));

        var sourceMethod = AccessTools.Method(typeof(TreeBase), nameof(TreeBase.SpawnLog), new[] { typeof(Vector3) });
        var prefix = AccessTools.Method(typeof(StumpRegrowthModule), nameof(TreeBaseSpawnLogPrefix));
        var postfix = AccessTools.Method(typeof(StumpRegrowthModule), nameof(TreeBaseSpawnLogPostfix));
        var awakeMethod = AccessTools.Method(typeof(ZNetView), "Awake");
        var awakePostfix = AccessTools.Method(typeof(StumpRegrowthModule), nameof(ZNetViewAwakePostfix));
        var hoverMethod = AccessTools.Method(typeof(HoverText), nameof(HoverText.GetHoverText));
        var hoverPostfix = AccessTools.Method(typeof(StumpRegrowthModule), nameof(HoverTextGetHoverTextPostfix));

        // If any lookup fails, nothing is patched and the module stays inert, although the config
        // entry is already bound.
        if (sourceMethod == null || prefix == null || postfix == null ||
            awakeMethod == null || awakePostfix == null || hoverMethod == null || hoverPostfix == null)
        {
            _log.LogError("Stump Regrowth could not locate one or more required Valheim methods.");
            return;
        }

        // UnpatchSelf in Shutdown removes only the patches made under this ID.
        _harmony = new Harmony("com.taltavia.encounterqol.stumpregrowth");
        _harmony.Patch(sourceMethod, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
        _harmony.Patch(awakeMethod, postfix: new HarmonyMethod(awakePostfix));
        _harmony.Patch(hoverMethod, postfix: new HarmonyMethod(hoverPostfix));

        _log.LogInfo($"Stump Regrowth initialized. Regrowth time: {RegrowthMinutes.Value} minute(s).");
    }

    /// <summary>
    /// Harmony passes __state from this prefix to the postfix. It defaults to Valid = false, so any
    /// failed check here makes the postfix do nothing. Only the owner of the tree proceeds.
    /// </summary>
    private static void TreeBaseSpawnLogPrefix(TreeBase __instance, out StumpSpawnState __state)
    {
        __state = default;

        if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || __instance.m_stubPrefab == null || ZNetScene.instance == null)
            return;

        var zdo = __instance.m_nview.GetZDO();
        if (zdo == null)
            return;

        // The tree's own prefab hash, which is later used to respawn the same tree.
        int treePrefabHash = zdo.GetPrefab();
        int stumpPrefabHash = ZNetScene.instance.GetPrefabHash(__instance.m_stubPrefab);
        if (treePrefabHash == 0 || stumpPrefabHash == 0)
            return;

        __state.Valid = true;
        __state.TreePrefabHash = treePrefabHash;
        __state.StumpPrefabHash = stumpPrefabHash;
        __state.Position = __instance.transform.position;
    }

    private static void TreeBaseSpawnLogPostfix(TreeBase __instance, StumpSpawnState __state)
    {
        if (!__state.Valid || ZNet.instance == null)
            return;

        // The stump is located by prefab hash and proximity to the tree's captured position.
        var stump = FindStump(__state.StumpPrefabHash, __state.Position);
        if (stump == null || !stump.IsValid() || !stump.IsOwner())
            return;

        var zdo = stump.GetZDO();
        if (zdo == null)
            return;

        zdo.Set(TreePrefabKey, __state.TreePrefabHash);
        // Stored as ticks of the network time; StumpRegrowthBehaviour turns them back into a
        // DateTime.
        zdo.Set(RegrowStartKey, ZNet.instance.GetTime().Ticks);
        AttachBehaviour(stump);
    }

    private static ZNetView FindStump(int stumpPrefabHash, Vector3 position)
    {
        // Scans every ZNetView in the scene, once per log spawn.
        var views = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
        float maxSqrDistance = MatchDistance * MatchDistance;
        ZNetView closest = null;
        float closestSqrDistance = float.MaxValue;

        foreach (var view in views)
        {
            if (view == null || !view.IsValid())
                continue;

            var zdo = view.GetZDO();
            if (zdo == null || zdo.GetPrefab() != stumpPrefabHash)
                continue;

            float sqrDistance = (view.transform.position - position).sqrMagnitude;
            // Candidates beyond 0.35 m are dropped, while exactly 0.35 m is accepted. Ties keep
            // the first view found.
            if (sqrDistance > maxSqrDistance || sqrDistance >= closestSqrDistance)
                continue;

            closest = view;
            closestSqrDistance = sqrDistance;
        }

        return closest;
    }

    /// <summary>
    /// Covers stumps created or loaded after the log spawn, for example when the area is reloaded.
    /// </summary>
    private static void ZNetViewAwakePostfix(ZNetView __instance)
    {
        AttachBehaviour(__instance);
    }

    internal static void AttachBehaviour(ZNetView view)
    {
        if (view == null || !view.IsValid())
            return;

        var zdo = view.GetZDO();
        if (zdo == null)
            return;

        int treePrefabHash = zdo.GetInt(TreePrefabKey, 0);
        long startTicks = zdo.GetLong(RegrowStartKey, 0L);
        // Both keys are required, so ordinary objects without them get no behaviour.
        if (treePrefabHash == 0 || startTicks <= 0L)
            return;

        // Guards against a duplicate component when the spawn postfix and Awake both attach one.
        if (view.GetComponent<StumpRegrowthBehaviour>() == null)
            view.gameObject.AddComponent<StumpRegrowthBehaviour>();
    }

    private static void HoverTextGetHoverTextPostfix(HoverText __instance, ref string __result)
    {
        if (__instance == null)
            return;

        // Falls back to the parent in case the HoverText sits on a child of the stump.
        var behaviour = __instance.GetComponent<StumpRegrowthBehaviour>();
        if (behaviour == null)
            behaviour = __instance.GetComponentInParent<StumpRegrowthBehaviour>();

        if (behaviour == null)
            return;

        string detail = behaviour.GetRegrowthHoverDetail();
        if (string.IsNullOrEmpty(detail))
            return;

        // An empty hover result is given the label "Stump" so the detail line has something above
        // it.
        if (string.IsNullOrEmpty(__result))
            __result = "Stump";

        __result += "\n" + detail;
    }

    public void Shutdown()
    {
        if (_harmony != null)
        {
            _harmony.UnpatchSelf();
            _harmony = null;
        }
    }

    /// <summary>
    /// Carries the prefix's findings to the postfix for a single SpawnLog call.
    /// </summary>
    private struct StumpSpawnState
    {
        internal bool Valid;
        internal int TreePrefabHash;
        internal int StumpPrefabHash;
        internal Vector3 Position;
    }
}
