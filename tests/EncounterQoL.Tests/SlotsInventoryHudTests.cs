/*
 * Checks the counter the plugin adds under the HUD root. It checks the weight and used-slot
 * readouts, and that the counter can be dragged only while a menu is open, with the new place
 * saved to PlayerPrefs. Paths below the counter are built from the Counter prefix. Dispose
 * restores the shared state these tests change: the scene, the two saved position keys and the
 * mouse position.
 */
using System;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class SlotsInventoryHudTests : IDisposable
    {
        /// <summary>
        /// Path of the counter under the HUD root. Child paths such as EncounterQoL_Weight/amount
        /// are appended to it.
        /// </summary>
        private const string Counter = "EncounterQoL_InventoryHud/";
        private readonly SlotsScene _scene = new SlotsScene();

        public void Dispose()
        {
            _scene.Dispose();
            // PlayerPrefs cannot forget a key here: a dragged counter is put back at its default place.
            if (PlayerPrefs.HasKey("EncounterQoL.InventoryHud.V2.PositionX"))
            {
                PlayerPrefs.SetFloat("EncounterQoL.InventoryHud.V2.PositionX", 32f);
                PlayerPrefs.SetFloat("EncounterQoL.InventoryHud.V2.PositionY", 228f);
            }
            // Drag leaves the mouse at its end point, so the mouse is reset here for later tests
            // in the collection.
            Input.mousePosition = Vector3.zero;
        }

        [Fact]
        public void HudShowsRoundedUpWeightAndUsedSlots()
        {
            ItemDrop.ItemData stone = SlotsScene.Item("stone", ItemDrop.ItemData.ItemType.Material);
            // Worked example: 12.3 of stone is rounded up and shows as 13, and the maximum is
            // rounded up the same way.
            stone.m_shared.m_weight = 12.3f;
            _scene.Put(stone, 3, 2);

            Hud hud = _scene.StartHud();

            Transform root = hud.m_rootObject.transform;
            // The maximum is the player's own (another module raises the base of 300).
            Assert.Equal("13/" + Mathf.CeilToInt(_scene.Player.GetMaxCarryWeight()), SlotsScene.Text(root, Counter + "EncounterQoL_Weight/amount"));
            // 5 visible rows of 8 and the 6 quick cells.
            Assert.Equal("1/46", SlotsScene.Text(root, Counter + "EncounterQoL_Slots/amount"));
        }

        [Fact]
        public void CounterDragsOnlyWhileTheMenuIsOpenAndKeepsItsPlace()
        {
            Hud hud = _scene.StartHud();
            RectTransform counter = (RectTransform)hud.m_rootObject.transform.Find("EncounterQoL_InventoryHud");
            Vector2 start = counter.anchoredPosition;

            // The first drag happens with no menu open, so the counter must stay where it started.
            Drag(start + new Vector2(10f, 10f), new Vector2(100f, 50f));
            Assert.Equal(start, counter.anchoredPosition);

            // An active Menu with its root set counts as an open menu. The same drag must now move
            // the counter by exactly the mouse offset of (100, 50).
            GameObject menu = _scene.Add("Menu");
            menu.AddComponent<Menu>().m_root = menu.transform;
            menu.SetActive(true);
            Drag(start + new Vector2(10f, 10f), new Vector2(100f, 50f));

            Vector2 moved = start + new Vector2(100f, 50f);
            Assert.Equal(moved, counter.anchoredPosition);
            // Both PlayerPrefs keys receive the new anchored position, which is why Dispose resets
            // them.
            Assert.Equal(moved.x, PlayerPrefs.GetFloat("EncounterQoL.InventoryHud.V2.PositionX"));
            Assert.Equal(moved.y, PlayerPrefs.GetFloat("EncounterQoL.InventoryHud.V2.PositionY"));
        }

        /// <summary>Presses the left button at a point, moves the mouse by the offset and lets go.</summary>
        private static void Drag(Vector2 from, Vector2 by)
        {
            // Each step runs its own frame, so the press, the move and the release land in three
            // separate updates.
            Input.mousePosition = from;
            Input.SetKey(KeyCode.Mouse0, true);
            EngineHost.RunFrames(1);
            Input.mousePosition = from + by;
            EngineHost.RunFrames(1);
            Input.SetKey(KeyCode.Mouse0, false);
            EngineHost.RunFrames(1);
        }
    }
}
