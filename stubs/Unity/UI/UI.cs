// Stand-in for the engine's UI components (not the real engine code): graphics, selectables, scroll and layout components hold what src sets; Button and Toggle run their events when the host clicks them.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360
        }

        private Sprite _overrideSprite;

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public FillMethod fillMethod;
        public int fillOrigin;
        public float fillAmount = 1f;

        /// <summary>The sprite shown: the override when one is set, else <see cref="sprite"/>.</summary>
        public Sprite overrideSprite
        {
            get { return _overrideSprite != null ? _overrideSprite : sprite; }
            set { _overrideSprite = value; }
        }
    }

    public class Text : MaskableGraphic
    {
        public string text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
    }

    public struct SpriteState
    {
    }

    public struct Navigation
    {
    }

    [System.Serializable]
    public class AnimationTriggers
    {
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = Color.white,
            pressedColor = Color.white,
            selectedColor = Color.white
        };
        public SpriteState spriteState;
        public AnimationTriggers animationTriggers = new AnimationTriggers();
        public Navigation navigation;
        public Graphic targetGraphic;

        /// <summary>Whether a pointer click reaches it: interactable, enabled and its object active.</summary>
        protected bool Clickable()
        {
            return interactable && enabled && gameObject.activeInHierarchy;
        }
    }

    public class Button : Selectable
    {
        [System.Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A pointer click (the host calls it as the player would): runs onClick when the
        /// button is active and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // The event data is ignored, so the tests can pass null. Unity's Button reads
            // eventData.button and returns unless it is the left button, so a null event would
            // throw there.
            if (Clickable())
            {
                onClick.Invoke();
            }
        }
    }

    public class ToggleGroup : UIBehaviour
    {
    }

    public class Toggle : Selectable
    {
        public enum ToggleTransition
        {
            None,
            Fade
        }

        [System.Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public Graphic graphic;
        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        public ToggleGroup group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>Setting a different value runs onValueChanged.</summary>
        public bool isOn
        {
            get { return _isOn; }
            set
            {
                // The group field is never consulted. In Unity, turning a grouped toggle on
                // switches the group's other toggles off, and a group that disallows switching off
                // keeps one toggle on.
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
        }

        /// <summary>A pointer click (the host calls it as the player would): flips isOn when active
        /// and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // As with Button, eventData is ignored here. Unity's Toggle returns early for any
            // non-left button and so needs a real event.
            if (Clickable())
            {
                isOn = !isOn;
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        public Direction direction;
        public RectTransform handleRect;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public bool horizontal = true;
        public bool vertical = true;
        public float scrollSensitivity = 1f;
        public MovementType movementType = MovementType.Elastic;
        public RectTransform viewport;
        public RectTransform content;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredHeight = -1f;
    }

    public class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode verticalFit;
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }
}
