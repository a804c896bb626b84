/*
 * Adds an amount selector beside the inventory craft button and repeats the selected craft that
 * many times. Harmony patches on InventoryGui build the selector on Awake, refresh it on each
 * UpdateRecipe call and tear it down on OnDestroy. A craft press with an amount above one records
 * a queue context. Each DoCrafting call is wrapped in a CraftAttempt that the Inventory.AddItem
 * postfix marks as productive, and a productive attempt arms _startNextCraft so the next
 * UpdateRecipe clicks the craft button again. A change of player, recipe, station, variant, tab or
 * visibility clears the queue through StopQueue and resets the amount to one, as do a cancel, a
 * hide, an exception or a failed start.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EncounterQoL.Modules
{
    /// <summary>
    /// All state is static, so there is one selector and one queue at a time. The queue fields mean
    /// something only while _queueGui is non-null.
    /// </summary>
    internal static class CraftingMultiCraft
    {
        private const int MinimumAmount = 1;
        /// <summary>
        /// The upper bound matches the two-character limit on the amount input field.
        /// </summary>
        private const int MaximumAmount = 99;
        /// <summary>
        /// Minimum frames between scroll steps: with a delay of 2, a step at frame 100 blocks
        /// frames 101 and 102 and allows frame 103.
        /// </summary>
        private const int ScrollFrameDelay = 2;

        /// <summary>
        /// Selected count, kept within 1..99 by SetAmount and the text handlers. During a queue it
        /// is rewritten to the number of crafts still to start.
        /// </summary>
        private static int _amount = 1;
        /// <summary>
        /// Starts far in the past so the frame delay never blocks the first scroll.
        /// </summary>
        private static int _lastScrollFrame = -100;
        private static ManualLogSource _log;
        private static RectTransform _panel;
        private static RectTransform _craftButtonRect;
        /// <summary>
        /// Original layout of the craft button, captured before it is narrowed so
        /// DestroyAmountPanel can restore it.
        /// </summary>
        private static Vector2 _craftButtonAnchorMin;
        private static Vector2 _craftButtonAnchorMax;
        private static Vector2 _craftButtonOffsetMin;
        private static Vector2 _craftButtonOffsetMax;
        private static Button _increaseButton;
        private static Button _decreaseButton;
        private static TMP_InputField _amountInput;
        private static Button _encounterCancelButton;
        private static RectTransform _cancelButtonRect;
        /// <summary>
        /// Original layout of the game's cancel button, restored the same way on teardown.
        /// </summary>
        private static Vector2 _cancelButtonAnchorMin;
        private static Vector2 _cancelButtonAnchorMax;
        private static Vector2 _cancelButtonOffsetMin;
        private static Vector2 _cancelButtonOffsetMax;
        /// <summary>
        /// Snapshot taken when a multi-craft begins. QueueContextMatches compares the live GUI
        /// against it.
        /// </summary>
        private static InventoryGui _queueGui;
        private static Player _queuePlayer;
        private static Recipe _queueRecipe;
        private static CraftingStation _queueStation;
        private static int _queueVariant;
        /// <summary>
        /// Crafts still to be started after the one in progress; 0 means the current craft is the
        /// last.
        /// </summary>
        private static int _remainingToStart;
        /// <summary>
        /// Set after a queued craft produced its item and consumed by the next UpdateRecipePostfix,
        /// which starts the next craft.
        /// </summary>
        private static bool _startNextCraft;
        /// <summary>
        /// Innermost DoCrafting call in progress, read by the AddItem postfix. Nested calls are
        /// chained through CraftAttempt.Previous.
        /// </summary>
        private static CraftAttempt _activeAttempt;

        /// <summary>
        /// Resolves every hooked method before patching and returns false if any is missing, in
        /// which case nothing is patched. AddItem is looked up by its full ten-parameter signature
        /// to select one overload.
        /// </summary>
        internal static bool Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            var awake = AccessTools.Method(typeof(InventoryGui), "Awake");
            var onDestroy = AccessTools.Method(typeof(InventoryGui), "OnDestroy");
            var updateRecipe = AccessTools.Method(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) });
            var onCraftPressed = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
            var doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
            var onCraftCancel = AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed");
            var hide = AccessTools.Method(typeof(InventoryGui), "Hide");
            var setRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe", new[] { typeof(int), typeof(bool) });
            var addItem = AccessTools.Method(typeof(Inventory), "AddItem", new[]
            {
                typeof(string),
                typeof(int),
                typeof(int),
                typeof(int),
                typeof(long),
                typeof(string),
                typeof(Vector2i),
                typeof(bool),
                typeof(bool),
                typeof(bool)
            });

            if (awake == null || onDestroy == null || updateRecipe == null || onCraftPressed == null || doCrafting == null ||
                onCraftCancel == null || hide == null || setRecipe == null || addItem == null)
            {
                log.LogError("Crafting Multi-Craft could not locate all required Valheim methods.");
                return false;
            }

            harmony.Patch(awake, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(InventoryGuiAwakePostfix))));
            harmony.Patch(onDestroy, prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(InventoryGuiOnDestroyPrefix))));
            harmony.Patch(updateRecipe, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(UpdateRecipePostfix))));
            harmony.Patch(
                onCraftPressed,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(OnCraftPressedPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(OnCraftPressedPostfix))));
            // DoCrafting also gets a finalizer, so _activeAttempt is popped even when crafting
            // throws.
            harmony.Patch(
                doCrafting,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(DoCraftingPrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(DoCraftingPostfix))),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(DoCraftingFinalizer))));
            harmony.Patch(addItem, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(InventoryAddItemPostfix))));
            harmony.Patch(
                onCraftCancel,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(OnCraftCancelPressedPrefix))));
            harmony.Patch(hide, prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(InventoryGuiHidePrefix))));
            harmony.Patch(
                setRecipe,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(SetRecipePrefix))),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftingMultiCraft), nameof(SetRecipePostfix))));

            return true;
        }

        /// <summary>
        /// While the selector applies, returns the larger of the game's multiplier and the selected
        /// amount: vanilla 1 with amount 5 gives 5. Otherwise the game's value passes through
        /// unchanged.
        /// </summary>
        internal static int GetDisplayMultiplier(int vanillaMultiplier)
        {
            if (!CanSelectAmount(InventoryGui.instance))
            {
                return vanillaMultiplier;
            }

            return Mathf.Max(vanillaMultiplier, _amount);
        }

        /// <summary>
        /// A craft is in progress while the craft timer is non-negative.
        /// </summary>
        private static bool IsCrafting(InventoryGui gui)
        {
            return gui != null && gui.m_craftTimer >= 0f;
        }

        /// <summary>
        /// The selector applies only to the live InventoryGui with a local player. The inventory
        /// must be shown on the craft tab, with a recipe selected that has no ItemData, so upgrades
        /// of an existing item are excluded.
        /// </summary>
        private static bool CanSelectAmount(InventoryGui gui)
        {
            if (gui == null || gui != InventoryGui.instance || Player.m_localPlayer == null)
            {
                return false;
            }

            if (!InventoryGui.IsVisible() || !gui.InCraftTab())
            {
                return false;
            }

            if (gui.m_selectedRecipe.Recipe == null || gui.m_selectedRecipe.ItemData != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that the live state still matches the snapshot taken at queue start. Any mismatch
        /// means the next automatic craft would differ from the queued one, so callers stop the
        /// queue.
        /// </summary>
        private static bool QueueContextMatches()
        {
            if (_queueGui == null || _queuePlayer == null || _queueRecipe == null)
            {
                return false;
            }

            if (_queueGui != InventoryGui.instance || Player.m_localPlayer != _queuePlayer)
            {
                return false;
            }

            if (_queuePlayer.IsDead() || !InventoryGui.IsVisible())
            {
                return false;
            }

            if (!_queueGui.InCraftTab())
            {
                return false;
            }

            if (_queueGui.m_selectedRecipe.Recipe != _queueRecipe || _queueGui.m_selectedRecipe.ItemData != null)
            {
                return false;
            }

            if (_queuePlayer.GetCurrentCraftingStation() != _queueStation)
            {
                return false;
            }

            if (_queueGui.m_selectedVariant != _queueVariant)
            {
                return false;
            }

            // A running craft must be the queued recipe and variant, with no upgrade item.
            if (IsCrafting(_queueGui))
            {
                if (_queueGui.m_craftRecipe != _queueRecipe || _queueGui.m_craftUpgradeItem != null || _queueGui.m_craftVariant != _queueVariant)
                {
                    return false;
                }
            }

            return true;
        }

        private static void InventoryGuiAwakePostfix(InventoryGui __instance)
        {
            CreateAmountPanel(__instance);
        }

        /// <summary>
        /// Clears the queue before the panel, so no queue field keeps pointing at the GUI being
        /// destroyed.
        /// </summary>
        private static void InventoryGuiOnDestroyPrefix(InventoryGui __instance)
        {
            StopQueue(true);
            DestroyAmountPanel();
        }

        /// <summary>
        /// Hiding the inventory ends any multi-craft.
        /// </summary>
        private static void InventoryGuiHidePrefix()
        {
            StopQueue(true);
        }

        /// <summary>
        /// Narrows the craft button and fills the freed space with the amount panel and an extra
        /// cancel button. Returns early if the panel already exists, or if the craft button has no
        /// RectTransform or text to copy.
        /// </summary>
        private static void CreateAmountPanel(InventoryGui gui)
        {
            if (gui == null || gui.m_craftButton == null || _panel != null)
            {
                return;
            }

            _craftButtonRect = gui.m_craftButton.GetComponent<RectTransform>();
            if (_craftButtonRect == null)
            {
                _log.LogError("Crafting Multi-Craft could not find the Craft button RectTransform.");
                return;
            }

            var templateText = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
            if (templateText == null)
            {
                _log.LogError("Crafting Multi-Craft could not find the Craft button text template.");
                return;
            }

            _craftButtonAnchorMin = _craftButtonRect.anchorMin;
            _craftButtonAnchorMax = _craftButtonRect.anchorMax;
            _craftButtonOffsetMin = _craftButtonRect.offsetMin;
            _craftButtonOffsetMax = _craftButtonRect.offsetMax;

            // Positions are fractions of the craft button's anchor span. With anchors 0..1 the
            // button keeps 0..0.54, the panel takes 0.54..0.76 and the extra cancel button
            // 0.78..1.
            var panelStartX = Mathf.Lerp(_craftButtonAnchorMin.x, _craftButtonAnchorMax.x, 0.54f);
            var panelEndX = Mathf.Lerp(_craftButtonAnchorMin.x, _craftButtonAnchorMax.x, 0.76f);
            var panelClearCancelX = Mathf.Lerp(_craftButtonAnchorMin.x, _craftButtonAnchorMax.x, 0.78f);
            _craftButtonRect.anchorMax = new Vector2(panelStartX, _craftButtonAnchorMax.y);
            // The -2 offset here and the +2 on the panel leave a small gap between the button and
            // the panel.
            _craftButtonRect.offsetMax = new Vector2(-2f, _craftButtonOffsetMax.y);

            if (gui.m_craftCancelButton != null)
            {
                _cancelButtonRect = gui.m_craftCancelButton.GetComponent<RectTransform>();
                if (_cancelButtonRect != null)
                {
                    _cancelButtonAnchorMin = _cancelButtonRect.anchorMin;
                    _cancelButtonAnchorMax = _cancelButtonRect.anchorMax;
                    _cancelButtonOffsetMin = _cancelButtonRect.offsetMin;
                    _cancelButtonOffsetMax = _cancelButtonRect.offsetMax;

                    // The game's own cancel button is cut to the same 54% of its span.
                    var cancelEndX = Mathf.Lerp(_cancelButtonAnchorMin.x, _cancelButtonAnchorMax.x, 0.54f);
                    _cancelButtonRect.anchorMax = new Vector2(cancelEndX, _cancelButtonAnchorMax.y);
                    _cancelButtonRect.offsetMax = new Vector2(-2f, _cancelButtonOffsetMax.y);
                }
            }

            var panelObject = new GameObject("EncounterCraftAmountPanel", typeof(RectTransform));
            _panel = panelObject.GetComponent<RectTransform>();
            _panel.SetParent(_craftButtonRect.parent, false);
            _panel.anchorMin = new Vector2(panelStartX, _craftButtonAnchorMin.y);
            _panel.anchorMax = new Vector2(panelEndX, _craftButtonAnchorMax.y);
            _panel.offsetMin = new Vector2(2f, _craftButtonOffsetMin.y);
            _panel.offsetMax = new Vector2(-2f, _craftButtonOffsetMax.y);
            // The scroll handler reports when the pointer is over the panel, which
            // UpdateAmountPanel checks before reading the wheel.
            panelObject.AddComponent<CraftingAmountScrollHandler>();

            _amountInput = CreateAmountInput(gui.m_craftButton, templateText);
            _increaseButton = CreateAmountButton(gui.m_craftButton, "EncounterCraftAmountIncrease", "▲", true);
            _decreaseButton = CreateAmountButton(gui.m_craftButton, "EncounterCraftAmountDecrease", "▼", false);
            _encounterCancelButton = CreateEncounterCancelButton(gui.m_craftButton, panelClearCancelX);

            // Starts at 1 and applies visibility at once rather than waiting for the first
            // UpdateRecipe.
            SetAmount(1, true);
            UpdateAmountPanel(gui);
        }

        /// <summary>
        /// Builds a TMP input field from scratch, borrowing the craft button's background image and
        /// its text style.
        /// </summary>
        private static TMP_InputField CreateAmountInput(Button craftButton, TMP_Text templateText)
        {
            var inputObject = new GameObject(
                "EncounterCraftAmountInput",
                typeof(RectTransform),
                typeof(Image),
                typeof(TMP_InputField));
            var inputRect = inputObject.GetComponent<RectTransform>();
            inputRect.SetParent(_panel, false);
            inputRect.anchorMin = Vector2.zero;
            // The input fills the left 62% of the panel, and the arrow buttons take 64..100%.
            inputRect.anchorMax = new Vector2(0.62f, 1f);
            inputRect.offsetMin = Vector2.zero;
            inputRect.offsetMax = new Vector2(-2f, 0f);

            var background = inputObject.GetComponent<Image>();
            var craftButtonImage = craftButton.GetComponent<Image>();
            if (craftButtonImage != null)
            {
                background.sprite = craftButtonImage.sprite;
                background.type = craftButtonImage.type;
                background.color = craftButtonImage.color;
                background.material = craftButtonImage.material;
            }

            // The RectMask2D viewport clips the text to the field, inset by 3 units horizontally
            // and 2 vertically.
            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            textArea.SetParent(inputRect, false);
            textArea.anchorMin = Vector2.zero;
            textArea.anchorMax = Vector2.one;
            textArea.offsetMin = new Vector2(3f, 2f);
            textArea.offsetMax = new Vector2(-3f, -2f);

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(textArea, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var text = textObject.GetComponent<TextMeshProUGUI>();
            text.font = templateText.font;
            text.fontSharedMaterial = templateText.fontSharedMaterial;
            text.color = templateText.color;
            text.fontSize = templateText.fontSize;
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            // Falls back to the template's fixed size when it has no positive auto-size maximum.
            text.fontSizeMax = templateText.fontSizeMax > 0f ? templateText.fontSizeMax : templateText.fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;

            var input = inputObject.GetComponent<TMP_InputField>();
            input.targetGraphic = background;
            input.textViewport = textArea;
            input.textComponent = text;
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Two characters cap typed values at 99, in line with MaximumAmount.
            input.characterLimit = 2;
            input.richText = false;
            // Typing updates _amount live, and ending the edit normalises the text.
            input.onValueChanged.AddListener(OnAmountTextChanged);
            input.onEndEdit.AddListener(OnAmountEndEdit);
            // Set without notification, so creating the field does not fire OnAmountTextChanged.
            input.SetTextWithoutNotify("1");
            return input;
        }

        /// <summary>
        /// Clones the craft button for its look, then strips its behaviour. A fresh onClick drops
        /// the cloned listeners, event triggers are emptied and disabled, the gamepad component is
        /// switched off and the tooltip is blanked.
        /// </summary>
        private static Button CreateAmountButton(Button craftButton, string name, string label, bool increase)
        {
            var buttonObject = Object.Instantiate(craftButton.gameObject, _panel);
            buttonObject.name = name;
            var button = buttonObject.GetComponent<Button>();
            // Replacing the event rather than adding to it keeps the clone from also running the
            // craft button's own click listeners.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => ChangeAmount(increase ? 1 : -1));

            foreach (var eventTrigger in buttonObject.GetComponentsInChildren<EventTrigger>(true))
            {
                if (eventTrigger.triggers != null)
                {
                    eventTrigger.triggers.Clear();
                }

                eventTrigger.enabled = false;
            }

            var gamePad = buttonObject.GetComponent<UIGamePad>();
            if (gamePad != null)
            {
                gamePad.enabled = false;
            }

            var tooltip = buttonObject.GetComponent<UITooltip>();
            if (tooltip != null)
            {
                tooltip.m_text = string.Empty;
            }

            var rect = buttonObject.GetComponent<RectTransform>();
            // Increase takes the top half of the right 36% of the panel and decrease takes the
            // bottom half. The 1-unit offsets separate them.
            rect.anchorMin = new Vector2(0.64f, increase ? 0.5f : 0f);
            rect.anchorMax = new Vector2(1f, increase ? 1f : 0.5f);
            rect.offsetMin = new Vector2(0f, increase ? 1f : 0f);
            rect.offsetMax = new Vector2(0f, increase ? 0f : -1f);

            var text = buttonObject.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.SetText(label);
                text.enableAutoSizing = true;
            }

            return button;
        }

        /// <summary>
        /// Runs on each UpdateRecipe call and drives the queue. It refreshes the panel and drops a
        /// queue whose context no longer matches. Then it starts the next craft once the previous
        /// one has finished and the button is usable.
        /// </summary>
        private static void UpdateRecipePostfix(InventoryGui __instance)
        {
            UpdateAmountPanel(__instance);

            if (_queueGui != null && !QueueContextMatches())
            {
                StopQueue(true);
                return;
            }

            // There is nothing to start until DoCraftingPostfix has armed the flag for this GUI.
            if (!_startNextCraft || _queueGui != __instance)
            {
                return;
            }

            if (IsCrafting(__instance))
            {
                return;
            }

            // An inactive button is waited on rather than treated as failure. A non-interactable
            // button stops the queue below.
            if (__instance.m_craftButton == null || !__instance.m_craftButton.gameObject.activeInHierarchy)
            {
                return;
            }

            if (!QueueContextMatches() || !__instance.m_craftButton.interactable)
            {
                StopQueue(true);
                return;
            }

            // Clears the flag before clicking, so the click's own hooks see no pending start.
            _startNextCraft = false;

            if (_remainingToStart <= 0)
            {
                StopQueue(true);
                return;
            }

            // Example with amount 3: the press starts craft 1 with 2 remaining. After craft 1 this
            // drops to 1 and clicks, and after craft 2 it drops to 0 and clicks. Craft 3's postfix
            // then finds 0 remaining and stops.
            _remainingToStart--;
            // Going through onClick runs the game's normal press path. OnCraftPressedPostfix
            // ignores this press because _queueGui is already set.
            __instance.m_craftButton.onClick.Invoke();

            // If the click did not start a craft timer, the queue cannot continue.
            if (!IsCrafting(__instance))
            {
                StopQueue(true);
            }
        }

        /// <summary>
        /// Keeps the panel, the arrows and the extra cancel button in step with the GUI. It also
        /// applies mouse-wheel steps while the pointer is over the panel.
        /// </summary>
        private static void UpdateAmountPanel(InventoryGui gui)
        {
            if (_panel == null)
            {
                return;
            }

            var queueingThisGui = _queueGui == gui;
            var crafting = IsCrafting(gui);
            var normalVisible = CanSelectAmount(gui) && gui.m_craftButton != null;
            // While this GUI is queuing, the panel stays shown even if the craft button hides or a
            // craft runs, so the remaining count stays visible. Otherwise it hides during
            // crafting.
            var visible = normalVisible && (gui.m_craftButton.gameObject.activeInHierarchy || queueingThisGui) && (!crafting || queueingThisGui);

            if (_encounterCancelButton != null)
            {
                // The extra cancel button is shown exactly while a craft timer runs.
                _encounterCancelButton.gameObject.SetActive(crafting);
                _encounterCancelButton.interactable = crafting;
            }

            _panel.gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }

            // The amount is locked during any craft and during a queue.
            var editable = !queueingThisGui && !crafting;
            if (_amountInput != null)
            {
                _amountInput.interactable = editable;
            }

            // Wheel input is ignored while the field has focus and is limited to one step per
            // ScrollFrameDelay+1 frames. Positive scroll adds one and negative scroll subtracts
            // one.
            if (editable && CraftingAmountScrollHandler.Hovered && _amountInput != null && !_amountInput.isFocused
                && Time.frameCount - _lastScrollFrame > ScrollFrameDelay)
            {
                var scroll = ZInput.GetMouseScrollWheel();
                if (scroll != 0f)
                {
                    ChangeAmount(scroll > 0f ? 1 : -1);
                    _lastScrollFrame = Time.frameCount;
                }
            }

            if (_increaseButton != null)
            {
                _increaseButton.interactable = editable && _amount < MaximumAmount;
            }
            if (_decreaseButton != null)
            {
                _decreaseButton.interactable = editable && _amount > MinimumAmount;
            }
            // Text is not overwritten while the user is typing in the field.
            if (_amountInput != null && !_amountInput.isFocused && _amountInput.text != _amount.ToString())
            {
                _amountInput.SetTextWithoutNotify(_amount.ToString());
            }
        }

        /// <summary>
        /// Clones the craft button into a red Cancel button that runs from startX to the craft
        /// button's original right edge. It calls the game's cancel handler directly and starts
        /// hidden.
        /// </summary>
        private static Button CreateEncounterCancelButton(Button craftButton, float startX)
        {
            var buttonObject = Object.Instantiate(craftButton.gameObject, _craftButtonRect.parent);
            buttonObject.name = "EncounterCraftCancelButton";

            var button = buttonObject.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(RequestImmediateCancel);

            foreach (var eventTrigger in buttonObject.GetComponentsInChildren<EventTrigger>(true))
            {
                if (eventTrigger.triggers != null)
                {
                    eventTrigger.triggers.Clear();
                }

                eventTrigger.enabled = false;
            }

            var gamePad = buttonObject.GetComponent<UIGamePad>();
            if (gamePad != null)
            {
                gamePad.enabled = false;
            }

            var tooltip = buttonObject.GetComponent<UITooltip>();
            if (tooltip != null)
            {
                tooltip.m_text = "Cancel the current craft immediately.";
            }

            // Behaviours whose runtime type name is Localize are disabled on the clone; the match
            // is by name, not by type reference.
            foreach (var behaviour in buttonObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && behaviour.GetType().Name == "Localize")
                {
                    behaviour.enabled = false;
                }
            }

            var rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(startX, _craftButtonAnchorMin.y);
            // The right edge and top use the craft button's saved original anchors and offsets,
            // not the narrowed ones.
            rect.anchorMax = _craftButtonAnchorMax;
            rect.offsetMin = new Vector2(2f, _craftButtonOffsetMin.y);
            rect.offsetMax = _craftButtonOffsetMax;

            var image = buttonObject.GetComponent<Image>();
            if (image != null)
            {
                image.color = new Color(0.7f, 0.12f, 0.12f, 1f);
            }

            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.82f, 0.82f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f, 1f);
            button.colors = colors;

            var text = buttonObject.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.SetText("Cancel");
                text.enableAutoSizing = true;
            }

            // Stays hidden until UpdateAmountPanel sees a craft running.
            buttonObject.SetActive(false);
            return button;
        }

        /// <summary>
        /// Does nothing unless a craft timer is running.
        /// </summary>
        private static void RequestImmediateCancel()
        {
            var gui = InventoryGui.instance;
            if (gui == null || !IsCrafting(gui))
            {
                return;
            }

            gui.OnCraftCancelPressed();
        }

        private static void ChangeAmount(int direction)
        {
            SetAmount(_amount + direction, true);
        }

        /// <summary>
        /// Parses typed text and clamps it, so 0 becomes 1. Unparseable text, such as an empty
        /// field or a lone minus, leaves _amount unchanged, and the text itself is not rewritten
        /// here.
        /// </summary>
        private static void OnAmountTextChanged(string value)
        {
            if (!int.TryParse(value, out var amount))
            {
                return;
            }

            _amount = Mathf.Clamp(amount, MinimumAmount, MaximumAmount);
        }

        /// <summary>
        /// When editing ends, an unparseable value falls back to 1, and the clamped number is
        /// written back to the field.
        /// </summary>
        private static void OnAmountEndEdit(string value)
        {
            if (!int.TryParse(value, out var amount))
            {
                amount = MinimumAmount;
            }

            SetAmount(amount, true);
        }

        /// <summary>
        /// Every path that sets the amount clamps it here, and refreshText writes the result back
        /// without firing change events.
        /// </summary>
        private static void SetAmount(int amount, bool refreshText)
        {
            _amount = Mathf.Clamp(amount, MinimumAmount, MaximumAmount);

            if (refreshText && _amountInput != null)
            {
                _amountInput.SetTextWithoutNotify(_amount.ToString());
            }
        }

        /// <summary>
        /// Records whether a craft was already running before the press, so the postfix can tell a
        /// fresh start from a press made during crafting.
        /// </summary>
        private static void OnCraftPressedPrefix(InventoryGui __instance, out bool __state)
        {
            __state = IsCrafting(__instance);
        }

        /// <summary>
        /// Starts a queue only when this press began a new craft of the selected, non-upgrade
        /// recipe, with amount above one and m_multiCrafting false. The press itself is the first
        /// craft, so amount N leaves N-1 to start.
        /// </summary>
        private static void OnCraftPressedPostfix(InventoryGui __instance, bool __state)
        {
            if (_queueGui != null)
            {
                return;
            }

            if (__state || !IsCrafting(__instance) || __instance.m_multiCrafting || _amount <= 1 || !CanSelectAmount(__instance))
            {
                return;
            }

            if (__instance.m_craftUpgradeItem != null || __instance.m_craftRecipe != __instance.m_selectedRecipe.Recipe)
            {
                return;
            }

            _queueGui = __instance;
            _queuePlayer = Player.m_localPlayer;
            _queueRecipe = __instance.m_craftRecipe;
            _queueStation = _queuePlayer.GetCurrentCraftingStation();
            _queueVariant = __instance.m_craftVariant;
            _remainingToStart = _amount - 1;
            _startNextCraft = false;
            _log.LogDebug($"Multi-Craft started for {_amount} craft(s).");
        }

        /// <summary>
        /// Pushes a CraftAttempt for this DoCrafting call onto the chain, so
        /// InventoryAddItemPostfix can tie added items to the craft. The upgrade item's equip state
        /// and grid slot are captured before crafting runs. Owned marks attempts that belong to a
        /// queue whose context still matches.
        /// </summary>
        private static void DoCraftingPrefix(InventoryGui __instance, Player player, out CraftAttempt __state)
        {
            __state = new CraftAttempt
            {
                Previous = _activeAttempt,
                Gui = __instance,
                Player = player,
                Recipe = __instance.m_craftRecipe,
                UpgradeWasEquipped = __instance.m_craftUpgradeItem != null && player != null
                    && player.IsItemEquiped(__instance.m_craftUpgradeItem),
                UpgradePosition = __instance.m_craftUpgradeItem != null
                    ? __instance.m_craftUpgradeItem.m_gridPos
                    : new Vector2i(-1, -1),
                UpgradeItem = __instance.m_craftUpgradeItem,
                Owned = _queueGui == __instance && QueueContextMatches()
            };
            _activeAttempt = __state;
        }

        /// <summary>
        /// After a queued craft, stops if no item was added or the context changed. Otherwise it
        /// shows the remaining count and arms the next start, or finishes when none remain. Amount
        /// 5 shows 4 after the first craft.
        /// </summary>
        private static void DoCraftingPostfix(CraftAttempt __state)
        {
            if (__state == null || !__state.Owned || _queueGui != __state.Gui)
            {
                return;
            }

            if (!__state.ProducedItem || !QueueContextMatches())
            {
                StopQueue(true);
                return;
            }

            SetAmount(Mathf.Max(MinimumAmount, _remainingToStart), true);

            if (_remainingToStart > 0)
            {
                _startNextCraft = true;
            }
            else
            {
                StopQueue(true);
            }
        }

        /// <summary>
        /// Pops this attempt even when DoCrafting throws, restoring the outer attempt for nested
        /// calls. An exception also stops the queue and is rethrown unchanged by returning it.
        /// </summary>
        private static Exception DoCraftingFinalizer(CraftAttempt __state, Exception __exception)
        {
            if (__state != null)
            {
                _activeAttempt = __state.Previous;
            }

            if (__exception != null)
            {
                StopQueue(true);
            }

            return __exception;
        }

        /// <summary>
        /// Matches an added item to the active craft by target inventory and recipe prefab name. An
        /// item landing on the upgraded item's grid slot is treated as the upgrade result: link
        /// data is carried over, and an item that was equipped is equipped again.
        /// </summary>
        private static void InventoryAddItemPostfix(Inventory __instance, string name, ItemDrop.ItemData __result)
        {
            var attempt = _activeAttempt;
            if (attempt == null || attempt.Player == null || attempt.Recipe == null
                || attempt.Recipe.m_item == null || __result == null)
            {
                return;
            }

            if (__instance != attempt.Player.GetInventory() || name != attempt.Recipe.m_item.gameObject.name)
            {
                return;
            }

            if (attempt.UpgradeItem != null && __result.m_gridPos.x == attempt.UpgradePosition.x
                && __result.m_gridPos.y == attempt.UpgradePosition.y)
            {
                ItemLinkingModule.PreserveUpgradeLinkData(attempt.UpgradeItem, __result);
            }

            if (attempt.UpgradeWasEquipped && __result.m_gridPos.x == attempt.UpgradePosition.x
                && __result.m_gridPos.y == attempt.UpgradePosition.y && !attempt.Player.IsItemEquiped(__result))
            {
                if (attempt.Player.EquipItem(__result, false))
                {
                    _log.LogDebug($"Restored equipped state after upgrading {__result.m_shared.m_name}.");
                }
                else
                {
                    _log.LogWarning($"Could not restore equipped state after upgrading {__result.m_shared.m_name}.");
                }
            }

            // Only queued attempts need the produced flag; the upgrade handling above applies to
            // every matching craft.
            if (!attempt.Owned)
            {
                return;
            }

            attempt.ProducedItem = true;
        }

        /// <summary>
        /// A cancel on the queuing GUI ends the queue, and any cancel hides the extra cancel
        /// button.
        /// </summary>
        private static void OnCraftCancelPressedPrefix(InventoryGui __instance)
        {
            if (_queueGui == __instance)
            {
                StopQueue(true);
            }

            if (_encounterCancelButton != null)
            {
                _encounterCancelButton.gameObject.SetActive(false);
            }

            _log.LogDebug("Craft cancelled immediately.");
        }

        /// <summary>
        /// Snapshots the selected recipe and item before SetRecipe runs.
        /// </summary>
        private static void SetRecipePrefix(InventoryGui __instance, out SelectionState __state)
        {
            __state = new SelectionState
            {
                Recipe = __instance.m_selectedRecipe.Recipe,
                Item = __instance.m_selectedRecipe.ItemData
            };
        }

        /// <summary>
        /// Stops the queue only when the selected recipe or item actually changed, so reselecting
        /// the same entry keeps it running.
        /// </summary>
        private static void SetRecipePostfix(InventoryGui __instance, SelectionState __state)
        {
            if (__state.Recipe == __instance.m_selectedRecipe.Recipe && __state.Item == __instance.m_selectedRecipe.ItemData)
            {
                return;
            }

            StopQueue(true);
        }

        /// <summary>
        /// Clears every queue field and hides the extra cancel button. With resetAmount the
        /// selector returns to 1.
        /// </summary>
        private static void StopQueue(bool resetAmount)
        {
            _queueGui = null;
            _queuePlayer = null;
            _queueRecipe = null;
            _queueStation = null;
            _queueVariant = 0;
            _remainingToStart = 0;
            _startNextCraft = false;

            if (_encounterCancelButton != null)
            {
                _encounterCancelButton.gameObject.SetActive(false);
            }

            if (resetAmount)
            {
                SetAmount(MinimumAmount, true);
            }
        }

        /// <summary>
        /// Restores both buttons to their saved layout, destroys the created objects and forgets
        /// all UI references. Because _panel is null afterwards, CreateAmountPanel can build again
        /// on the next Awake.
        /// </summary>
        private static void DestroyAmountPanel()
        {
            if (_craftButtonRect != null)
            {
                _craftButtonRect.anchorMin = _craftButtonAnchorMin;
                _craftButtonRect.anchorMax = _craftButtonAnchorMax;
                _craftButtonRect.offsetMin = _craftButtonOffsetMin;
                _craftButtonRect.offsetMax = _craftButtonOffsetMax;
            }

            if (_cancelButtonRect != null)
            {
                _cancelButtonRect.anchorMin = _cancelButtonAnchorMin;
                _cancelButtonRect.anchorMax = _cancelButtonAnchorMax;
                _cancelButtonRect.offsetMin = _cancelButtonOffsetMin;
                _cancelButtonRect.offsetMax = _cancelButtonOffsetMax;
            }

            if (_encounterCancelButton != null)
            {
                Object.Destroy(_encounterCancelButton.gameObject);
            }

            if (_panel != null)
            {
                Object.Destroy(_panel.gameObject);
            }

            _panel = null;
            _craftButtonRect = null;
            _cancelButtonRect = null;
            _increaseButton = null;
            _decreaseButton = null;
            _amountInput = null;
            _encounterCancelButton = null;
            CraftingAmountScrollHandler.Reset();
        }

        /// <summary>
        /// Full teardown: stops the queue, removes the UI and drops the attempt chain and the
        /// logger.
        /// </summary>
        internal static void Shutdown()
        {
            StopQueue(true);
            DestroyAmountPanel();
            _activeAttempt = null;
            _log = null;
        }

        /// <summary>
        /// Context of one DoCrafting call. Previous links to the enclosing call so nested calls
        /// unwind in order.
        /// </summary>
        private sealed class CraftAttempt
        {
            internal CraftAttempt Previous;
            internal InventoryGui Gui;
            internal Player Player;
            internal Recipe Recipe;
            internal bool Owned;
            internal bool ProducedItem;
            internal bool UpgradeWasEquipped;
            /// <summary>
            /// Grid slot of the upgraded item, or (-1,-1) when the craft is not an upgrade.
            /// </summary>
            internal Vector2i UpgradePosition;
            internal ItemDrop.ItemData UpgradeItem;
        }

        /// <summary>
        /// Selection captured by SetRecipePrefix and compared in SetRecipePostfix.
        /// </summary>
        private struct SelectionState
        {
            internal Recipe Recipe;
            internal ItemDrop.ItemData Item;
        }
    }
}
