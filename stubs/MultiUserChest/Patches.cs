// Stand-in for the chest-sharing core's game patches (not the real mod's code): shared opening, request routing and slot reservations.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest.Patches
{
    /// <summary>
    /// Several players may have one chest open: its owner grants every player with access, even
    /// while the chest is in use, and a player opening a chest its owner is using leaves the
    /// ownership alone and changes the chest through requests.
    /// </summary>
    [HarmonyPatch]
    public static class ContainerPatch
    {
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        public static void RegisterRequests()
        {
            ContainerHandler.RegisterRpcs();
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        [HarmonyPrefix]
        public static bool GrantSharedOpen(Container __instance, long uid, long playerID)
        {
            if (__instance.m_nview.IsOwner())
            {
                __instance.m_nview.InvokeRPC(uid, "OpenRespons", __instance.CheckAccess(playerID));
            }

            return false;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
        [HarmonyPrefix]
        public static bool OpenWithoutOwnership(Container __instance, bool granted)
        {
            if (!granted || Player.m_localPlayer == null || __instance.IsOwner() || !IsUsedByOwner(__instance))
            {
                return true;
            }

            InventoryGui.instance.Show(__instance);
            return false;
        }

        private static bool IsUsedByOwner(Container container)
        {
            ZDO zdo = container.m_nview.GetZDO();
            return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        }
    }

    /// <summary>
    /// Requests and answers travel as the session's routed RPCs; a session's end drops every request
    /// still in flight.
    /// </summary>
    [HarmonyPatch]
    public static class GamePatches
    {
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        public static void RegisterRequests()
        {
            ContainerHandler.RegisterRpcs();
        }

        [HarmonyPatch(typeof(Game), nameof(Game.OnDestroy))]
        [HarmonyPostfix]
        public static void ClearRequests()
        {
            ContainerHandler.Clear();
        }
    }

    /// <summary>
    /// An item in a reserved slot is on its way to or from a chest and cannot be dropped.
    /// </summary>
    [HarmonyPatch]
    public static class HumanoidPatch
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPrefix]
        public static bool KeepReservedItem(Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || !InventoryBlock.Get(inventory).IsSlotBlocked(item.m_gridPos))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// With a chest open that another player owns, moves that touch the chest become requests:
    /// dropping a dragged item (chest to chest, chest to backpack, backpack to chest) and the
    /// quick move between the two grids. Moves inside the backpack stay the game's.
    /// </summary>
    [HarmonyPatch]
    public static class InventoryGuiPatch
    {
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix]
        public static bool RouteChestMoves(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            Container container = __instance.m_currentContainer;
            Player player = Player.m_localPlayer;
            if (!ContainerHandler.IsRemote(container) || player == null || grid == null)
            {
                return true;
            }

            Inventory chest = container.GetInventory();
            Inventory backpack = player.GetInventory();
            Inventory target = grid.GetInventory();

            if (__instance.m_dragItem != null)
            {
                Inventory source = __instance.m_dragInventory;
                if (source != chest && target != chest)
                {
                    return true;
                }

                if (source == chest && target == chest)
                {
                    ContainerHandler.MoveItemInChest(container, __instance.m_dragItem, pos, __instance.m_dragAmount);
                }
                else if (source == chest && target == backpack)
                {
                    ContainerHandler.TakeFromChest(container, __instance.m_dragItem, __instance.m_dragAmount, backpack, pos);
                }
                else if (source == backpack && target == chest)
                {
                    ContainerHandler.StoreInChest(container, backpack, __instance.m_dragItem, __instance.m_dragAmount, pos);
                }

                __instance.SetupDragItem(null, null, 1);
                return false;
            }

            if (mod != InventoryGrid.Modifier.Move || item == null)
            {
                return true;
            }

            if (target == chest)
            {
                Vector2i slot = backpack.FindEmptySlot(true);
                if (slot.x >= 0)
                {
                    ContainerHandler.TakeFromChest(container, item, item.m_stack, backpack, slot);
                }
            }
            else if (target == backpack)
            {
                ContainerHandler.StoreInChest(container, backpack, item, item.m_stack, new Vector2i(-1, -1));
            }

            return false;
        }
    }

    /// <summary>
    /// Loading replaces every item of an inventory, so blocks no request in flight holds any more
    /// are dropped.
    /// </summary>
    [HarmonyPatch]
    public static class InventoryLoadPatch
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load))]
        [HarmonyPostfix]
        public static void ResetBlocks(Inventory __instance)
        {
            InventoryBlock block = InventoryBlock.Get(__instance);
            block.ReleaseAll();
            foreach (Vector2i slot in ContainerHandler.ReservedSlots(__instance))
            {
                block.BlockSlot(slot);
            }
        }
    }

    /// <summary>
    /// A reserved slot is not free: new items look for an empty slot past it.
    /// </summary>
    [HarmonyPatch]
    public static class InventoryPatch
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        [HarmonyPostfix]
        public static void SkipBlockedSlots(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            InventoryBlock block = InventoryBlock.Get(__instance);
            if (__result.x < 0 || !block.IsSlotBlocked(__result))
            {
                return;
            }

            __result = new Vector2i(-1, -1);
            int height = __instance.GetHeight();
            for (int row = 0; row < height; row++)
            {
                int y = topFirst ? row : height - 1 - row;
                for (int x = 0; x < __instance.GetWidth(); x++)
                {
                    Vector2i slot = new Vector2i(x, y);
                    if (__instance.GetItemAt(x, y) == null && !block.IsSlotBlocked(slot))
                    {
                        __result = slot;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applied only when the item drawer plug-in is loaded: its drawers are containers it manages
    /// itself, so chests carrying one of its components keep the game's own handling.
    /// </summary>
    [HarmonyPatch]
    public static class ItemDrawerCompat
    {
        private const string DrawerGuid = "mkz.itemdrawers";

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        public static void ExcludeDrawers(Container __instance)
        {
            PluginInfo drawers;
            if (!Chainloader.PluginInfos.TryGetValue(DrawerGuid, out drawers) || drawers.Instance == null)
            {
                return;
            }

            System.Reflection.Assembly assembly = drawers.Instance.GetType().Assembly;
            IEnumerable<Component> components = __instance.GetComponents<Component>();
            if (components.Any(c => c != null && c.GetType().Assembly == assembly))
            {
                ContainerHandler.Exclude(__instance);
            }
        }
    }
}
