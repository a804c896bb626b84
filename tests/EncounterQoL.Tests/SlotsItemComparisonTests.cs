/*
 * Checks the "Compared to Equipped" section appended to item tooltips and to the crafting
 * description. It covers armor and weight deltas, coloured by whether the candidate is better, and
 * a resistance row shown only when the modifiers differ. Each test equips a leather helmet at
 * (1,1), places a candidate at (2,1), opens the inventory and reads the tooltip of the grid
 * element at the candidate's position. Dispose clears ObjectDB.instance so the database made by
 * the crafting test does not outlive it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class SlotsItemComparisonTests : IDisposable
    {
        private readonly SlotsScene _scene = new SlotsScene();

        public void Dispose()
        {
            _scene.Dispose();
            ObjectDB.instance = null;
        }

        private ItemDrop.ItemData Helmet(string name, float armor, int x, int y)
        {
            ItemDrop.ItemData helmet = SlotsScene.Item(name, ItemDrop.ItemData.ItemType.Helmet);
            helmet.m_shared.m_armor = armor;
            // The item that Put returns is kept because Tooltip matches on its m_gridPos.
            return _scene.Put(helmet, x, y);
        }

        private string Tooltip(ItemDrop.ItemData item)
        {
            // Takes the grid element at the item's grid position. First throws if the item is not
            // in the player grid.
            return _scene.Gui.m_playerGrid.m_elements
                .First(e => e.Position.x == item.m_gridPos.x && e.Position.y == item.m_gridPos.y).m_tooltip.m_text;
        }

        [Fact]
        public void TooltipComparesAHelmetWithTheWornOne()
        {
            _scene.Player.EquipItem(Helmet("leatherhelmet", 10f, 1, 1));
            ItemDrop.ItemData candidate = Helmet("bronzehelmet", 14f, 2, 1);

            _scene.OpenInventory();

            // 14 armor against the worn 10 gives +4. More armor is better, so the row takes the
            // green tag.
            Assert.EndsWith("Compared to Equipped: $item_leatherhelmet</b></color>\nArmor: 14 <color=#70FF70>(+4)</color>", Tooltip(candidate));
        }

        [Theory]
        [InlineData(8f, 1f, "\nArmor: 8 <color=#FF7070>(-2)</color>")]
        [InlineData(10f, 3f, "\nWeight: 3.0 <color=#FF7070>(+2.0)</color>")]
        [InlineData(10f, 0.5f, "\nWeight: 0.5 <color=#70FF70>(-0.5)</color>")]
        public void RowIsGreenOnlyWhereTheCandidateIsBetter(float armor, float weight, string row)
        {
            _scene.Player.EquipItem(Helmet("leatherhelmet", 10f, 1, 1));
            ItemDrop.ItemData candidate = Helmet("bronzehelmet", armor, 2, 1);
            candidate.m_shared.m_weight = weight;

            _scene.OpenInventory();

            Assert.EndsWith("Compared to Equipped: $item_leatherhelmet</b></color>" + row, Tooltip(candidate));
        }

        [Theory]
        [InlineData(HitData.DamageModifier.Resistant, "")]
        [InlineData(HitData.DamageModifier.Weak, "\nPierce Resist: <color=#70FF70>Weak -> Resistant</color>")]
        public void ResistanceRowAppearsOnlyWhenTheModifiersDiffer(HitData.DamageModifier worn, string row)
        {
            ItemDrop.ItemData equipped = Helmet("leatherhelmet", 10f, 1, 1);
            equipped.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = worn });
            _scene.Player.EquipItem(equipped);
            ItemDrop.ItemData candidate = Helmet("bronzehelmet", 10f, 2, 1);
            candidate.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant });

            _scene.OpenInventory();

            string heading = "\n\n<color=#FFC266><b>Compared to Equipped: $item_leatherhelmet</b></color>";
            // Equal, not EndsWith: the whole tooltip must be the base GetTooltip(-1) text, plus
            // the heading and the row only when a row exists.
            Assert.Equal(candidate.GetTooltip(-1) + (row.Length > 0 ? heading + row : ""), Tooltip(candidate));
        }

        [Fact]
        public void CraftingDescriptionOfTheSelectedRecipeEndsWithTheComparison()
        {
            // An ObjectDB holding one known recipe for a 14-armor bronze helmet, to be read from
            // the crafting panel.
            ObjectDB db = _scene.Add("ObjectDB").AddComponent<ObjectDB>();
            db.gameObject.SetActive(true);
            ItemDrop product = _scene.Add("HelmetBronze").AddComponent<ItemDrop>();
            product.m_itemData = SlotsScene.Item("bronzehelmet", ItemDrop.ItemData.ItemType.Helmet);
            product.m_itemData.m_shared.m_armor = 14f;
            db.m_recipes.Add(new Recipe { m_item = product });
            _scene.Player.m_knownRecipes.Add("$item_bronzehelmet");
            _scene.Player.EquipItem(Helmet("leatherhelmet", 10f, 1, 1));

            _scene.OpenInventory();
            // Two more frames let the crafting panel fill its description before it is read.
            EngineHost.RunFrames(2);

            string description = _scene.Gui.m_recipeDecription.text;
            Assert.StartsWith(product.m_itemData.GetTooltip(-1), description);
            Assert.EndsWith("Compared to Equipped: $item_leatherhelmet</b></color>\nArmor: 14 <color=#70FF70>(+4)</color>", description);
            // Exactly one heading: the comparison must not be appended again across the frames
            // that have run.
            Assert.Single(Regex.Matches(description, "Compared to Equipped"));
        }
    }
}
