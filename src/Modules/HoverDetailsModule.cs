/*
 * Extends in-game hover and crosshair text with timers and status lines by attaching Harmony
 * postfixes to the game's hover methods. Initialize first looks up every target and postfix by
 * reflection, and only when all are found does it create one Harmony instance and apply the
 * patches; Shutdown removes them through that same instance. The plant and pickable postfixes are
 * defined here, and both turn remaining seconds into text through FormatRemainingTime, while the
 * other postfixes come from separate helper classes. Each postfix runs after the original method
 * and rewrites its string result through the ref parameter.
 */
using EncounterQoL.Core;
using HarmonyLib;
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class HoverDetailsModule : IQoLModule
    {
        /// <summary>
        /// Logger passed in by whoever creates the module; used only for the init error and success
        /// messages.
        /// </summary>
        private readonly ManualLogSource _log;
        /// <summary>
        /// Stays null until Initialize passes the lookup check, so Shutdown can tell whether
        /// anything was patched.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Internal, so only code in this assembly can create the module.
        /// </summary>
        internal HoverDetailsModule(ManualLogSource log) { _log = log; }
        public string Name => "Expanded Hover Details";
        public void Initialize()
        {
            // Every target and postfix is resolved before any patch is applied; a renamed or
            // missing method yields null here instead of throwing.
            MethodInfo plantHover = AccessTools.Method(typeof(Plant), "GetHoverText");
            MethodInfo plantPostfix = AccessTools.Method(typeof(HoverDetailsModule), nameof(PlantGetHoverTextPostfix));
            MethodInfo pickableHover = AccessTools.Method(typeof(Pickable), "GetHoverText");
            MethodInfo pickablePostfix = AccessTools.Method(typeof(HoverDetailsModule), nameof(PickableGetHoverTextPostfix));
            MethodInfo addOre = AccessTools.Method(typeof(Smelter), "OnHoverAddOre");
            MethodInfo addFuel = AccessTools.Method(typeof(Smelter), "OnHoverAddFuel");
            MethodInfo emptyOre = AccessTools.Method(typeof(Smelter), "OnHoverEmptyOre");
            MethodInfo orePostfix = AccessTools.Method(typeof(SmelterHoverDetails), nameof(SmelterHoverDetails.OnHoverAddOrePostfix));
            MethodInfo fuelPostfix = AccessTools.Method(typeof(SmelterHoverDetails), nameof(SmelterHoverDetails.OnHoverAddFuelPostfix));
            MethodInfo emptyPostfix = AccessTools.Method(typeof(SmelterHoverDetails), nameof(SmelterHoverDetails.OnHoverEmptyOrePostfix));
            MethodInfo fermenterHover = AccessTools.Method(typeof(Fermenter), "GetHoverText");
            MethodInfo fermenterPostfix = AccessTools.Method(typeof(FermenterHoverDetails), nameof(FermenterHoverDetails.GetHoverTextPostfix));
            MethodInfo cookingStationHover = AccessTools.Method(typeof(CookingStation), "HoverText");
            MethodInfo cookingStationPostfix = AccessTools.Method(typeof(CookingStationHoverDetails), nameof(CookingStationHoverDetails.HoverTextPostfix));
            MethodInfo hearthHover = AccessTools.Method(typeof(Fireplace), "GetHoverText");
            MethodInfo hearthPostfix = AccessTools.Method(typeof(FireplaceHoverDetails), nameof(FireplaceHoverDetails.GetHoverTextPostfix));
            MethodInfo collectorHover = AccessTools.Method(typeof(SapCollector), "GetHoverText");
            MethodInfo collectorPostfix = AccessTools.Method(typeof(SapCollectorHoverDetails), nameof(SapCollectorHoverDetails.GetHoverTextPostfix));
            MethodInfo beehiveHover = AccessTools.Method(typeof(Beehive), "GetHoverText");
            MethodInfo beehivePostfix = AccessTools.Method(typeof(BeehiveHoverDetails), nameof(BeehiveHoverDetails.GetHoverTextPostfix));
            MethodInfo tameableHover = AccessTools.Method(typeof(Tameable), "GetHoverText");
            MethodInfo tameablePostfix = AccessTools.Method(typeof(TameableHoverDetails), nameof(TameableHoverDetails.GetHoverTextPostfix));
            MethodInfo characterHover = AccessTools.Method(typeof(Character), "GetHoverText");
            MethodInfo characterPostfix = AccessTools.Method(typeof(TameableHoverDetails), nameof(TameableHoverDetails.CharacterGetHoverTextPostfix));
            MethodInfo vagonHover = AccessTools.Method(typeof(Vagon), "GetHoverText");
            MethodInfo vagonPostfix = AccessTools.Method(typeof(VehicleHoverDetails), nameof(VehicleHoverDetails.VagonGetHoverTextPostfix));
            MethodInfo shipControlHover = AccessTools.Method(typeof(ShipControlls), "GetHoverText");
            MethodInfo shipControlPostfix = AccessTools.Method(typeof(VehicleHoverDetails), nameof(VehicleHoverDetails.ShipControllsGetHoverTextPostfix));
            // Resolved next to the vehicle postfixes but applied to Hud.UpdateCrosshair below,
            // next to the tameable crosshair postfix.
            MethodInfo vehicleCrosshairPostfix = AccessTools.Method(typeof(VehicleHoverDetails), nameof(VehicleHoverDetails.UpdateCrosshairPostfix));
            MethodInfo containerHover = AccessTools.Method(typeof(Container), "GetHoverText");
            MethodInfo containerPostfix = AccessTools.Method(typeof(ContainerHoverDetails), nameof(ContainerHoverDetails.GetHoverTextPostfix));
            MethodInfo crosshairUpdate = AccessTools.Method(typeof(Hud), "UpdateCrosshair");
            MethodInfo crosshairPostfix = AccessTools.Method(typeof(TameableHoverDetails), nameof(TameableHoverDetails.UpdateCrosshairPostfix));
            // One missing method aborts the whole module before the Harmony instance exists, so no
            // partial set of patches is left active and Shutdown has nothing to undo.
            if (plantHover == null || plantPostfix == null || pickableHover == null || pickablePostfix == null || addOre == null || addFuel == null || emptyOre == null || orePostfix == null || fuelPostfix == null || emptyPostfix == null || fermenterHover == null || fermenterPostfix == null || cookingStationHover == null || cookingStationPostfix == null || hearthHover == null || hearthPostfix == null || collectorHover == null || collectorPostfix == null || beehiveHover == null || beehivePostfix == null || tameableHover == null || tameablePostfix == null || characterHover == null || characterPostfix == null || vagonHover == null || vagonPostfix == null || shipControlHover == null || shipControlPostfix == null || crosshairUpdate == null || crosshairPostfix == null || vehicleCrosshairPostfix == null || containerHover == null || containerPostfix == null)
            {
                _log.LogError("Expanded Hover Details could not locate one or more required hover methods.");
                return;
            }
            // The id groups these patches so that UnpatchSelf in Shutdown removes only them.
            _harmony = new Harmony("com.taltavia.encounterqol.hoverdetails");
            _harmony.Patch(plantHover, postfix: new HarmonyMethod(plantPostfix));
            _harmony.Patch(pickableHover, postfix: new HarmonyMethod(pickablePostfix));
            _harmony.Patch(addOre, postfix: new HarmonyMethod(orePostfix));
            _harmony.Patch(addFuel, postfix: new HarmonyMethod(fuelPostfix));
            _harmony.Patch(emptyOre, postfix: new HarmonyMethod(emptyPostfix));
            _harmony.Patch(fermenterHover, postfix: new HarmonyMethod(fermenterPostfix));
            _harmony.Patch(cookingStationHover, postfix: new HarmonyMethod(cookingStationPostfix));
            _harmony.Patch(hearthHover, postfix: new HarmonyMethod(hearthPostfix));
            _harmony.Patch(collectorHover, postfix: new HarmonyMethod(collectorPostfix));
            _harmony.Patch(beehiveHover, postfix: new HarmonyMethod(beehivePostfix));
            _harmony.Patch(tameableHover, postfix: new HarmonyMethod(tameablePostfix));
            _harmony.Patch(characterHover, postfix: new HarmonyMethod(characterPostfix));
            _harmony.Patch(vagonHover, postfix: new HarmonyMethod(vagonPostfix));
            _harmony.Patch(shipControlHover, postfix: new HarmonyMethod(shipControlPostfix));
            _harmony.Patch(containerHover, postfix: new HarmonyMethod(containerPostfix));
            // The same target method receives two postfixes; both stay attached until Shutdown.
            _harmony.Patch(crosshairUpdate, postfix: new HarmonyMethod(crosshairPostfix));
            _harmony.Patch(crosshairUpdate, postfix: new HarmonyMethod(vehicleCrosshairPostfix));
            _log.LogInfo("Expanded Hover Details initialized. Plant, resource, and production status details active.");
        }
        /// <summary>
        /// Appends a growth line to the plant's own hover text, and skips when that text is null or
        /// empty so nothing is added to a blank hover.
        /// </summary>
        private static void PlantGetHoverTextPostfix(Plant __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result)) return;
            // Any exception from here on is swallowed, leaving the text with whatever lines were
            // already appended.
            try
            {
                double elapsed = __instance.TimeSincePlanted();
                // Remaining is the grow time minus the time since planting; e.g. a grow time of
                // 3000 s with 1200 s elapsed gives 1800 s, shown as 30m 00s. It goes negative once
                // the plant is past its time.
                double remaining = __instance.GetGrowTime() - elapsed;
                // Only a Healthy status gets the "Ready" wording; any other status shows the plain
                // timer or the conditional ready message.
                bool matured = __instance.GetStatus() == Plant.Status.Healthy;
                string timer;
                if (remaining > 0d)
                {
                    string timeText = FormatRemainingTime(remaining);
                    timer = matured ? "Ready in: " + timeText : "Timer remaining: " + timeText;
                }
                else
                {
                    timer = matured ? "Ready now" : "Ready when conditions are valid";
                }
                __result += "\n" + timer;
                // The pollination line comes from BeehiveModule and is added after the timer, so
                // it appears last.
                if (BeehiveModule.IsPollinated(__instance)) __result += "\nPollinated: 1.5x growth";
            }
            catch
            {
            }
        }
        /// <summary>
        /// Unlike the plant postfix, this replaces the whole hover text with the name plus a
        /// respawn status. It does so only for picked items that have a positive respawn time and a
        /// valid network view; otherwise the original text stands.
        /// </summary>
        private static void PickableGetHoverTextPostfix(Pickable __instance, ref string __result)
        {
            if (__instance == null || !__instance.m_picked || __instance.m_respawnTimeMinutes <= 0f || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            try
            {
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null || ZNet.instance == null) return;
                // The pick time is stored on the ZDO as DateTime ticks; 0 means no pick was
                // recorded, which ends the postfix with the text unchanged.
                long pickedTicks = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
                if (pickedTicks <= 0L) return;
                DateTime picked = new DateTime(pickedTicks);
                // Elapsed time is measured against the network time, not the local clock.
                double elapsed = (ZNet.instance.GetTime() - picked).TotalSeconds;
                // Example: a 120-minute respawn is 7200 s; 3000 s after picking, 4200 s remain,
                // shown as 1h 10m 00s.
                double remaining = __instance.m_respawnTimeMinutes * 60d - elapsed;
                string name = __instance.GetHoverName();
                // The hover name is localized when a Localization instance exists and used raw
                // otherwise.
                if (Localization.instance != null) name = Localization.instance.Localize(name);
                string status = remaining > 0d ? "Respawns in: " + FormatRemainingTime(remaining) : "Ready to respawn";
                __result = name + "\n" + status;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rounds up to whole seconds, clamps negatives to 0 and drops the smallest unit once days
        /// appear. Example: 90061.2 s rounds up to 90062, which is 1 day, 1 hour, 1 minute and 2
        /// seconds, returned as "1d 01h 01m"; -5 returns "0s".
        /// </summary>
        internal static string FormatRemainingTime(double seconds)
        {
            int total=Math.Max(0,(int)Math.Ceiling(seconds));int days=total/86400;int hours=(total%86400)/3600;int minutes=(total%3600)/60;int sec=total%60;
            // Only the leading unit is unpadded; each unit after it is padded to two digits.
            if(days>0)return days+"d "+hours.ToString("00")+"h "+minutes.ToString("00")+"m";
            if(hours>0)return hours+"h "+minutes.ToString("00")+"m "+sec.ToString("00")+"s";
            if(minutes>0)return minutes+"m "+sec.ToString("00")+"s";
            return sec+"s";
        }
        /// <summary>
        /// Does nothing if Initialize never patched; clearing the field also makes a second call a
        /// no-op.
        /// </summary>
        public void Shutdown() { if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; } }
    }
}
