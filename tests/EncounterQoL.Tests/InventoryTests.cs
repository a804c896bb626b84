using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Tests
{
    /// <summary>
    /// A small world for the inventory tests: the network session, the item database, the message
    /// display, the inventory screen and a local player at the origin. Dispose destroys everything
    /// it made and resets the statics it set.
    /// </summary>
    internal sealed class InventoryScene : Scene
    {
        public readonly ObjectDB Db;
        public readonly MessageHud Hud;
        public readonly InventoryGui Gui;
        public readonly Player Player;

        public InventoryScene()
            : base(false)
        {
            // One frame with no world first, so the plug-in sees the last test's world session end.
            EngineHost.RunFrames(1);
            Add("ZNet", Vector3.zero, true).AddComponent<ZNet>();
            Db = Add("ObjectDB", Vector3.zero, true).AddComponent<ObjectDB>();
            Hud = Add("MessageHud", Vector3.zero, true).AddComponent<MessageHud>();
            Gui = Add("InventoryGui", Vector3.zero, true).AddComponent<InventoryGui>();
            Player = AddLocalPlayer(Vector3.zero, true, true);
        }

        public Inventory Bag
        {
            get { return Player.GetInventory(); }
        }

        public string LastMessage
        {
            get { return Hud.m_messages.LastOrDefault(); }
        }

        public GameObject Add(string name, Vector3 position, bool active)
        {
            return active ? Activate(Add(name, position)) : Add(name, position);
        }

        /// <summary>An item prefab (kept inactive, outside the world), registered in the database.</summary>
        public ItemDrop Item(string prefabName, ItemDrop.ItemData.ItemType type, int maxStack = 1)
        {
            ItemDrop drop = Add(prefabName, new Vector3(0f, -1000f, 0f), false).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + prefabName.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), Vector2.zero) };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            Db.m_items.Add(drop.gameObject);
            Db.UpdateRegisters();
            return drop;
        }

        /// <summary>Puts a stack of the prefab's item into the inventory at the given cell.</summary>
        public static ItemDrop.ItemData Put(Inventory inventory, ItemDrop prefab, int amount, int x, int y)
        {
            inventory.AddItem(Stack(prefab, amount), amount, x, y, false);
            return inventory.GetItemAt(x, y);
        }

        /// <summary>Tab opens the inventory screen.</summary>
        public void OpenInventory()
        {
            Input.PressKey(KeyCode.Tab);
            EngineHost.RunFrames(1);
        }

        public static InventoryElement Cell(InventoryGrid grid, int x, int y)
        {
            return grid.m_elements.First(e => e.Position.x == x && e.Position.y == y);
        }

        /// <summary>A left click on a cell of the grid, as the pointer makes it.</summary>
        public static void Click(InventoryGrid grid, int x, int y)
        {
            Cell(grid, x, y).m_button.OnPointerClick(null);
        }

        /// <summary>
        /// A chest that another peer owns and has open, opened here by the local player's use: the
        /// request goes to the owner and its grant comes back in the frames that follow.
        /// </summary>
        public Container ChestOpenedFromOwner(long owner)
        {
            Container chest = Chest(new Vector3(2f, 0f, 0f));
            ZNet.instance.m_peers.Add(new ZNetPeer(owner, "Owner", false));
            chest.m_nview.GetZDO().SetOwner(owner);
            chest.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
            chest.Interact(Player, false, false);
            EngineHost.RunFrames(2);
            return chest;
        }

        /// <summary>The plug-in's own running module of that name.</summary>
        public static IQoLModule PluginModule(string name)
        {
            object plugin = Chainloader.PluginInfos[Plugin.PluginGuid].Instance;
            ModuleManager manager = Traverse.Create(plugin).Field<ModuleManager>("_modules").Value;
            return Traverse.Create(manager).Field<List<IQoLModule>>("_modules").Value.Single(m => m.Name == name);
        }

        protected override void ResetStatics()
        {
            MultiUserChest.ContainerHandler.Clear();
            ObjectDB.instance = null;
        }

        public override void Dispose()
        {
            // The player closes the inventory first, as that drops whatever a screen left armed.
            Gui.Hide();
            base.Dispose();
        }
    }
}
