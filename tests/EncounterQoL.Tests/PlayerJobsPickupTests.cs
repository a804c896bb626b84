/*
 * Tests the plugin's pickup-related jobs. These cover auto-pickup filtered by collection history,
 * pull range, where a pulled drop stops, spear ownership and return, Shift mass gathering from
 * plants and hives, and floating drops in water. Tests adjust settings with Set where needed,
 * create the local player, and place drops around Centre, from which distances are measured. They
 * then run engine frames so the per-frame pickup and physics code can act. Helpers build the
 * objects each test needs: expected history strings, a thrown spear, loot prefabs, bushes, hives
 * and floating bodies.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EncounterQoL.Tests
{
    /// <summary>Pickup jobs: smart auto-pickup, range, stability, pickup and spears, mass gather, floating items.</summary>
    [Collection("Plugin")]
    public sealed class PlayerJobsPickupTests : PlayerJobsScene
    {
        /// <summary>
        /// Player custom data key holding the collected-item history. History builds the value
        /// expected there.
        /// </summary>
        private const string HistoryKey = "EncounterQoL.SmartAutoPickup.CollectedV1";
        /// <summary>
        /// The point drops are placed around and distances are measured from, one metre above the
        /// origin.
        /// </summary>
        private static readonly Vector3 Centre = Vector3.up;

        private static string History(params string[] names)
        {
            // Each name is UTF-8 bytes in Base64. The encodings are sorted ordinally and joined
            // with semicolons, so the expected string does not depend on the order items were
            // collected.
            return string.Join(";", names.Select(n => Convert.ToBase64String(Encoding.UTF8.GetBytes(n))).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void SmartAutoPickup_OnlyItemsHeldBeforeArePickedUp()
        {
            Set("Smart Auto-Pickup", "Only Previously Collected Items", true);
            Player player = LocalPlayer();
            // Only Coins are in the history, so after ten frames the coins are in the bag while
            // the stone has not moved at all.
            player.m_customData[HistoryKey] = History("Coins");
            ItemDrop stone = Drop("Stone", Centre + Vector3.left);
            Drop("Coins", Centre + Vector3.right);

            EngineHost.RunFrames(10);

            Assert.Equal(1, player.GetInventory().CountItems("Coins"));
            Assert.Equal(Centre + Vector3.left, stone.transform.position);
        }

        [Fact]
        public void SmartAutoPickup_AnItemTakenByHandIsRecordedAndThenAutoPickedUp()
        {
            Set("Smart Auto-Pickup", "Only Previously Collected Items", true);
            Player player = LocalPlayer();

            // The stone five metres away is taken by hand, which records it in the history. The
            // stone one metre away then becomes eligible and is auto-picked, giving 2.
            Drop("Stone", Centre + Vector3.left * 5f).Interact(player, false, false);
            Drop("Stone", Centre + Vector3.right);
            EngineHost.RunFrames(10);

            Assert.Equal(History("Stone"), player.m_customData[HistoryKey]);
            Assert.Equal(2, player.GetInventory().CountItems("Stone"));
        }

        [Theory]
        [InlineData(5f, false)]
        [InlineData(20f, true)]
        public void AutoPickupRange_DistanceLimitsHowFarDropsArePulled(float distance, bool farPulled)
        {
            // At 5 m the drop 8 m out must stay put, while at 20 m it is pulled in. The drop at 4
            // m is pulled in both cases.
            Set("Auto-Pickup Range", "Distance (meters, 2-20)", distance);
            LocalPlayer();
            ItemDrop near = Drop("Stone", Centre + Vector3.forward * 4f);
            ItemDrop far = Drop("Stone", Centre + Vector3.forward * 8f);

            EngineHost.RunFrames(1);

            Assert.True(Vector3.Distance(near.transform.position, Centre) < 4f);
            Assert.Equal(farPulled, Vector3.Distance(far.transform.position, Centre) < 8f);
        }

        [Fact]
        public void AutoPickupStability_PulledDropStopsShortOfThePickupPoint()
        {
            Player player = LocalPlayer();
            // Even at a pull speed of 40, one frame leaves the drop 0.1 m from Centre and still on
            // the positive x side it started on, so it is not pulled onto or past the point.
            player.m_autoPickupSpeed = 40f;
            ItemDrop drop = Drop("Stone", Centre + Vector3.right * 0.5f);

            EngineHost.RunFrames(1);

            Assert.Equal(0.1f, Vector3.Distance(drop.transform.position, Centre), 3);
            Assert.True(drop.transform.position.x > 0f);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void PickupAndSpear_PullsFrom20MetresAndTheClosestLivingPlayerClaims(bool otherDead, bool claimed)
        {
            LocalPlayer();
            // The other player at x = 16 is about 4 m from the contested drop at x = 12, while
            // Centre is 12 m away. The local player gets that drop only when the other player is
            // dead. The drop 10 m to the left is pulled either way.
            Player other = Make<Player>("Other", new Vector3(16f, 0f, 0f));
            other.SetPlayerID(2L, "Other");
            other.m_dead = otherDead;
            ItemDrop mine = Drop("Stone", Centre + Vector3.left * 10f);
            ItemDrop contested = Drop("Stone", Centre + Vector3.right * 12f);

            EngineHost.RunFrames(1);

            Assert.True(Vector3.Distance(mine.transform.position, Centre) < 10f);
            Assert.Equal(claimed, Vector3.Distance(contested.transform.position, Centre) < 12f);
        }

        /// <summary>The spear in hotbar slot 3 is thrown (leaving the inventory) and lands at the point.</summary>
        private static ItemDrop ThrowSpear(Player thrower, Vector3 landing, float weight = 1f)
        {
            ItemDrop.ItemData spear = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, "spear");
            // The Spears skill type and the drop prefab are what make the projectile respawn this
            // item as a spear drop.
            spear.m_shared.m_skillType = Skills.SkillType.Spears;
            spear.m_shared.m_weight = weight;
            spear.m_dropPrefab = Make<ItemDrop>("SpearFlint").gameObject;
            // The spear goes into hotbar cell (2,0), is read back to get the stored instance, and
            // is then removed as the throw. The landed drop remembers slot 2.
            thrower.GetInventory().AddItem(spear, new Vector2i(2, 0));
            spear = thrower.GetInventory().GetItemAt(2, 0);
            thrower.GetInventory().RemoveItem(spear);
            Projectile projectile = Make<Projectile>("spear_projectile", thrower.transform.position + Vector3.up);
            projectile.m_respawnItemOnHit = true;
            projectile.Setup(thrower, Vector3.forward * 20f, 0f, new HitData(), spear, null);
            // Because m_respawnItemOnHit is set, the hit spawns the drop at the landing point. It
            // is the only clone named SpearFlint(Clone).
            projectile.OnHit(null, landing, false, Vector3.up);
            return ItemDrop.s_instances.Single(d => d.name == "SpearFlint(Clone)");
        }

        [Fact]
        public void PickupAndSpear_OnlyTheThrowerRecoversTheSpearAndAFarSpearComesBack()
        {
            MessageHud hud = Make<MessageHud>("MessageHud");
            Player thrower = LocalPlayer();
            Player other = Make<Player>("Other", new Vector3(30f, 0f, 0f));
            other.SetPlayerID(2L, "Other");

            ItemDrop landed = ThrowSpear(thrower, new Vector3(30f, 0f, 1f));
            // The drop is tagged with the thrower's player id, 1 in this scene, and with the
            // slot's x index.
            Assert.Equal("1", landed.m_itemData.m_customData["EncounterQoL.Spear.Owner"]);
            Assert.Equal("2", landed.m_itemData.m_customData["EncounterQoL.Spear.Slot"]);
            // The other player is made local only for this interact so the refusal message appears
            // on the HUD. The thrower is then made local again.
            other.SetLocalPlayer();
            Assert.False(landed.Interact(other, false, false));
            thrower.SetLocalPlayer();
            Assert.Contains("Only the thrower can recover this spear.", hud.m_messages);
            Assert.Equal(0, other.GetInventory().NrOfItems());
            // After 240 frames the spear 30 m away is still out. Within 20 more frames it must be
            // back in slot (2,0) with its tracking keys removed and the ground drop gone.
            EngineHost.RunFrames(240);
            Assert.Equal(0, thrower.GetInventory().NrOfItems());
            EngineHost.RunFrames(20);

            ItemDrop.ItemData back = thrower.GetInventory().GetItemAt(2, 0);
            Assert.Equal("spear", back.m_shared.m_name);
            Assert.DoesNotContain(back.m_customData.Keys, k => k.StartsWith("EncounterQoL.Spear."));
            Assert.DoesNotContain(ItemDrop.s_instances, d => d.name == "SpearFlint(Clone)");
        }

        [Fact]
        public void PickupAndSpear_SpearPickedUpByHandReturnsToItsSlot()
        {
            Player thrower = LocalPlayer();
            ItemDrop landed = ThrowSpear(thrower, new Vector3(30f, 0f, 1f));
            // A stone takes the spear's old slot first. Picking up the spear still puts it there,
            // and the stone is moved out of row 0.
            thrower.GetInventory().AddItem(Item(ItemDrop.ItemData.ItemType.Material, "stone"), new Vector2i(2, 0));
            ItemDrop.ItemData stone = thrower.GetInventory().GetItemAt(2, 0);

            Assert.True(landed.Interact(thrower, false, false));

            Assert.Equal("spear", thrower.GetInventory().GetItemAt(2, 0).m_shared.m_name);
            Assert.NotEqual(0, stone.m_gridPos.y);
        }

        [Fact]
        public void PickupAndSpear_ItemsThatWouldLeaveNoWeightForAThrownSpearAreRefused()
        {
            Player thrower = LocalPlayer();
            // The spear weighing 15 is out, and the load leaves 20 of carry capacity. A stone
            // weighing 10 would leave only 10, which is less than the spear needs, so the stone
            // stays. Once the spear is picked up that reserve is no longer needed, and the stone
            // is pulled.
            ItemDrop landed = ThrowSpear(thrower, new Vector3(30f, 0f, 1f), 15f);
            ItemDrop.ItemData load = Item(ItemDrop.ItemData.ItemType.Material, "load");
            load.m_shared.m_weight = thrower.GetMaxCarryWeight() - 20f;
            thrower.GetInventory().AddItem(load);
            ItemDrop stone = Drop("Stone", Centre + Vector3.right);
            stone.m_itemData.m_shared.m_weight = 10f;

            EngineHost.RunFrames(1);
            Assert.Equal(Centre + Vector3.right, stone.transform.position);
            landed.Interact(thrower, false, false);
            EngineHost.RunFrames(1);

            Assert.NotEqual(Centre + Vector3.right, stone.transform.position);
        }

        /// <summary>An item prefab whose copies auto-pickup finds.</summary>
        private GameObject Loot(string name)
        {
            ItemDrop prefab = Item(name, name);
            // The small box collider makes copies of this prefab findable by auto-pickup.
            prefab.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            return prefab.gameObject;
        }

        private static Pickable Plant(Vector3 position, GameObject berries)
        {
            GameObject go = new GameObject("RaspberryBush");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = berries;
            // The 60-minute respawn keeps a picked bush picked throughout the frames the test
            // runs.
            pickable.m_respawnTimeMinutes = 60f;
            return pickable;
        }

        private static void Hive(Vector3 position, int honey, GameObject honeyPrefab)
        {
            GameObject go = new GameObject("Beehive");
            go.transform.position = position;
            // The hive's honey amount is its ZDO level, so these two hives hold 2 and 3 honey.
            go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, honey);
            go.AddComponent<Beehive>().m_honeyItem = honeyPrefab.GetComponent<ItemDrop>();
        }

        [Theory]
        [InlineData(true, 3, 5)]
        [InlineData(false, 1, 0)]
        public void MassGather_ShiftPickAlsoGathersPlantsAndHivesWithinSixMetres(bool shift, int berries, int honey)
        {
            Make<ZNet>("ZNet");
            Player player = LocalPlayer();
            GameObject raspberry = Loot("Raspberry");
            GameObject honeyPrefab = Loot("Honey");
            Pickable picked = Plant(Vector3.zero, raspberry);
            Pickable near = Plant(new Vector3(4f, 0f, 0f), raspberry);
            Plant(new Vector3(0f, 0f, -4f), raspberry);
            Pickable far = Plant(new Vector3(8f, 0f, 0f), raspberry);
            Hive(new Vector3(0f, 0f, 5f), 2, honeyPrefab);
            Hive(new Vector3(-5f, 0f, 0f), 3, honeyPrefab);
            Input.SetKey(KeyCode.LeftShift, shift);

            // Worked case: with Shift, the clicked bush and the two bushes 4 m away give 3
            // raspberries, and the hives 5 m away give 2 + 3 = 5 honey. The bush at 8 m is beyond
            // 6 m and stays. Without Shift only the clicked bush is picked.
            Assert.Contains("[<color=yellow><b>Shift + E</b></color>] Mass Gather (6m)", near.GetHoverText());
            Assert.True(picked.Interact(player, false, false));
            // Shift is released right after the interact, so gathering that finishes over the next
            // frames must not depend on the key staying down.
            Input.SetKey(KeyCode.LeftShift, false);
            EngineHost.RunFrames(50);

            Assert.False(far.m_picked);
            Assert.Equal(berries, player.GetInventory().CountItems("Raspberry"));
            Assert.Equal(honey, player.GetInventory().CountItems("Honey"));
        }

        private static Rigidbody FloatingItem(Vector3 position)
        {
            GameObject go = new GameObject("Wood");
            go.transform.position = position;
            Rigidbody body = go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<ItemDrop>();
            return body;
        }

        [Theory]
        [InlineData(5f, true)]
        [InlineData(0.5f, false)]
        public void FloatingItems_DropsFloatAndALevelBelowTheirUndersideIsRefused(float waterDepth, bool lifted)
        {
            // The water box runs from −depth up to y = 0. The item at −0.2 is therefore just below
            // the surface in both cases. With 5 m of water it moves upward after one frame, but
            // with 0.5 m it does not, although it gets Floating either way.
            WaterVolume water = Make<WaterVolume>("WaterVolume", new Vector3(0f, -waterDepth / 2f, 0f));
            water.gameObject.AddComponent<BoxCollider>().size = new Vector3(20f, waterDepth, 20f);
            Rigidbody body = FloatingItem(new Vector3(0f, -0.2f, 0f));

            EngineHost.RunFrames(1);

            Assert.NotNull(body.GetComponent<Floating>());
            Assert.Equal(lifted, body.linearVelocity.y > 0f);
        }

        [Fact]
        public void FloatingItems_DropWithoutRigidbodyGetsNoFloating()
        {
            // This drop has no Rigidbody, so Floating is never attached to it.
            ItemDrop drop = Drop("Stone", Vector3.zero);

            Assert.Null(drop.GetComponent<Floating>());
        }
    }
}
