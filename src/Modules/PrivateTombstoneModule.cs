/*
 * Limits tombstone opening to the owning player for three in-game days after death. It also turns
 * an initial press on a non-empty tombstone into a Take All and drops whatever that Take All
 * leaves behind beside the grave. Initialize finds the game methods and this class's static patch
 * methods by reflection, then installs two prefixes and one postfix through a private Harmony
 * instance; Shutdown removes them. Both prefixes ask ShouldBlock, which lets owners through and
 * otherwise blocks until HasProtectionExpired compares the death time in the tombstone's networked
 * data with the world clock.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// Restricts tombstone interaction to the player who created the death
    /// marker. Protection expires three in-game days after death; in that
    /// expired state the tombstone is unprotected again.
    /// </summary>
    internal sealed class PrivateTombstoneModule : IQoLModule
    {
        /// <summary>
        /// Looked up once. If the field is not found this is null, HasProtectionExpired then
        /// reports not expired, and protection never lapses.
        /// </summary>
        private static readonly FieldInfo DayLengthField =
            AccessTools.Field(typeof(EnvMan), "m_dayLengthSec");

        private readonly ManualLogSource _log;
        private Harmony _harmony;

        internal PrivateTombstoneModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name => "Private Tombstones";

        public void Initialize()
        {
            MethodInfo vanillaInteract = AccessTools.Method(
                typeof(TombStone),
                nameof(TombStone.Interact),
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo vanillaHover = AccessTools.Method(
                typeof(TombStone),
                nameof(TombStone.GetHoverText),
                Type.EmptyTypes);
            MethodInfo interactPrefix = AccessTools.Method(
                typeof(PrivateTombstoneModule),
                nameof(TombStoneInteractPrefix));
            MethodInfo hoverPrefix = AccessTools.Method(
                typeof(PrivateTombstoneModule),
                nameof(TombStoneGetHoverTextPrefix));

            // If any of the four lookups fails, nothing is patched and _harmony stays null, so
            // Shutdown has nothing to undo.
            if (vanillaInteract == null || vanillaHover == null ||
                interactPrefix == null || hoverPrefix == null)
            {
                _log.LogError(
                    "Private Tombstones could not locate the required " +
                    "TombStone methods.");
                return;
            }

            _harmony = new Harmony("com.taltavia.encounterqol.privatetombstones");

            // A prefix intercepts Valheim's Interact path before the
            // base TombStone interaction can open its container. A second
            // prefix changes the hover prompt only for non-owners.
            _harmony.Patch(vanillaInteract, prefix: new HarmonyMethod(interactPrefix));
            _harmony.Patch(vanillaHover, prefix: new HarmonyMethod(hoverPrefix));

            // The overflow postfix is optional: if its lookup fails, only an error is logged and
            // the two prefixes stay installed.
            MethodInfo interactResponse = AccessTools.Method(
                typeof(Container),
                nameof(Container.RPC_TakeAllResponse),
                new[] { typeof(long), typeof(bool) });
            MethodInfo interactResponsePostfix = AccessTools.Method(
                typeof(PrivateTombstoneModule),
                nameof(GravestoneTakeAllResponsePostfix));

            // Tombstones carry a Container. After a granted Take All, the
            // items that did not fit into the player's inventory are dropped
            // next to the grave.
            if (interactResponse != null && interactResponsePostfix != null)
            {
                _harmony.Patch(
                    interactResponse,
                    postfix: new HarmonyMethod(interactResponsePostfix));
            }
            else
            {
                _log.LogError(
                    "Gravestone overflow could not locate the vanilla Take All " +
                    "response.");
            }

            _log.LogInfo(
                "Private Tombstones initialized. Only the creating player may " +
                "open a tombstone.");
        }

        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }

        /// <summary>
        /// Returning false skips the original Interact and uses __result; returning true lets it
        /// run. A blocked tombstone always stops here. An unblocked initial press by a Player on a
        /// tombstone whose container holds items becomes TakeAll. Hold repeats, empty tombstones
        /// and non-player characters fall through to the original.
        /// </summary>
        private static bool TombStoneInteractPrefix(
            TombStone __instance,
            Humanoid character,
            bool hold,
            bool alt,
            ref bool __result)
        {
            if (ShouldBlock(__instance))
            {
                // Interact repeats with hold:true while the key stays down.
                // Message only on the initial press to avoid duplicate
                // feedback.
                if (!hold && character != null)
                {
                    character.Message(
                        MessageHud.MessageType.Center,
                        "Only the owner can open this tombstone.");
                }

                __result = false;
                return false;
            }

            // On the initial press a non-empty tombstone is looted with
            // Take All; otherwise the vanilla interaction runs.
            if (!hold &&
                __instance != null &&
                character is Player &&
                __instance.GetComponent<Container>() is Container container)
            {
                Inventory inventory = container.GetInventory();
                if (inventory != null && inventory.NrOfItems() > 0)
                {
                    // TakeAll's return value becomes Interact's result; leftovers are handled
                    // later in GravestoneTakeAllResponsePostfix.
                    __result = container.TakeAll(character);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs after every container's Take All response. It acts only when access was granted, a
        /// local player exists, the container sits on a tombstone and this client owns its network
        /// object, so only the owning client drops the leftovers.
        /// </summary>
        private static void GravestoneTakeAllResponsePostfix(
            Container __instance,
            bool granted)
        {
            if (!granted ||
                __instance == null ||
                Player.m_localPlayer == null ||
                __instance.GetComponent<TombStone>() == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            if (inventory == null || inventory.NrOfItems() == 0)
            {
                return;
            }

            // Iterating a copy keeps indexes stable while RemoveItem and AddItem change the
            // inventory.
            var items =
                new System.Collections.Generic.List<ItemDrop.ItemData>(
                    inventory.GetAllItems());
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null ||
                    item.m_stack <= 0)
                {
                    continue;
                }

                if (item.m_dropPrefab == null)
                {
                    Debug.LogError(
                        "[Encounter QoL] Gravestone item has no world-drop " +
                        "prefab. Leaving it safely in the grave.");
                    continue;
                }

                // Captured before RemoveItem so the drop uses the amount the grave held.
                int stack = item.m_stack;
                // Places drops on a 5 by 5 grid, 0.8 above the grave and 0.38 apart, centred on
                // it. Skipped items still advance i. Example: i = 7 gives x offset (7 % 5 - 2) *
                // 0.38 = 0 and z offset (7 / 5 % 5 - 2) * 0.38 = -0.38. From i = 25 the positions
                // repeat.
                Vector3 dropPosition =
                    __instance.transform.position +
                    new Vector3(
                        ((i % 5) - 2) * 0.38f,
                        0.8f,
                        ((i / 5 % 5) - 2) * 0.38f);

                // Remove before spawning so a failed drop cannot duplicate
                // the item.
                if (!inventory.RemoveItem(item))
                {
                    continue;
                }

                // Stays false if DropItem throws or returns null; in either case the item is put
                // back into the grave below.
                bool dropped = false;
                try
                {
                    dropped =
                        ItemDrop.DropItem(
                            item,
                            stack,
                            dropPosition,
                            Quaternion.identity) != null;
                }
                catch (Exception ex)
                {
                    Debug.LogError(
                        "[Encounter QoL] Gravestone overflow spawn failed: " +
                        ex);
                }

                // Prefer an interrupted transfer over silent item loss.
                if (!dropped && !inventory.AddItem(item))
                {
                    Debug.LogError(
                        "[Encounter QoL] CRITICAL: Could not restore an " +
                        "overflow item to its gravestone.");
                }
            }
        }

        /// <summary>
        /// Replaces the hover text only while ShouldBlock is true, showing the localized tombstone
        /// text, the owner name and the refusal notice. Owners, and anyone once protection has
        /// expired, get the original text.
        /// </summary>
        private static bool TombStoneGetHoverTextPrefix(
            TombStone __instance,
            ref string __result)
        {
            if (!ShouldBlock(__instance))
            {
                return true;
            }

            string name = __instance.m_text ?? string.Empty;
            if (Localization.instance != null)
            {
                name = Localization.instance.Localize(name);
            }

            string owner = __instance.GetOwnerName();
            __result = name + "\n" + owner +
                "\n<color=#FFA726>Only the owner can open this tombstone.</color>";
            return false;
        }

        /// <summary>
        /// Returns not blocked whenever the tombstone or the player profile is missing, and for the
        /// owner. For anyone else the result is the inverse of HasProtectionExpired.
        /// </summary>
        private static bool ShouldBlock(TombStone tombstone)
        {
            if (tombstone == null ||
                Game.instance == null ||
                Game.instance.GetPlayerProfile() == null)
            {
                return false;
            }

            if (tombstone.IsOwner())
            {
                return false;
            }

            return !HasProtectionExpired(tombstone);
        }

        /// <summary>
        /// Any missing object, an unset death time (the default 0), a non-positive day length or a
        /// death time later than the current world time yields false, which keeps the tombstone
        /// protected.
        /// </summary>
        private static bool HasProtectionExpired(TombStone tombstone)
        {
            if (tombstone == null ||
                ZNet.instance == null ||
                EnvMan.instance == null ||
                DayLengthField == null)
            {
                return false;
            }

            ZNetView view = tombstone.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            long deathTicks = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
            if (deathTicks <= 0L)
            {
                return false;
            }

            long dayLengthSeconds = Convert.ToInt64(
                DayLengthField.GetValue(EnvMan.instance));
            if (dayLengthSeconds <= 0L)
            {
                return false;
            }

            long elapsedTicks =
                ZNet.instance.GetTime().Ticks - deathTicks;
            if (elapsedTicks < 0L)
            {
                return false;
            }

            // 10,000,000 ticks per second; protection lasts three in-game days.
            double elapsedSeconds = elapsedTicks / 10000000.0;
            // Example: with a 1,200 second day, protection ends once 3,600 seconds, or
            // 36,000,000,000 ticks, have passed since the recorded death.
            return elapsedSeconds >= dayLengthSeconds * 3.0;
        }
    }
}
