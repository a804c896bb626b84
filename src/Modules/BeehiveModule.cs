/*
 * Raises beehive capacity and makes nearby plants grow faster by patching hive and plant methods
 * with Harmony once Initialize runs. Hive Awake registers each hive in a static list, and plant
 * Awake attaches a PollinationVisual and stamps a pollination clock on the plant's ZDO. On each
 * plant update, the owner turns the time since that stamp into extra growth seconds whenever a
 * valid hive lies within 30 m, and the TimeSincePlanted postfix adds those seconds to the plant's
 * age. TryGetPollinatingHive is the shared nearest-hive lookup and caches its answer per plant for
 * one second. Shutdown removes the patches and clears both static collections.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx.Logging;
using HarmonyLib;

namespace EncounterQoL.Modules
{
    internal sealed class BeehiveModule : EncounterQoL.Core.IQoLModule
    {
        /// <summary>
        /// Written into each hive's maximum in the Awake postfix, replacing the value the hive had.
        /// </summary>
        internal const int HoneyCapacity = 30;
        internal const float PollinationRadius = 30f;
        internal const float PollinationGrowthMultiplier = 1.5f;
        private const float PollinationCacheSeconds = 1f;

        /// <summary>
        /// ZDO keys come from stable string hashes, so every peer computes the same integers. This
        /// key holds banked bonus seconds; the next one holds the tick time up to which the bonus
        /// has been counted.
        /// </summary>
        private static readonly int PollinationBonusKey = StringExtensionMethods.GetStableHashCode("com.taltavia.encounterqol.pollinationBonus");
        private static readonly int PollinationLastTimeKey = StringExtensionMethods.GetStableHashCode("com.taltavia.encounterqol.pollinationLastTime");
        /// <summary>
        /// Shared by all plants' lookups; destroyed hives are pruned during searches, not when they
        /// are destroyed.
        /// </summary>
        private static readonly List<Beehive> Hives = new List<Beehive>();
        /// <summary>
        /// Keyed by Unity instance ID, which only identifies an object within the running session,
        /// so entries live only in memory.
        /// </summary>
        private static readonly Dictionary<int, PollinationCacheEntry> PollinationCache = new Dictionary<int, PollinationCacheEntry>();

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        public BeehiveModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Beehive Improvements";

        public void Initialize()
        {
            MethodInfo beehiveAwakeMethod = AccessTools.Method(typeof(Beehive), "Awake");
            MethodInfo plantAwakeMethod = AccessTools.Method(typeof(Plant), "Awake");
            MethodInfo plantUpdateMethod = AccessTools.Method(typeof(Plant), "SUpdate");
            MethodInfo plantGrowthPercentMethod = AccessTools.Method(typeof(Plant), "TimeSincePlanted");
            MethodInfo beehivePostfix = AccessTools.Method(typeof(BeehiveModule), nameof(BeehiveAwakePostfix));
            MethodInfo plantAwakePostfix = AccessTools.Method(typeof(BeehiveModule), nameof(PlantAwakePostfix));
            MethodInfo plantUpdatePrefix = AccessTools.Method(typeof(BeehiveModule), nameof(PlantSUpdatePrefix));
            MethodInfo plantGrowthPostfix = AccessTools.Method(typeof(BeehiveModule), nameof(TimeSincePlantedPostfix));

            // Patching is all or nothing: if any target or patch method is missing, nothing is
            // patched and the module stays inactive.
            if (beehiveAwakeMethod == null || plantAwakeMethod == null || plantUpdateMethod == null || plantGrowthPercentMethod == null ||
                beehivePostfix == null || plantAwakePostfix == null || plantUpdatePrefix == null || plantGrowthPostfix == null)
            {
                _log.LogError("Beehive Improvements could not locate one or more required methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.beehive");
            _harmony.Patch(beehiveAwakeMethod, postfix: new HarmonyMethod(beehivePostfix));
            _harmony.Patch(plantAwakeMethod, postfix: new HarmonyMethod(plantAwakePostfix));
            _harmony.Patch(plantUpdateMethod, prefix: new HarmonyMethod(plantUpdatePrefix));
            _harmony.Patch(plantGrowthPercentMethod, postfix: new HarmonyMethod(plantGrowthPostfix));

            _log.LogInfo($"Beehive Improvements initialized. Honey capacity {HoneyCapacity}; pollination radius 30m; pollinated plants grow at 1.5x speed.");
        }

        private static void BeehiveAwakePostfix(Beehive __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The Contains check keeps a hive from being listed twice, at the cost of a linear
            // scan per registration.
            __instance.m_maxHoney = HoneyCapacity;

            if (!Hives.Contains(__instance))
            {
                Hives.Add(__instance);
            }
        }

        private static void PlantAwakePostfix(Plant __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Checked first so a plant never carries two visual components.
            if (__instance.GetComponent<PollinationVisual>() == null)
            {
                __instance.gameObject.AddComponent<PollinationVisual>();
            }

            InitializePlantPollinationClock(__instance);
        }

        /// <summary>
        /// Starts the clock only on the ZDO owner and only when no stamp exists yet, so a later
        /// Awake does not reset the time being counted.
        /// </summary>
        private static void InitializePlantPollinationClock(Plant plant)
        {
            if (plant == null || plant.m_nview == null || !plant.m_nview.IsValid() || !plant.m_nview.IsOwner() || ZNet.instance == null)
            {
                return;
            }

            ZDO zdo = plant.m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            if (zdo.GetLong(PollinationLastTimeKey, 0L) != 0L)
            {
                return;
            }

            zdo.Set(PollinationLastTimeKey, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>
        /// Runs before each plant update on the owning peer. It always moves the stamp to now, so
        /// each interval is counted once, and then adds half the interval as bonus if a hive is
        /// pollinating. Example: 120 s since the last stamp with a hive nearby gives 120 * (1.5 -
        /// 1) = 60 bonus seconds.
        /// </summary>
        private static void PlantSUpdatePrefix(Plant __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || ZNet.instance == null)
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

                DateTime currentTime = ZNet.instance.GetTime();
                long lastTimeTicks = zdo.GetLong(PollinationLastTimeKey, 0L);
                // A missing stamp only starts the clock; that first interval earns no bonus.
                if (lastTimeTicks <= 0L)
                {
                    zdo.Set(PollinationLastTimeKey, currentTime.Ticks);
                    return;
                }

                double elapsedSeconds;
                try
                {
                    DateTime lastTime = new DateTime(lastTimeTicks);
                    elapsedSeconds = Math.Max(0d, (currentTime - lastTime).TotalSeconds);
                }
                catch
                {
                    elapsedSeconds = 0d;
                }

                // The stamp is advanced before the hive check, so time spent without a hive is
                // dropped rather than credited once a hive appears.
                zdo.Set(PollinationLastTimeKey, currentTime.Ticks);

                if (elapsedSeconds <= 0d || !TryGetPollinatingHive(__instance, out _))
                {
                    return;
                }

                double extraGrowthSeconds = elapsedSeconds * (PollinationGrowthMultiplier - 1d);
                // Added to the running total stored on the ZDO; this method only ever increases
                // it.
                float pollinationBonus = zdo.GetFloat(PollinationBonusKey, 0f) + (float)extraGrowthSeconds;
                zdo.Set(PollinationBonusKey, pollinationBonus);
            }
            catch
            {
                // Ignore ZDO issues. Compatibility patches must never interfere
                // with normal Valheim growth ticks.
            }
        }

        /// <summary>
        /// Adds the banked bonus to the plant's reported age. When a hive is pollinating now, it
        /// also adds the bonus not yet banked for the open interval, so the age matches what the
        /// next update would bank. Example: 200 banked + a 40 s open interval gives 200 + 20 = 220
        /// seconds added.
        /// </summary>
        private static void TimeSincePlantedPostfix(Plant __instance, ref double __result)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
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

                // Clamped so a negative stored value cannot shorten growth below normal.
                double pollinationBonus = Math.Max(0d, zdo.GetFloat(PollinationBonusKey, 0f));

                // Also include the currently active pollination interval so
                // plants benefit correctly if a hive is harvested before the
                // next update tick has been persisted.
                if (ZNet.instance != null && TryGetPollinatingHive(__instance, out _))
                {
                    long lastTimeTicks = zdo.GetLong(PollinationLastTimeKey, 0L);
                    if (lastTimeTicks > 0L)
                    {
                        try
                        {
                            DateTime lastTime = new DateTime(lastTimeTicks);
                            double currentInterval = Math.Max(0d, (ZNet.instance.GetTime() - lastTime).TotalSeconds);
                            pollinationBonus += currentInterval * (PollinationGrowthMultiplier - 1d);
                        }
                        catch
                        {
                            // Ignore invalid ZDO timestamps.
                        }
                    }
                }

                // Valheim's TimeSincePlanted is measured in seconds. Adding the
                // bonus as extra elapsed seconds produces 1.5x growth speed.
                __result += pollinationBonus;
            }
            catch
            {
                // Ignore damaged ZDO data and leave vanilla growth behavior intact.
            }
        }

        internal static bool IsPollinated(Plant plant)
        {
            return TryGetPollinatingHive(plant, out _);
        }

        /// <summary>
        /// Finds the nearest hive within PollinationRadius that passes IsHiveValidForPollination. A
        /// cached result, including a null "no hive" result, is reused until it expires, so a hive
        /// that appears or fails within that second is noticed late.
        /// </summary>
        internal static bool TryGetPollinatingHive(Plant plant, out Beehive hive)
        {
            hive = null;
            if (plant == null)
            {
                return false;
            }

            int plantId = plant.GetInstanceID();
            // Time.time is game time in seconds; each entry lives for PollinationCacheSeconds.
            if (PollinationCache.TryGetValue(plantId, out var cached) && Time.time < cached.ExpiresAt)
            {
                hive = cached.Hive;
                return hive != null;
            }

            Vector3 plantPosition = plant.transform.position;
            // Starts at the radius squared, 900, so a hive exactly 30 m away still qualifies, and
            // each accepted hive tightens the bound.
            float nearestSquaredDistance = PollinationRadius * PollinationRadius;
            Beehive nearestHive = null;

            // Walks backwards so that RemoveAt on a destroyed hive does not skip the next entry;
            // Unity's overloaded null check reports destroyed hives as null.
            for (int i = Hives.Count - 1; i >= 0; i--)
            {
                Beehive candidate = Hives[i];
                if (candidate == null)
                {
                    Hives.RemoveAt(i);
                    continue;
                }

                Vector3 offset = candidate.transform.position - plantPosition;
                float squaredDistance = offset.sqrMagnitude;
                if (squaredDistance > nearestSquaredDistance || !IsHiveValidForPollination(candidate))
                {
                    continue;
                }

                nearestSquaredDistance = squaredDistance;
                nearestHive = candidate;
            }

            // The result is cached even when no hive is found, so a plant far from any hive
            // repeats the scan at most once per second.
            PollinationCache[plantId] = new PollinationCacheEntry
            {
                ExpiresAt = Time.time + PollinationCacheSeconds,
                Hive = nearestHive
            };

            hive = nearestHive;
            return hive != null;
        }

        /// <summary>
        /// Exceptions from the hive checks count as invalid, so one failing hive cannot abort the
        /// whole search.
        /// </summary>
        private static bool IsHiveValidForPollination(Beehive hive)
        {
            if (hive == null || hive.m_nview == null || !hive.m_nview.IsValid())
            {
                return false;
            }

            try
            {
                // A hive can pollinate if it is in a valid biome and has enough
                // open space around it. Sunlight is intentionally not required
                // for this QoL pass: it affects honey production, not plant
                // pollination.
                return hive.CheckBiome() && hive.HaveFreeSpace();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called from PollinationVisual.OnDestroy so a destroyed plant's cache entry does not
        /// linger; other entries stay until Shutdown.
        /// </summary>
        internal static void ForgetPlant(Plant plant)
        {
            if (plant == null)
            {
                return;
            }

            PollinationCache.Remove(plant.GetInstanceID());
        }

        /// <summary>
        /// The static collections are cleared as well, so hives that are already awake are not
        /// listed again until their Awake runs again.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            Hives.Clear();
            PollinationCache.Clear();
        }

        /// <summary>
        /// Hive is null for a cached "no hive in range" result.
        /// </summary>
        private struct PollinationCacheEntry
        {
            internal float ExpiresAt;
            internal Beehive Hive;
        }
    }

    /// <summary>
    /// Shows a copy of the pollinating hive's bee effect above a sample of plants during daylight,
    /// rechecking once per RefreshSeconds.
    /// </summary>
    internal sealed class PollinationVisual : MonoBehaviour
    {
        private const float RefreshSeconds = 1f;
        private const uint BeeVisualSampleCount = 4u; // roughly 1 in 4 plants.

        private Plant _plant;
        private bool _showBeesAtThisPlant;
        private GameObject _beeEffect;
        private float _nextRefresh;

        private void Awake()
        {
            _plant = GetComponent<Plant>();
            if (_plant == null)
            {
                return;
            }

            Vector3 position = _plant.transform.position;
            // Position is snapped to a quarter-metre grid, so the same plant at the same position
            // always gets the same sample choice.
            int gridX = Mathf.RoundToInt(position.x * 4f);
            int gridZ = Mathf.RoundToInt(position.z * 4f);

            // The same plant always gets the same result. We do not use Random,
            // so no infinite spawn/destroy retry loop can happen.
            uint hash = unchecked((uint)((gridX * 73856093) ^ (gridZ * 19349663)));
            // Folds the high bits into the low ones before the modulo, since modulo 4 alone would
            // read only the lowest two bits.
            hash ^= hash >> 16;
            // Example: a hash whose lowest two bits are 00 gives 0 modulo 4 and shows bees; any
            // other hash never shows them for this plant.
            _showBeesAtThisPlant = hash % BeeVisualSampleCount == 0u;
        }

        private void Update()
        {
            if (!_showBeesAtThisPlant || _plant == null || Time.time < _nextRefresh)
            {
                return;
            }

            // Throttles the hive lookup and visibility changes to one per RefreshSeconds.
            _nextRefresh = Time.time + RefreshSeconds;

            // No particles at night.
            if (!EnvMan.IsDaylight() || !BeehiveModule.TryGetPollinatingHive(_plant, out Beehive hive))
            {
                SetVisible(false);
                return;
            }

            // The effect is created on the first pollinated daylight refresh and reused
            // afterwards; when pollination stops it is only hidden, not destroyed.
            EnsureBeeEffect(hive);
            if (_beeEffect == null)
            {
                return;
            }

            _beeEffect.transform.position = GetBeePosition(_plant);
            _beeEffect.SetActive(true);
        }

        private void EnsureBeeEffect(Beehive hive)
        {
            if (_beeEffect != null || hive == null || hive.m_beeEffect == null)
            {
                return;
            }

            GameObject source = hive.m_beeEffect;
            // Cloned from the hive's effect, then parented to the plant while keeping its world
            // position.
            _beeEffect = UnityEngine.Object.Instantiate(source, GetBeePosition(_plant), Quaternion.identity);
            _beeEffect.name = "EncounterQoL_PollinationBees";
            _beeEffect.transform.SetParent(transform, true);
            _beeEffect.SetActive(true);
        }

        private void SetVisible(bool visible)
        {
            if (_beeEffect != null)
            {
                _beeEffect.SetActive(visible);
            }
        }

        /// <summary>
        /// Places bees 0.25 above the top of the first child collider's bounds, or 0.8 above the
        /// plant's origin when there is no collider.
        /// </summary>
        private static Vector3 GetBeePosition(Plant plant)
        {
            Collider collider = plant.GetComponentInChildren<Collider>();
            if (collider != null)
            {
                Bounds bounds = collider.bounds;
                return new Vector3(bounds.center.x, bounds.max.y + 0.25f, bounds.center.z);
            }

            return plant.transform.position + Vector3.up * 0.8f;
        }

        /// <summary>
        /// Destroys the clone explicitly and drops the plant's entry from the pollination cache.
        /// </summary>
        private void OnDestroy()
        {
            if (_beeEffect != null)
            {
                Destroy(_beeEffect);
                _beeEffect = null;
            }

            BeehiveModule.ForgetPlant(_plant);
        }
    }
}
