/*
 * Checks quick filling of a smelter's inputs: using an input while holding Shift fills it to its
 * maximum, and Left Ctrl over the ore input changes which material is selected. The constructor
 * builds one smelter with coal as fuel, copper ore converting to copper, and child switches for
 * ore and fuel. Items are identified by their shared-name tokens, which the inventory counts and
 * the hover texts show. ShiftUse holds Left Shift only for the single Interact call.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class StationsQuickFillTests : IDisposable
    {
        private readonly StationsScene _scene = new StationsScene();
        private readonly ItemDrop _coal;
        private readonly ItemDrop _copperOre;
        private readonly ItemDrop _tinOre;
        private readonly Smelter _smelter;

        public StationsQuickFillTests()
        {
            _coal = _scene.Item("Coal", "$item_coal");
            _copperOre = _scene.Item("CopperOre", "$item_copperore");
            _tinOre = _scene.Item("TinOre", "$item_tinore");
            GameObject go = _scene.Add("smelter", new Vector3(0f, 0f, 5f));
            go.AddComponent<ZNetView>();
            _smelter = go.AddComponent<Smelter>();
            // Coal is the only fuel, and copper ore is the only conversion until a test adds tin.
            _smelter.m_fuelItem = _coal;
            _smelter.m_addOreSwitch = Switch(go, "add_ore");
            _smelter.m_addWoodSwitch = Switch(go, "add_fuel");
            _smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = _copperOre, m_to = _scene.Item("Copper", "$item_copper") });
            StationsScene.Activate(go);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        private static Switch Switch(GameObject smelter, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(smelter.transform, false);
            // Each switch is a child of the smelter object, so it belongs to that smelter.
            return go.AddComponent<Switch>();
        }

        private void Carry(ItemDrop kind, int amount)
        {
            _scene.Player.GetInventory().AddItem(StationsScene.Stack(kind, amount));
        }

        private int Carried(ItemDrop kind)
        {
            // Items are counted by their shared-name token, such as "$item_copperore".
            return _scene.Player.GetInventory().CountItems(kind.m_itemData.m_shared.m_name);
        }

        private void ShiftUse(Switch input)
        {
            // Shift is released right after the call so later interactions in the same test are
            // plain ones.
            Input.SetKey(KeyCode.LeftShift, true);
            input.Interact(_scene.Player, false, false);
            Input.SetKey(KeyCode.LeftShift, false);
        }

        [Fact]
        public void ShiftUseOnTheOreInputFillsItToItsMaximum()
        {
            // Worked example: 23 ore carried; three plain uses queue 3; the shift-use tops the
            // queue up to 10 by taking 7 more, leaving 23 − 3 − 7 = 13 carried.
            Carry(_copperOre, 23);
            for (int i = 0; i < 3; i++)
            {
                _smelter.m_addOreSwitch.Interact(_scene.Player, false, false);
            }
            Assert.Equal(3, _smelter.GetQueueSize());

            ShiftUse(_smelter.m_addOreSwitch);

            Assert.Equal(10, _smelter.GetQueueSize());
            Assert.Equal(13, Carried(_copperOre));
        }

        [Fact]
        public void ShiftUseOnTheFuelInputFillsTheFuelFromTheBagThenNearbyChests()
        {
            // Four coal in the bag and ten in a chest 10 units away; filling to 10 takes all 4
            // from the bag first, then 6 from the chest, leaving 4 there.
            Carry(_coal, 4);
            Container chest = _scene.Chest(new Vector3(10f, 0f, 0f));
            chest.GetInventory().AddItem(StationsScene.Stack(_coal, 10));

            ShiftUse(_smelter.m_addWoodSwitch);

            Assert.Equal(10f, _smelter.GetFuel());
            Assert.Equal(0, Carried(_coal));
            Assert.Equal(4, chest.GetInventory().CountItems("$item_coal"));
        }

        [Fact]
        public void LeftCtrlOverTheOreInputCyclesTheSelectedMaterial()
        {
            // A second conversion means two materials can be selected, so the Ctrl hint and
            // cycling become available.
            _smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = _tinOre, m_to = _scene.Item("Tin", "$item_tin") });
            Carry(_copperOre, 5);
            Carry(_tinOre, 5);

            string before = _smelter.m_addOreSwitch.GetHoverText();
            // After Left Ctrl is pressed the hover text shows tin selected, and the shift-use then
            // fills with tin only.
            Input.PressKey(KeyCode.LeftControl);
            string after = _smelter.m_addOreSwitch.GetHoverText();
            ShiftUse(_smelter.m_addOreSwitch);

            // The hover text lists the selected token, then the Ctrl hint, then the Shift hint,
            // each on its own line.
            Assert.Contains("\nSelected: $item_copperore\n[<color=yellow><b>Left Ctrl</b></color>] Change Material"
                + "\n[<color=yellow><b>Shift + E</b></color>] Max Fill", before);
            Assert.Contains("\nSelected: $item_tinore\n", after);
            // Only 5 tin is carried, so the queue reaches 5 rather than 10, and all 5 copper ore
            // stay in the bag.
            Assert.Equal(5, _smelter.GetQueueSize());
            Assert.Equal(0, Carried(_tinOre));
            Assert.Equal(5, Carried(_copperOre));
        }

        [Fact]
        public void OneMaterialGetsNoCtrlHintAndTheFuelInputTheShiftHint()
        {
            string ore = _smelter.m_addOreSwitch.GetHoverText();
            string fuel = _smelter.m_addWoodSwitch.GetHoverText();

            // With a single material the Ctrl hint line is left out, so the Shift hint follows
            // "Selected" directly.
            Assert.Contains("\nSelected: $item_copperore\n[<color=yellow><b>Shift + E</b></color>] Max Fill", ore);
            Assert.Contains("Add fuel\n[<color=yellow><b>Shift + E</b></color>] Max Fill", fuel);
        }
    }
}
