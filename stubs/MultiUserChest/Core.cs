// Stand-in for the chest-sharing core (not the real mod's code): its log, requests in flight and reserved inventory slots.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace MultiUserChest
{
    public static class Log
    {
        private static ManualLogSource _source;

        /// <summary>
        /// Points the core's messages at the given source; before Init they are dropped.
        /// </summary>
        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void LogWarning(string message)
        {
            _source?.LogWarning(message);
        }
    }

    /// <summary>
    /// A change to a chest sent to the chest's owner and not yet answered.
    /// </summary>
    public interface IRequest
    {
        int Id { get; }
        Container Container { get; }
    }

    public static class InventoryPreview
    {
        /// <summary>
        /// Requests in flight per chest inventory; a request leaves its list when the owner answers.
        /// </summary>
        public static readonly Dictionary<Inventory, List<IRequest>> PackageChanges = new Dictionary<Inventory, List<IRequest>>();
    }

    /// <summary>
    /// Slots of one inventory reserved by requests in flight: an item is on its way into or out of
    /// them, so nothing else may use them until the owner answers.
    /// </summary>
    public sealed class InventoryBlock
    {
        private static readonly ConditionalWeakTable<Inventory, InventoryBlock> Blocks = new ConditionalWeakTable<Inventory, InventoryBlock>();
        private readonly HashSet<(int x, int y)> _slots = new HashSet<(int x, int y)>();

        public static InventoryBlock Get(Inventory inventory)
        {
            return inventory == null ? new InventoryBlock() : Blocks.GetOrCreateValue(inventory);
        }

        public void BlockSlot(Vector2i slot)
        {
            _slots.Add((slot.x, slot.y));
        }

        public void ReleaseSlot(Vector2i slot)
        {
            _slots.Remove((slot.x, slot.y));
        }

        public void ReleaseAll()
        {
            _slots.Clear();
        }

        public bool IsSlotBlocked(Vector2i slot)
        {
            return _slots.Contains((slot.x, slot.y));
        }

        public bool IsAnySlotBlocked()
        {
            return _slots.Count > 0;
        }
    }
}
