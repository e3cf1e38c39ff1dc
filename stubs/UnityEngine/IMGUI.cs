// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, styles, Event). Nothing is drawn: every
// control is recorded with an approximate rect so a frame prints as text, and queued clicks, slider values and
// typed text from Engine act on the next frame's pass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Imitates immediate-mode GUI without drawing: each control call records a GuiControl whose
    /// rect is estimated from text length, and only the Repaint pass's records are kept as the last
    /// frame. Gui.Frame runs a Layout pass and then an event pass for every input event and every
    /// queued action, and closes with Layout and Repaint, calling OnGUI each time. A queued action
    /// is matched against the last frame's controls by kind, text and ordinal, and Hit fires it on
    /// the matching control during its pass. GUILayout places controls with a simple stack of flows
    /// and origins instead of Unity's measured two-pass layout.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32 }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight, LowerRight }
    public enum FontStyle { Normal, Bold, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum TextClipping { Clip }

    public class Event
    {
        internal Vector2 guiPos;
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button;
        public EventModifiers modifiers;
        public Vector2 delta;
        // Like Unity, the position is given in the coordinates of the current group, window and GUI.matrix.
        public Vector2 mousePosition { get => Gui.ToLocal(guiPos); set => guiPos = Gui.FromLocal(value); }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public void Use() { type = EventType.Used; }
        public static Event current { get; set; }
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        internal GUIContent(Texture image) { this.image = image; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState();
        public RectOffset border = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy(); onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            stretchWidth = other.stretchWidth; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        public static GUIStyle none => new GUIStyle { name = "none" };
        internal float lineHeight => (float)Math.Round((fontSize > 0 ? fontSize : 13) * 1.3f);
        float CharWidth => (fontSize > 0 ? fontSize : 13) * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? .62f : .56f);
        // Approximate metrics from the text length: no font is rasterised.
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Gui.Plain(content?.text).Split('\n'); float w = lines.Max(l => l.Length) * CharWidth;
            if (content?.image != null) w += lineHeight;
            return new Vector2(fixedWidth > 0 ? fixedWidth : (float)Math.Ceiling(w) + padding.horizontal, fixedHeight > 0 ? fixedHeight : lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = Math.Max(1, width - padding.horizontal); int n = 0;
            foreach (var l in Gui.Plain(content?.text).Split('\n')) n += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length * CharWidth / inner)) : 1;
            return n * lineHeight + padding.vertical;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only Awake is sent here; Unity also sends OnEnable to a newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { var o = (T)Activator.CreateInstance(typeof(T), true); StandIn.Engine.Send(o, "Awake"); return o; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box, button, toggle, label, textField, textArea, window, horizontalSlider, horizontalSliderThumb;
        public GUISkin()
        {
            GUIStyle S(string n, int pad, float fixedH = 0, bool wrap = false, TextAnchor a = TextAnchor.UpperLeft) =>
                new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2 + 1, pad / 2 + 1), margin = new RectOffset(4, 4, 2, 2), fixedHeight = fixedH, wordWrap = wrap, alignment = a };
            box = S("box", 4, 0, true, TextAnchor.UpperCenter); button = S("button", 6, 0, false, TextAnchor.MiddleCenter); toggle = S("toggle", 4); toggle.padding.left = 18; toggle.stretchWidth = false;
            label = S("label", 2, 0, true); textField = S("textfield", 3); textArea = S("textarea", 3, 0, true); window = S("window", 8, 0, false, TextAnchor.UpperCenter); window.padding.top = 20;
            horizontalSlider = S("horizontalslider", 0, 12); horizontalSliderThumb = S("horizontalsliderthumb", 0, 12);
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum K { Width, Height, MinWidth, MinHeight, ExpandWidth }
        internal K kind; internal float value;
        internal GUILayoutOption(K k, float v) { kind = k; value = v; }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// This is only a string held in memory; Unity's property reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        // Rotation is not drawn, so placement is kept as it was.
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin defaultSkin;
        public static GUISkin skin => defaultSkin ?? (defaultSkin = new GUISkin { name = "GameSkin" });
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true, changed;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        internal static void ResetState() { color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; matrix = Matrix4x4.identity; }

        public static void Label(Rect r, string text) => Gui.Record("Label", new GUIContent(text), r, null);
        /// <summary>
        /// The style argument is not used here, while Unity draws the label with it.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Gui.Record("Label", new GUIContent(text), r, null);
        public static bool Button(Rect r, string text) => Gui.Clicked("Button", new GUIContent(text), r);
        /// <summary>
        /// The style is ignored here as well; Unity draws the button with it.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle style) => Gui.Clicked("Button", new GUIContent(text), r);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Gui.Clicked("Button", content, r);
        /// <summary>
        /// Returns true only in the pass that applies a queued click, while Unity's returns true on
        /// every frame the button is held down.
        /// </summary>
        public static bool RepeatButton(Rect r, string text, GUIStyle style) => Gui.Clicked("RepeatButton", new GUIContent(text), r);
        public static void DrawTexture(Rect r, Texture image) => Gui.Record("DrawTexture", new GUIContent(image), r, null);
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode) => DrawTexture(r, image);
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(r, image);
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) => DrawTexture(r, image);
        /// <summary>
        /// The style is ignored and the same rect is returned, so windows never move; in Unity the
        /// returned rect carries any drag the user made.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction func, string text, GUIStyle style) => Gui.Window(id, r, func, new GUIContent(text));
        /// <summary>
        /// Empty here, so no window can be dragged; Unity's makes the given area a drag handle.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption(GUILayoutOption.K.Width, w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(GUILayoutOption.K.Height, h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption(GUILayoutOption.K.MinWidth, w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption(GUILayoutOption.K.MinHeight, h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption(GUILayoutOption.K.ExpandWidth, e ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] o) => Label(text, GUI.skin.label, o);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) { var c = new GUIContent(text); Gui.Record("Label", c, Gui.Place(c, style, o), null); }
        public static void Box(string text, params GUILayoutOption[] o) { var c = new GUIContent(text); Gui.Record("Box", c, Gui.Place(c, GUI.skin.box, o), null); }
        public static bool Button(string text, params GUILayoutOption[] o) => Button(new GUIContent(text), GUI.skin.button, o);
        public static bool Button(GUIContent content, params GUILayoutOption[] o) => Button(content, GUI.skin.button, o);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => Button(new GUIContent(text), style, o);
        static bool Button(GUIContent content, GUIStyle style, GUILayoutOption[] o) => Gui.Clicked("Button", content, Gui.Place(content, style, o));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => Toggle(value, text, GUI.skin.toggle, o);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) { var c = new GUIContent(text); return Gui.Toggle(value, c, Gui.Place(c, style, o)); }
        public static string TextField(string text, params GUILayoutOption[] o) => TextField(text, -1, o);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => Gui.Text("TextField", text, Gui.Place(new GUIContent(text), GUI.skin.textField, o, 120), maxLength);
        public static string TextArea(string text, params GUILayoutOption[] o) => TextArea(text, GUI.skin.textArea, o);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] o) => Gui.Text("TextArea", text, Gui.Place(new GUIContent(text), style, o, 120));
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] o) => Gui.Slider("HorizontalSlider", value, left, right, Gui.Place(null, GUI.skin.horizontalSlider, o, 100));
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] o) { var c = Gui.Contents(texts); return Gui.Grid("Toolbar", selected, c, c.Length, Gui.PlaceGrid(c, c.Length, GUI.skin.button, o)); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] o) { var c = Gui.Contents(texts); return Gui.Grid("SelectionGrid", selected, c, xCount, Gui.PlaceGrid(c, xCount, GUI.skin.button, o)); }
        public static void Space(float pixels) => Gui.Space(pixels);
        public static void BeginHorizontal(params GUILayoutOption[] o) => Gui.BeginGroup(true, o);
        public static void EndHorizontal() => Gui.EndGroup();
        public static void BeginArea(Rect r) => Gui.BeginArea(r);
        /// <summary>
        /// The style is not used; Unity paints the area's background with it.
        /// </summary>
        public static void BeginArea(Rect r, GUIStyle style) => Gui.BeginArea(r);
        public static void EndArea() => Gui.EndArea();
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] o) => Gui.BeginLayoutScroll(scroll, o);
        public static void EndScrollView() => Gui.EndLayoutScroll();
    }
}

namespace UnityEngine.StandIn
{
    // One control drawn in a finished frame's Repaint pass; Rect is in screen pixels, top-left origin.
    public sealed class GuiControl
    {
        public string Kind, Text, Label;
        public Rect Rect;
        public bool Enabled;
        public object Value;
        internal int ordinal;
        public override string ToString()
        {
            var sb = new StringBuilder(Kind);
            if (!string.IsNullOrEmpty(Text)) sb.Append(" \"").Append(Text.Replace("\n", "\\n")).Append('"');
            if (!string.IsNullOrEmpty(Label) && Label != Text) sb.Append(" [").Append(Label.Replace("\n", "\\n")).Append(']');
            if (Value != null) sb.Append(" = ").Append(Value is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : Value is IFormattable v ? v.ToString(null, CultureInfo.InvariantCulture) : Value.ToString());
            if (!Enabled) sb.Append(" (disabled)");
            sb.Append(" @").Append(Rect.x.ToString("0", CultureInfo.InvariantCulture)).Append(',').Append(Rect.y.ToString("0", CultureInfo.InvariantCulture))
              .Append(' ').Append(Rect.width.ToString("0", CultureInfo.InvariantCulture)).Append('x').Append(Rect.height.ToString("0", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
    internal enum GuiActionKind { Click, Slider, Text }
    internal sealed class GuiAction { public GuiActionKind kind; public string key, text; public float value; public string tkind, ttext; public int ordinal = -1, nth = 1; public Vector2 at; public bool done; }

    // Per-pass GUI state: origins of groups/windows, the layout flow, the records and the action being applied.
    internal static class Gui
    {
        internal static List<GuiControl> last = new List<GuiControl>();
        static List<GuiControl> rec;
        static readonly List<GuiAction> queued = new List<GuiAction>();
        static GuiAction action;
        static string lastLabel;
        static readonly Dictionary<(string, string), int> seen = new Dictionary<(string, string), int>();
        sealed class Flow { public bool horiz; public float x0, y0, w, h, x, y, maxW, maxH; public GUILayoutOption[] opts; public float scrollH; }
        static readonly List<Flow> flows = new List<Flow>();
        static readonly List<Vector2> origins = new List<Vector2>();
        static Vector2 Origin => origins.Count == 0 ? Vector2.zero : origins[origins.Count - 1];

        internal static string Plain(string s) => s == null ? "" : Regex.Replace(s, "</?(b|i|color|size|material|quad)(=[^>]*)?>", "");
        internal static GUIContent[] Contents(string[] t) => t.Select(s => new GUIContent(s)).ToArray();
        internal static Vector2 ToLocal(Vector2 gui) { var p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(gui.x, gui.y, 0)); return new Vector2(p.x, p.y) - Origin; }
        internal static Vector2 FromLocal(Vector2 local) { var p = GUI.matrix.MultiplyPoint3x4(new Vector3(local.x + Origin.x, local.y + Origin.y, 0)); return new Vector2(p.x, p.y); }
        static Rect ToScreen(Rect r) { var a = FromLocal(r.position); var b = FromLocal(r.position + r.size); return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y)); }

        internal static void Reset() { last = new List<GuiControl>(); queued.Clear(); action = null; GUI.ResetState(); GUIUtility.hotControl = GUIUtility.keyboardControl = 0; }

        internal static bool Queue(GuiAction a)
        {
            bool Match(GuiControl c) => a.kind == GuiActionKind.Click ? c.Kind == "Button" || c.Kind == "RepeatButton" || c.Kind == "Toggle" || c.Kind == "Toolbar" || c.Kind == "SelectionGrid"
                : a.kind == GuiActionKind.Slider ? c.Kind.EndsWith("Slider") || c.Kind.EndsWith("Scrollbar") : c.Kind == "TextField" || c.Kind == "TextArea" || c.Kind == "PasswordField";
            string Key(GuiControl c) => a.kind == GuiActionKind.Click ? c.Text : c.Label;
            var cands = last.Where(c => c.Enabled && Match(c) && Key(c) != null).ToList();
            // The nth of the exact matches, else of those containing the text.
            var exact = cands.Where(c => Key(c) == a.key).ToList();
            var hit = (exact.Count > 0 ? exact : cands.Where(c => Key(c).Contains(a.key))).Skip(a.nth - 1).FirstOrDefault();
            if (hit != null) { a.tkind = hit.Kind; a.ttext = hit.Text; a.ordinal = hit.ordinal; a.at = hit.Rect.center; }
            queued.Add(a);
            return hit != null;
        }

        // A frame: one pass per queued input event and per queued action (each after a Layout pass), then Layout and Repaint.
        internal static void Frame(List<MonoBehaviour> guis)
        {
            var events = InputState.events.ToList(); InputState.events.Clear();
            var actions = queued.ToList(); queued.Clear();
            foreach (var e in events) { Pass(guis, New(EventType.Layout)); Pass(guis, e); }
            foreach (var a in actions)
            {
                var e = New(a.kind == GuiActionKind.Click ? EventType.MouseUp : a.kind == GuiActionKind.Slider ? EventType.MouseDrag : EventType.KeyDown);
                if (a.ordinal >= 0) e.guiPos = a.at;
                Pass(guis, New(EventType.Layout)); action = a; Pass(guis, e); action = null;
            }
            Pass(guis, New(EventType.Layout));
            rec = new List<GuiControl>(); Pass(guis, New(EventType.Repaint)); last = rec; rec = null;
            Event.current = null;
        }
        static Event New(EventType t) => new Event { type = t, guiPos = new Vector2(InputState.mouse.x, Screen.height - InputState.mouse.y), modifiers = Mods() };
        static EventModifiers Mods()
        {
            EventModifiers m = 0; var h = InputState.held;
            if (h.Contains(KeyCode.LeftShift) || h.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (h.Contains(KeyCode.LeftControl) || h.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (h.Contains(KeyCode.LeftAlt) || h.Contains(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            return m;
        }
        static void Pass(List<MonoBehaviour> guis, Event e)
        {
            seen.Clear(); lastLabel = null;
            foreach (var mb in guis)
            {
                if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                e.modifiers |= Mods(); Event.current = e;
                GUI.ResetState(); flows.Clear(); origins.Clear();
                flows.Add(new Flow { w = Screen.width, h = Screen.height });
                Engine.Send(mb, "OnGUI");
            }
        }

        static int Ordinal(string kind, string text) { seen.TryGetValue((kind, text), out int n); seen[(kind, text)] = n + 1; return n; }
        internal static GuiControl Record(string kind, GUIContent content, Rect r, object value)
        {
            string text = Plain(content?.text);
            if (string.IsNullOrEmpty(text) && content?.image != null && kind == "DrawTexture") text = content.image.name;
            bool valued = kind.EndsWith("Slider") || kind.EndsWith("Scrollbar") || kind.EndsWith("Field") || kind == "TextArea" || kind == "ScrollView";
            var c = new GuiControl { Kind = kind, Text = text, Label = valued ? lastLabel : text, Rect = ToScreen(r), Enabled = GUI.enabled, Value = value, ordinal = Ordinal(kind, text) };
            if ((kind == "Label" || kind == "Box") && !string.IsNullOrEmpty(text)) lastLabel = text;
            rec?.Add(c);
            return c;
        }
        // Whether the pending action targets this control (the one resolved from the last frame, else the first live match).
        static bool Hit(GuiControl c, GuiActionKind kind)
        {
            var a = action;
            if (a == null || a.done || a.kind != kind || !c.Enabled) return false;
            bool ok;
            if (a.ordinal >= 0) ok = c.Kind == a.tkind && c.Text == a.ttext && c.ordinal == a.ordinal;
            else { string k = kind == GuiActionKind.Click ? c.Text : c.Label; ok = k != null && k.Contains(a.key); }
            if (ok) { a.done = true; GUI.changed = true; Event.current?.Use(); }
            return ok;
        }
        internal static bool Clicked(string kind, GUIContent content, Rect r) => Hit(Record(kind, content, r, null), GuiActionKind.Click);
        internal static bool Toggle(bool value, GUIContent content, Rect r) => Hit(Record("Toggle", content, r, value), GuiActionKind.Click) ? !value : value;
        internal static string Text(string kind, string text, Rect r, int maxLength = -1)
        {
            var c = Record(kind, new GUIContent(kind == "PasswordField" ? "" : text), r, text ?? "");
            if (!Hit(c, GuiActionKind.Text)) return text;
            var t = action.text ?? ""; return maxLength > 0 && t.Length > maxLength ? t.Substring(0, maxLength) : t;
        }
        internal static float Slider(string kind, float value, float a, float b, Rect r)
        {
            var c = Record(kind, null, r, value);
            return Hit(c, GuiActionKind.Slider) ? Mathf.Clamp(action.value, Math.Min(a, b), Math.Max(a, b)) : value;
        }
        internal static int Grid(string kind, int selected, GUIContent[] items, int xCount, Rect r)
        {
            int result = selected, n = items.Length, cols = Math.Max(1, Math.Min(xCount, n)), rows = Math.Max(1, (n + cols - 1) / cols);
            float w = r.width / cols, h = r.height / rows;
            for (int i = 0; i < n; i++)
                if (Hit(Record(kind, items[i], new Rect(r.x + i % cols * w, r.y + i / cols * h, w, h), i == selected), GuiActionKind.Click)) result = i;
            return result;
        }

        // Layout flow: vertical or horizontal stacking with the given options; sizes come from the style's metrics.
        static float Opt(GUILayoutOption[] o, GUILayoutOption.K k, float dflt) { if (o != null) foreach (var x in o) if (x != null && x.kind == k) return x.value; return dflt; }
        internal static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] o, float natW = -1, float natH = -1)
        {
            style = style ?? GUIStyle.none;
            var size = content != null ? style.CalcSize(content) : new Vector2(natW > 0 ? natW : 0, natH > 0 ? natH : style.fixedHeight > 0 ? style.fixedHeight : style.lineHeight + style.padding.vertical);
            if (natW > 0) size.x = Math.Max(size.x, natW);
            var f = flows[flows.Count - 1];
            bool expand = Opt(o, GUILayoutOption.K.ExpandWidth, style.stretchWidth || content == null ? 1 : 0) > 0;
            float w = Opt(o, GUILayoutOption.K.Width, -1), h = Opt(o, GUILayoutOption.K.Height, -1);
            if (w < 0) w = !f.horiz && expand && f.w > 0 ? Math.Max(f.w, 0) : size.x;
            w = Math.Max(w, Opt(o, GUILayoutOption.K.MinWidth, 0));
            if (h < 0) h = content != null && style.wordWrap ? style.CalcHeight(content, w) : size.y;
            h = Math.Max(h, Opt(o, GUILayoutOption.K.MinHeight, 0));
            return Advance(f, w, h);
        }
        internal static Rect PlaceGrid(GUIContent[] items, int xCount, GUIStyle style, GUILayoutOption[] o)
        {
            int cols = Math.Max(1, Math.Min(xCount, items.Length)), rows = Math.Max(1, (items.Length + cols - 1) / cols);
            float cw = items.Length == 0 ? 0 : items.Max(i => style.CalcSize(i).x), ch = style.CalcSize(new GUIContent("X")).y;
            return Place(null, style, o, cw * cols, ch * rows);
        }
        static Rect Advance(Flow f, float w, float h)
        {
            const float gap = 4;
            var r = new Rect(f.x, f.y, w, h);
            if (f.horiz) { f.x += w + gap; f.maxW = f.x - f.x0 - gap; f.maxH = Math.Max(f.maxH, h); }
            else { f.y += h + gap; f.maxH = f.y - f.y0 - gap; f.maxW = Math.Max(f.maxW, w); }
            return r;
        }
        internal static void Space(float px)
        {
            var f = flows[flows.Count - 1];
            if (f.horiz) { f.x += px; f.maxW = Math.Max(f.maxW, f.x - f.x0); } else { f.y += px; f.maxH = Math.Max(f.maxH, f.y - f.y0); }
        }
        internal static void BeginGroup(bool horiz, GUILayoutOption[] o)
        {
            var p = flows[flows.Count - 1];
            float w = Opt(o, GUILayoutOption.K.Width, !p.horiz ? p.w : 0);
            flows.Add(new Flow { horiz = horiz, x0 = p.x, y0 = p.y, x = p.x, y = p.y, w = w, h = Opt(o, GUILayoutOption.K.Height, Left(p)), opts = o });
        }
        internal static void EndGroup()
        {
            if (flows.Count < 2) return;
            var f = flows[flows.Count - 1]; flows.RemoveAt(flows.Count - 1);
            var p = flows[flows.Count - 1];
            float w = Opt(f.opts, GUILayoutOption.K.Width, f.horiz && !p.horiz ? Math.Max(f.maxW, f.w) : f.maxW), h = Opt(f.opts, GUILayoutOption.K.Height, f.maxH);
            Advance(p, Math.Max(w, Opt(f.opts, GUILayoutOption.K.MinWidth, 0)), Math.Max(h, Opt(f.opts, GUILayoutOption.K.MinHeight, 0)));
        }
        internal static Vector2 BeginLayoutScroll(Vector2 scroll, GUILayoutOption[] o)
        {
            var p = flows[flows.Count - 1];
            // Without a height the view takes what is left below it, as an expanding view would.
            float w = Opt(o, GUILayoutOption.K.Width, !p.horiz ? p.w : 200), h = Opt(o, GUILayoutOption.K.Height, Math.Max(Opt(o, GUILayoutOption.K.MinHeight, 0), Math.Max(50, Left(p))));
            var r = new Rect(p.x, p.y, w, h);
            scroll = ScrollInput(r, scroll);
            Record("ScrollView", null, r, scroll);
            origins.Add(Origin + r.position - scroll);
            flows.Add(new Flow { w = w - 16, h = h, opts = o, scrollH = h });
            return scroll;
        }
        internal static void EndLayoutScroll()
        {
            if (flows.Count < 2) return;
            var f = flows[flows.Count - 1]; flows.RemoveAt(flows.Count - 1); PopOrigin();
            Advance(flows[flows.Count - 1], f.w + 16, f.scrollH);
        }
        static float Left(Flow f) => f.horiz ? f.h : f.h - (f.y - f.y0);
        static Vector2 ScrollInput(Rect r, Vector2 scroll)
        {
            var e = Event.current;
            // The offset is only kept at or above zero, with no upper limit from the content
            // height as Unity applies; for example, a wheel delta of 3 moves the view down by 60
            // pixels.
            if (e != null && e.type == EventType.ScrollWheel && r.Contains(e.mousePosition)) { scroll.y = Math.Max(0, scroll.y + e.delta.y * 20f); e.Use(); }
            return scroll;
        }
        internal static void PopOrigin() { if (origins.Count > 0) origins.RemoveAt(origins.Count - 1); }
        internal static void BeginArea(Rect r)
        {
            origins.Add(Origin + r.position); flows.Add(new Flow { w = r.width, h = r.height, opts = new[] { GUILayout.Width(r.width), GUILayout.Height(r.height) } });
        }
        internal static void EndArea() { if (flows.Count > 1) flows.RemoveAt(flows.Count - 1); PopOrigin(); }
        internal static Rect Window(int id, Rect r, GUI.WindowFunction func, GUIContent title)
        {
            Record("Window", title, r, null);
            var style = GUI.skin.window;
            origins.Add(Origin + r.position);
            var f = new Flow { x = style.padding.left, y = style.padding.top, x0 = style.padding.left, y0 = style.padding.top, w = r.width - style.padding.horizontal, h = r.height - style.padding.vertical };
            flows.Add(f); int depth = flows.Count;
            var saved = (GUI.color, GUI.enabled, GUI.matrix);
            func?.Invoke(id);
            while (flows.Count > depth) flows.RemoveAt(flows.Count - 1);
            flows.Remove(f); PopOrigin();
            (GUI.color, GUI.enabled, GUI.matrix) = saved;
            return r;
        }

        internal static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var c in last) sb.AppendLine(c.ToString());
            return sb.ToString();
        }
    }
}
