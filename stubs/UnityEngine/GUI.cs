// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine IMGUI): Event, GUI, GUILayout, GUIUtility,
// GUIStyle, GUIContent and textures. OnGUI gets a Layout pass, then each input event, then a Repaint pass;
// everything drawn on the last Repaint is kept in GUI.LastRepaint with its screen rect, text and state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Layout, Used, ExecuteCommand }

    public sealed class Event
    {
        public static Event current;
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        /// <summary>For ExecuteCommand: the caption of the button to press.</summary>
        public string commandName;
        public void Use() => type = EventType.Used;
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        /// <summary>
        /// The format and mipChain arguments are ignored, and pixels live only in this array; Apply
        /// uploads nothing, unlike Unity, which copies them to the GPU.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
        }

        internal float LineHeight => (fontSize > 0 ? fontSize : 13) + 7f;

        /// <summary>Lines of text (wrapped at about 0.55 em a character when wordWrap is on) times the line height.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int lines = 0;
            float charWidth = (fontSize > 0 ? fontSize : 13) * 0.55f;
            foreach (string paragraph in (content?.text ?? string.Empty).Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(paragraph.Length * charWidth / Math.Max(1f, width - 8f))) : 1;
            return lines * LineHeight + 4f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label = new GUIStyle { alignment = TextAnchor.UpperLeft, wordWrap = true };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>One thing drawn on the last Repaint pass.</summary>
        public sealed class Drawn
        {
            public string Kind;
            public Rect Rect;
            public string Text;
            public bool Enabled;
            public Color Color;
        }

        public static Color color = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        public static List<Drawn> LastRepaint { get; private set; } = new List<Drawn>();

        private static List<Drawn> _recording;
        internal static Vector2 offset;
        private static Rect _clip;
        private static readonly Stack<(Vector2 Offset, Rect Clip)> Scopes = new Stack<(Vector2, Rect)>();
        private static Rect _window;
        private static int _dragControl;
        private static Vector2 _dragLast;
        internal static int nextControlId;

        internal static void RunFrame(List<Behaviour> behaviours, params Event[] events)
        {
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            passes.AddRange(events);
            passes.Add(new Event { type = EventType.Repaint });
            foreach (Event pass in passes)
            {
                Vector2 screenMouse = pass.mousePosition;
                _recording = pass.type == EventType.Repaint ? new List<Drawn>() : null;
                GUILayout.StartPass();
                nextControlId = 1000;
                Event.current = pass;
                foreach (Behaviour behaviour in behaviours)
                {
                    if (!behaviour.isActiveAndEnabled) continue;
                    color = Color.white;
                    enabled = true;
                    matrix = Matrix4x4.identity;
                    offset = Vector2.zero;
                    _clip = new Rect(0f, 0f, Screen.width, Screen.height);
                    Scopes.Clear();
                    pass.mousePosition = screenMouse;
                    Engine.Send(behaviour, "OnGUI");
                }
                pass.mousePosition = screenMouse;
                if (_recording != null) LastRepaint = _recording;
            }
            _recording = null;
        }

        internal static Rect ToScreen(Rect rect)
        {
            Vector2 a = rect.position + offset;
            if (matrix.isIdentity) return new Rect(a.x, a.y, rect.width, rect.height);
            var corners = new[] { a, a + new Vector2(rect.width, 0f), a + new Vector2(0f, rect.height), a + new Vector2(rect.width, rect.height) }
                .Select(p => (Vector2)matrix.MultiplyPoint(p)).ToArray();
            float minX = corners.Min(p => p.x), minY = corners.Min(p => p.y);
            return new Rect(minX, minY, corners.Max(p => p.x) - minX, corners.Max(p => p.y) - minY);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }

        private static bool MouseVisible => _clip.Contains(Event.current.mousePosition + offset);

        private static void Record(string kind, Rect rect, string text)
        {
            if (_recording == null) return;
            Rect screen = ToScreen(rect);
            if (Intersect(screen, _clip).width <= 0f && screen.width > 0f) return;
            _recording.Add(new Drawn { Kind = kind, Rect = screen, Text = text ?? string.Empty, Enabled = enabled, Color = color });
        }

        internal static void PushScope(Rect rect, Vector2 scroll)
        {
            Scopes.Push((offset, _clip));
            _clip = Intersect(_clip, ToScreen(rect));
            offset += rect.position - scroll;
            Event.current.mousePosition -= rect.position - scroll;
        }

        internal static void PopScope()
        {
            (Vector2 previous, Rect clip) = Scopes.Pop();
            Event.current.mousePosition += offset - previous;
            offset = previous;
            _clip = clip;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("Window", clientRect, text);
            Rect previous = _window;
            _window = clientRect;
            PushScope(clientRect, Vector2.zero);
            // The window function runs at once, inside the caller's OnGUI; Unity instead queues
            // windows and calls their functions after the other controls, drawing them on top.
            func(id);
            PopScope();
            Rect result = _window;
            _window = previous;
            return result;
        }

        /// <summary>A press inside rect (window-local) drags the window until the release.</summary>
        public static void DragWindow(Rect rect)
        {
            Event e = Event.current;
            Vector2 screenMouse = e.mousePosition + offset;
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition) && MouseVisible)
            {
                _dragControl = GUIUtility.GetControlID(FocusType.Passive);
                GUIUtility.hotControl = _dragControl;
                _dragLast = screenMouse;
                e.Use();
            }
            else if (_dragControl != 0 && GUIUtility.hotControl == _dragControl && (e.type == EventType.MouseDrag || e.type == EventType.MouseUp))
            {
                _window.position += screenMouse - _dragLast;
                _dragLast = screenMouse;
                if (e.type == EventType.MouseUp) { GUIUtility.hotControl = 0; _dragControl = 0; }
                e.Use();
            }
        }

        public static void BeginGroup(Rect position) => PushScope(position, Vector2.zero);
        public static void EndGroup() => PopScope();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // No scrollbars are drawn and viewRect is ignored, so the scroll position comes back
            // unchanged, while Unity clamps it to the content and changes it on scrollbar drags
            // and wheel input.
            PushScope(position, scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => PopScope();

        public static void Label(Rect position, string text) => Record("Label", position, text);
        /// <summary>
        /// The style is ignored here and by the other style-taking overloads, BeginHorizontal
        /// included, while Unity draws and sizes with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Box(Rect position, GUIContent content) => Record("Box", position, content?.text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, null);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True for a left click released inside the rect, or for a press of this caption.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            string caption = content?.text ?? string.Empty;
            Record("Button", position, caption);
            Event e = Event.current;
            if (!enabled) return false;
            switch (e.type)
            {
                // A command event naming this caption presses the button here; in Unity, commands
                // press no buttons.
                case EventType.ExecuteCommand when Caption(caption) == Caption(e.commandName):
                    e.Use();
                    return true;
                case EventType.MouseDown when e.button == 0 && position.Contains(e.mousePosition) && MouseVisible:
                    GUIUtility.hotControl = id;
                    e.Use();
                    break;
                case EventType.MouseUp when GUIUtility.hotControl == id:
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return position.Contains(e.mousePosition) && MouseVisible;
                case EventType.MouseDrag when GUIUtility.hotControl == id:
                    e.Use();
                    break;
            }
            return false;
        }

        /// <summary>A caption as typed on one line: line breaks become spaces.</summary>
        public static string Caption(string text) => (text ?? string.Empty).Replace('\n', ' ').Trim();
    }

    public static class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl;
        /// <summary>
        /// The focus type and hint are ignored, and IDs simply count up from 1000 on each pass, so
        /// a control keeps its ID only while the same controls are made in the same order.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUI.nextControlId++;
        public static int GetControlID(int hint, FocusType focus) => GUI.nextControlId++;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = (Vector2)GUI.matrix.MultiplyPoint(pivotPoint + GUI.offset);
            float r = angle * Mathf.Deg2Rad, s = Mathf.Sin(r), c = Mathf.Cos(r);
            var rotation = new Matrix4x4 { m00 = c, m01 = -s, m10 = s, m11 = c, m03 = pivot.x - c * pivot.x + s * pivot.y, m13 = pivot.y - s * pivot.x - c * pivot.y };
            GUI.matrix = rotation * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>
    /// Lays controls down their area, a horizontal group side by side. A horizontal group shares its
    /// width among its flexible children as counted on the previous pass (the Layout pass comes first).
    /// </summary>
    public static class GUILayout
    {
        private sealed class Group
        {
            internal Rect rect;
            internal bool horizontal;
            internal float cursor, height;
            internal int ordinal, flexible;
            internal float fixedWidth;
            internal int children;
        }

        private const float Spacing = 4f;
        private static readonly Stack<Group> Groups = new Stack<Group>();
        private static readonly Dictionary<int, (int Flexible, float FixedWidth, int Children, float Height)> Measured = new Dictionary<int, (int, float, int, float)>();
        private static int _ordinal;

        internal static void StartPass() { Groups.Clear(); _ordinal = 0; }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        /// <summary>
        /// Expand-width options are recorded, but Next never reads them, so a control's width comes
        /// only from Width or its group; Unity honours them.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1f : 0f);

        private static float? Option(GUILayoutOption[] options, string kind) => options?.LastOrDefault(o => o.kind == kind)?.value;

        /// <summary>The next rect in the current group; width null takes the group's width or a flexible share.</summary>
        private static Rect Next(float? width, float height, bool expandHeight)
        {
            Group group = Groups.Peek();
            group.children++;
            if (!group.horizontal)
            {
                var rect = new Rect(group.rect.x, group.rect.y + group.cursor, width ?? group.rect.width, height);
                group.cursor += height + Spacing;
                return rect;
            }
            Measured.TryGetValue(group.ordinal, out var measured);
            float share = (group.rect.width - measured.FixedWidth - Spacing * Math.Max(0, measured.Children - 1)) / Math.Max(1, measured.Flexible);
            if (width.HasValue) group.fixedWidth += width.Value; else group.flexible++;
            float w = width ?? Math.Max(0f, share);
            float h = expandHeight ? Math.Max(height, measured.Height) : height;
            var placed = new Rect(group.rect.x + group.cursor, group.rect.y, w, h);
            group.cursor += w + Spacing;
            if (!expandHeight) group.height = Math.Max(group.height, height);
            return placed;
        }

        private static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            Rect rect = Next(Option(options, "width"), 0f, false);
            Groups.Push(new Group { rect = rect, horizontal = horizontal, ordinal = _ordinal++ });
        }

        private static void End()
        {
            Group group = Groups.Pop();
            float height = group.horizontal ? group.height : Math.Max(0f, group.cursor - Spacing);
            Measured[group.ordinal] = (group.flexible, group.fixedWidth, group.children, height);
            Group parent = Groups.Peek();
            if (parent.horizontal) parent.height = Math.Max(parent.height, height);
            else parent.cursor += height;
        }

        public static void BeginArea(Rect screenRect)
        {
            GUI.BeginGroup(screenRect);
            Groups.Push(new Group { rect = new Rect(0f, 0f, screenRect.width, screenRect.height), ordinal = _ordinal++ });
        }

        public static void EndArea()
        {
            Groups.Pop();
            GUI.EndGroup();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End();

        public static void Space(float pixels)
        {
            Group group = Groups.Peek();
            group.cursor += pixels;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Group group = Groups.Peek();
            float width = Option(options, "width") ?? group.rect.width;
            float height = Option(options, "height") ?? GUI.skin.label.CalcHeight(new GUIContent(text), width);
            GUI.Label(Next(Option(options, "width"), height, false), text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            // Unity sizes a layout button from its style and font; here each line of caption takes
            // 20 pixels, plus 2.
            float height = Option(options, "height") ?? (text.Count(c => c == '\n') + 1) * 20f + 2f;
            return GUI.Button(Next(Option(options, "width"), height, Option(options, "expandHeight") == 1f), text);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Group parent = Groups.Peek();
            float height = Option(options, "expandHeight") == 1f ? Math.Max(0f, parent.rect.height - parent.cursor) : Option(options, "height") ?? 200f;
            Rect view = Next(null, height, false);
            GUI.BeginScrollView(view, scrollPosition, view);
            Groups.Push(new Group { rect = new Rect(0f, 0f, view.width - 16f, height), ordinal = _ordinal++ });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Groups.Pop();
            GUI.EndScrollView();
        }
    }
}
