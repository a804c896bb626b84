/*
 * Adds eye-color choices to the character-creation screen and keeps them in sync with each
 * player's visuals. Harmony patches hook three game methods. After each PlayerCustomizaton Update,
 * the eye controls are built once by cloning existing UI and then refreshed every frame. The
 * VisEquipment Awake postfix attaches a CharacterEyeVisualController to each player, and
 * FejdStartup UpdateCamera is wrapped so the mouse wheel can zoom the preview camera. Choices are
 * stored in the player's m_customData. Whenever a networked view is valid and owned, they are also
 * copied into its ZDO, so GetDesiredEyeData can answer from the ZDO for players this client does
 * not own.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using EncounterQoL.Core;
using EncounterQoL.Modules;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EncounterQoL.Modules
{
    internal sealed class CharacterEyeColorModule : IQoLModule
    {
        /// <summary>
        /// Keys in the player's m_customData. The left-eye key also holds the single shared color
        /// when heterochromia is off.
        /// </summary>
        internal const string CustomDataKey = "EncounterQoL.EyeColor";
        /// <summary>
        /// Keys in the networked ZDO that mirror the m_customData values. Owners write them and
        /// other clients read them.
        /// </summary>
        internal const string ZdoKey = "EncounterQoL_EyeColor";
        internal const string RightEyeCustomDataKey = "EncounterQoL.RightEyeColor";
        internal const string HeterochromiaCustomDataKey = "EncounterQoL.Heterochromia";
        internal const string RightEyeZdoKey = "EncounterQoL_RightEyeColor";
        internal const string HeterochromiaZdoKey = "EncounterQoL_Heterochromia";
        /// <summary>
        /// Cycling order for the arrow buttons. NormalizeEyeColor only accepts these names, and any
        /// other value becomes "Blue".
        /// </summary>
        private static readonly string[] EyeColorNames =
        {
            "Blue", "Red", "Green", "Orange", "Yellow", "Pink", "Purple", "Black", "White"
        };

        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// Static copy of the logger, because every Harmony patch method here is static and cannot
        /// reach the instance field.
        /// </summary>
        private static ManualLogSource _staticLog;
        /// <summary>
        /// Built controls, keyed by the PlayerCustomizaton's instance ID. Entries persist across
        /// frames so the UI is only cloned once per customization screen.
        /// </summary>
        private static readonly Dictionary<int, EyeUiState> UiStates = new Dictionary<int, EyeUiState>();
        /// <summary>
        /// The zoom target moves by this much per wheel notch, inside the range 0 to 1. The current
        /// value then chases the target at PreviewZoomSpeed per unit of UpdateCamera's float
        /// argument.
        /// </summary>
        private const float PreviewZoomStep = 0.12f;
        private const float PreviewZoomSpeed = 3f;
        /// <summary>
        /// At full zoom the camera sits at 42% of its normal distance from the chest point, and
        /// never closer than PreviewMinimumDistance.
        /// </summary>
        private const float PreviewClosestDistanceRatio = 0.42f;
        private const float PreviewMinimumDistance = 0.75f;
        /// <summary>
        /// Shared zoom state for the preview camera. It is reset whenever the select screen or
        /// preview player goes away, or the preview player changes.
        /// </summary>
        private static float _previewZoomTarget;
        private static float _previewZoomCurrent;
        private static int _lastPreviewPlayerId;

        internal CharacterEyeColorModule(ManualLogSource log)
        {
            _log = log;
        }

        public string Name
        {
            get { return "Character Eye Colors"; }
        }

        /// <summary>
        /// Resolves all seven methods before patching anything. If a single lookup fails, no patch
        /// is applied at all, so the hooks are never left half installed.
        /// </summary>
        public void Initialize()
        {
            _staticLog = _log;

            var originalUpdate = AccessTools.Method(typeof(PlayerCustomizaton), "Update");
            var postfix = AccessTools.Method(typeof(CharacterEyeColorModule), "PlayerCustomizationUpdatePostfix");
            // The explicit float parameter list picks the UpdateCamera overload that takes a
            // single float.
            var originalUpdateCamera = AccessTools.Method(typeof(FejdStartup), "UpdateCamera", new Type[] { typeof(float) });
            var updateCameraPrefix = AccessTools.Method(typeof(CharacterEyeColorModule), "FejdStartupUpdateCameraPrefix");
            var updateCameraPostfix = AccessTools.Method(typeof(CharacterEyeColorModule), "FejdStartupUpdateCameraPostfix");
            var originalVisAwake = AccessTools.Method(typeof(VisEquipment), "Awake");
            var visualPostfix = AccessTools.Method(typeof(CharacterEyeColorModule), "VisEquipmentAwakePostfix");

            if (originalUpdate == null || postfix == null || originalUpdateCamera == null
                || updateCameraPrefix == null || updateCameraPostfix == null
                || originalVisAwake == null || visualPostfix == null)
            {
                _log.LogError("Character Eye Colors could not locate required Valheim methods.");
                return;
            }

            // A dedicated Harmony ID lets Shutdown's UnpatchSelf remove only this module's
            // patches.
            _harmony = new Harmony("com.taltavia.encounterqol.charactereyecolors");
            _harmony.Patch(originalUpdate, postfix: new HarmonyMethod(postfix));
            _harmony.Patch(originalVisAwake, postfix: new HarmonyMethod(visualPostfix));
            _harmony.Patch(
                originalUpdateCamera,
                prefix: new HarmonyMethod(updateCameraPrefix),
                postfix: new HarmonyMethod(updateCameraPostfix));
            _log.LogInfo("Character Eye Colors initialized.");
        }

        private static void ResetPreviewZoom()
        {
            _previewZoomTarget = 0f;
            _previewZoomCurrent = 0f;
            _lastPreviewPlayerId = 0;
        }

        /// <summary>
        /// Runs before UpdateCamera and temporarily moves the character camera marker toward the
        /// preview player's chest by the smoothed zoom amount. The marker's true pose is saved in
        /// __state so the postfix can put it back. The original method therefore sees the zoomed
        /// marker, but every frame starts again from the untouched pose, so offsets never compound.
        /// </summary>
        private static void FejdStartupUpdateCameraPrefix(FejdStartup __instance, float __0, ref PreviewCameraMarkerState __state)
        {
            __state = default(PreviewCameraMarkerState);

            if (__instance == null ||
                __instance.m_characterSelectScreen == null ||
                !__instance.m_characterSelectScreen.activeSelf ||
                __instance.m_cameraMarkerCharacter == null)
            {
                ResetPreviewZoom();
                return;
            }

            Player previewPlayer = __instance.GetPreviewPlayer();
            if (previewPlayer == null)
            {
                ResetPreviewZoom();
                return;
            }

            // A different preview player, for example after switching characters in the list,
            // starts again from no zoom.
            int playerId = previewPlayer.GetInstanceID();
            if (_lastPreviewPlayerId != playerId)
            {
                _lastPreviewPlayerId = playerId;
                _previewZoomTarget = 0f;
                _previewZoomCurrent = 0f;
            }

            // Wheel notches scale the target. For example, a target of 0.5 plus one notch of 1
            // gives 0.62, and Clamp01 keeps the result within 0 to 1.
            float wheelDelta = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheelDelta) > 0.001f)
            {
                _previewZoomTarget = Mathf.Clamp01(_previewZoomTarget + wheelDelta * PreviewZoomStep);
            }

            // Eases toward the target instead of jumping. With an argument of 0.02 the step is
            // 0.06, so going from 0 to 0.12 takes two frames. A negative argument is treated as
            // zero so the value never moves backwards.
            _previewZoomCurrent = Mathf.MoveTowards(
                _previewZoomCurrent,
                _previewZoomTarget,
                Mathf.Max(0f, __0) * PreviewZoomSpeed);

            // With no effective zoom the marker is left alone and __state.Applied stays false, so
            // the postfix does nothing.
            if (_previewZoomCurrent <= 0.0001f)
            {
                return;
            }

            Transform marker = __instance.m_cameraMarkerCharacter;
            Vector3 originalPosition = marker.position;
            Quaternion originalRotation = marker.rotation;

            Vector3 lookTarget = previewPlayer.GetTopPoint();
            // The aim point lies 88% of the way from the player's feet to the top point, which is
            // roughly chest height.
            Vector3 chestTarget = Vector3.Lerp(previewPlayer.transform.position, lookTarget, 0.88f);
            Vector3 toChest = chestTarget - originalPosition;
            float baseDistance = toChest.magnitude;
            if (baseDistance <= 0.01f)
            {
                return;
            }

            Vector3 toChestDirection = toChest / baseDistance;
            // For example, a base distance of 4 gives a closest distance of 1.68. A base of 1.5
            // would give 0.63, which is raised to the 0.75 minimum.
            float closestDistance = Mathf.Max(PreviewMinimumDistance, baseDistance * PreviewClosestDistanceRatio);
            Vector3 closestPosition = chestTarget - toChestDirection * closestDistance;
            Quaternion closestRotation = Quaternion.LookRotation(chestTarget - closestPosition, Vector3.up);

            // SmoothStep eases the start and end of the move, so small zoom values shift the
            // camera only slightly.
            float zoomX = Mathf.SmoothStep(0f, 1f, _previewZoomCurrent);
            __state.Applied = true;
            __state.Marker = marker;
            __state.Position = originalPosition;
            __state.Rotation = originalRotation;
            marker.position = Vector3.Lerp(originalPosition, closestPosition, zoomX);
            marker.rotation = Quaternion.Slerp(originalRotation, closestRotation, zoomX);
        }

        /// <summary>
        /// Puts back the marker pose the prefix saved. It only acts when the prefix actually moved
        /// the marker and the marker still exists.
        /// </summary>
        private static void FejdStartupUpdateCameraPostfix(PreviewCameraMarkerState __state)
        {
            if (!__state.Applied || __state.Marker == null)
            {
                return;
            }

            __state.Marker.position = __state.Position;
            __state.Marker.rotation = __state.Rotation;
        }

        /// <summary>
        /// Called every frame the customization UI updates. It builds the controls if needed, then
        /// refreshes them from the player's data.
        /// </summary>
        private static void PlayerCustomizationUpdatePostfix(PlayerCustomizaton __instance)
        {
            if (__instance == null || !__instance.gameObject.activeInHierarchy)
            {
                return;
            }

            // Keep this UI on the existing character-creation screen only.
            if (__instance.GetComponentInParent<FejdStartup>() == null)
            {
                return;
            }

            EnsureEyeUi(__instance);
        }

        /// <summary>
        /// Attaches the eye visual controller to player equipment only, and reuses an existing
        /// controller instead of adding a second one.
        /// </summary>
        private static void VisEquipmentAwakePostfix(VisEquipment __instance)
        {
            if (__instance == null || !__instance.m_isPlayer)
            {
                return;
            }

            CharacterEyeVisualController controller = __instance.GetComponent<CharacterEyeVisualController>();
            if (controller == null)
            {
                controller = __instance.gameObject.AddComponent<CharacterEyeVisualController>();
            }

            controller.Initialize(__instance);
        }

        /// <summary>
        /// Returns early with a refresh when the cached controls are all still alive. If any cached
        /// part has been destroyed, Unity's null check fails, the entry is dropped, and the whole
        /// set is rebuilt below. Any lookup failure during building destroys everything cloned so
        /// far and stores no state, so the next Update tries again.
        /// </summary>
        private static void EnsureEyeUi(PlayerCustomizaton customization)
        {
            int key = customization.GetInstanceID();
            EyeUiState state;
            if (UiStates.TryGetValue(key, out state))
            {
                if (state != null &&
                    state.Panel != null &&
                    state.Selected != null &&
                    state.Heterochromia != null &&
                    state.RightPanel != null &&
                    state.RightSelected != null)
                {
                    RefreshEyeUi(state);
                    return;
                }

                UiStates.Remove(key);
            }

            // Grow the invisible background to make room for the added rows
            // and shift it down by half the expansion.
            Transform invisiblePanel = customization.transform.Find("CusomizationPanel");
            Transform hairPanel = invisiblePanel != null ? invisiblePanel.Find("HairPanel") : null;
            Transform invisibleBackground = invisiblePanel != null ? invisiblePanel.Find("bkg") : null;
            Transform maleToggle = invisiblePanel != null ? invisiblePanel.Find("SexPanel/MaleToggle") : null;
            // All three template objects must exist. Otherwise nothing is cloned this frame.
            if (hairPanel == null || invisibleBackground == null || maleToggle == null)
            {
                return;
            }

            RectTransform invisibleBackgroundRect = invisibleBackground as RectTransform;
            if (invisibleBackgroundRect != null)
            {
                Vector2 size = invisibleBackgroundRect.sizeDelta;
                // Only grows the background, never shrinks it. For example, a height of 230
                // becomes 270, and the panel moves down by 20 so the extra 40 is split evenly
                // above and below.
                if (size.y < 270f)
                {
                    float expansion = 270f - size.y;
                    size.y = 270f;
                    invisibleBackgroundRect.sizeDelta = size;
                    Vector2 anchoredPosition = invisibleBackgroundRect.anchoredPosition;
                    anchoredPosition.y -= expansion * 0.5f;
                    invisibleBackgroundRect.anchoredPosition = anchoredPosition;
                }
            }

            // The eye-color row is a copy of the hair row, so it keeps the same look and child
            // layout: Topic, Selected, Left and Right.
            GameObject clone = UnityEngine.Object.Instantiate(hairPanel.gameObject, invisiblePanel);
            clone.name = "EyeColorPanel";

            RectTransform cloneRect = clone.transform as RectTransform;
            if (cloneRect == null)
            {
                UnityEngine.Object.Destroy(clone);
                return;
            }

            cloneRect.anchoredPosition = new Vector2(0f, -285f);

            Transform topicTransform = cloneRect.Find("Topic");
            Transform selectedTransform = cloneRect.Find("Selected");
            TMP_Text topic = topicTransform != null ? topicTransform.GetComponent<TMP_Text>() : null;
            TMP_Text selected = selectedTransform != null ? selectedTransform.GetComponent<TMP_Text>() : null;
            // The arrow buttons are rebuilt, not reused, so the copies lose whatever actions the
            // hair arrows were wired to.
            Button left = ReplaceClonedButton(cloneRect.Find("Left"));
            Button right = ReplaceClonedButton(cloneRect.Find("Right"));
            if (topic == null || selected == null || left == null || right == null)
            {
                UnityEngine.Object.Destroy(clone);
                return;
            }

            topic.text = "Eye Color";
            selected.text = "Blue";

            // Each closure captures this customization, so every built UI drives only its own
            // player.
            left.onClick.AddListener(delegate { CycleEyeColor(customization, -1, false); });
            right.onClick.AddListener(delegate { CycleEyeColor(customization, 1, false); });

            // Build the Heterochromia control by duplicating Valheim's
            // Male/Female toggle while it is inactive.
            GameObject toggleTemplate = maleToggle.gameObject;
            bool templateWasActive = toggleTemplate.activeSelf;
            // Deactivating the template means the copy is created inactive. Its component
            // callbacks don't run before the Toggle is replaced and repositioned. The finally
            // block restores the template's original active state even if Instantiate throws.
            toggleTemplate.SetActive(false);
            GameObject heterochromiaToggleObject;
            try
            {
                heterochromiaToggleObject = UnityEngine.Object.Instantiate(toggleTemplate, invisiblePanel);
            }
            finally
            {
                toggleTemplate.SetActive(templateWasActive);
            }
            heterochromiaToggleObject.name = "HeterochromiaToggle";

            RectTransform heterochromiaToggleRect = heterochromiaToggleObject.transform as RectTransform;
            Toggle heterochromiaToggle = ReplaceClonedToggle(heterochromiaToggleObject.transform);
            Transform heterochromiaLabelTransform = heterochromiaToggleObject.transform.Find("Label");
            TMP_Text heterochromiaLabel = heterochromiaLabelTransform != null
                ? heterochromiaLabelTransform.GetComponent<TMP_Text>()
                : null;
            if (heterochromiaToggleRect == null || heterochromiaToggle == null || heterochromiaLabel == null)
            {
                UnityEngine.Object.Destroy(clone);
                UnityEngine.Object.Destroy(heterochromiaToggleObject);
                return;
            }

            // Placed between the eye-color row at -285 and the right-eye row at -395.
            heterochromiaToggleRect.anchoredPosition = new Vector2(-38f, -337f);
            heterochromiaToggleRect.sizeDelta = new Vector2(190f, 24f);
            heterochromiaLabel.text = "Heterochromia";
            heterochromiaToggleObject.SetActive(true);

            // Second hair-row copy for the right eye. RefreshEyeUi only shows it while
            // heterochromia is on.
            GameObject rightClone = UnityEngine.Object.Instantiate(hairPanel.gameObject, invisiblePanel);
            rightClone.name = "RightEyeColorPanel";
            RectTransform rightCloneRect = rightClone.transform as RectTransform;
            Transform rightTopicTransform = rightClone.transform.Find("Topic");
            Transform rightSelectedTransform = rightClone.transform.Find("Selected");
            TMP_Text rightTopic = rightTopicTransform != null ? rightTopicTransform.GetComponent<TMP_Text>() : null;
            TMP_Text rightSelected = rightSelectedTransform != null ? rightSelectedTransform.GetComponent<TMP_Text>() : null;
            Button rightLeft = ReplaceClonedButton(rightClone.transform.Find("Left"));
            Button rightRight = ReplaceClonedButton(rightClone.transform.Find("Right"));
            if (rightCloneRect == null || rightTopic == null || rightSelected == null || rightLeft == null || rightRight == null)
            {
                UnityEngine.Object.Destroy(clone);
                UnityEngine.Object.Destroy(heterochromiaToggleObject);
                UnityEngine.Object.Destroy(rightClone);
                return;
            }

            rightCloneRect.anchoredPosition = new Vector2(0f, -395f);
            rightTopic.text = "Right Eye";
            rightSelected.text = "Blue";
            rightLeft.onClick.AddListener(delegate { CycleEyeColor(customization, -1, true); });
            rightRight.onClick.AddListener(delegate { CycleEyeColor(customization, 1, true); });

            EyeUiState createdState = new EyeUiState
            {
                Customization = customization,
                Panel = cloneRect,
                Topic = topic,
                Selected = selected,
                Heterochromia = heterochromiaToggle,
                RightPanel = rightCloneRect,
                RightSelected = rightSelected
            };
            // The state is stored before the toggle listener and first refresh are added, so later
            // lookups by instance ID find it.
            UiStates[key] = createdState;
            // The listener is added after RefreshEyeUi's SetIsOnWithoutNotify setup path exists.
            // User clicks call SetHeterochromia, but per-frame refreshes do not.
            heterochromiaToggle.onValueChanged.AddListener(delegate(bool enabled) { SetHeterochromia(customization, enabled); });
            RefreshEyeUi(createdState);

            if (_staticLog != null)
            {
                _staticLog.LogInfo("Added Eye Color and Heterochromia controls to character creation.");
            }
        }

        /// <summary>
        /// Replaces a cloned Button with a fresh one that copies only the visual and navigation
        /// settings. The new Button starts with an empty onClick, so only the listeners added
        /// afterwards respond. DestroyImmediate is used because a deferred Destroy would still
        /// leave the old Selectable on the object when AddComponent runs. Returns null when the
        /// transform or its Button is missing.
        /// </summary>
        private static Button ReplaceClonedButton(Transform buttonTransform)
        {
            if (buttonTransform == null)
            {
                return null;
            }

            Button source = buttonTransform.GetComponent<Button>();
            if (source == null)
            {
                return null;
            }

            Selectable.Transition transition = source.transition;
            ColorBlock colors = source.colors;
            SpriteState spriteState = source.spriteState;
            AnimationTriggers animationTriggers = source.animationTriggers;
            Navigation navigation = source.navigation;
            Graphic targetGraphic = source.targetGraphic;
            bool interactable = source.interactable;

            UnityEngine.Object.DestroyImmediate(source);
            Button clonedButton = buttonTransform.gameObject.AddComponent<Button>();
            clonedButton.transition = transition;
            clonedButton.colors = colors;
            clonedButton.spriteState = spriteState;
            clonedButton.animationTriggers = animationTriggers;
            clonedButton.navigation = navigation;
            clonedButton.targetGraphic = targetGraphic;
            clonedButton.interactable = interactable;

            return clonedButton;
        }

        /// <summary>
        /// Same rebuild as ReplaceClonedButton, for a Toggle. It also keeps the checkmark graphic
        /// and toggle transition.
        /// </summary>
        private static Toggle ReplaceClonedToggle(Transform toggleTransform)
        {
            if (toggleTransform == null)
            {
                return null;
            }

            Toggle source = toggleTransform.GetComponent<Toggle>();
            if (source == null)
            {
                return null;
            }

            Selectable.Transition transition = source.transition;
            ColorBlock colors = source.colors;
            SpriteState spriteState = source.spriteState;
            AnimationTriggers animationTriggers = source.animationTriggers;
            Navigation navigation = source.navigation;
            Graphic targetGraphic = source.targetGraphic;
            Graphic checkboxGraphic = source.graphic;
            Toggle.ToggleTransition toggleTransition = source.toggleTransition;
            bool interactable = source.interactable;

            UnityEngine.Object.DestroyImmediate(source);
            Toggle clonedToggle = toggleTransform.gameObject.AddComponent<Toggle>();
            clonedToggle.transition = transition;
            clonedToggle.colors = colors;
            clonedToggle.spriteState = spriteState;
            clonedToggle.animationTriggers = animationTriggers;
            clonedToggle.navigation = navigation;
            clonedToggle.targetGraphic = targetGraphic;
            clonedToggle.graphic = checkboxGraphic;
            clonedToggle.toggleTransition = toggleTransition;
            clonedToggle.interactable = interactable;
            // The copy is detached from the Male/Female toggle group so turning it on or off never
            // affects the sex choice. It starts off until the first refresh sets the real value.
            clonedToggle.group = null;
            clonedToggle.isOn = false;

            return clonedToggle;
        }

        /// <summary>
        /// Pushes the player's stored eye data into the controls. It runs every frame through
        /// EnsureEyeUi and after each change. SetIsOnWithoutNotify matters here: a notifying set
        /// would call SetHeterochromia every frame and keep resetting the right eye to the left
        /// color.
        /// </summary>
        private static void RefreshEyeUi(EyeUiState state)
        {
            if (state == null ||
                state.Customization == null ||
                state.Topic == null ||
                state.Selected == null ||
                state.Heterochromia == null ||
                state.RightPanel == null ||
                state.RightSelected == null)
            {
                return;
            }

            Player player = GetCustomizationPlayer(state.Customization);
            string leftColor = GetPlayerEyeColor(player);
            bool heterochromia = GetPlayerHeterochromia(player);
            // With heterochromia off, the right-eye label mirrors the left color even if a
            // different right-eye value is still stored.
            string rightColor = heterochromia ? GetPlayerRightEyeColor(player) : leftColor;

            // The first row is relabeled "Left Eye" only while a separate right-eye row is
            // visible.
            state.Topic.text = heterochromia ? "Left Eye" : "Eye Color";
            state.Selected.text = leftColor;
            state.Heterochromia.SetIsOnWithoutNotify(heterochromia);
            state.RightPanel.gameObject.SetActive(heterochromia);
            state.RightSelected.text = rightColor;
        }

        /// <summary>
        /// Steps one eye's color forward or back through EyeColorNames with wraparound. It writes
        /// the result to m_customData, publishes it to the ZDO when owned, and refreshes the UI.
        /// Right-eye clicks are ignored while heterochromia is off, because that row is hidden and
        /// the right eye follows the left.
        /// </summary>
        private static void CycleEyeColor(PlayerCustomizaton customization, int direction, bool rightEye)
        {
            Player player = GetCustomizationPlayer(customization);
            if (player == null)
            {
                return;
            }

            if (rightEye && !GetPlayerHeterochromia(player))
            {
                return;
            }

            int current = GetEyeColorIndex(rightEye ? GetPlayerRightEyeColor(player) : GetPlayerEyeColor(player));
            // Wraparound example: White is index 8, and plus 1 gives 9, which wraps to 0 (Blue).
            // Blue minus 1 gives -1, which wraps to 8 (White).
            current += direction;
            if (current < 0)
            {
                current = EyeColorNames.Length - 1;
            }
            else if (current >= EyeColorNames.Length)
            {
                current = 0;
            }

            string selected = EyeColorNames[current];
            if (rightEye)
            {
                player.m_customData[RightEyeCustomDataKey] = selected;
            }
            else
            {
                // This selection applies to both eyes until the player turns
                // Heterochromia on. Changing the right eye while heterochromia
                // is already on branches them independently.
                player.m_customData[CustomDataKey] = selected;
            }

            PublishOwnerEyeData(player);

            EyeUiState state;
            if (UiStates.TryGetValue(customization.GetInstanceID(), out state))
            {
                RefreshEyeUi(state);
            }
        }

        /// <summary>
        /// Stores the flag as "1" or "0" and copies the current left color into the right-eye key.
        /// Turning heterochromia on therefore starts the right eye matching the left, and turning
        /// it off leaves no stale right-eye color to reappear later.
        /// </summary>
        private static void SetHeterochromia(PlayerCustomizaton customization, bool enabled)
        {
            Player player = GetCustomizationPlayer(customization);
            if (player == null)
            {
                return;
            }

            string leftColor = GetPlayerEyeColor(player);
            player.m_customData[HeterochromiaCustomDataKey] = enabled ? "1" : "0";
            // Toggling heterochromia either way resets the right eye to the
            // left eye's color.
            player.m_customData[RightEyeCustomDataKey] = leftColor;
            PublishOwnerEyeData(player);

            EyeUiState state;
            if (UiStates.TryGetValue(customization.GetInstanceID(), out state))
            {
                RefreshEyeUi(state);
            }
        }

        /// <summary>
        /// Any exception from GetPlayer is swallowed and treated as "no player", so callers only
        /// have to handle null.
        /// </summary>
        private static Player GetCustomizationPlayer(PlayerCustomizaton customization)
        {
            if (customization == null)
            {
                return null;
            }

            try
            {
                return customization.GetPlayer();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the left or shared eye color. It is "Blue" when there is no player, no custom
        /// data or no stored value, and otherwise the normalized stored value.
        /// </summary>
        internal static string GetPlayerEyeColor(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return "Blue";
            }

            string value;
            return player.m_customData.TryGetValue(CustomDataKey, out value)
                ? NormalizeEyeColor(value)
                : "Blue";
        }

        /// <summary>
        /// Falls back to the left color, not to "Blue", so a player who never set a right eye shows
        /// matching eyes.
        /// </summary>
        internal static string GetPlayerRightEyeColor(Player player)
        {
            string fallback = GetPlayerEyeColor(player);
            if (player == null || player.m_customData == null)
            {
                return fallback;
            }

            string value;
            return player.m_customData.TryGetValue(RightEyeCustomDataKey, out value)
                ? NormalizeEyeColor(value)
                : fallback;
        }

        internal static bool GetPlayerHeterochromia(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return false;
            }

            string value;
            if (!player.m_customData.TryGetValue(HeterochromiaCustomDataKey, out value))
            {
                return false;
            }

            // Accepts "1" or "true" in any casing. Every other stored value, including "0", counts
            // as off.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a case-insensitive match to the canonical name. For example, "purple" becomes
        /// "Purple", and null, empty or unknown text becomes "Blue".
        /// </summary>
        internal static string NormalizeEyeColor(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Blue";
            }

            for (int i = 0; i < EyeColorNames.Length; i++)
            {
                if (string.Equals(EyeColorNames[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    return EyeColorNames[i];
                }
            }

            return "Blue";
        }

        /// <summary>
        /// Because the input is normalized first, a match is always found among EyeColorNames. The
        /// final return 0 (Blue) only keeps the compiler satisfied.
        /// </summary>
        private static int GetEyeColorIndex(string value)
        {
            string normalized = NormalizeEyeColor(value);
            for (int i = 0; i < EyeColorNames.Length; i++)
            {
                if (EyeColorNames[i] == normalized)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Decides which eye colors a player's visuals should show. With a valid owned network
        /// view, it reads the local m_customData and writes into the ZDO only those keys whose
        /// stored value differs, which avoids redundant sets on every call. With a valid view owned
        /// by another client, it reads the ZDO. Without a valid view, it reads m_customData
        /// directly. A null VisEquipment yields Blue on both eyes and no heterochromia.
        /// </summary>
        internal static void GetDesiredEyeData(VisEquipment vis, out string leftColor, out string rightColor, out bool heterochromia)
        {
            leftColor = "Blue";
            rightColor = "Blue";
            heterochromia = false;

            if (vis == null)
            {
                return;
            }

            Player player = vis.GetComponentInParent<Player>();
            ZNetView netView = vis.m_nview;
            if (netView != null && netView.IsValid())
            {
                ZDO zdo = netView.GetZDO();
                if (netView.IsOwner())
                {
                    leftColor = GetPlayerEyeColor(player);
                    heterochromia = GetPlayerHeterochromia(player);
                    rightColor = heterochromia ? GetPlayerRightEyeColor(player) : leftColor;
                    if (zdo != null)
                    {
                        string storedLeftColor = NormalizeEyeColor(zdo.GetString(ZdoKey, "Blue"));
                        // A missing right-eye ZDO value defaults to the left color, so a matching
                        // pair needs no write.
                        string storedRightColor = NormalizeEyeColor(zdo.GetString(RightEyeZdoKey, leftColor));
                        string storedHeterochromia = zdo.GetString(HeterochromiaZdoKey, "0");

                        if (storedLeftColor != leftColor)
                        {
                            zdo.Set(ZdoKey, leftColor);
                        }

                        if (storedRightColor != rightColor)
                        {
                            zdo.Set(RightEyeZdoKey, rightColor);
                        }

                        string desiredHeterochromia = heterochromia ? "1" : "0";
                        if (storedHeterochromia != desiredHeterochromia)
                        {
                            zdo.Set(HeterochromiaZdoKey, desiredHeterochromia);
                        }
                    }
                }
                else if (zdo != null)
                {
                    leftColor = NormalizeEyeColor(zdo.GetString(ZdoKey, "Blue"));
                    // Remote readers only recognise the exact string "1" here, which is the form
                    // this module writes.
                    heterochromia = zdo.GetString(HeterochromiaZdoKey, "0") == "1";
                    rightColor = heterochromia ? NormalizeEyeColor(zdo.GetString(RightEyeZdoKey, leftColor)) : leftColor;
                }

                return;
            }

            // Local fallback for anything not represented by a networked ZDO.
            leftColor = GetPlayerEyeColor(player);
            heterochromia = GetPlayerHeterochromia(player);
            rightColor = heterochromia ? GetPlayerRightEyeColor(player) : leftColor;
        }

        /// <summary>
        /// Copies all three eye values into the ZDO unconditionally, so a change made in the
        /// customization screen reaches other clients without waiting for GetDesiredEyeData. It
        /// does nothing unless the player's network view is valid and owned locally with a ZDO.
        /// </summary>
        private static void PublishOwnerEyeData(Player player)
        {
            if (player == null)
            {
                return;
            }

            VisEquipment vis = player.GetVisEquipment();
            if (vis == null || vis.m_nview == null || !vis.m_nview.IsValid() || !vis.m_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = vis.m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            string leftColor = GetPlayerEyeColor(player);
            bool heterochromia = GetPlayerHeterochromia(player);
            string rightColor = heterochromia ? GetPlayerRightEyeColor(player) : leftColor;
            zdo.Set(ZdoKey, leftColor);
            zdo.Set(RightEyeZdoKey, rightColor);
            zdo.Set(HeterochromiaZdoKey, heterochromia ? "1" : "0");
        }

        /// <summary>
        /// Maps a color name to the tint to apply. The default branch covers "Blue" and, through
        /// NormalizeEyeColor, any unknown name.
        /// </summary>
        internal static Color GetTargetColor(string colorName)
        {
            switch (NormalizeEyeColor(colorName))
            {
                case "Red":
                    return new Color(1f, 0.42f, 0.35f, 1f);
                case "Green":
                    return new Color(0.38f, 1f, 0.42f, 1f);
                case "Orange":
                    return new Color(1f, 0.62f, 0.28f, 1f);
                case "Yellow":
                    return new Color(1f, 1f, 0.35f, 1f);
                case "Pink":
                    return new Color(1f, 0.45f, 0.72f, 1f);
                case "Purple":
                    return new Color(0.72f, 0.42f, 1f, 1f);
                case "Black":
                    return new Color(0.035f, 0.035f, 0.035f, 1f);
                case "White":
                    return Color.white;
                default:
                    return new Color(0.44313726f, 0.7254902f, 1f, 1f);
            }
        }

        /// <summary>
        /// Removes only this module's patches and forgets the built UI. The preview zoom values
        /// remain in their static fields.
        /// </summary>
        public void Shutdown()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
                _harmony = null;
            }

            UiStates.Clear();
        }

        /// <summary>
        /// References to one customization screen's added controls. EnsureEyeUi checks them for
        /// destruction before reusing them.
        /// </summary>
        private sealed class EyeUiState
        {
            internal PlayerCustomizaton Customization;
            internal RectTransform Panel;
            internal TMP_Text Topic;
            internal TMP_Text Selected;
            internal Toggle Heterochromia;
            internal RectTransform RightPanel;
            internal TMP_Text RightSelected;
        }

        /// <summary>
        /// Carries the marker's pre-zoom pose from the UpdateCamera prefix to its postfix through
        /// Harmony's __state. Applied is false unless the prefix actually moved the marker.
        /// </summary>
        private struct PreviewCameraMarkerState
        {
            internal bool Applied;
            internal Transform Marker;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }
    }
}
