/*
 * Advances world time on a server while no players are connected, and blocks random-event updates
 * during that time. A postfix on ZNet.UpdateNetTime adds the frame delta to m_netTime itself when
 * the server has zero players. A prefix on RandEventSystem.UpdateRandomEvent skips the original in
 * that same state. On clients, and while any player is connected, both hooks leave the game's
 * behaviour unchanged.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using EncounterQoL.Core;

namespace EncounterQoL.Modules
{
    internal sealed class ActiveServerTimeModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal ActiveServerTimeModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name { get { return "Active Server Time"; } }

        public void Initialize()
        {
            MethodInfo netTimeUpdate = AccessTools.Method(typeof(ZNet), "UpdateNetTime", new Type[] { typeof(float) });
            MethodInfo netTimePostfix = AccessTools.Method(typeof(ActiveServerTimeModule), "UpdateNetTimePostfix");
            MethodInfo randomEventUpdate = AccessTools.Method(typeof(RandEventSystem), "UpdateRandomEvent", new Type[] { typeof(float) });
            MethodInfo randomEventPrefix = AccessTools.Method(typeof(ActiveServerTimeModule), "UpdateRandomEventPrefix");

            if (netTimeUpdate == null || netTimePostfix == null || randomEventUpdate == null || randomEventPrefix == null)
            {
                _log.LogError("Active Server Time could not locate one or more required Valheim methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.activeservertime");
            _harmony.Patch(netTimeUpdate, postfix: new HarmonyMethod(netTimePostfix));
            _harmony.Patch(randomEventUpdate, prefix: new HarmonyMethod(randomEventPrefix));
            _log.LogInfo("Active Server Time initialized. World time continues while an empty server remains running. Raid scheduling requires at least one connected player.");
        }

        /// <summary>
        /// For example, on a server with no players and dt of 0.02, m_netTime grows by an extra
        /// 0.02 after the original method has run. With one or more players, or on a client,
        /// nothing is added.
        /// </summary>
        private static void UpdateNetTimePostfix(ZNet __instance, float dt)
        {
            if (__instance == null || !__instance.IsServer() || __instance.GetNrOfPlayers() > 0)
            {
                return;
            }

            __instance.m_netTime += dt;
        }

        /// <summary>
        /// Returning false makes Harmony skip UpdateRandomEvent, which happens only on a server
        /// with zero players. When no ZNet instance exists yet, the original runs.
        /// </summary>
        private static bool UpdateRandomEventPrefix()
        {
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer())
            {
                return true;
            }

            return instance.GetNrOfPlayers() > 0;
        }

        /// <summary>
        /// Removes only the patches made under this module's Harmony id. Nulling the field makes
        /// repeated calls harmless.
        /// </summary>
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
