/*
 * Tests Item Linking by driving the inventory grid the way a player would. Each test builds a
 * fresh scene with a one-handed sword at cell (0,0) and a shield at (2,1), then opens the
 * inventory. It then uses clicks and the L key. A link is stored as custom data on the two items,
 * and equipping or unequipping the sword is expected to carry the shield with it. The scene is
 * disposed after every test, so no link or equipped state carries into the next test. The Plugin
 * collection keeps these tests from running in parallel with others that share the loaded plugin.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>Item Linking: a shield or second weapon linked to a one-handed weapon follows it on and off.</summary>
    [Collection("Plugin")]
    public sealed class InventoryLinkingTests : IDisposable
    {
        /// <summary>
        /// The assertions read these custom data keys straight from the items, so they check the
        /// stored link rather than only the message. The shield carries its own id under IdKey, and
        /// the sword records its partner's id under LinkedIdKey.
        /// </summary>
        private const string IdKey = "EncounterQoL.ItemLinking.Id";
        private const string LinkedIdKey = "EncounterQoL.ItemLinking.LinkedId";
        private readonly InventoryScene _scene = new InventoryScene();
        private readonly ItemDrop.ItemData _sword;
        private readonly ItemDrop.ItemData _shield;

        public InventoryLinkingTests()
        {
            // Put takes an amount, then x and y. The sword is a single item at (0,0) and the
            // shield is at (2,1), and every click coordinate below refers to these two cells.
            _sword = InventoryScene.Put(_scene.Bag, _scene.Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon), 1, 0, 0);
            _shield = InventoryScene.Put(_scene.Bag, _scene.Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield), 1, 2, 1);
            // The inventory must be open before any click, because Click targets the GUI's player
            // grid.
            _scene.OpenInventory();
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        /// <summary>Picks up the item at the cell, presses L, then clicks the target cell.</summary>
        private void Link(int fromX, int fromY, int toX, int toY)
        {
            // The first click picks the item up. The L press turns that held item into the link
            // source, and the second click picks the weapon it links to.
            InventoryScene.Click(_scene.Gui.m_playerGrid, fromX, fromY);
            InventoryScene.Press(KeyCode.L);
            InventoryScene.Click(_scene.Gui.m_playerGrid, toX, toY);
        }

        [Fact]
        public void LinkingAShieldToASwordEquipsAndUnequipsThemTogether()
        {
            InventoryScene.Click(_scene.Gui.m_playerGrid, 2, 1);
            InventoryScene.Press(KeyCode.L);

            // Pressing L while holding the shield switches to choosing a target and returns the
            // held item to its slot. That is why nothing is being dragged before the weapon is
            // clicked.
            Assert.Equal("Item Link: click a one-handed weapon.", _scene.LastMessage);
            Assert.Null(_scene.Gui.m_dragItem);

            InventoryScene.Click(_scene.Gui.m_playerGrid, 0, 0);

            Assert.Equal("Items linked.", _scene.LastMessage);
            // The link lives on the weapon: its linked-id entry equals the shield's own id.
            Assert.Equal(_shield.m_customData[IdKey], _sword.m_customData[LinkedIdKey]);
            Assert.Null(_scene.Gui.m_dragItem);

            // Only the sword is equipped directly, so the shield reaching the left hand shows that
            // the link drove the second equip.
            _scene.Player.EquipItem(_sword);

            Assert.Same(_sword, _scene.Player.m_rightItem);
            Assert.Same(_shield, _scene.Player.m_leftItem);

            _scene.Player.UnequipItem(_sword);

            Assert.False(_scene.Player.IsItemEquiped(_shield));
        }

        [Fact]
        public void LinkingTheSamePairAgainRemovesTheLink()
        {
            Link(2, 1, 0, 0);

            // Linking the same pair a second time toggles the link off instead of adding it again.
            // The key is removed entirely rather than left empty.
            Link(2, 1, 0, 0);

            Assert.Equal("Item Link removed.", _scene.LastMessage);
            Assert.False(_sword.m_customData.ContainsKey(LinkedIdKey));
            _scene.Player.EquipItem(_sword);
            Assert.Null(_scene.Player.m_leftItem);
        }

        [Fact]
        public void ALinkedWeaponShowsTheLinkIconInTheGridAndTheHotbar()
        {
            // The hotbar exists before the link is made, so its elements are in place when the
            // frame runs. The test expects the first element to show the sword at (0,0).
            HotkeyBar bar = _scene.Add("HotkeyBar", Vector3.zero, true).AddComponent<HotkeyBar>();
            Link(2, 1, 0, 0);

            // The icons are checked only after a frame has run, so the test covers the refresh
            // that follows the link.
            EngineHost.RunFrames(1);

            Transform gridIcon = InventoryScene.Cell(_scene.Gui.m_playerGrid, 0, 0).m_button.transform.Find("EncounterQoL_ItemLinkIcon");
            Transform barIcon = bar.m_elements[0].m_go.transform.Find("EncounterQoL_ItemLinkIcon");
            Assert.True(gridIcon.gameObject.activeSelf);
            Assert.True(barIcon.gameObject.activeSelf);
            // The next hotbar element must have no icon object at all, not just a hidden one.
            Assert.Null(bar.m_elements[1].m_go.transform.Find("EncounterQoL_ItemLinkIcon"));
        }

        [Theory]
        [InlineData("wood", "Item Link: only shields or compatible dual-wield weapons can be linked.")]
        [InlineData("shield onto wood", "Item Link: select a one-handed weapon.")]
        public void OnlyAShieldOrSecondWeaponLinksToAOneHandedWeapon(string attempt, string message)
        {
            // Ten wood at (4,1) act as the invalid item in both cases: as the link source in the
            // first case and as the link target in the second.
            InventoryScene.Put(_scene.Bag, _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50), 10, 4, 1);

            // For "wood", the wood is picked up and L fails at once. Otherwise the shield is
            // picked up and the wood is clicked as the target.
            InventoryScene.Click(_scene.Gui.m_playerGrid, attempt == "wood" ? 4 : 2, 1);
            InventoryScene.Press(KeyCode.L);
            if (attempt != "wood")
            {
                InventoryScene.Click(_scene.Gui.m_playerGrid, 4, 1);
            }

            Assert.Equal(message, _scene.LastMessage);
            Assert.False(_sword.m_customData.ContainsKey(LinkedIdKey));
        }
    }
}
