/*
 * Tests the plug-in's tombstone rules: only the owner may open a grave until three in-game days
 * have passed, and opening it takes everything, dropping whatever does not fit beside the grave.
 * The constructor builds a scene with ZNetScene, MessageHud, EnvMan and Game, a local player, and
 * a grave 3 metres away holding stacks of 5 wood, resin and flint, each with a dormant drop
 * prefab. It then sets net time to 100, makes id 101 the grave's owner and runs one frame. The
 * profile id in Game decides who is opening, so the tests switch it between 101 and 202.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldTombstoneTests : IDisposable
    {
        private const string OnlyOwner = "Only the owner can open this tombstone.";

        private readonly WorldScene _scene = new WorldScene();
        private readonly MessageHud _messages;
        private readonly Game _game;
        private readonly EnvMan _env;
        private readonly Player _player;
        private readonly TombStone _grave;

        public WorldTombstoneTests()
        {
            _scene.Add<ZNetScene>("ZNetScene");
            _messages = _scene.Add<MessageHud>("MessageHud");
            _env = _scene.Add<EnvMan>("EnvMan");
            _game = _scene.Add<Game>("Game");
            _game.m_playerProfile = new PlayerProfile { m_playerID = 101L };
            _player = _scene.AddPlayer(1L, "Looter", Vector3.zero);
            _grave = _scene.AddAt("Grave", new Vector3(3f, 0f, 0f), typeof(ZNetView), typeof(Container), typeof(TombStone)).GetComponent<TombStone>();
            Inventory contents = _grave.GetComponent<Container>().GetInventory();
            foreach (string name in new[] { "$item_wood", "$item_resin", "$item_flint" })
            {
                contents.AddItem(WorldScene.Item(name, 5, _scene.Prefab(name, typeof(ItemDrop))));
            }
            _scene.Net.m_netTime = 100.0;
            _grave.Setup("Owner", 101L);
            EngineHost.RunFrames(1);
        }

        public void Dispose()
        {
            // Dropped items are not tracked by the scene, so they are destroyed here before the
            // scene is disposed.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                UnityEngine.Object.DestroyImmediate(drop.gameObject);
            }
            _scene.Dispose();
        }

        private int InGrave()
        {
            return _grave.GetComponent<Container>().GetInventory().NrOfItems();
        }

        [Fact]
        public void OnlyTheOwnerOpensTheGraveAndTakesAllWhatDoesNotFitDropsBesideIt()
        {
            _game.m_playerProfile.m_playerID = 202L;
            Assert.False(_grave.Interact(_player, false, false));
            Assert.Equal(OnlyOwner, _messages.m_messages.Last());
            Assert.Equal(3, InGrave());

            _game.m_playerProfile.m_playerID = 101L;
            _scene.Net.m_peers.Add(new ZNetPeer(2L, "Holder", false));
            // The grave's ZDO is handed to peer 2, so the owner opens a grave whose ZDO another
            // peer holds.
            _grave.m_nview.GetZDO().SetOwner(2L);
            Inventory bag = _player.GetInventory();
            // Fills the bag with one-item stacks of different names until AddItem fails, at most
            // 200 of them, then frees one slot, so only one of the three stacks fits and the other
            // two must drop.
            for (int i = 0; i < 200 && bag.AddItem(WorldScene.Item("$item_stone" + i, 1)); i++)
            {
            }
            bag.RemoveItem(bag.GetAllItems().Last());
            Assert.True(_grave.Interact(_player, false, false));
            EngineHost.RunFrames(2);

            Assert.Equal(5, _player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, InGrave());
            // Picking stacks of 5 separates the grave's drops from any other ItemDrop.
            ItemDrop[] dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData != null && d.m_itemData.m_stack == 5).ToArray();
            Assert.Equal(new[] { "$item_flint", "$item_resin" }, dropped.Select(d => d.m_itemData.m_shared.m_name).OrderBy(n => n));
            Assert.All(dropped, d => Assert.True(Vector3.Distance(d.transform.position, _grave.transform.position) < 2f));
        }

        [Theory]
        [InlineData(2.9, false)]
        [InlineData(3.0, true)]
        public void ProtectionEndsThreeInGameDaysAfterDeath(double days, bool strangerOpens)
        {
            _game.m_playerProfile.m_playerID = 202L;
            // Days are turned into net seconds using the EnvMan day length; 2.9 days keeps the
            // grave shut to id 202, and 3.0 days lets that player open it.
            _scene.Net.m_netTime += days * _env.m_dayLengthSec;

            _grave.Interact(_player, false, false);

            Assert.Equal(strangerOpens, InGrave() == 0);
            Assert.Equal(strangerOpens, !_messages.m_messages.Contains(OnlyOwner));
        }
    }
}
