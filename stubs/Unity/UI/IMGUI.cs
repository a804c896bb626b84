// Stand-in for the engine's immediate-mode GUI (not the real engine code): draws nothing, records what each OnGUI draws so a host can read the screen, and plays back the host's queued clicks, typing and key events.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseMove,
        MouseDrag,
        KeyDown,
        KeyUp,
        ScrollWheel,
        Repaint,
        Layout,
        Used
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class Event
    {
        private static readonly Queue<Event> Queued = new Queue<Event>();

        public EventType type;
        public KeyCode keyCode;
        public bool control;
        public bool shift;
        public bool alt;
        public bool command;

        /// <summary>The event the current OnGUI pass handles; null before the first frame.</summary>
        public static Event current { get; private set; }

        public void Use()
        {
            type = EventType.Used;
        }

        /// <summary>Host side: queues a key event; each frame's OnGUI pass handles one queued event (else a Repaint).</summary>
        public static void QueueKey(KeyCode keyCode, EventType type = EventType.KeyDown)
        {
            Queued.Enqueue(new Event { type = type, keyCode = keyCode });
        }

        internal static void NextFrame()
        {
            current = Queued.Count > 0 ? Queued.Dequeue() : new Event { type = EventType.Repaint };
        }
    }

    [System.Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();
        public FontStyle fontStyle;
        public int fontSize;
        public bool wordWrap;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle();
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent();

        public string text = string.Empty;
    }

    public sealed class GUILayoutOption
    {
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>One thing an OnGUI pass drew this frame.</summary>
        public sealed class Element
        {
            /// <summary>"window", "label", "box", "button", "toggle" or "textfield".</summary>
            public string Kind;
            /// <summary>Window title, label/box/button/toggle text, or the text a field shows.</summary>
            public string Text;
            /// <summary>For a control: the last label drawn before it in the same window (null if none).</summary>
            public string Label;
            /// <summary>Title of the window it sits in (null outside windows).</summary>
            public string Window;
            /// <summary>The name given by SetNextControlName (null if none).</summary>
            public string ControlName;
            /// <summary>GUI.enabled when it was drawn; a disabled control takes no click or typing.</summary>
            public bool Enabled;
            /// <summary>A toggle's value as drawn.</summary>
            public bool On;

            public override string ToString()
            {
                return Kind + " '" + Text + "'" + (Label != null ? " (after '" + Label + "')" : "") + (Enabled ? "" : " [disabled]");
            }
        }

        private sealed class Action
        {
            public string Text;
            public string Label;
            public string Typed;
        }

        /// <summary>What the OnGUI passes of the current (after RunFrames: the last) frame drew, in order.</summary>
        public static readonly List<Element> Drawn = new List<Element>();

        private static readonly List<Action> Pending = new List<Action>();
        private static readonly List<Action> Active = new List<Action>();
        private static GUISkin _skin;
        private static string _window;
        private static string _lastLabel;
        private static string _nextControlName;
        private static string _focusedControl = string.Empty;

        public static bool enabled = true;

        public static GUISkin skin
        {
            get { return _skin ?? (_skin = new GUISkin()); }
        }

        /// <summary>Engine side: called once per frame before the OnGUI calls. Clears the record, hands
        /// the host's queued clicks/typing to this frame (ones not matched by the end of it are dropped)
        /// and sets Event.current.</summary>
        public static void BeginFrameRecording()
        {
            Drawn.Clear();
            Active.Clear();
            Active.AddRange(Pending);
            Pending.Clear();
            _window = null;
            _lastLabel = null;
            _nextControlName = null;
            enabled = true;
            Event.NextFrame();
        }

        /// <summary>Host side: clicks, on the next frame, the first enabled button or toggle showing
        /// <paramref name="text"/> (and drawn after the label <paramref name="label"/>, when given).</summary>
        public static void Click(string text, string label = null)
        {
            Pending.Add(new Action { Text = text, Label = label });
        }

        /// <summary>Host side: on the next frame, the first enabled text field drawn after the label
        /// <paramref name="label"/> (or named so by SetNextControlName) takes keyboard focus and returns
        /// <paramref name="text"/>.</summary>
        public static void Type(string label, string text)
        {
            Pending.Add(new Action { Label = label, Typed = text });
        }

        internal static Element Record(string kind, string text)
        {
            var element = new Element
            {
                Kind = kind,
                Text = text,
                Label = kind == "label" || kind == "window" ? null : _lastLabel,
                Window = _window,
                ControlName = _nextControlName,
                Enabled = enabled
            };
            _nextControlName = null;
            if (kind == "label")
            {
                _lastLabel = text;
            }
            Drawn.Add(element);
            return element;
        }

        /// <summary>True when a queued click matches this button/toggle; the click is used up and
        /// keyboard focus leaves any text field, as a mouse click does.</summary>
        internal static bool TakeClick(Element element)
        {
            if (!element.Enabled) return false;
            Action match = Active.Find(a => a.Typed == null && a.Text == element.Text && (a.Label == null || a.Label == element.Label));
            if (match == null) return false;
            Active.Remove(match);
            _focusedControl = string.Empty;
            return true;
        }

        internal static string TakeTyping(Element element, string text)
        {
            if (!element.Enabled) return text;
            Action match = Active.Find(a => a.Typed != null && (a.Label == element.Label || (element.ControlName != null && a.Label == element.ControlName)));
            if (match == null) return text;
            Active.Remove(match);
            _focusedControl = element.ControlName ?? string.Empty;
            element.Text = match.Typed;
            return match.Typed;
        }

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("window", text);
            string outer = _window;
            string outerLabel = _lastLabel;
            _window = text;
            _lastLabel = null;
            try
            {
                func(id);
            }
            finally
            {
                _window = outer;
                _lastLabel = outerLabel;
            }
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
        }

        public static void Box(Rect position, string text)
        {
            Record("box", text);
        }

        public static void Box(Rect position, GUIContent content)
        {
            Record("box", content.text);
        }

        public static bool Button(Rect position, string text)
        {
            return TakeClick(Record("button", text));
        }

        public static void SetNextControlName(string name)
        {
            _nextControlName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            return _focusedControl;
        }

        public static void FocusControl(string name)
        {
            _focusedControl = name ?? string.Empty;
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Record("label", text);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record("label", text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TakeClick(GUI.Record("button", text));
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Element element = GUI.Record("toggle", text);
            element.On = value;
            return GUI.TakeClick(element) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUI.TakeTyping(GUI.Record("textfield", text), text);
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style)
        {
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }
}
