/*
 * Adds health and cargo lines to vehicle hover text through three handlers that use Harmony's
 * postfix parameter names: Vagon hover text, ShipControlls hover text, and a crosshair update that
 * names a ship aimed at when nothing hoverable is targeted. All three share BuildDetails and look
 * up WearNTear and Container components on the vehicle's own object, its parents or its children.
 * Both ship handlers also share GetShipName, which localizes the ship's Piece name or falls back
 * to "Ship". Every handler swallows exceptions, so the game's own text stays in place if a lookup
 * fails.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal static class VehicleHoverDetails
    {
        // Maximum world distance for detecting a ship with a camera raycast
        // when nothing else hoverable is targeted.
        private const float ShipHoverRange = 10f;

        /// <summary>
        /// The container comes from the Vagon field first, then from any child, including inactive
        /// ones. A null container just omits the cargo line.
        /// </summary>
        internal static void VagonGetHoverTextPostfix(Vagon __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            try
            {
                Container container = __instance.m_container;

                if (container == null)
                {
                    container = __instance.GetComponentInChildren<Container>(true);
                }

                string details = BuildDetails(__instance, container);
                InsertBeforeInteraction(ref __result, details);
            }
            catch
            {
                // If the game or another mod has changed this prefab,
                // do not interfere with the game's normal text flow.
            }
        }

        internal static void ShipControllsGetHoverTextPostfix(
            ShipControlls __instance,
            ref string __result)
        {
            if (
                __instance == null ||
                string.IsNullOrEmpty(__result) ||
                Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                // Details are added only while the local player is within use distance of the
                // controls.
                if (!__instance.InUseDistance(Player.m_localPlayer))
                {
                    return;
                }

                Ship ship = __instance.m_ship;

                if (ship == null)
                {
                    return;
                }

                string name = GetShipName(ship);
                string details = BuildDetails(ship, FindContainer(ship));

                // Unlike the Vagon case, the name and details are prepended as one block above the
                // whole original text.
                __result = name + details + "\n" + __result;
            }
            catch
            {
                // Keep the original vanilla text if the game changes this control.
            }
        }

        /// <summary>
        /// __0 is the player argument of the patched method.
        /// </summary>
        internal static void UpdateCrosshairPostfix(Hud __instance, Player __0)
        {
            Player player = __0;

            if (
                __instance == null ||
                player == null ||
                player.m_eye == null ||
                __instance.m_hoverName == null)
            {
                return;
            }

            try
            {
                // Leaves the crosshair alone while the text viewer is shown.
                if (
                    TextViewer.instance != null &&
                    TextViewer.instance.IsVisible())
                {
                    return;
                }

                GameObject hoverObject = player.GetHoverObject();

                // An object with a Hoverable on itself or a parent already drives the hover name,
                // so no raycast is made.
                if (
                    hoverObject != null &&
                    hoverObject.GetComponentInParent<Hoverable>() != null)
                {
                    return;
                }

                GameCamera camera = GameCamera.instance;

                if (camera == null)
                {
                    return;
                }

                RaycastHit hit;
                // Casts from the camera rather than the player's eye, along the view direction,
                // using the player's interact mask.
                bool hitShip = Physics.Raycast(
                    camera.transform.position,
                    camera.transform.forward,
                    out hit,
                    ShipHoverRange,
                    player.m_interactMask);

                if (!hitShip || hit.collider == null)
                {
                    return;
                }

                Ship ship = FindShip(hit.collider);

                if (ship == null)
                {
                    return;
                }

                string name = GetShipName(ship);
                string details = BuildDetails(ship, FindContainer(ship));

                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                // Overwrites the hover name and tints the crosshair yellow whenever this runs and
                // the raycast hits a ship.
                __instance.m_hoverName.text = name + details;

                if (__instance.m_crosshair != null)
                {
                    __instance.m_crosshair.color = Color.yellow;
                }
            }
            catch
            {
                // Keep the original vanilla text if the game changes this flow.
            }
        }

        /// <summary>
        /// Search order: upward from the collider, then the attached rigidbody's own object, its
        /// parents, then its children including inactive ones. Returns null if none has a Ship.
        /// </summary>
        private static Ship FindShip(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }

            Ship ship = collider.GetComponentInParent<Ship>();

            if (ship != null)
            {
                return ship;
            }

            Rigidbody body = collider.attachedRigidbody;

            if (body == null)
            {
                return null;
            }

            ship = body.GetComponent<Ship>();

            if (ship == null)
            {
                ship = body.GetComponentInParent<Ship>();
            }

            if (ship == null)
            {
                ship = body.GetComponentInChildren<Ship>(true);
            }

            return ship;
        }

        private static Container FindContainer(Ship ship)
        {
            if (ship == null)
            {
                return null;
            }

            return ship.GetComponentInChildren<Container>(true);
        }

        private static string BuildDetails(Component vehicle, Container container)
        {
            string details = "";

            WearNTear wearNTear = FindWearNTear(vehicle);

            if (wearNTear != null)
            {
                // Health is clamped to 0..1 before scaling, so 0.837 shows as 84% and anything
                // above 1 shows as 100%.
                int healthPercent = Mathf.RoundToInt(
                    Mathf.Clamp01(wearNTear.GetHealthPercentage()) * 100f);

                details += "\nHealth: " + healthPercent + "%";
            }

            if (container != null)
            {
                Inventory inventory = container.GetInventory();

                if (inventory != null)
                {
                    int used = inventory.NrOfItems();
                    // Capacity is the grid's slot count; for example, 5 items in a 6 by 3 grid
                    // reads "Cargo: 5/18".
                    int capacity = inventory.GetWidth() * inventory.GetHeight();

                    details += "\nCargo: " + used + "/" + capacity;
                }
            }

            return details;
        }

        /// <summary>
        /// Looks on the component's own object, then its parents, then its children including
        /// inactive ones; the first match wins.
        /// </summary>
        private static WearNTear FindWearNTear(Component source)
        {
            if (source == null)
            {
                return null;
            }

            WearNTear wearNTear = source.GetComponent<WearNTear>();

            if (wearNTear == null)
            {
                wearNTear = source.GetComponentInParent<WearNTear>();
            }

            if (wearNTear == null)
            {
                wearNTear = source.GetComponentInChildren<WearNTear>(true);
            }

            return wearNTear;
        }

        /// <summary>
        /// Uses the same own, parent and child search for the Piece. A missing piece or empty name
        /// yields "Ship", and without a Localization instance the raw token is returned.
        /// </summary>
        private static string GetShipName(Ship ship)
        {
            if (ship == null)
            {
                return "Ship";
            }

            Piece piece = ship.GetComponent<Piece>();

            if (piece == null)
            {
                piece = ship.GetComponentInParent<Piece>();
            }

            if (piece == null)
            {
                piece = ship.GetComponentInChildren<Piece>(true);
            }

            if (piece == null || string.IsNullOrEmpty(piece.m_name))
            {
                return "Ship";
            }

            if (Localization.instance == null)
            {
                return piece.m_name;
            }

            return Localization.instance.Localize(piece.m_name);
        }

        /// <summary>
        /// Example: "Name\nPrompt" with details "\nHealth: 80%" becomes "Name\nHealth:
        /// 80%\nPrompt".
        /// </summary>
        private static void InsertBeforeInteraction(ref string hoverText, string details)
        {
            if (string.IsNullOrEmpty(details))
            {
                return;
            }

            int interactionStart = hoverText.IndexOf('\n');

            if (interactionStart < 0)
            {
                hoverText = hoverText + details;
                return;
            }

            hoverText = hoverText.Insert(interactionStart, details);
        }
    }
}
