/*
 * Checks the portal features. Shift-using a uniquely named portal lists the other named portals,
 * and choosing one links the two both ways. Portals that share a tag keep tag linking and get no
 * list. On a client, a rename is sent to the server instead of being set locally, and a setting
 * lets items that can't be teleported through. The host player starts 5 units in front of the
 * origin, and WalkThrough moves it onto a portal for one frame to trigger the teleport. Texts
 * finds every UI text, which is how the tests see whether the destination window is open.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldPortalTests : IDisposable
    {
        private readonly WorldScene _scene = new WorldScene();
        private readonly MessageHud _messages;
        private readonly Player _player;

        public WorldPortalTests()
        {
            _messages = _scene.Add<MessageHud>("MessageHud");
            _player = _scene.AddPlayer(1L, "Host", new Vector3(0f, 0f, -5f));
            EngineHost.RunFrames(1);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        /// <summary>The player walks into the portal and through it.</summary>
        private void WalkThrough(TeleportWorld portal)
        {
            _player.transform.position = portal.transform.position;
            EngineHost.RunFrames(1);
        }

        private static Text[] Texts()
        {
            return UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None);
        }

        [Fact]
        public void ShiftUseListsNamedPortalsAndChoosingOneLinksBoth()
        {
            TeleportWorld home = _scene.Portal("Home", Vector3.zero);
            TeleportWorld mine = _scene.Portal("Mine", new Vector3(500f, 0f, 0f));
            _scene.Portal("Farm", new Vector3(0f, 0f, 500f));

            Input.SetKey(KeyCode.LeftShift, true);
            bool used = home.Interact(_player, false, false);
            Input.SetKey(KeyCode.LeftShift, false);

            Assert.True(used);
            Assert.Contains(Texts(), t => t.text == "Portal Destinations");
            // List entries are the buttons whose parent is named "Content".
            Button[] choices = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Where(b => b.transform.parent.name == "Content").ToArray();
            // Home is not listed; the names are sorted so the check does not depend on button
            // order.
            Assert.Equal(new[] { "Farm", "Mine" }, choices.Select(b => b.GetComponentInChildren<Text>().text).OrderBy(n => n));

            // A null event is passed to simulate a click on the Mine entry.
            choices.First(b => b.GetComponentInChildren<Text>().text == "Mine").OnPointerClick(null);
            EngineHost.RunFrames(1);

            Assert.Equal("Portal connected to Mine", _messages.m_messages.Last());
            // Choosing a destination closes the window, and both portals' hover texts name each
            // other.
            Assert.DoesNotContain(Texts(), t => t.text == "Portal Destinations");
            Assert.Contains("Connected to:</color> Mine", home.GetHoverText());
            Assert.Contains("Connected to:</color> Home", mine.GetHoverText());
            WalkThrough(home);
            // Two seconds of frames let the teleport finish.
            EngineHost.RunFrames((int)(2f / EngineHost.FrameSeconds));
            // The player arrives at Mine's position offset by (0, 1, 1).
            Assert.Equal(new Vector3(500f, 1f, 1f), _player.transform.position);
        }

        [Fact]
        public void APortalSharingItsTagWithAnotherKeepsTheGamesLinkAndOffersNoList()
        {
            TeleportWorld home = _scene.Portal("Pair", Vector3.zero);
            _scene.Portal("Pair", new Vector3(500f, 0f, 0f));
            _scene.Portal("Mine", new Vector3(0f, 0f, 500f));

            Input.SetKey(KeyCode.LeftShift, true);
            bool used = home.Interact(_player, false, false);
            Input.SetKey(KeyCode.LeftShift, false);

            // With two portals tagged "Pair", Interact returns false and only a message is shown.
            Assert.False(used);
            Assert.Equal("This portal uses vanilla tag linking; use a unique name for the list.", _messages.m_messages.Last());
            Assert.DoesNotContain(Texts(), t => t.text == "Portal Destinations");
        }

        [Fact]
        public void OnAClientARenameIsSentToTheServerInsteadOfSetLocally()
        {
            // The scene acts as a client connected to a server peer with uid 9.
            _scene.Net.m_isServer = false;
            _scene.Net.m_peers.Add(new ZNetPeer(9L, "Server", true));
            TeleportWorld home = _scene.Portal("Home", Vector3.zero);
            EngineHost.RunFrames(1);

            home.SetText("Lodge");

            // The local text stays "Home" until the server applies the rename.
            Assert.Equal("Home", home.GetText());
            ZRoutedRpc.RoutedRPCData sent = ZRoutedRpc.instance.m_sent.Single(c => c.m_methodName == "EncounterQoL_BetterPortals_RenamePortal");
            // The RPC's package carries the portal's ZDOID and then the new name, read back in
            // that order.
            ZPackage request = new ZPackage(((ZPackage)sent.m_parameters[0]).GetArray());
            Assert.Equal(home.m_nview.GetZDO().m_uid, request.ReadZDOID());
            Assert.Equal("Lodge", request.ReadString());
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void AnythingThroughPortalsLetsRestrictedItemsThrough(bool anything, bool teleports)
        {
            // The setting is looked up in the loaded plugin's config by section and key.
            ConfigEntry<bool> setting = (ConfigEntry<bool>)Chainloader.PluginInfos["com.taltavia.encounterqol"].Instance.Config
                .First(e => e.Key.Section == "Portals" && e.Key.Key == "Anything Through Portals").Value;
            TeleportWorld home = _scene.Portal("Pair", Vector3.zero);
            _scene.Portal("Pair", new Vector3(500f, 0f, 0f));
            ItemDrop.ItemData ore = WorldScene.Item("$item_copperore", 1);
            // Copper ore is marked as not teleportable, so by default it blocks the portal.
            ore.m_shared.m_teleportable = false;
            _player.GetInventory().AddItem(ore);
            EngineHost.RunFrames((int)(0.6f / EngineHost.FrameSeconds));

            setting.Value = anything;
            try
            {
                WalkThrough(home);
            }
            finally
            {
                // The finally block turns the setting back off even if the walk throws.
                setting.Value = false;
            }

            Assert.Equal(teleports, _player.IsTeleporting());
            // The portal's own m_allowAllItems stays false in both cases, so the bypass does not
            // come from that flag.
            Assert.False(home.m_allowAllItems);
        }
    }
}
