// Stand-in for the engine's canvas-side types (not the real engine code): Canvas, CanvasRenderer, CanvasGroup and the legacy font types, holding the values src sets and reads.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    /// <summary>A MonoBehaviour here (a Behaviour in the engine) so that the engine loop runs its Awake.</summary>
    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;

        /// <summary>A canvas that is not inside another rect spans the screen: its rect covers
        /// (0, 0)-(Screen.width, Screen.height) in world space, which is screen space here.</summary>
        private void Awake()
        {
            RectTransform rect = transform as RectTransform;
            if (rect == null || transform.parent is RectTransform) return;
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.anchoredPosition = Vector2.Scale(rect.sizeDelta, rect.pivot);
        }
    }

    public class CanvasRenderer : Component
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Font : Object
    {
    }
}
