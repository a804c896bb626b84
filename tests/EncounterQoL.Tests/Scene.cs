using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// What the area scenes share: objects made inactive so the components added to them wake on
    /// Activate, prefabs asleep under an inactive holder and copies of them, item prefabs and
    /// stacks, chests, the local player, key presses, and plug-in settings whose values are put
    /// back. Dispose destroys what was made, resets the shared statics (and the area's own in
    /// ResetStatics), runs the teardown frame when the scene has one, and puts the settings back
    /// last, with the player gone, so nothing acts on them for it.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly Dictionary<ConfigEntryBase, object> _settings = new Dictionary<ConfigEntryBase, object>();
        private readonly bool _teardownFrame;
        private GameObject _prefabs;

        /// <param name="teardownFrame">Run one frame outside the world on Dispose, so what tracks the world session sees it end.</param>
        protected Scene(bool teardownFrame)
        {
            _teardownFrame = teardownFrame;
        }

        /// <summary>An inactive object at the position; components added to it wake on Activate.</summary>
        public GameObject Add(string name, Vector3 position = default(Vector3))
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            _made.Add(go);
            return go;
        }

        public static GameObject Activate(GameObject go)
        {
            go.SetActive(true);
            return go;
        }

        /// <summary>Destroys the object with the scene.</summary>
        public void Track(GameObject go)
        {
            _made.Add(go);
        }

        /// <summary>
        /// A prefab: active itself but under an inactive holder, so its scripts sleep until a copy
        /// is instantiated into the world.
        /// </summary>
        public GameObject Prefab(string name)
        {
            if (_prefabs == null)
            {
                _prefabs = Add("Prefabs", Vector3.zero);
            }
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(_prefabs.transform, false);
            go.SetActive(true);
            return go;
        }

        /// <summary>A copy of the prefab standing in the world.</summary>
        public GameObject Spawn(GameObject prefab, Vector3 position)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            _made.Add(go);
            return go;
        }

        /// <summary>An item prefab.</summary>
        public ItemDrop Item(string prefabName, string sharedName, int maxStack = 50)
        {
            ItemDrop drop = Prefab(prefabName).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            return drop;
        }

        /// <summary>A stack of the prefab's item.</summary>
        public static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
        {
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        /// <summary>A networked 5 x 2 chest.</summary>
        public Container Chest(Vector3 position, string name = "piece_chest_wood")
        {
            GameObject go = Add(name, position);
            go.AddComponent<ZNetView>();
            Container chest = go.AddComponent<Container>();
            chest.m_width = 5;
            chest.m_height = 2;
            Activate(go);
            return chest;
        }

        /// <summary>
        /// The local player at the position, with a network view when <paramref name="networked"/>;
        /// when <paramref name="welcomeSeen"/> the character has seen the plug-in's welcome, so its
        /// popup does not take the keys a second in.
        /// </summary>
        protected Player AddLocalPlayer(Vector3 position, bool networked, bool welcomeSeen)
        {
            GameObject go = Add("Player", position);
            if (networked)
            {
                go.AddComponent<ZNetView>();
            }
            Player player = go.AddComponent<Player>();
            if (welcomeSeen)
            {
                player.m_customData["EncounterQoL.WelcomeDismissed"] = "true";
            }
            Activate(go);
            player.SetLocalPlayer();
            return player;
        }

        /// <summary>A setting of the plug-in; Dispose puts its value back.</summary>
        public ConfigEntryBase Setting(string section, string key)
        {
            ConfigFile config = Chainloader.PluginInfos["com.taltavia.encounterqol"].Instance.Config;
            ConfigEntryBase entry = config.First(pair => pair.Key.Section == section && pair.Key.Key == key).Value;
            if (!_settings.ContainsKey(entry))
            {
                _settings[entry] = entry.BoxedValue;
            }
            return entry;
        }

        /// <summary>A setting of the plug-in; Dispose puts its value back.</summary>
        public ConfigEntry<T> Setting<T>(string section, string key)
        {
            return (ConfigEntry<T>)Setting(section, key);
        }

        /// <summary>Holds the modifiers and presses the key for one frame, then lets go for a frame.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (KeyCode modifier in held)
            {
                Input.SetKey(modifier, true);
            }
            Input.PressKey(key);
            EngineHost.RunFrames(1);
            foreach (KeyCode modifier in held)
            {
                Input.SetKey(modifier, false);
            }
            EngineHost.RunFrames(1);
        }

        /// <summary>Resets the statics only this area's scene sets (runs before the teardown frame).</summary>
        protected virtual void ResetStatics()
        {
        }

        public virtual void Dispose()
        {
            for (int i = _made.Count - 1; i >= 0; i--)
            {
                if (_made[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(_made[i]);
                }
            }
            Player.m_localPlayer = null;
            Input.ResetInputAxes();
            ResetStatics();
            if (_teardownFrame)
            {
                EngineHost.RunFrames(1);
            }
            foreach (KeyValuePair<ConfigEntryBase, object> setting in _settings)
            {
                setting.Key.BoxedValue = setting.Value;
            }
        }
    }
}
