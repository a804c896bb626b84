using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// A small world for the station and container tests: the network session, a local player
    /// standing at the origin facing +z over a block of ground, item prefabs and chests. Dispose
    /// destroys everything it made and resets the statics it set.
    /// </summary>
    internal sealed class StationsScene : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly GameObject _prefabs;
        private readonly Vector3 _mousePosition = Input.mousePosition;
        public readonly Player Player;

        public StationsScene()
        {
            // One frame before the world loads, so what tracks the world session starts afresh.
            EngineHost.RunFrames(1);
            _prefabs = Add("Prefabs", Vector3.zero);
            // The world clock has run for an hour.
            Activate(Add("ZNet", Vector3.zero)).AddComponent<ZNet>().m_netTime = 3600d;
            Activate(Add("Ground", new Vector3(0f, 0f, 3f))).AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            GameObject go = Add("Player", Vector3.zero);
            go.AddComponent<ZNetView>();
            Player = go.AddComponent<Player>();
            Activate(go);
            Player.SetLocalPlayer();
        }

        /// <summary>An inactive object at the position; components added to it wake on Activate.</summary>
        public GameObject Add(string name, Vector3 position)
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

        /// <summary>
        /// A prefab: active itself but under an inactive holder, so its scripts sleep until a copy
        /// is instantiated into the world.
        /// </summary>
        public GameObject Prefab(string name)
        {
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

        public static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
        {
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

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

        /// <summary>Puts a hammer whose build table holds the pieces in the bag and equips it.</summary>
        public void EquipHammer(params Piece[] pieces)
        {
            PieceTable table = Add("HammerTable", Vector3.zero).AddComponent<PieceTable>();
            foreach (Piece piece in pieces)
            {
                table.m_pieces.Add(piece.gameObject);
            }
            ItemDrop.ItemData hammer = new ItemDrop.ItemData();
            hammer.m_shared.m_name = "$item_hammer";
            hammer.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            hammer.m_shared.m_buildPieces = table;
            Player.GetInventory().AddItem(hammer);
            Player.EquipItem(hammer);
        }

        /// <summary>A piece prefab costing the given amount of one item.</summary>
        public Piece MakePiece(string prefabName, ItemDrop item, int amount)
        {
            Piece piece = Prefab(prefabName).AddComponent<Piece>();
            piece.m_name = "$piece_" + prefabName;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = amount } };
            return piece;
        }

        /// <summary>The plug-in's setting of that section and key.</summary>
        public static ConfigEntry<T> Setting<T>(string section, string key)
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
                {
                    if (pair.Key.Section == section && pair.Key.Key == key)
                    {
                        return (ConfigEntry<T>)pair.Value;
                    }
                }
            }
            throw new InvalidOperationException("No setting " + section + "/" + key);
        }

        public void Dispose()
        {
            if (Player.m_placementGhost != null)
            {
                UnityEngine.Object.DestroyImmediate(Player.m_placementGhost);
            }
            for (int i = _made.Count - 1; i >= 0; i--)
            {
                if (_made[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(_made[i]);
                }
            }
            Player.m_localPlayer = null;
            Input.ResetInputAxes();
            Input.mousePosition = _mousePosition;
            // One frame outside the world, so what tracks the world session sees it end.
            EngineHost.RunFrames(1);
        }
    }
}
