/*
 * Triples the maximum camera distance used while on a boat by postfixing GameCamera.Awake. Each
 * camera instance is multiplied once when it awakens. Cameras created before Initialize keep their
 * vanilla value, and Shutdown only stops future multiplication without restoring instances already
 * changed.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class ShipCameraModule : IQoLModule
    {
        private const float BoatZoomMultiplier = 3f;
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal ShipCameraModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Ship Camera"; } }

        public void Initialize()
        {
            var original = AccessTools.Method(typeof(GameCamera), "Awake");
            var postfix = AccessTools.Method(typeof(ShipCameraModule), nameof(GameCameraAwakePostfix));
            // A missing method leaves _harmony null, so the module stays inactive and Shutdown has
            // nothing to undo.
            if (original == null || postfix == null)
            {
                _log.LogError("Ship Camera could not locate GameCamera.Awake.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.shipcamera");
            _harmony.Patch(original, postfix: new HarmonyMethod(postfix));
            _log.LogInfo("Ship Camera initialized. Steering zoom maximum: " + BoatZoomMultiplier + "x vanilla.");
        }

        private static void GameCameraAwakePostfix(GameCamera __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // This scales whatever value Awake set, so a distance of 6 would become 18.
            __instance.m_maxDistanceBoat *= BoatZoomMultiplier;
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}
