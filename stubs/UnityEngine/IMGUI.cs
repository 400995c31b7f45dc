// Stand-in for the engine (Unity): IMGUI. Controls are laid out top to bottom (rows with
// BeginHorizontal), take left clicks on MouseDown, and what a Repaint draws is recorded in
// Engine.Drawn so the host can print the screen.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public EventType rawType { get; internal set; }
        /// <summary>
        /// Always 0 here, so every press counts as the left button; Unity reports the button that
        /// was pressed, 1 for right and 2 for middle.
        /// </summary>
        public int button => 0;
        public Vector2 mousePosition { get; internal set; }
        public Vector2 delta { get; internal set; }
        public bool shift { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>About half the font size a character, plus the default padding.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * Size * 0.5f + 8f, Mathf.Ceil(Size * 1.3f) + 6f);
        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = Mathf.Max(1f, (float)Math.Floor((width - 8f) / (Size * 0.5f)));
            return Mathf.Ceil(content.text.Length / perLine) * Mathf.Ceil(Size * 1.3f) + 6f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        internal static Vector2 Origin;
        static Rect _window;
        static bool _draggingWindow;

        internal static void Reset() { color = Color.white; enabled = true; Origin = Vector2.zero; _draggingWindow = false; }

        static Event E => Event.current;
        static bool Repaint => E.type == EventType.Repaint;
        static void Record(string text, Rect r) => Engine.Drawn.Add((text, new Rect(r.position + Origin, r.size), color));

        public static void Label(Rect position, string text, GUIStyle style) { if (Repaint) Record(text, position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content.text, style);
        public static void DrawTexture(Rect position, Texture image) { if (Repaint) Record("", position); }

        /// <summary>A clickable control: drawn as its text, true on a left click inside it while GUI.enabled.</summary>
        internal static bool Control(Rect position, string shown)
        {
            if (Repaint) Record(enabled ? shown : shown + " (disabled)", position);
            // Fires on MouseDown here; Unity's GUI.Button and GUILayout.Button return true only
            // when the mouse is released over the control after being pressed on it.
            if (E.type != EventType.MouseDown || !enabled || !new Rect(position.position + Origin, position.size).Contains(E.mousePosition)) return false;
            E.Use();
            return true;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            _window = clientRect;
            if (Repaint) Record("[window " + text + "]", clientRect);
            Origin = clientRect.position;
            GUILayout.Begin(new Rect(8, 20, clientRect.width - 16, clientRect.height - 28));
            // The window function runs at once, inside this call, and the id is ignored. Unity
            // records the window and calls its function only after the rest of the OnGUI code,
            // drawing windows above the other controls.
            try { func(id); }
            finally { Origin = Vector2.zero; }
            return _window;
        }

        /// <summary>Drags the window being drawn while the mouse went down in <paramref name="position"/>.</summary>
        public static void DragWindow(Rect position)
        {
            if (E.type == EventType.MouseDown && new Rect(position.position + Origin, position.size).Contains(E.mousePosition)) { _draggingWindow = true; E.Use(); }
            else if (E.type == EventType.MouseDrag && _draggingWindow) { _window.position += E.delta; E.Use(); }
            else if (E.rawType == EventType.MouseUp) _draggingWindow = false;
        }
    }

    public sealed class GUILayoutOption
    {
        internal float? width, height;
    }

    public static class GUILayout
    {
        const float Spacing = 4f;
        static Rect _area;
        static float _y, _x, _rowHeight;
        static bool _horizontal;

        internal static void Begin(Rect area) { _area = area; _y = area.y; _horizontal = false; }

        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { height = height };

        public static void BeginHorizontal() { _horizontal = true; _x = _area.x; _rowHeight = 0; }
        public static void EndHorizontal() { _horizontal = false; _y += _rowHeight + Spacing; }
        public static void Space(float pixels) { if (_horizontal) _x += pixels; else _y += pixels; }
        /// <summary>
        /// Takes no room here; in Unity it takes the spare space of the row or column and pushes
        /// the later controls to its end.
        /// </summary>
        public static void FlexibleSpace() { }

        /// <summary>The next control's rect: its own size in a row, the full width in a column, unless the options say.</summary>
        static Rect Next(Vector2 size, GUILayoutOption[] options)
        {
            float w = options.Select(o => o.width).LastOrDefault(v => v != null) ?? (_horizontal ? size.x : _area.width);
            float h = options.Select(o => o.height).LastOrDefault(v => v != null) ?? size.y;
            if (!_horizontal) { var col = new Rect(_area.x, _y, w, h); _y += h + Spacing; return col; }
            var r = new Rect(_x, _y, w, h);
            _x += w + Spacing;
            _rowHeight = Mathf.Max(_rowHeight, h);
            return r;
        }

        static Vector2 SizeOf(string text, GUIStyle style) =>
            style.wordWrap ? new Vector2(_area.width, style.CalcHeight(new GUIContent(text), _area.width)) : style.CalcSize(new GUIContent(text));

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(Next(SizeOf(text, style), options), text, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Control(Next(style.CalcSize(new GUIContent(text)), options), "[" + text + "]");

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUI.Control(Next(GUI.skin.label.CalcSize(new GUIContent(text)) + new Vector2(20, 0), options), (value ? "[x]" : "[ ]") + text) ? !value : value;

        /// <summary>A click or a drag inside the bar sets the value from the mouse.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Rect r = Next(new Vector2(_area.xMax - _x, 18f), options);
            Rect abs = new Rect(r.position + GUI.Origin, r.size);
            Event e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && abs.Contains(e.mousePosition))
            {
                value = leftValue + Mathf.Clamp01((e.mousePosition.x - abs.x) / abs.width) * (rightValue - leftValue);
                e.Use();
            }
            if (e.type == EventType.Repaint) Engine.Drawn.Add(($"[slider {value:0.0}]", abs, GUI.color));
            return value;
        }
    }
}
