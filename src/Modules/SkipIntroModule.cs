/*
 * Adds a setting, off by default, that skips the game's launch logos and the queued new-character
 * intro. Harmony prefixes on SceneLoader's Awake and LoadSceneAsync switch off logo display. A
 * postfix on FejdStartup.Start clears the menu animator's FirstStartup flag, and a postfix on
 * Game.Start drops the queued intro. Each patch reads the setting when it runs, so turning the
 * setting off makes all of them do nothing.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Optional, default-off launch shortcut. It disables Valheim's Coffee Stain / IronGate
    /// logo sequence and skips the new-character intro queued for the Valkyrie/text sequence.
    /// It intentionally does not alter the game's startup videos setting.
    /// </summary>
    internal sealed class SkipIntroModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Static, because the static patch methods read it through Enabled.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private Harmony _harmony;

        internal SkipIntroModule(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            // The setting is bound in the constructor, so it is registered even when Initialize
            // later finds no methods and patches nothing.
            _enabled = config.Bind(
                "Interface & General QoL",
                "Skip Intro",
                false,
                "Skip Valheim's launch logos and the new-character Valkyrie/text intro. " +
                "Default: Off. Startup movie settings remain controlled by Valheim.");
        }

        private static bool Enabled
        {
            get { return _enabled != null && _enabled.Value; }
        }

        public string Name
        {
            get { return "Skip Intro"; }
        }

        /// <summary>
        /// All seven methods must be found before any patch is applied; if one is missing, nothing
        /// is patched.
        /// </summary>
        public void Initialize()
        {
            var sceneLoaderAwake = AccessTools.Method(typeof(SceneLoader), "Awake", Type.EmptyTypes);
            var sceneLoaderLoad = AccessTools.Method(typeof(SceneLoader), "LoadSceneAsync", Type.EmptyTypes);
            var fejdStart = AccessTools.Method(typeof(FejdStartup), "Start", Type.EmptyTypes);
            var gameStart = AccessTools.Method(typeof(Game), "Start", Type.EmptyTypes);
            var loaderPrefix = AccessTools.Method(typeof(SkipIntroModule), nameof(SceneLoaderPrefix));
            var fejdPostfix = AccessTools.Method(typeof(SkipIntroModule), nameof(FejdStartupPostfix));
            var gamePostfix = AccessTools.Method(typeof(SkipIntroModule), nameof(GameStartPostfix));

            if (sceneLoaderAwake == null || sceneLoaderLoad == null || fejdStart == null ||
                gameStart == null || loaderPrefix == null || fejdPostfix == null || gamePostfix == null)
            {
                _log.LogError("Skip Intro could not find one or more required Valheim methods. The feature will remain inactive for safety.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.skipintro");
            _harmony.Patch(sceneLoaderAwake, prefix: new HarmonyMethod(loaderPrefix));
            // The same prefix runs before both Awake and LoadSceneAsync, so the logos are switched
            // off whichever of the two runs first.
            _harmony.Patch(sceneLoaderLoad, prefix: new HarmonyMethod(loaderPrefix));
            _harmony.Patch(fejdStart, postfix: new HarmonyMethod(fejdPostfix));
            _harmony.Patch(gameStart, postfix: new HarmonyMethod(gamePostfix));

            // A SceneLoader may already be alive when the patches are applied. Correct that live object too.
            var loaders = UnityEngine.Object.FindObjectsByType<SceneLoader>(FindObjectsSortMode.None);
            // Patching only affects later calls, so SceneLoaders that already exist are handled
            // here directly.
            if (loaders != null)
            {
                for (int i = 0; i < loaders.Length; i++)
                    DisableLoaderIntro(loaders[i]);
            }

            _log.LogInfo("Skip Intro initialized. The feature is configurable in F8 and defaults to Off.");
        }

        private static void SceneLoaderPrefix(SceneLoader __instance)
        {
            DisableLoaderIntro(__instance);
        }

        /// <summary>
        /// Clears _showLogos and hides each logo object that is present; it does nothing while the
        /// setting is off.
        /// </summary>
        private static void DisableLoaderIntro(SceneLoader loader)
        {
            if (!Enabled || loader == null)
                return;

            loader._showLogos = false;
            if (loader.coffeeStainLogo != null)
                loader.coffeeStainLogo.SetActive(false);
            if (loader.ironGateLogo != null)
                loader.ironGateLogo.SetActive(false);
            if (loader.gameLogo != null)
                loader.gameLogo.SetActive(false);
        }

        private static void FejdStartupPostfix(FejdStartup __instance)
        {
            // Clear the first-startup animator flag so the menu starts in its normal state.
            if (!Enabled || __instance == null || __instance.m_menuAnimator == null)
                return;

            __instance.m_menuAnimator.SetBool("FirstStartup", false);
        }

        private static void GameStartPostfix(Game __instance)
        {
            // Drop the queued new-character intro so the Valkyrie/text cinematic does not play.
            if (!Enabled || __instance == null || !__instance.m_queuedIntro)
                return;

            __instance.m_queuedIntro = false;
        }

        /// <summary>
        /// Unpatches only this module's Harmony ID. The config entry stays bound, and changes
        /// already made to live objects are not undone.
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
