using System.Collections.Generic;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Containers that woke while Nearby Containers was active, for range lookups by the modules that
    /// draw from or fill nearby chests.
    /// </summary>
    internal static class NearbyContainerRegistry
    {
        private static readonly List<Container> Containers = new List<Container>();

        /// <summary>
        /// A container already registered is not added twice.
        /// </summary>
        internal static void Register(Container container)
        {
            if (container == null || Containers.Contains(container)) return;
            Containers.Add(container);
        }

        internal static void Clear()
        {
            Containers.Clear();
        }

        /// <summary>
        /// Live containers within range of the point, in registration order. Destroyed containers
        /// are dropped from the registry on the way.
        /// </summary>
        internal static List<Container> GetNearby(Vector3 point, float range)
        {
            // Unity's null check is true for destroyed objects, so this removes them.
            Containers.RemoveAll(container => container == null);

            List<Container> nearby = new List<Container>();
            foreach (Container container in Containers)
            {
                if (Vector3.Distance(point, container.transform.position) <= range)
                {
                    nearby.Add(container);
                }
            }

            return nearby;
        }

        /// <summary>
        /// Makes this peer the owner of the container's network object so its inventory may be
        /// changed here. A chest another player has open is left with its owner. True when this peer
        /// owns the container afterwards.
        /// </summary>
        internal static bool TryTakeOwnership(Container container)
        {
            if (container == null) return false;

            ZNetView view = container.m_nview;
            if (view == null || !view.IsValid()) return false;
            if (view.IsOwner()) return true;

            // The networked in-use flag is set while someone has the chest open.
            if (container.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return false;

            view.ClaimOwnership();
            return view.IsOwner();
        }
    }
}
