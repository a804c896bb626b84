/*
 * Tests the map table's read switch as a toggle for automatic map sharing. Interacting with it
 * with the third argument true turns sharing on for the player, shows a message and writes the
 * flag to a config file under that player's id. While sharing is on, the player broadcasts
 * snapshots by routed RPC and merges snapshots received from peers. PeerMap builds the compressed
 * packages those handlers read, and Broadcasts counts the snapshots sent so far.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldMapSyncTests : IDisposable
    {
        /// <summary>
        /// Routed RPC method names: tests pick sent calls out of the log by these names and call
        /// handlers with them.
        /// </summary>
        private const string Snapshot = "EncounterQoL_MapSync_Snapshot_v1";
        private const string Applied = "EncounterQoL_MapSync_Applied_v1";
        private const string Request = "EncounterQoL_MapSync_Request_v1";
        /// <summary>
        /// The host's player id: it must appear as the first snapshot parameter and as the
        /// [Player_4242] config section.
        /// </summary>
        private const long PlayerId = 4242L;

        private readonly WorldScene _scene = new WorldScene();
        private readonly Minimap _map;
        private readonly MessageHud _messages;
        private readonly Switch _readSwitch;
        private readonly Player _player;

        public WorldMapSyncTests()
        {
            _map = _scene.Add<Minimap>("Minimap");
            _messages = _scene.Add<MessageHud>("MessageHud");
            MapTable table = _scene.Add<MapTable>("MapTable");
            table.gameObject.AddComponent<ZNetView>();
            _readSwitch = _scene.Add<Switch>("ReadSwitch");
            table.m_readSwitch = _readSwitch;
            table.m_writeSwitch = _scene.Add<Switch>("WriteSwitch");
            _player = _scene.AddPlayer(1L, "Host", new Vector3(5000f, 0f, 5000f));
            _player.SetPlayerID(PlayerId, "Host");
            _scene.AddPlayer(2L, "Other", Vector3.zero);
            EngineHost.RunFrames(1);
        }

        public void Dispose()
        {
            // The flag persists in the config file, so a test that left sharing on toggles it off
            // again; otherwise the next test would start with sharing on.
            if (_messages.m_messages.LastOrDefault() == "Auto Map Sync: ON")
            {
                _readSwitch.Interact(_player, false, true);
            }
            _scene.Dispose();
        }

        /// <summary>A shared-map package with one explored cell and a pin of each owner.</summary>
        private byte[] PeerMap(int cell, params long[] pinOwners)
        {
            // The layout is version 3, the explored-cell count, one bool per cell (true only at
            // cell), the pin count, then for each pin its owner, name, position, type, a false
            // flag and the author. For example, PeerMap(3, 77, 88) marks cell 3 and adds pins
            // owned by 77 and 88.
            ZPackage package = new ZPackage();
            package.Write(3);
            package.Write(_map.m_explored.Length);
            for (int i = 0; i < _map.m_explored.Length; i++)
            {
                package.Write(i == cell);
            }
            package.Write(pinOwners.Length);
            foreach (long owner in pinOwners)
            {
                package.Write(owner);
                package.Write("Pin of " + owner);
                package.Write(new Vector3(10f, 0f, 20f));
                package.Write((int)Minimap.PinType.Icon0);
                package.Write(false);
                package.Write("Other");
            }
            return Utils.Compress(package.GetArray());
        }

        private int Broadcasts()
        {
            return ZRoutedRpc.instance.m_sent.Count(c => c.m_methodName == Snapshot);
        }

        [Fact]
        public void ShiftUseOnTheTableSwitchSharesTheMapAndMergesAReceivedOne()
        {
            Assert.True(_readSwitch.Interact(_player, false, true));
            Assert.Equal("Auto Map Sync: ON", _messages.m_messages.Last());
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "com.taltavia.encounterqol.mapsync.cfg"));
            Assert.Contains("[Player_4242]", cfg);
            Assert.Contains("Auto Map Sync = true", cfg);

            // The snapshot is sent on the next frame rather than during Interact.
            EngineHost.RunFrames(1);
            ZRoutedRpc.RoutedRPCData sent = ZRoutedRpc.instance.m_sent.Last(c => c.m_methodName == Snapshot);
            Assert.Equal(PlayerId, (long)sent.m_parameters[0]);

            // Peer 2 sends as player 77 with two identical pins, and only one must be added; the
            // acknowledgement goes back to peer 2.
            ZRoutedRpc.instance.HandleRoutedRPC(2L, Snapshot, 77L, PeerMap(3, 77L, 77L));

            Assert.True(_map.m_explored[3]);
            Assert.Single(_map.m_pins, p => p.m_name == "Pin of 77");
            ZRoutedRpc.RoutedRPCData ack = ZRoutedRpc.instance.m_sent.Last();
            Assert.Equal(Applied, ack.m_methodName);
            Assert.Equal(2L, ack.m_targetPeerID);
        }

        [Fact]
        public void AfterABroadcastTheNextWaitsThirtySecondsUnlessAPeerAsks()
        {
            _readSwitch.Interact(_player, false, true);
            EngineHost.RunFrames(1);
            Assert.Equal(1, Broadcasts());

            // Five seconds pass without a second broadcast, so the next one is being held back.
            EngineHost.RunFrames((int)(5f / EngineHost.FrameSeconds));
            Assert.Equal(1, Broadcasts());

            // A peer's request brings a broadcast on the next frame despite the wait.
            ZRoutedRpc.instance.HandleRoutedRPC(2L, Request, 77L);
            EngineHost.RunFrames(1);
            Assert.Equal(2, Broadcasts());

            // After 30.5 seconds the timed broadcast fires, which makes three.
            EngineHost.RunFrames((int)(30.5f / EngineHost.FrameSeconds));
            Assert.Equal(3, Broadcasts());
        }

        [Fact]
        public void OnlyThePeersOwnPinsAreTaken()
        {
            _readSwitch.Interact(_player, false, true);
            EngineHost.RunFrames(1);

            ZRoutedRpc.instance.HandleRoutedRPC(2L, Snapshot, 77L, PeerMap(3, 77L, 88L));

            // The pin owned by 88 is dropped because the sender claims player 77.
            Assert.Equal(new[] { 77L }, _map.m_pins.Select(p => p.m_ownerID));
        }

        [Fact]
        public void ASmallPacketThatExpandsHugelyIsDroppedWithoutInflatingItWhole()
        {
            _readSwitch.Interact(_player, false, true);
            EngineHost.RunFrames(1);
            MemoryStream packed = new MemoryStream();
            using (GZipStream gzip = new GZipStream(packed, CompressionLevel.Optimal, true))
            {
                // 256 MiB of zeros compresses to under 2 MiB, which the next assert checks.
                byte[] zeros = new byte[1024 * 1024];
                for (int i = 0; i < 256; i++) gzip.Write(zeros, 0, zeros.Length);
            }
            Assert.True(packed.Length < 2 * 1024 * 1024);

            long before = GC.GetAllocatedBytesForCurrentThread();
            ZRoutedRpc.instance.HandleRoutedRPC(2L, Snapshot, 77L, packed.ToArray());

            // Staying under 100 MiB shows the handler stopped inflating long before 256 MiB, and
            // cell 3 remains unexplored.
            Assert.True(GC.GetAllocatedBytesForCurrentThread() - before < 100L * 1024 * 1024);
            Assert.False(_map.m_explored[3]);
        }

        [Fact]
        public void WithSharingOffNothingIsSentOrTaken()
        {
            // Sharing was never switched on, so frames pass with no broadcast and an incoming
            // snapshot changes nothing.
            EngineHost.RunFrames(2);

            ZRoutedRpc.instance.HandleRoutedRPC(2L, Snapshot, 77L, PeerMap(3, 77L));

            Assert.Equal(0, Broadcasts());
            Assert.False(_map.m_explored[3]);
            Assert.Empty(_map.m_pins);
        }
    }
}
