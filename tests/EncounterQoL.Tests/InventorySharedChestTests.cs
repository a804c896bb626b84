/*
 * Tests the Shared Chests module, which changes a chest owned by another peer through the
 * MultiUserChest request flow. The chest tests open a chest whose ZDO owner is peer 1001 and act
 * through the grids. They check that an item request goes to that owner while the affected slots
 * stay blocked and a preview package is pending. Running a couple of frames then lets the request
 * complete. The last two tests count the Harmony patches owned by the module before and after
 * faking other plugins in the BepInEx chainloader. They undo those changes in finally blocks so
 * later tests see the usual plugin state.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EncounterQoL.Core;
using EncounterQoL.Modules;
using HarmonyLib;
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    /// <summary>Shared Chests: a chest another peer owns is changed through requests to its owner.</summary>
    [Collection("Plugin")]
    public sealed class InventorySharedChestTests : IDisposable
    {
        /// <summary>
        /// This must match the id the module patches under, because PatchCount only counts patches
        /// with this owner.
        /// </summary>
        private const string HarmonyId = "com.taltavia.encounterqol.sharedchests";
        /// <summary>
        /// Peer id set as the chest's owner. The assertions check that requests target it and that
        /// ownership never moves to the local player.
        /// </summary>
        private const long Owner = 1001L;
        private readonly PluginFixture _plugin;
        private readonly InventoryScene _scene = new InventoryScene();
        private readonly ItemDrop _wood;

        public InventorySharedChestTests(PluginFixture plugin)
        {
            _plugin = plugin;
            _wood = _scene.Item("Wood", ItemDrop.ItemData.ItemType.Material, 50);
        }

        public void Dispose()
        {
            _scene.Dispose();
        }

        private ItemDrop WoodOnTheGround()
        {
            // The object is added inactive and activated only after ItemDrop is attached, so the
            // drop's Awake runs once the component exists.
            GameObject go = _scene.Add("Wood", new Vector3(0f, 0f, 1f), false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            go.SetActive(true);
            // Three wood one metre ahead give the player something to try picking up while a
            // request is still open.
            drop.m_itemData.m_stack = 3;
            return drop;
        }

        private static int PatchCount(string method)
        {
            // Sums the prefixes and postfixes owned by this module over every patched method with
            // the given name, whatever type declares it. For example, one prefix plus one postfix
            // on a single Pickup method gives 2.
            return Harmony.GetAllPatchedMethods().Where(m => m.Name == method)
                .Sum(m => Harmony.GetPatchInfo(m).Postfixes.Concat(Harmony.GetPatchInfo(m).Prefixes).Count(p => p.owner == HarmonyId));
        }

        [Fact]
        public void TakingFromAChestAnotherPeerHasOpenWaitsForTheOwnerAndBlocksPickups()
        {
            Container chest = _scene.ChestOpenedFromOwner(Owner);
            InventoryScene.Put(chest.GetInventory(), _wood, 10, 0, 0);
            ItemDrop onTheGround = WoodOnTheGround();
            Assert.Same(chest, _scene.Gui.m_currentContainer);

            // The first click picks up the chest's wood and the second drops it on bag cell (2,1).
            // Because the chest is owned by another peer, this becomes a request instead of an
            // immediate move.
            InventoryScene.Click(_scene.Gui.m_containerGrid, 0, 0);
            InventoryScene.Click(_scene.Gui.m_playerGrid, 2, 1);

            // Straight after the click nothing has moved yet. Ownership stays remote, a request is
            // sent to the owner, one package change is pending, the target bag slot is blocked,
            // the bag holds no wood, and ground pickups are refused.
            Assert.Equal(Owner, chest.m_nview.GetZDO().GetOwner());
            Assert.Contains(ZRoutedRpc.instance.m_sent, c => c.m_methodName == "MUC_ItemRequest" && c.m_targetPeerID == Owner);
            Assert.Single(InventoryPreview.PackageChanges[chest.GetInventory()]);
            Assert.True(InventoryBlock.Get(_scene.Bag).IsSlotBlocked(new Vector2i(2, 1)));
            Assert.Equal(0, _scene.Bag.CountItems("$item_wood"));
            Assert.False(_scene.Player.Pickup(onTheGround.gameObject, true, false));

            // Two frames let the request finish. After that, all ten wood are in the bag, the
            // preview entry and slot blocks are cleared, and pickups work again.
            EngineHost.RunFrames(2);

            Assert.Equal(10, _scene.Bag.GetItemAt(2, 1).m_stack);
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
            Assert.False(InventoryPreview.PackageChanges.ContainsKey(chest.GetInventory()));
            Assert.False(InventoryBlock.Get(_scene.Bag).IsAnySlotBlocked());
            Assert.True(_scene.Player.Pickup(onTheGround.gameObject, true, false));
        }

        [Fact]
        public void AMoveInsideASharedChestHoldsBothSlotsUntilTheOwnerApplies()
        {
            Container chest = _scene.ChestOpenedFromOwner(Owner);
            InventoryScene.Put(chest.GetInventory(), _wood, 10, 0, 0);

            InventoryScene.Click(_scene.Gui.m_containerGrid, 0, 0);
            // A move inside the chest blocks both its source and its destination. The item stays
            // at (0,0) until the owner applies the change.
            InventoryScene.Click(_scene.Gui.m_containerGrid, 3, 1);

            InventoryBlock block = InventoryBlock.Get(chest.GetInventory());
            Assert.True(block.IsSlotBlocked(new Vector2i(0, 0)) && block.IsSlotBlocked(new Vector2i(3, 1)));
            Assert.NotNull(chest.GetInventory().GetItemAt(0, 0));

            EngineHost.RunFrames(2);

            Assert.Null(chest.GetInventory().GetItemAt(0, 0));
            Assert.Equal(10, chest.GetInventory().GetItemAt(3, 1).m_stack);
            Assert.False(block.IsAnySlotBlocked());
        }

        [Fact]
        public void WithTheStandalonePluginLoadedTheModuleOnlyWarns()
        {
            // The module keeps the standalone plugin's GUID in a private static field, so the test
            // reads it by reflection to use the same value.
            string standalone = (string)typeof(SharedChestsModule)
                .GetField("StandaloneGuid", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int before = PatchCount("Pickup");
            int logStart = _plugin.Log.Count;
            // An empty PluginInfo under that GUID is enough for the chainloader to report the
            // plugin as loaded. The finally block removes it so other tests see it absent.
            Chainloader.PluginInfos[standalone] = new PluginInfo();
            try
            {
                // A second, separate module instance is initialized. The unchanged Pickup count
                // shows that it skipped patching and only logged a warning.
                new SharedChestsModule(new ManualLogSource("Encounter QoL")).Initialize();
            }
            finally
            {
                Chainloader.PluginInfos.Remove(standalone);
            }
            // Only entries logged after logStart are checked, so older warnings in the shared
            // fixture log cannot satisfy the assertion.
            LogEventArgs[] logged = _plugin.Log.Skip(logStart).ToArray();

            Assert.Equal(before, PatchCount("Pickup"));
            Assert.Contains(logged, e => e.Level == LogLevel.Warning
                && e.Data.ToString().StartsWith("Standalone MultiUserChest is installed.", StringComparison.Ordinal));
        }

        [Fact]
        public void TheDrawerPatchIsAppliedOnlyWhileTheDrawerPluginIsLoaded()
        {
            const string drawers = "mkz.itemdrawers";
            // This is the plugin's live module. It is shut down before the chainloader changes and
            // re-initialized in finally, so it is left running as the other tests expect.
            IQoLModule module = InventoryScene.PluginModule("Shared Chests");
            int without = PatchCount("Awake");
            int with;
            module.Shutdown();
            Chainloader.PluginInfos[drawers] = new PluginInfo();
            try
            {
                module.Initialize();
                with = PatchCount("Awake");
            }
            finally
            {
                module.Shutdown();
                Chainloader.PluginInfos.Remove(drawers);
                module.Initialize();
            }

            // With the drawer plugin present, the module owns exactly one more patch on a method
            // named Awake. After the final restart without that plugin, the count is back to the
            // baseline.
            Assert.Equal(without + 1, with);
            Assert.Equal(without, PatchCount("Awake"));
        }
    }
}
