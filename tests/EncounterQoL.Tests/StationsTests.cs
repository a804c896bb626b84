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
    internal sealed class StationsScene : Scene
    {
        private readonly Vector3 _mousePosition = Input.mousePosition;
        public readonly Player Player;

        public StationsScene()
            : base(true)
        {
            // One frame before the world loads, so what tracks the world session starts afresh.
            EngineHost.RunFrames(1);
            // The world clock has run for an hour.
            Activate(Add("ZNet", Vector3.zero)).AddComponent<ZNet>().m_netTime = 3600d;
            Activate(Add("Ground", new Vector3(0f, 0f, 3f))).AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            Player = AddLocalPlayer(Vector3.zero, true, false);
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

        /// <summary>The plug-in's setting of that section and key (not put back: the tests reset it).</summary>
        public static new ConfigEntry<T> Setting<T>(string section, string key)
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

        protected override void ResetStatics()
        {
            Input.mousePosition = _mousePosition;
        }

        public override void Dispose()
        {
            if (Player.m_placementGhost != null)
            {
                UnityEngine.Object.DestroyImmediate(Player.m_placementGhost);
            }
            base.Dispose();
        }
    }
}
