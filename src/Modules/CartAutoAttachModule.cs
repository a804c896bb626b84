/*
 * Moves the local player onto a cart's attach point during the cart's per-frame update when that
 * player has asked to use an unattached, upright cart that cannot yet attach them. Initialize
 * hooks Vagon.Update with a Harmony prefix, and Shutdown removes it. The prefix is static and
 * keeps no state, reading everything from the cart and the local player.
 */
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;
namespace EncounterQoL.Modules
{
    internal sealed class CartAutoAttachModule : IQoLModule
    {
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        internal CartAutoAttachModule(ManualLogSource log)
        {
            _log = log;
        }
        public string Name => "Cart Auto Attach";
        public void Initialize()
        {
            var updateMethod = AccessTools.Method(typeof(Vagon), "Update");
            var prefix = AccessTools.Method(typeof(CartAutoAttachModule), nameof(VagonUpdatePrefix));
            // If either lookup fails, the module only logs and leaves _harmony null, so Shutdown
            // then does nothing.
            if (updateMethod == null || prefix == null)
            {
                _log.LogError("Cart Auto Attach could not locate Vagon.Update.");
                return;
            }
            _harmony = new Harmony("com.modauthor.encounterqol.cartautoattach");
            _harmony.Patch(updateMethod, prefix: new HarmonyMethod(prefix));
            _log.LogInfo("Cart Auto Attach initialized.");
        }
        private static void VagonUpdatePrefix(Vagon __instance)
        {
            // Only the client that owns the cart's network view moves the player.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
            {
                return;
            }
            var user = __instance.m_useRequester as Player;
            if (user == null || user != Player.m_localPlayer)
            {
                return;
            }
            if (__instance.IsAttached())
            {
                return;
            }
            if (__instance.m_attachPoint == null)
            {
                return;
            }
            // An up.y below 0.1 means the cart lies on its side or upside down.
            if (__instance.transform.up.y < 0.1f || user.InDodge() || user.IsTeleporting() || user.IsAttached())
            {
                return;
            }
            // When attachment is already possible, the player is not moved.
            if (__instance.CanAttach(user.gameObject))
            {
                return;
            }
            var attachPosition = __instance.m_attachPoint.position - __instance.m_attachOffset;
            user.StopMovement();
            var body = user.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Both the Rigidbody and the transform get the same position, so the two agree.
                body.position = attachPosition;
            }
            user.transform.position = attachPosition;
        }
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}
