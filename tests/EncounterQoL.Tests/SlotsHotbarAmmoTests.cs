/*
 * Checks the ammo overlay that the plugin draws on hotbar cells. Each test builds a scene, puts a
 * weapon or tool on a hotbar cell and its ammo stack in the bag, starts the HUD, then reads the
 * named children added under that cell. A weapon and its ammo are linked only by equal m_ammoType
 * strings. Counts are read as text, icons as the exact sprite set in overrideSprite, and hiding as
 * activeSelf after one further frame. Each test owns one scene and disposes it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class SlotsHotbarAmmoTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test case, so each case gets a fresh scene that
        /// Dispose tears down.
        /// </summary>
        private readonly SlotsScene _scene = new SlotsScene();

        public void Dispose()
        {
            _scene.Dispose();
        }

        /// <summary>A bow on the first hotbar cell and that many arrows in the bag; returns the arrows.</summary>
        private ItemDrop.ItemData BowAndArrows(int count)
        {
            ItemDrop.ItemData bow = SlotsScene.Item("bow", ItemDrop.ItemData.ItemType.Bow);
            // The bow and the arrows share this ammo type, which is the link the overlay is
            // expected to follow.
            bow.m_shared.m_ammoType = "$ammo_arrows";
            _scene.Put(bow, 0, 0);
            ItemDrop.ItemData arrows = SlotsScene.Item("arrow", ItemDrop.ItemData.ItemType.Ammo, count, 100);
            arrows.m_shared.m_ammoType = "$ammo_arrows";
            // Arrows go into the bag grid, away from the hotbar row. The tests keep the item that
            // Put returns and compare icons against it.
            return _scene.Put(arrows, 2, 2);
        }

        [Fact]
        public void BowCellShowsTheCountAndIconOfItsArrows()
        {
            // With 37 arrows, cell 0 should read exactly "37".
            ItemDrop.ItemData arrows = BowAndArrows(37);

            // The items are placed before the HUD starts, so the first state the assertions read
            // already includes them.
            _scene.StartHud();

            Transform cell = _scene.Bar.m_elements[0].m_go.transform;
            Assert.Equal("37", SlotsScene.Text(cell, "EncounterQoL_AmmoCount"));
            Image icon = cell.Find("EncounterQoL_AmmoIcon").GetComponent<Image>();
            Assert.True(icon.gameObject.activeSelf);
            // Same reference, not merely an equal sprite: the icon must be the arrows' own.
            Assert.Same(arrows.GetIcon(), icon.overrideSprite);
        }

        /// <summary>
        /// Runs twice, once killing the player and once taking the last arrow. Either way, both
        /// overlay children must turn inactive.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CountHidesWhenTheArrowsRunOutOrThePlayerDies(bool dies)
        {
            // A single arrow, so that removing one empties the stack.
            ItemDrop.ItemData arrows = BowAndArrows(1);
            _scene.StartHud();
            Transform cell = _scene.Bar.m_elements[0].m_go.transform;
            Assert.Equal("1", SlotsScene.Text(cell, "EncounterQoL_AmmoCount"));

            if (dies)
            {
                _scene.Player.m_dead = true;
            }
            else
            {
                _scene.Bag.RemoveItem(arrows, 1);
            }
            // One frame lets the overlay's update see the death or the empty stack before the
            // checks.
            EngineHost.RunFrames(1);

            Assert.False(cell.Find("EncounterQoL_AmmoCount").gameObject.activeSelf);
            Assert.False(cell.Find("EncounterQoL_AmmoIcon").gameObject.activeSelf);
        }

        [Fact]
        public void FishingRodShowsItsBaitAndAMeadHornItsMeadWithoutACount()
        {
            // The rod and the horn behave differently. The rod shows its bait count and a bait
            // icon, while the horn shows a mead icon and no count, even though 4 mead are in the
            // bag.
            ItemDrop.ItemData rod = SlotsScene.Item("fishingrod", ItemDrop.ItemData.ItemType.TwoHandedWeapon);
            // "$item_fishingbait" links the rod to the bait stack, and "mead" links the horn to
            // the mead stack.
            rod.m_shared.m_ammoType = "$item_fishingbait";
            _scene.Put(rod, 0, 0);
            ItemDrop.ItemData horn = SlotsScene.Item("meadhorn", ItemDrop.ItemData.ItemType.Tool);
            horn.m_shared.m_ammoType = "mead";
            _scene.Put(horn, 1, 0);
            ItemDrop.ItemData bait = SlotsScene.Item("fishingbait", ItemDrop.ItemData.ItemType.AmmoNonEquipable, 12, 100);
            bait.m_shared.m_ammoType = "$item_fishingbait";
            bait = _scene.Put(bait, 2, 2);
            ItemDrop.ItemData mead = SlotsScene.Item("meadhealth", ItemDrop.ItemData.ItemType.Consumable, 4, 10);
            mead.m_shared.m_ammoType = "mead";
            mead = _scene.Put(mead, 3, 2);

            _scene.StartHud();

            Transform rodCell = _scene.Bar.m_elements[0].m_go.transform;
            Assert.Equal("12", SlotsScene.Text(rodCell, "EncounterQoL_AmmoCount"));
            Assert.Same(bait.GetIcon(), rodCell.Find("EncounterQoL_BaitIcon").GetComponent<Image>().overrideSprite);
            Assert.True(rodCell.Find("EncounterQoL_BaitIcon").gameObject.activeSelf);
            Transform hornCell = _scene.Bar.m_elements[1].m_go.transform;
            // Null is expected for the horn cell, so no count text may be shown there at all.
            Assert.Null(SlotsScene.Text(hornCell, "EncounterQoL_AmmoCount"));
            Assert.Same(mead.GetIcon(), hornCell.Find("EncounterQoL_MeadIcon").GetComponent<Image>().overrideSprite);
            Assert.True(hornCell.Find("EncounterQoL_MeadIcon").gameObject.activeSelf);
        }
    }
}
