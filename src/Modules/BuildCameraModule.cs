/*
 * Adds a detached free-flying camera for building with the hammer. It works through Harmony
 * patches on Player and GameCamera, which reach shared state through one static module instance.
 * While the mode is active, the Player.Update prefix and finalizer mark each local-player update
 * with thread-static flags. Inside that window TakeInput is forced false, SetControls and
 * SetMouseLook are zeroed, and UpdatePlacement gets the captured real input back. The UpdateCamera
 * prefix replaces the vanilla camera with mouse-look and WASD flight kept within 50 m of where the
 * body stood, and placement methods temporarily get a 50 m reach.
 */
using System;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using EncounterQoL.Core;
using HarmonyLib;
using UnityEngine;

namespace EncounterQoL.Modules
{
    internal sealed class BuildCameraModule : IQoLModule
    {
        /// <summary>
        /// Radius in metres around the anchor within which the camera may fly. Placement reach is
        /// raised to this value while the mode is active.
        /// </summary>
        private const float CameraRange = 50f;
        private const float NormalMoveSpeed = 10f;
        private const float FastMoveSpeed = 30f;
        /// <summary>
        /// Body displacement from the anchor, in metres, beyond which the mode ends. It is compared
        /// squared, so the test is against 2.25.
        /// </summary>
        private const float ForcedMovementExitDistance = 1.5f;

        /// <summary>
        /// Index i pairs with the ZInput button named "Hotbar" + (i + 1), so Alpha1 and Hotbar1 are
        /// checked together.
        /// </summary>
        private static readonly KeyCode[] HotbarKeys =
        {
            KeyCode.Alpha1,
            KeyCode.Alpha2,
            KeyCode.Alpha3,
            KeyCode.Alpha4,
            KeyCode.Alpha5,
            KeyCode.Alpha6,
            KeyCode.Alpha7,
            KeyCode.Alpha8
        };

        /// <summary>
        /// Patch methods are static and reach module state through this. It is set only after every
        /// target resolves, and Shutdown clears it.
        /// </summary>
        private static BuildCameraModule _instance;

        /// <summary>
        /// These flags are only meaningful between PlayerUpdatePrefix and PlayerUpdateFinalizer.
        /// They record whether the update is intercepted, whether TakeInput has been seen yet, and
        /// the first real TakeInput result.
        /// </summary>
        [ThreadStatic] private static bool _insidePlayerUpdate;
        [ThreadStatic] private static bool _capturedTakeInput;
        [ThreadStatic] private static bool _originalTakeInput;

        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;

        private ConfigEntry<KeyboardShortcut> _toggleKey;
        private Harmony _harmony;

        private bool _active;
        /// <summary>
        /// Body position at entry. It is the centre of the 50 m flight sphere and the reference
        /// point for the 1.5 m forced-exit check.
        /// </summary>
        private Vector3 _anchorPosition;
        /// <summary>
        /// Camera angles in degrees, accumulated from mouse input each frame and rebuilt into the
        /// rotation rather than read back from the transform.
        /// </summary>
        private float _cameraYaw;
        private float _cameraPitch;

        internal BuildCameraModule(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
        }

        public string Name
        {
            get { return "Build Camera"; }
        }

        public void Initialize()
        {
            // The entry's Value is read on every update, so a changed shortcut takes effect while
            // the game runs.
            _toggleKey = _config.Bind(
                "Build Camera",
                "Toggle Build Camera",
                new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift),
                "Toggle the detached Hammer build camera. Default: Shift+B.");

            // Every target is resolved before anything is patched. SetControls is matched on a
            // Vector3 plus eleven bools, the same shape PlayerSetControlsPrefix takes by
            // reference.
            System.Reflection.MethodInfo playerUpdate = AccessTools.Method(
                typeof(Player),
                "Update",
                Type.EmptyTypes);

            System.Reflection.MethodInfo playerTakeInput = AccessTools.Method(
                typeof(Player),
                "TakeInput",
                Type.EmptyTypes);

            System.Reflection.MethodInfo playerSetControls = AccessTools.Method(
                typeof(Player),
                "SetControls",
                new Type[]
                {
                    typeof(Vector3),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool),
                    typeof(bool)
                });

            System.Reflection.MethodInfo playerSetMouseLook = AccessTools.Method(
                typeof(Player),
                "SetMouseLook",
                new Type[] { typeof(Vector2) });

            System.Reflection.MethodInfo updatePlacement = AccessTools.Method(
                typeof(Player),
                "UpdatePlacement",
                new Type[] { typeof(bool), typeof(float) });

            System.Reflection.MethodInfo updatePlacementGhost = AccessTools.Method(
                typeof(Player),
                "UpdatePlacementGhost",
                new Type[] { typeof(bool) });

            // These four are looked up by name only, among methods declared on Player, with no
            // parameter list.
            System.Reflection.MethodInfo pieceRayTest = AccessTools.DeclaredMethod(
                typeof(Player),
                "PieceRayTest");

            System.Reflection.MethodInfo updateWearNTearHover = AccessTools.DeclaredMethod(
                typeof(Player),
                "UpdateWearNTearHover");

            System.Reflection.MethodInfo copyPiece = AccessTools.DeclaredMethod(
                typeof(Player),
                "CopyPiece");

            System.Reflection.MethodInfo removePiece = AccessTools.DeclaredMethod(
                typeof(Player),
                "RemovePiece");

            System.Reflection.MethodInfo setLocalPlayer = AccessTools.Method(
                typeof(Player),
                "SetLocalPlayer");

            System.Reflection.MethodInfo cameraUpdate = AccessTools.Method(
                typeof(GameCamera),
                "UpdateCamera",
                new Type[] { typeof(float) });

            // If any lookup fails, nothing is patched and _instance stays null, so the game runs
            // unmodified.
            if (playerUpdate == null
                || playerTakeInput == null
                || playerSetControls == null
                || playerSetMouseLook == null
                || updatePlacement == null
                || updatePlacementGhost == null
                || pieceRayTest == null
                || updateWearNTearHover == null
                || copyPiece == null
                || removePiece == null
                || setLocalPlayer == null
                || cameraUpdate == null)
            {
                _log.LogError("Build Camera could not locate all required Valheim methods.");
                return;
            }

            _instance = this;
            _harmony = new Harmony("com.taltavia.encounterqol.buildcamera");

            // The finalizer is paired with the prefix so the thread-static flags are cleared even
            // when Update throws.
            _harmony.Patch(
                playerUpdate,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlayerUpdatePrefix")),
                finalizer: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlayerUpdateFinalizer")));

            _harmony.Patch(
                playerTakeInput,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlayerTakeInputPostfix")));

            _harmony.Patch(
                playerSetControls,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlayerSetControlsPrefix")));

            _harmony.Patch(
                playerSetMouseLook,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlayerSetMouseLookPrefix")));

            // UpdatePlacement has its own prefix, which also restores the captured input, but it
            // shares the distance finalizer.
            _harmony.Patch(
                updatePlacement,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "UpdatePlacementPrefix")),
                finalizer: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlacementDistanceFinalizer")));

            _harmony.Patch(
                updatePlacementGhost,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlacementDistancePrefix")),
                finalizer: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlacementDistanceFinalizer")));

            // Each of these gets the same raise-and-restore pair around m_maxPlaceDistance.
            PatchPlacementDistanceMethod(pieceRayTest);
            PatchPlacementDistanceMethod(updateWearNTearHover);
            PatchPlacementDistanceMethod(copyPiece);
            PatchPlacementDistanceMethod(removePiece);

            // A new local player makes the stored anchor meaningless, so the mode is dropped.
            _harmony.Patch(
                setLocalPlayer,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "SetLocalPlayerPostfix")));

            _harmony.Patch(
                cameraUpdate,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "GameCameraUpdatePrefix")));

            _log.LogInfo("Build Camera initialized. Default hotkey: Shift+B. Camera range: 50 m.");
        }

        private void PatchPlacementDistanceMethod(System.Reflection.MethodInfo target)
        {
            _harmony.Patch(
                target,
                prefix: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlacementDistancePrefix")),
                finalizer: new HarmonyMethod(AccessTools.Method(
                    typeof(BuildCameraModule),
                    "PlacementDistanceFinalizer")));
        }

        private static void PlayerUpdatePrefix(Player __instance, out bool __state)
        {
            // Tells the finalizer whether this call set the flags. It defaults to false, so
            // non-local players and inactive frames leave the flags alone.
            __state = false;

            BuildCameraModule module = _instance;

            if (module == null || !IsLocalPlayer(__instance))
            {
                return;
            }

            // This is read before _insidePlayerUpdate is set, so the TakeInput postfix leaves this
            // call's result untouched.
            bool takeInput = __instance.TakeInput();

            // Exit checks run in order: toggle key, forced exit, then hotbar or hide input. The
            // key-based checks need takeInput, so they are ignored while TakeInput reports false.
            if (module._active)
            {
                if (takeInput && module._toggleKey.Value.IsDown())
                {
                    module.DisableCamera();
                }
                else if (module.ShouldForceExit(__instance))
                {
                    module.DisableCamera();
                }
                else if (takeInput && EquipmentChangeRequested())
                {
                    module.DisableCamera();
                }
            }
            else if (takeInput && !Hud.IsPieceSelectionVisible())
            {
                if (module._toggleKey.Value.IsDown() && module.CanEnterCamera(__instance))
                {
                    module.EnableCamera(__instance);
                }
            }

            // The mode was either just left or never entered, so Update runs without interception.
            if (!module._active)
            {
                return;
            }

            // Reset on each update so the first TakeInput inside this Update is the one captured.
            _insidePlayerUpdate = true;
            _capturedTakeInput = false;
            _originalTakeInput = false;
            __state = true;
        }

        private static Exception PlayerUpdateFinalizer(Exception __exception, bool __state)
        {
            // Only a call whose prefix set the flags clears them. Returning __exception passes any
            // exception on unchanged.
            if (__state)
            {
                _insidePlayerUpdate = false;
                _capturedTakeInput = false;
                _originalTakeInput = false;
            }

            return __exception;
        }

        private static void PlayerTakeInputPostfix(Player __instance, ref bool __result)
        {
            BuildCameraModule module = _instance;

            if (module == null
                || !module._active
                || !_insidePlayerUpdate
                || !IsLocalPlayer(__instance))
            {
                return;
            }

            // Only the first call's real result is kept for UpdatePlacementPrefix. Later calls in
            // the same update are still forced false.
            if (!_capturedTakeInput)
            {
                _capturedTakeInput = true;
                _originalTakeInput = __result;
            }

            // Vanilla Player.Update uses this result to allow and later restore movement.
            // Forcing false freezes the player while leaving the camera fully detached.
            __result = false;
        }

        private static void PlayerSetControlsPrefix(
            Player __instance,
            ref Vector3 __0,
            ref bool __1,
            ref bool __2,
            ref bool __3,
            ref bool __4,
            ref bool __5,
            ref bool __6,
            ref bool __7,
            ref bool __8,
            ref bool __9,
            ref bool __10,
            ref bool __11)
        {
            BuildCameraModule module = _instance;

            if (module == null || !module._active || !IsLocalPlayer(__instance))
            {
                return;
            }

            // Zeroes the movement vector and all eleven bool arguments before the body runs, so
            // the character stands still while the keys drive the camera.
            __0 = Vector3.zero;
            __1 = false;
            __2 = false;
            __3 = false;
            __4 = false;
            __5 = false;
            __6 = false;
            __7 = false;
            __8 = false;
            __9 = false;
            __10 = false;
            __11 = false;
        }

        private static void PlayerSetMouseLookPrefix(Player __instance, ref Vector2 __0)
        {
            BuildCameraModule module = _instance;

            if (module == null || !module._active || !IsLocalPlayer(__instance))
            {
                return;
            }

            // A zero look delta keeps the character's facing fixed while the mouse steers the
            // camera.
            __0 = Vector2.zero;
        }

        private static void UpdatePlacementPrefix(
            Player __instance,
            ref bool __0,
            ref float ___m_maxPlaceDistance,
            out float __state)
        {
            // The value is saved before any check, so the finalizer's restore changes nothing on
            // inactive or non-local calls.
            __state = ___m_maxPlaceDistance;

            BuildCameraModule module = _instance;

            if (module == null || !module._active || !IsLocalPlayer(__instance))
            {
                return;
            }

            if (_capturedTakeInput)
            {
                // Preserve the vanilla return value used for placement cancellation
                // and first-person ghost transition checks.
                __0 = _originalTakeInput;
            }

            // Reach is only raised, never lowered, so a vanilla value above 50 m is kept.
            if (___m_maxPlaceDistance < CameraRange)
            {
                ___m_maxPlaceDistance = CameraRange;
            }
        }

        private static void PlacementDistancePrefix(
            Player __instance,
            ref float ___m_maxPlaceDistance,
            out float __state)
        {
            // If one patched method calls another, the inner call saves the already-raised value,
            // and the outermost finalizer puts back the original.
            __state = ___m_maxPlaceDistance;

            BuildCameraModule module = _instance;

            if (module == null || !module._active || !IsLocalPlayer(__instance))
            {
                return;
            }

            if (___m_maxPlaceDistance < CameraRange)
            {
                ___m_maxPlaceDistance = CameraRange;
            }
        }

        private static Exception PlacementDistanceFinalizer(
            Exception __exception,
            ref float ___m_maxPlaceDistance,
            float __state)
        {
            // This runs even if the target throws, so a raised reach does not persist outside the
            // call. Example: a saved 8 is raised to 50 for the call and then set back to 8.
            ___m_maxPlaceDistance = __state;
            return __exception;
        }

        private static void SetLocalPlayerPostfix()
        {
            if (_instance != null)
            {
                _instance.DisableCamera();
            }
        }

        private static bool GameCameraUpdatePrefix(GameCamera __instance, float __0)
        {
            BuildCameraModule module = _instance;

            if (module == null || !module._active)
            {
                return true;
            }

            // Forced exit is checked again here because camera updates run separately from
            // Player.Update.
            Player player = Player.m_localPlayer;

            if (player == null || module.ShouldForceExit(player))
            {
                module.DisableCamera();
                return true;
            }

            // Returning false skips vanilla UpdateCamera so it does not pull the camera back to
            // the player. An exception disables the mode and lets vanilla run this frame.
            try
            {
                module.UpdateBuildCamera(__instance, __0);
                return false;
            }
            catch (Exception exception)
            {
                module._log.LogError("Build Camera encountered an update error: " + exception);
                module.DisableCamera();
                return true;
            }
        }

        private bool CanEnterCamera(Player player)
        {
            if (player == null || GameCamera.instance == null)
            {
                return false;
            }

            // Entry requires the same hammer and player-state conditions that ShouldForceExit
            // checks, so a fresh entry is not undone on the next check.
            if (!IsHammerEquipped(player))
            {
                return false;
            }

            if (player.IsDead() || player.IsTeleporting() || player.IsStaggering())
            {
                return false;
            }

            return true;
        }

        private bool ShouldForceExit(Player player)
        {
            if (player == null || !IsHammerEquipped(player))
            {
                return true;
            }

            if (player.IsDead() || player.IsTeleporting() || player.IsStaggering())
            {
                return true;
            }

            // Example: moving 1.6 m gives 2.56 > 2.25 and exits, while 1.4 m gives 1.96 and stays.
            float maxDistance = ForcedMovementExitDistance;
            Vector3 displacement = player.transform.position - _anchorPosition;

            return displacement.sqrMagnitude > maxDistance * maxDistance;
        }

        private void EnableCamera(Player player)
        {
            GameCamera camera = GameCamera.instance;

            if (camera == null)
            {
                return;
            }

            // The anchor is the body's position, not the camera's. A camera that starts beyond 50
            // m is pulled in by the clamp below.
            _anchorPosition = player.transform.position;

            Quaternion rotation = camera.transform.rotation;
            Vector3 euler = rotation.eulerAngles;

            // Euler angles arrive in [0, 360). Normalizing first turns a pitch of 350 into -10
            // before clamping, instead of clamping 350 down to 89.
            _cameraYaw = NormalizeAngle(euler.y);
            _cameraPitch = Mathf.Clamp(NormalizeAngle(euler.x), -89f, 89f);
            _active = true;

            ClampCameraToRange(camera.transform);

            _log.LogDebug("Build Camera enabled.");
        }

        private void DisableCamera()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            // The thread-static flags are cleared as well, so no override acts on flags left over
            // from before the exit.
            _insidePlayerUpdate = false;
            _capturedTakeInput = false;
            _originalTakeInput = false;
            _anchorPosition = Vector3.zero;
            _cameraYaw = 0f;
            _cameraPitch = 0f;

            _log.LogDebug("Build Camera disabled.");
        }

        private void UpdateBuildCamera(GameCamera camera, float deltaTime)
        {
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                DisableCamera();
                return;
            }

            // While any of these hold, the camera stays frozen in place. Vanilla camera code is
            // still skipped, because the caller returns false.
            if (Console.IsVisible() || !player.TakeInput() || Hud.IsPieceSelectionVisible())
            {
                return;
            }

            // Caps a long frame at 0.1 s. Example: a 0.5 s hitch at fast speed moves the camera 3
            // m instead of 15 m.
            float safeDeltaTime = Mathf.Clamp(deltaTime, 0f, 0.1f);

            UpdateCameraRotation(camera.transform, safeDeltaTime);
            UpdateCameraPosition(camera.transform, safeDeltaTime);
        }

        private void UpdateCameraRotation(Transform cameraTransform, float deltaTime)
        {
            float sensitivity = PlayerController.m_mouseSens;

            float mouseX = Input.GetAxis("Mouse X");
            float mouseY = Input.GetAxis("Mouse Y");

            // Yaw is not wrapped, since Quaternion.Euler accepts any angle. Mouse deltas are used
            // as they are, without scaling by frame time.
            _cameraYaw += sensitivity * mouseX;

            float invertDirection = PlayerController.m_invertMouse ? -1f : 1f;
            // With inversion off, a positive Mouse Y lowers pitch, which tilts the camera upward
            // in Unity. Clamping to ±89 degrees keeps it short of straight up or down.
            _cameraPitch -= invertDirection * sensitivity * mouseY;
            _cameraPitch = Mathf.Clamp(_cameraPitch, -89f, 89f);

            cameraTransform.rotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0f);
        }

        private void UpdateCameraPosition(Transform cameraTransform, float deltaTime)
        {
            float strafe = 0f;
            float forward = 0f;
            float vertical = 0f;

            if (Input.GetKey(KeyCode.A))
            {
                strafe -= 1f;
            }

            if (Input.GetKey(KeyCode.D))
            {
                strafe += 1f;
            }

            if (Input.GetKey(KeyCode.W))
            {
                forward += 1f;
            }

            if (Input.GetKey(KeyCode.S))
            {
                forward -= 1f;
            }

            if (Input.GetKey(KeyCode.Space))
            {
                vertical += 1f;
            }

            // Movement follows the camera's own axes, so W while looking down also descends. Space
            // adds world-up only.
            Vector3 movement = cameraTransform.right * strafe;
            movement += cameraTransform.forward * forward;
            movement += Vector3.up * vertical;

            // Normalizing only above length 1 keeps a single key at full speed and stops
            // combinations from going faster. W plus D has length about 1.41 and is scaled back to
            // 1.
            if (movement.sqrMagnitude > 1f)
            {
                movement.Normalize();
            }

            bool fastMovement = Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift);

            // At 10 m/s and a 0.016 s frame the camera moves 0.16 m. Holding either Shift triples
            // that.
            float speed = fastMovement ? FastMoveSpeed : NormalMoveSpeed;

            cameraTransform.position += movement * speed * deltaTime;
            ClampCameraToRange(cameraTransform);
        }

        private void ClampCameraToRange(Transform cameraTransform)
        {
            Vector3 displacement = cameraTransform.position - _anchorPosition;
            float maxDistance = CameraRange;
            float maxSqrDistance = maxDistance * maxDistance;

            if (displacement.sqrMagnitude <= maxSqrDistance)
            {
                return;
            }

            // Moves the camera back onto the sphere's surface along its offset. Example: an offset
            // of (60, 0, 0) becomes (50, 0, 0).
            cameraTransform.position = _anchorPosition + displacement.normalized * CameraRange;
        }

        private static bool IsHammerEquipped(Player player)
        {
            if (player == null || player.m_rightItem == null || player.m_rightItem.m_shared == null)
            {
                return false;
            }

            // Only an exact match of this name token counts as the hammer.
            return player.m_rightItem.m_shared.m_name == "$item_hammer";
        }

        private static bool IsLocalPlayer(Player player)
        {
            // Compares against the current local player, so the patches do nothing for any other
            // Player instance.
            return player != null
                && Player.m_localPlayer != null
                && player == Player.m_localPlayer;
        }

        private static bool EquipmentChangeRequested()
        {
            for (int i = 0; i < HotbarKeys.Length; i++)
            {
                if (Input.GetKeyDown(HotbarKeys[i]) || ZInput.GetButtonDown("Hotbar" + (i + 1)))
                {
                    return true;
                }
            }

            // Presses of the Hide or JoyHide buttons also count as an equipment change.
            if (ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide"))
            {
                return true;
            }

            return false;
        }

        private static float NormalizeAngle(float angle)
        {
            // C# remainder keeps the sign, so values fall in (-360, 360) before being folded into
            // (-180, 180]. Examples: 190 → -170, -190 → 170, -180 → 180.
            angle %= 360f;

            if (angle > 180f)
            {
                angle -= 360f;
            }

            if (angle <= -180f)
            {
                angle += 360f;
            }

            return angle;
        }

        public void Shutdown()
        {
            DisableCamera();

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            // Cleared only if it still refers to this module, so a newer instance's registration
            // is not wiped.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
