/*
 * Checks reviving in multiplayer. A fallen player announces the death with a token and waits
 * instead of respawning. When the server approves a request from the peer controlling a rescuer
 * close to the body, the fallen player is revived at the grave and gets its items back. Respawn
 * Now gives up waiting and sends a cancel RPC, while a player alone in the world keeps the game's
 * normal respawn. A rescuer who holds Use near an announced body has the request approved. Die
 * builds the fallen player and the rescuer, and Token reads the announced token.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldReviveTests : IDisposable
    {
        /// <summary>
        /// Names of the revive RPCs.
        /// </summary>
        private const string Announce = "EncounterQoL_Revive_Announce";
        private const string Request = "EncounterQoL_Revive_Request";
        private const string Approved = "EncounterQoL_Revive_Approved";

        private static readonly Vector3 DeathSpot = new Vector3(40f, 0f, 40f);

        private readonly WorldScene _scene = new WorldScene();
        private readonly Game _game;

        public WorldReviveTests()
        {
            _scene.Add<ZNetScene>("ZNetScene");
            _game = _scene.Add<Game>("Game");
            EngineHost.RunFrames(1);
        }

        public void Dispose()
        {
            // Graves spawned by deaths are handed to the scene so they are destroyed with it.
            foreach (TombStone grave in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                _scene.Track(grave.gameObject);
            }
            _scene.Dispose();
        }

        private static void Kill(Character character)
        {
            HitData hit = new HitData();
            // 1000 blunt damage is enough to kill the player in one hit.
            hit.m_damage.m_blunt = 1000f;
            character.Damage(hit);
        }

        private static bool Drawn(string kind, string text)
        {
            // GUI.Drawn records the IMGUI elements drawn, by kind and text, so tests can look for
            // buttons and boxes.
            return GUI.Drawn.Any(e => e.Kind == kind && e.Text == text);
        }

        /// <summary>This process's player (id 101) dies with wood at the death spot; a rescuer (id 202, uid 2) stands nearby.</summary>
        private Player Die(Vector3 rescuerOffset)
        {
            // The prefab the game respawns from carries the same player id 101 as the fallen
            // player.
            GameObject playerPrefab = _scene.Prefab("Player", typeof(ZNetView), typeof(Player));
            playerPrefab.GetComponent<Player>().SetPlayerID(101L, "Fallen");
            _game.m_playerPrefab = playerPrefab;
            _game.m_spawnPoint = new Vector3(-100f, 0f, 0f);
            Player fallen = _scene.AddPlayer(1L, "Fallen", DeathSpot);
            fallen.SetPlayerID(101L, "Fallen");
            fallen.m_tombstone = _scene.Prefab("Grave", typeof(ZNetView), typeof(Container), typeof(TombStone));
            fallen.GetInventory().AddItem(WorldScene.Item("$item_wood", 20));
            Player rescuer = _scene.AddPlayer(2L, "Rescuer", DeathSpot + rescuerOffset);
            rescuer.SetPlayerID(202L, "Rescuer");
            // Peer 2's character id is set to the rescuer's ZDO uid, which ties the sending peer
            // to the rescuer.
            _scene.Net.GetPeer(2L).m_characterID = rescuer.m_nview.GetZDO().m_uid;

            Kill(fallen);
            EngineHost.RunFrames(1);
            return fallen;
        }

        private static string Token()
        {
            // The token is the second parameter of the latest announce.
            return (string)ZRoutedRpc.instance.m_sent.Last(c => c.m_methodName == Announce).m_parameters[1];
        }

        [Fact]
        public void ADeadPlayerWaitsAndARescuersApprovedRequestRevivesThemAtTheGraveWithItsItems()
        {
            Player fallen = Die(new Vector3(2f, 0f, 0f));
            Assert.True(Drawn("button", "Respawn Now"));

            // Peer 2 sends the fallen player's id 101, the announced token and the rescuer's id
            // 202.
            ZRoutedRpc.instance.HandleRoutedRPC(2L, Request, 101L, Token(), 202L);
            EngineHost.RunFrames(3);

            Player revived = Player.m_localPlayer;
            Assert.NotSame(fallen, revived);
            // A new player replaces the fallen one, half a unit above the death spot and with 10
            // health.
            Assert.Equal(DeathSpot + Vector3.up * 0.5f, revived.transform.position);
            Assert.Equal(10f, revived.GetHealth());
            Assert.False(Drawn("button", "Respawn Now"));

            // Thirty more frames return all 20 wood from the grave, and no grave is left.
            EngineHost.RunFrames(30);
            Assert.Equal(20, revived.GetInventory().CountItems("$item_wood"));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None));
        }

        [Theory]
        [InlineData(5f, 2L)]
        [InlineData(2f, 3L)]
        public void ARequestFromAFarRescuerOrAPeerThatIsNotTheRescuerIsRefused(float distance, long sender)
        {
            // At 5 units the rescuer is too far in this setup; in the second case peer 3, not the
            // rescuer's peer, sends the request.
            Player fallen = Die(new Vector3(distance, 0f, 0f));
            _scene.Net.m_peers.Add(new ZNetPeer(3L, "Impostor", false));

            ZRoutedRpc.instance.HandleRoutedRPC(sender, Request, 101L, Token(), 202L);
            EngineHost.RunFrames(3);

            // A refused request leaves the fallen player in place and still waiting.
            Assert.Same(fallen, Player.m_localPlayer);
            Assert.True(Drawn("button", "Respawn Now"));
        }

        [Fact]
        public void RespawnNowGivesUpWaitingAndRespawnsAtTheSpawnPoint()
        {
            Die(new Vector3(2f, 0f, 0f));

            GUI.Click("Respawn Now");
            EngineHost.RunFrames(3);

            // Giving up respawns at the game's spawn point and sends a cancel RPC.
            Assert.Equal(new Vector3(-100f, 0f, 0f), Player.m_localPlayer.transform.position);
            Assert.Contains(ZRoutedRpc.instance.m_sent, c => c.m_methodName == "EncounterQoL_Revive_Cancel");
        }

        [Fact]
        public void ASoloDeathKeepsTheGamesOwnRespawn()
        {
            // Only one player exists, so no revive wait starts.
            _game.m_playerPrefab = _scene.Prefab("Player", typeof(ZNetView), typeof(Player));
            Player fallen = _scene.AddPlayer(1L, "Solo", DeathSpot);

            Kill(fallen);
            EngineHost.RunFrames(1);
            Assert.False(Drawn("button", "Respawn Now"));
            // The normal delay plus two frames is enough for the game's own respawn.
            EngineHost.RunFrames((int)(fallen.m_respawnDelay / EngineHost.FrameSeconds) + 2);

            Assert.NotSame(fallen, Player.m_localPlayer);
            Assert.Equal(_game.m_spawnPoint, Player.m_localPlayer.transform.position);
        }

        [Fact]
        public void HoldingUseForASecondNearAnAnnouncedBodyAsksTheServerWhichApproves()
        {
            // This process is now the rescuer, id 101, and the fallen player 202 lies 2 units
            // away.
            Player local = _scene.AddPlayer(1L, "Rescuer", Vector3.zero);
            local.SetPlayerID(101L, "Rescuer");
            Player fallen = _scene.AddPlayer(2L, "Fallen", new Vector3(0f, 0f, 2f));
            fallen.SetPlayerID(202L, "Fallen");
            fallen.m_dead = true;
            WorldScene.CloseWelcome();
            // The announce gives the fallen player's id and the token "death-1".
            ZRoutedRpc.instance.HandleRoutedRPC(2L, Announce, 202L, "death-1");

            Input.SetKey(KeyCode.E, true);
            try
            {
                // After 0.9 seconds of holding, no approval has been sent yet.
                EngineHost.RunFrames((int)(0.9f / EngineHost.FrameSeconds));
                Assert.DoesNotContain(ZRoutedRpc.instance.m_sent, c => c.m_methodName == Approved);
                // Another 0.2 seconds, 1.1 in all, passes the one-second hold.
                EngineHost.RunFrames((int)(0.2f / EngineHost.FrameSeconds));
            }
            finally
            {
                Input.SetKey(KeyCode.E, false);
            }

            Assert.True(Drawn("box", "Revive request sent"));
            ZRoutedRpc.RoutedRPCData approval = ZRoutedRpc.instance.m_sent.Single(c => c.m_methodName == Approved);
            // The approval carries the fallen player's id, the token and the rescuer's id, in that
            // order.
            Assert.Equal(new object[] { 202L, "death-1", 101L }, approval.m_parameters);
        }
    }
}
