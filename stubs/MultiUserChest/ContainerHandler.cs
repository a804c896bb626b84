// Stand-in for the chest-sharing core (not the real mod's code): chest changes routed through the chest's owner as requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MultiUserChest
{
    public enum RequestKind
    {
        /// <summary>From one chest slot to another.</summary>
        MoveInChest,
        /// <summary>From a chest slot into a reserved slot of the player's inventory.</summary>
        TakeFromChest,
        /// <summary>From a player's slot into the chest.</summary>
        StoreInChest
    }

    public sealed class ItemRequest : IRequest
    {
        public int Id { get; set; }
        public Container Container { get; set; }
        public RequestKind Kind;
        /// <summary>The chest inventory the request changes.</summary>
        public Inventory Inventory;
        /// <summary>Chest slot the item leaves (move, take) or enters (store; -1,-1 for any).</summary>
        public Vector2i ChestPos;
        /// <summary>Target chest slot of a move.</summary>
        public Vector2i MovePos;
        public Inventory PlayerInventory;
        /// <summary>Player slot the item enters (take) or leaves (store).</summary>
        public Vector2i PlayerPos;
        public int Amount;
        public string ItemName;
        public int Quality;
    }

    /// <summary>
    /// A player who does not own an open chest changes it by request: a routed call to the chest's
    /// owner (the owner of its ZDO), which applies it to the chest and answers with the amount it
    /// moved. Until the answer arrives the request sits in InventoryPreview.PackageChanges and the
    /// slots it touches are blocked.
    /// </summary>
    public static class ContainerHandler
    {
        public const string RequestRpc = "MUC_ItemRequest";
        public const string ResponseRpc = "MUC_ItemResponse";

        private static readonly Dictionary<int, ItemRequest> Pending = new Dictionary<int, ItemRequest>();
        private static readonly ConditionalWeakTable<Container, object> Excluded = new ConditionalWeakTable<Container, object>();
        private static ZRoutedRpc _registeredRpc;
        private static int _nextId;

        /// <summary>
        /// Moves amount of item to another slot of the same chest: stacks onto a matching item,
        /// fills an empty slot, or trades places with a different item when the whole stack moves.
        /// The owner applies it directly; anyone else sends it to the owner.
        /// </summary>
        public static void MoveItemInChest(Container container, ItemDrop.ItemData item, Vector2i toPos, int amount)
        {
            if (container == null || item == null || amount <= 0) return;
            Inventory inventory = container.GetInventory();
            if (inventory == null) return;

            if (container.IsOwner())
            {
                ApplyMove(inventory, item.m_gridPos, toPos, amount, item.m_shared.m_name, item.m_quality);
                return;
            }

            Send(new ItemRequest
            {
                Kind = RequestKind.MoveInChest,
                Container = container,
                Inventory = inventory,
                ChestPos = item.m_gridPos,
                MovePos = toPos,
                Amount = amount,
                ItemName = item.m_shared.m_name,
                Quality = item.m_quality
            });
        }

        /// <summary>
        /// Asks the owner for amount of the chest item; it lands in playerPos, which stays reserved
        /// until the answer. Nothing is sent when the player could not hold the items.
        /// </summary>
        public static void TakeFromChest(Container container, ItemDrop.ItemData item, int amount, Inventory playerInventory, Vector2i playerPos)
        {
            if (container == null || item == null || playerInventory == null || amount <= 0) return;
            if (!playerInventory.CanAddItem(item, amount)) return;

            Send(new ItemRequest
            {
                Kind = RequestKind.TakeFromChest,
                Container = container,
                Inventory = container.GetInventory(),
                ChestPos = item.m_gridPos,
                PlayerInventory = playerInventory,
                PlayerPos = playerPos,
                Amount = Math.Min(amount, item.m_stack),
                ItemName = item.m_shared.m_name,
                Quality = item.m_quality
            });
        }

        /// <summary>
        /// Offers amount of a player's item to the chest at chestPos (-1,-1: wherever it fits). The
        /// item stays in its reserved slot until the owner answers how much it took.
        /// </summary>
        public static void StoreInChest(Container container, Inventory playerInventory, ItemDrop.ItemData item, int amount, Vector2i chestPos)
        {
            if (container == null || item == null || playerInventory == null || amount <= 0) return;

            Send(new ItemRequest
            {
                Kind = RequestKind.StoreInChest,
                Container = container,
                Inventory = container.GetInventory(),
                ChestPos = chestPos,
                PlayerInventory = playerInventory,
                PlayerPos = item.m_gridPos,
                Amount = Math.Min(amount, item.m_stack),
                ItemName = item.m_shared.m_name,
                Quality = item.m_quality
            }, item);
        }

        /// <summary>
        /// True when the chest is open to shared use here and another peer owns it, so changes must
        /// go through requests.
        /// </summary>
        public static bool IsRemote(Container container)
        {
            object unused;
            return container != null && container.m_nview != null && container.m_nview.IsValid()
                && !container.IsOwner() && !Excluded.TryGetValue(container, out unused);
        }

        /// <summary>
        /// The chest keeps the game's own handling (another plug-in manages it).
        /// </summary>
        public static void Exclude(Container container)
        {
            Excluded.GetValue(container, c => new object());
        }

        /// <summary>
        /// Registers the request and answer handlers once per session.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _registeredRpc) return;
            _registeredRpc = ZRoutedRpc.instance;
            _registeredRpc.Register<ZPackage>(RequestRpc, RPC_ItemRequest);
            _registeredRpc.Register<ZPackage>(ResponseRpc, RPC_ItemResponse);
        }

        /// <summary>
        /// Forgets every request in flight and frees every reserved slot (the session ended).
        /// </summary>
        public static void Clear()
        {
            foreach (ItemRequest request in Pending.Values)
            {
                InventoryBlock.Get(request.Inventory).ReleaseAll();
                InventoryBlock.Get(request.PlayerInventory).ReleaseAll();
            }

            Pending.Clear();
            InventoryPreview.PackageChanges.Clear();
            _registeredRpc = null;
        }

        /// <summary>
        /// Slots of the inventory that requests in flight still hold.
        /// </summary>
        public static IEnumerable<Vector2i> ReservedSlots(Inventory inventory)
        {
            foreach (ItemRequest request in Pending.Values)
            {
                foreach (Vector2i slot in SlotsOf(request, inventory)) yield return slot;
            }
        }

        private static void Send(ItemRequest request, ItemDrop.ItemData storedItem = null)
        {
            if (request.Inventory == null || !request.Container.m_nview.IsValid()) return;
            RegisterRpcs();

            request.Id = ++_nextId;
            ZPackage package = new ZPackage();
            package.Write(request.Container.m_nview.GetZDO().m_uid);
            package.Write(request.Id);
            package.Write((int)request.Kind);
            WritePos(package, request.ChestPos);
            WritePos(package, request.MovePos);
            package.Write(request.Amount);
            package.Write(request.ItemName);
            package.Write(request.Quality);
            if (request.Kind == RequestKind.StoreInChest)
            {
                WriteItem(package, storedItem);
            }

            Pending[request.Id] = request;
            List<IRequest> changes;
            if (!InventoryPreview.PackageChanges.TryGetValue(request.Inventory, out changes))
            {
                changes = new List<IRequest>();
                InventoryPreview.PackageChanges[request.Inventory] = changes;
            }

            changes.Add(request);
            foreach (Vector2i slot in SlotsOf(request, request.Inventory)) InventoryBlock.Get(request.Inventory).BlockSlot(slot);
            foreach (Vector2i slot in SlotsOf(request, request.PlayerInventory)) InventoryBlock.Get(request.PlayerInventory).BlockSlot(slot);

            ZRoutedRpc.instance.InvokeRoutedRPC(request.Container.m_nview.GetZDO().GetOwner(), RequestRpc, package);
        }

        /// <summary>
        /// Runs at the chest's owner: applies the request and answers the sender with the amount
        /// moved (and, for a take, the item taken). A peer that no longer owns the chest moves
        /// nothing.
        /// </summary>
        private static void RPC_ItemRequest(long sender, ZPackage package)
        {
            ZDOID chestId = package.ReadZDOID();
            Container container = UnityEngine.Object.FindObjectsOfType<Container>()
                .FirstOrDefault(c => c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().m_uid == chestId);
            Inventory inventory = container != null && container.IsOwner() ? container.GetInventory() : null;
            int id = package.ReadInt();
            RequestKind kind = (RequestKind)package.ReadInt();
            Vector2i chestPos = ReadPos(package);
            Vector2i movePos = ReadPos(package);
            int amount = package.ReadInt();
            string name = package.ReadString();
            int quality = package.ReadInt();

            ZPackage response = new ZPackage();
            response.Write(id);
            int done = 0;
            if (inventory != null && kind == RequestKind.MoveInChest)
            {
                done = ApplyMove(inventory, chestPos, movePos, amount, name, quality);
                response.Write(done);
            }
            else if (inventory != null && kind == RequestKind.TakeFromChest)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(chestPos.x, chestPos.y);
                done = Matches(item, name, quality) ? Math.Min(amount, item.m_stack) : 0;
                response.Write(done);
                if (done > 0)
                {
                    WriteItem(response, item);
                    inventory.RemoveItem(item, done);
                }
            }
            else if (inventory != null && kind == RequestKind.StoreInChest)
            {
                done = AddItem(inventory, package, amount, quality, chestPos) ? amount : 0;
                response.Write(done);
            }
            else
            {
                response.Write(0);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResponseRpc, response);
        }

        /// <summary>
        /// Runs at the requester: settles the request and completes its half of the transfer.
        /// </summary>
        private static void RPC_ItemResponse(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            int done = package.ReadInt();
            ItemRequest request;
            if (!Pending.TryGetValue(id, out request)) return;

            Pending.Remove(id);
            List<IRequest> changes;
            if (InventoryPreview.PackageChanges.TryGetValue(request.Inventory, out changes))
            {
                changes.Remove(request);
                if (changes.Count == 0) InventoryPreview.PackageChanges.Remove(request.Inventory);
            }

            ReleaseSlots(request, request.Inventory);
            ReleaseSlots(request, request.PlayerInventory);

            if (done <= 0) return;
            if (request.Kind == RequestKind.TakeFromChest)
            {
                if (!AddItem(request.PlayerInventory, package, done, request.Quality, request.PlayerPos))
                {
                    Log.LogWarning("Could not place " + done + " " + request.ItemName + " taken from a shared chest.");
                }
            }
            else if (request.Kind == RequestKind.StoreInChest)
            {
                ItemDrop.ItemData item = request.PlayerInventory.GetItemAt(request.PlayerPos.x, request.PlayerPos.y);
                if (Matches(item, request.ItemName, request.Quality))
                {
                    request.PlayerInventory.RemoveItem(item, Math.Min(done, item.m_stack));
                }
            }
        }

        private static int ApplyMove(Inventory inventory, Vector2i from, Vector2i to, int amount, string name, int quality)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(from.x, from.y);
            if (!Matches(item, name, quality) || (from.x == to.x && from.y == to.y)) return 0;
            if (to.x < 0 || to.y < 0 || to.x >= inventory.GetWidth() || to.y >= inventory.GetHeight()) return 0;

            amount = Math.Min(amount, item.m_stack);
            ItemDrop.ItemData occupant = inventory.GetItemAt(to.x, to.y);
            if (occupant != null && !Matches(occupant, item.m_shared.m_name, item.m_quality))
            {
                if (amount != item.m_stack) return 0;
                occupant.m_gridPos = from;
                item.m_gridPos = to;
                inventory.Changed();
                return amount;
            }

            return inventory.MoveItemToThis(inventory, item, amount, to.x, to.y) ? amount : 0;
        }

        private static bool Matches(ItemDrop.ItemData item, string name, int quality)
        {
            return item != null && item.m_shared.m_name == name && item.m_quality == quality && item.m_stack > 0;
        }

        private static IEnumerable<Vector2i> SlotsOf(ItemRequest request, Inventory inventory)
        {
            if (inventory == null) yield break;
            if (request.Inventory == inventory && request.ChestPos.x >= 0) yield return request.ChestPos;
            if (request.Inventory == inventory && request.Kind == RequestKind.MoveInChest) yield return request.MovePos;
            if (request.PlayerInventory == inventory) yield return request.PlayerPos;
        }

        /// <summary>
        /// Frees the request's slots that no other request in flight still holds.
        /// </summary>
        private static void ReleaseSlots(ItemRequest request, Inventory inventory)
        {
            if (inventory == null) return;
            List<Vector2i> stillHeld = new List<Vector2i>(ReservedSlots(inventory));
            foreach (Vector2i slot in SlotsOf(request, inventory))
            {
                if (!stillHeld.Exists(s => s.x == slot.x && s.y == slot.y)) InventoryBlock.Get(inventory).ReleaseSlot(slot);
            }
        }

        private static void WritePos(ZPackage package, Vector2i pos)
        {
            package.Write(pos.x);
            package.Write(pos.y);
        }

        private static Vector2i ReadPos(ZPackage package)
        {
            int x = package.ReadInt();
            return new Vector2i(x, package.ReadInt());
        }

        private static void WriteItem(ZPackage package, ItemDrop.ItemData item)
        {
            package.Write(Utils.GetPrefabName(item.m_dropPrefab));
            package.Write(item.m_variant);
            package.Write(item.m_crafterID);
            package.Write(item.m_crafterName ?? string.Empty);
            package.Write(item.m_durability);
            package.Write(item.m_worldLevel);
            package.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
        }

        /// <summary>
        /// Creates the item written by WriteItem in the inventory, at pos when that slot is free.
        /// </summary>
        private static bool AddItem(Inventory inventory, ZPackage package, int amount, int quality, Vector2i pos)
        {
            string prefabName = package.ReadString();
            int variant = package.ReadInt();
            long crafterId = package.ReadLong();
            string crafterName = package.ReadString();
            float durability = package.ReadSingle();
            int worldLevel = package.ReadInt();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString();
                customData[key] = package.ReadString();
            }

            ItemDrop.ItemData added = inventory.AddItem(prefabName, amount, quality, variant, crafterId, crafterName, pos, false, false, false);
            if (added == null) return false;
            added.m_durability = durability;
            added.m_worldLevel = worldLevel;
            added.m_customData = customData;
            inventory.Changed();
            return true;
        }
    }
}
