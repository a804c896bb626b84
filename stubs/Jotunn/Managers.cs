// Stand-in for the library mod's managers (not the real library code): admin state and config sync events, custom skills, cloned prefabs.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization)
        {
            InitialSynchronization = initialSynchronization;
        }

        /// <summary>
        /// True for the first sync after joining a server, false for later live updates.
        /// </summary>
        public bool InitialSynchronization { get; }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>
        /// Raised after synced settings took the server's values.
        /// </summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// The local player may edit admin-only settings when no network session runs or this
        /// process is the server.
        /// </summary>
        public bool PlayerIsAdmin => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// The routed call by which the server sends a client its synced settings: a package of a
        /// count, then plug-in GUID, section, key and value text per setting.
        /// </summary>
        public const string ConfigSyncRpc = "library.mod.ConfigSync";

        private Harmony _harmony;
        private bool _synchronized;

        /// <summary>
        /// Called by the library's plug-in at load: every network session that starts registers the
        /// sync call and begins unsynchronized.
        /// </summary>
        public void Init()
        {
            _harmony = new Harmony(Main.ModGuid + ".sync");
            _harmony.Patch(AccessTools.Method(typeof(ZNet), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SynchronizationManager), nameof(RegisterConfigSync))));
        }

        private static void RegisterConfigSync()
        {
            Instance._synchronized = false;
            ZRoutedRpc.instance.Register<ZPackage>(ConfigSyncRpc, Instance.RPC_ConfigSync);
        }

        /// <summary>
        /// Synced settings (those tagged admin-only) of every loaded plug-in take the server's
        /// values; then OnConfigurationSynchronized is raised, as initial for the session's first sync.
        /// </summary>
        private void RPC_ConfigSync(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string guid = pkg.ReadString();
                var definition = new BepInEx.Configuration.ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                BepInEx.PluginInfo info;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info))
                {
                    continue;
                }
                foreach (var pair in info.Instance.Config)
                {
                    if (pair.Key.Equals(definition) && Array.Exists(pair.Value.Description.Tags,
                        tag => tag is ConfigurationManagerAttributes attributes && attributes.IsAdminOnly == true))
                    {
                        pair.Value.SetSerializedValue(value);
                    }
                }
            }
            bool initial = !_synchronized;
            _synchronized = true;
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(initial));
        }
    }

    public class SkillManager
    {
        private readonly List<Skills.SkillDef> _skills = new List<Skills.SkillDef>();
        private Harmony _harmony;

        public static SkillManager Instance { get; } = new SkillManager();

        /// <summary>
        /// Registers a custom skill: its definition joins every character's skill list (those
        /// already awake and each one that wakes later). The type number is a stable hash of the
        /// identifier, so every peer derives the same one; adding an identifier again returns it.
        /// Returns SkillType.None when the identifier is empty.
        /// </summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier)) return Skills.SkillType.None;
            int hash = 23;
            foreach (char c in skillConfig.Identifier)
            {
                hash = unchecked(hash * 31 + c);
            }

            // Kept clear of the game's own small skill numbers.
            Skills.SkillType type = (Skills.SkillType)(1000 + (hash & 0x3fffffff));
            if (_skills.Exists(def => def.m_skill == type)) return type;

            Skills.SkillDef skillDef = new Skills.SkillDef
            {
                m_skill = type,
                m_description = skillConfig.Description ?? string.Empty,
                m_increseStep = skillConfig.IncreaseStep
            };
            _skills.Add(skillDef);
            // The skills screen names a skill by "$skill_" + its type in lower case.
            Localization.instance.m_translations["skill_" + type.ToString().ToLower()] = skillConfig.Name ?? skillConfig.Identifier;

            if (_harmony == null)
            {
                _harmony = new Harmony("library.mod.skills");
                _harmony.Patch(AccessTools.Method(typeof(Skills), "Awake"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(SkillManager), nameof(AddCustomSkills))));
            }

            foreach (Skills skills in UnityEngine.Object.FindObjectsOfType<Skills>())
            {
                AddCustomSkills(skills);
            }

            return type;
        }

        private static void AddCustomSkills(Skills __instance)
        {
            foreach (Skills.SkillDef skillDef in Instance._skills)
            {
                if (!__instance.m_skills.Exists(def => def.m_skill == skillDef.m_skill))
                {
                    __instance.m_skills.Add(skillDef);
                }
            }
        }
    }

    public class PrefabManager
    {
        private GameObject _holder;

        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// Copies a prefab under an inactive holder, so the copy's components do not wake, and names
        /// it. The copy is not registered anywhere.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name) || baseObject == null) return null;
            if (_holder == null)
            {
                _holder = new GameObject("ClonedPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            GameObject clone = UnityEngine.Object.Instantiate(baseObject, _holder.transform);
            clone.name = name;
            return clone;
        }
    }
}
