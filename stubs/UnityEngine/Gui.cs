// Stand-in for the Unity engine: immediate mode GUI (GUI, GUILayout, styles, events), recorded in GuiRecord instead of drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
        MouseEnterWindow = 20, MouseLeaveWindow = 21,
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        /// <summary>
        /// Only Use sets rawType, so until then it reads MouseDown, the enum's zero value, while
        /// Unity gives the event's own type here whether or not it has been used.
        /// </summary>
        public EventType rawType { get; private set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 delta { get; set; }
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;

        // The pointer in screen pixels from the top left, before GUI.matrix and groups.
        internal Vector2 screenMouse;

        /// <summary>The pointer in the current GUI space (groups, windows and GUI.matrix undone).</summary>
        public Vector2 mousePosition
        {
            get => GUIUtility.ScreenToGUIPoint(screenMouse);
            set => screenMouse = GUIUtility.GUIToScreenPoint(value);
        }

        /// <summary>Marks the event as taken; its type becomes Used.</summary>
        public void Use()
        {
            // The stub returns silently for Repaint and Layout, where Unity reports such a call in
            // the log.
            if (type == EventType.Repaint || type == EventType.Layout) return;
            rawType = type;
            type = EventType.Used;
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

        /// <summary>
        /// Each read gives a new instance here, so changing it affects nothing else, while Unity's
        /// GUIContent.none is one shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        internal static GUIContent Of(string text) => new GUIContent(text);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];

        internal GUIStyleState Copy() => new GUIStyleState
        {
            background = background,
            textColor = textColor,
            scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone(),
        };
    }

    public class GUIStyle
    {
        private static readonly GUIStyle s_none = new GUIStyle { name = "none" };

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        /// <summary>The empty style; one shared instance, as in Unity.</summary>
        public static GUIStyle none => s_none;

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        /// <summary>0 means the font's own size, 14 in the stand-in.</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        internal float EffectiveFontSize => fontSize > 0 ? fontSize : 14f;
        public float lineHeight => 1.4f * EffectiveFontSize;

        /// <summary>A plain estimate: 0.55 * fontSize per character wide, 1.4 * fontSize per line high, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            float w = 0.55f * EffectiveFontSize * longest + padding.horizontal;
            float h = lineHeight * lines.Length + padding.vertical;
            if (content?.image != null)
            {
                w += content.image.width;
                h = Math.Max(h, content.image.height + padding.vertical);
            }
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2(w, h);
        }

        /// <summary>The height of the content in the given width, wrapping lines when wordWrap is set.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var size = CalcSize(content);
            if (!wordWrap) return size.y;
            float inner = Math.Max(1f, width - padding.horizontal);
            int rows = 0;
            foreach (var line in (content?.text ?? "").Split('\n'))
                rows += Math.Max(1, (int)Math.Ceiling(0.55f * EffectiveFontSize * line.Length / inner));
            return rows * lineHeight + padding.vertical;
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);

        internal GUISettings Copy() => (GUISettings)MemberwiseClone();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Style("box", 14);
        public GUIStyle label { get; set; } = Style("label", 14);
        public GUIStyle textField { get; set; } = Style("textfield", 14);
        public GUIStyle textArea { get; set; } = Style("textarea", 14);
        public GUIStyle button { get; set; } = Style("button", 14);
        public GUIStyle toggle { get; set; } = Style("toggle", 14);
        public GUIStyle window { get; set; } = Style("window", 14);
        public GUIStyle horizontalSlider { get; set; } = Style("horizontalslider", 0);
        public GUIStyle horizontalSliderThumb { get; set; } = Style("horizontalsliderthumb", 0);
        public GUIStyle verticalSlider { get; set; } = Style("verticalslider", 0);
        public GUIStyle verticalSliderThumb { get; set; } = Style("verticalsliderthumb", 0);
        public GUIStyle horizontalScrollbar { get; set; } = Style("horizontalscrollbar", 0);
        public GUIStyle horizontalScrollbarThumb { get; set; } = Style("horizontalscrollbarthumb", 0);
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = Style("horizontalscrollbarleftbutton", 0);
        public GUIStyle horizontalScrollbarRightButton { get; set; } = Style("horizontalscrollbarrightbutton", 0);
        public GUIStyle verticalScrollbar { get; set; } = Style("verticalscrollbar", 0);
        public GUIStyle verticalScrollbarThumb { get; set; } = Style("verticalscrollbarthumb", 0);
        public GUIStyle verticalScrollbarUpButton { get; set; } = Style("verticalscrollbarupbutton", 0);
        public GUIStyle verticalScrollbarDownButton { get; set; } = Style("verticalscrollbardownbutton", 0);
        public GUIStyle scrollView { get; set; } = Style("scrollview", 0);
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; private set; } = new GUISettings();

        private static GUIStyle Style(string name, int pad)
        {
            var s = new GUIStyle { name = name, padding = new RectOffset(pad / 3, pad / 3, pad / 5, pad / 5), margin = new RectOffset(4, 4, 4, 4) };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            if (name == "label") { s.padding = new RectOffset(2, 2, 1, 2); s.wordWrap = true; }
            if (name == "button") s.alignment = TextAnchor.MiddleCenter;
            if (name == "horizontalscrollbar") s.fixedHeight = 15f;
            if (name == "verticalscrollbar") s.fixedWidth = 15f;
            return s;
        }

        private IEnumerable<GUIStyle> AllStyles()
        {
            yield return box; yield return label; yield return textField; yield return textArea; yield return button;
            yield return toggle; yield return window; yield return horizontalSlider; yield return horizontalSliderThumb;
            yield return verticalSlider; yield return verticalSliderThumb; yield return horizontalScrollbar;
            yield return horizontalScrollbarThumb; yield return horizontalScrollbarLeftButton; yield return horizontalScrollbarRightButton;
            yield return verticalScrollbar; yield return verticalScrollbarThumb; yield return verticalScrollbarUpButton;
            yield return verticalScrollbarDownButton; yield return scrollView;
            foreach (var s in customStyles) yield return s;
        }

        // A copy has its own styles and settings, so changing it leaves the original as it was.
        internal override Object CloneObject()
        {
            var copy = (GUISkin)base.CloneObject();
            copy.box = new GUIStyle(box); copy.label = new GUIStyle(label); copy.textField = new GUIStyle(textField);
            copy.textArea = new GUIStyle(textArea); copy.button = new GUIStyle(button); copy.toggle = new GUIStyle(toggle);
            copy.window = new GUIStyle(window);
            copy.horizontalSlider = new GUIStyle(horizontalSlider); copy.horizontalSliderThumb = new GUIStyle(horizontalSliderThumb);
            copy.verticalSlider = new GUIStyle(verticalSlider); copy.verticalSliderThumb = new GUIStyle(verticalSliderThumb);
            copy.horizontalScrollbar = new GUIStyle(horizontalScrollbar);
            copy.horizontalScrollbarThumb = new GUIStyle(horizontalScrollbarThumb);
            copy.horizontalScrollbarLeftButton = new GUIStyle(horizontalScrollbarLeftButton);
            copy.horizontalScrollbarRightButton = new GUIStyle(horizontalScrollbarRightButton);
            copy.verticalScrollbar = new GUIStyle(verticalScrollbar);
            copy.verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
            copy.verticalScrollbarUpButton = new GUIStyle(verticalScrollbarUpButton);
            copy.verticalScrollbarDownButton = new GUIStyle(verticalScrollbarDownButton);
            copy.scrollView = new GUIStyle(scrollView);
            copy.customStyles = Array.ConvertAll(customStyles, s => new GUIStyle(s));
            copy.settings = settings.Copy();
            return copy;
        }
    }

    public class ExitGUIException : Exception
    {
        public ExitGUIException() : base("ExitGUI") { }
    }

    public enum FocusType { Passive = 2, Keyboard = 1 }

    public static class GUIUtility
    {
        /// <summary>The id of the control holding the keyboard; 0 for none.</summary>
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }

        /// <summary>A point of the current GUI space in screen pixels from the top left (groups and GUI.matrix applied).</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint(guiPoint + GUI.Offset);

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) =>
            (Vector2)GUI.matrix.inverse.MultiplyPoint(screenPoint) - GUI.Offset;

        /// <summary>Rotates the GUI around a pivot given in screen pixels (GUI.matrix is put after the rotation).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var point = (Vector3)(pivotPoint + GUI.Offset);
            GUI.matrix = Matrix4x4.TRS(point, Quaternion.Euler(0f, 0f, angle), Vector3.one) *
                         Matrix4x4.TRS(-point, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        /// <summary>
        /// Both overloads ignore hint and focus and count on from the last id handed out. BeginCall
        /// does not reset the counter, and buttons and text fields draw from it too, so a control
        /// gets a different id in each pass. Unity numbers controls afresh for each event, so the
        /// same control keeps its id.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUI.NextControlId();
        public static int GetControlID(int hint, FocusType focus) => GUI.NextControlId();

        /// <summary>Ends the GUI pass at once (the engine catches the exception).</summary>
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, StretchWidth, StretchHeight }
        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>
    /// Immediate mode GUI. Nothing is drawn: during the Repaint pass labels, buttons, text fields
    /// and textures are noted in GuiRecord, and buttons answer queued clicks in the MouseDown pass.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_defaultSkin;
        private static GUISkin s_skin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// Nothing checks where GUI members are called from, while Unity throws an
        /// ArgumentException when GUI functions are used outside OnGUI.
        /// </summary>
        public static GUISkin skin
        {
            get { if (s_skin == null) s_skin = DefaultSkin; return s_skin; }
            set => s_skin = value != null ? value : DefaultSkin;
        }

        private static GUISkin DefaultSkin
        {
            get
            {
                if (s_defaultSkin == null) s_defaultSkin = new GUISkin { name = "GameSkin", hideFlags = HideFlags.HideAndDontSave };
                return s_defaultSkin;
            }
        }

        // ---- groups (windows, areas, scroll views) move the origin ----

        private static readonly Stack<Vector2> Offsets = new Stack<Vector2>();
        private static string s_nextControlName;
        private static readonly Dictionary<int, string> ControlNames = new Dictionary<int, string>();
        private static int s_controlId;

        internal static Vector2 Offset => Offsets.Count > 0 ? Offsets.Peek() : Vector2.zero;

        internal static void PushOffset(Vector2 origin) => Offsets.Push(Offset + origin);
        internal static void PopOffset() { if (Offsets.Count > 0) Offsets.Pop(); }

        // Before each behaviour's OnGUI: the state Unity gives a fresh OnGUI call.
        internal static void BeginCall()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            s_skin = DefaultSkin;
            depth = 0;
            Offsets.Clear();
            GUILayout.ResetLayout();
        }

        internal static void EndCall()
        {
            Offsets.Clear();
            GUILayout.ResetLayout();
        }

        internal static void ResetState()
        {
            BeginCall();
            s_defaultSkin = null;
            s_skin = null;
            s_nextControlName = null;
            ControlNames.Clear();
            s_controlId = 0;
        }

        internal static int NextControlId() => ++s_controlId;

        /// <summary>A rect of the current GUI space in screen pixels (the box around it when rotated).</summary>
        internal static Rect ToScreen(Rect r)
        {
            var m = matrix;
            var o = Offset;
            var a = m.MultiplyPoint(new Vector3(r.xMin + o.x, r.yMin + o.y, 0f));
            var b = m.MultiplyPoint(new Vector3(r.xMax + o.x, r.yMin + o.y, 0f));
            var c = m.MultiplyPoint(new Vector3(r.xMin + o.x, r.yMax + o.y, 0f));
            var d = m.MultiplyPoint(new Vector3(r.xMax + o.x, r.yMax + o.y, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x, c.x, d.x), Mathf.Min(a.y, b.y, c.y, d.y),
                                   Mathf.Max(a.x, b.x, c.x, d.x), Mathf.Max(a.y, b.y, c.y, d.y));
        }

        private static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;

        private static void Note(string kind, string text, Rect position)
        {
            if (IsRepaint) GuiRecord.Add(kind, text ?? "", ToScreen(position), enabled, color);
        }

        // ---- controls ----

        public static void Label(Rect position, string text) => Label(position, GUIContent.Of(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Of(text), style);
        /// <summary>
        /// The style and any image are ignored: only the text and the screen rect are noted, and
        /// only in the Repaint pass.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            TakeName();
            Note("label", content?.text, position);
        }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Of(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Of(text), style);
        /// <summary>
        /// Nothing is noted for a box without text, while Unity still draws the style's background.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            TakeName();
            if (!string.IsNullOrEmpty(content?.text)) Note("label", content.text, position);
        }

        public static bool Button(Rect position, string text) => Button(position, GUIContent.Of(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Of(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);

        /// <summary>True in the MouseDown pass for the button a queued click names, while GUI.enabled.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // Unity takes hotControl on the press and returns true on the MouseUp that follows,
            // when it falls inside the rect. Here the click arrives whole in the MouseDown pass
            // and is asked for through GuiRecord.TakeClick by the button's text. The rect,
            // hotControl and the style play no part in it.
            int id = NextControlId();
            TakeName(id);
            string text = content?.text ?? "";
            Note("button", text, position);
            var e = Event.current;
            if (e == null || e.type != EventType.MouseDown) return false;
            if (!GuiRecord.TakeClick(text, enabled)) return false;
            e.Use();
            changed = true;
            return true;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);

        /// <summary>Returns the text; a typed text (GuiRecord.TypeInto) replaces it and takes the keyboard.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            // Key events are not read. Unity edits the focused field from KeyDown events, while
            // here a typed text taken from GuiRecord replaces the whole value in whichever pass it
            // is taken. keyboardControl is then set to the field's FieldId rather than to the id
            // counted here.
            int id = NextControlId();
            TakeName(id);
            text = text ?? "";
            if (GuiRecord.TakeTyped(out string typed))
            {
                text = typed ?? "";
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                GUIUtility.keyboardControl = FieldId(GuiRecord.FieldNumber);
                changed = true;
            }
            Note("field", text, position);
            return text;
        }

        // A text field's id stays the same from pass to pass: it is its place in the pass.
        private static int FieldId(int n) => 0x10000 + n;

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// scaleMode, alphaBlend and imageAspect are ignored, as are texCoords in
        /// DrawTextureWithTexCoords. Only a name or size and the rect are noted.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null) return;
            Note("texture", Named(image), position);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            DrawTextureWithTexCoords(position, image, texCoords, true);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) return;
            Note("texture", Named(image), position);
        }

        // A picture is noted by its name, or by its size when it has none.
        private static string Named(Texture image) => image.name.Length > 0 ? image.name : image.width + "x" + image.height;

        // ---- windows and groups ----

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) =>
            Window(id, clientRect, func, GUIContent.Of(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) =>
            Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) =>
            Window(id, clientRect, func, GUIContent.Of(text), style);

        /// <summary>Runs the window's function at once inside the window's rect and returns the rect.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(title?.text)) Note("label", title.text, new Rect(clientRect.x, clientRect.y, clientRect.width, 20f));
            var oldMatrix = matrix;
            var oldColor = color;
            var oldEnabled = enabled;
            PushOffset(clientRect.position);
            GUILayout.PushWindow(clientRect.width, clientRect.height);
            try { func?.Invoke(id); }
            finally
            {
                GUILayout.PopWindow();
                PopOffset();
                matrix = oldMatrix;
                color = oldColor;
                enabled = oldEnabled;
            }
            return clientRect;
        }

        /// <summary>The stand-in has no pointer drags, so a window stays where it is.</summary>
        public static void DragWindow(Rect position) { }
        public static void DragWindow() { }

        // ---- focus ----

        public static void SetNextControlName(string name) => s_nextControlName = name;

        // The next control takes the name set by SetNextControlName.
        private static void TakeName(int id = 0)
        {
            if (s_nextControlName == null) return;
            if (id != 0) ControlNames[id] = s_nextControlName;
            s_nextControlName = null;
        }
    }

    /// <summary>
    /// Automatic layout with a plain running cursor: vertical groups stack their controls
    /// downwards, horizontal groups to the right. Sizes come from GUIStyle.CalcSize and the
    /// options; it is close to Unity's layout, not the same.
    /// </summary>
    public static class GUILayout
    {
        private sealed class Group
        {
            public bool horizontal;
            public float x, y, width, height;   // the group's place
            public float cursor;                // along the group's direction
            public float extent;                // across it (the largest control)
        }

        private static readonly Stack<Group> Groups = new Stack<Group>();
        private static readonly Stack<Stack<Group>> Saved = new Stack<Stack<Group>>();
        private static Rect s_lastRect;

        internal static void ResetLayout()
        {
            Groups.Clear();
            Saved.Clear();
            Groups.Push(new Group { width = Screen.width, height = Screen.height });
        }

        // A window or area starts a layout of its own, at its own origin.
        internal static void PushWindow(float width, float height)
        {
            var saved = new Stack<Group>(Groups.ToArray());
            Saved.Push(saved);
            Groups.Clear();
            Groups.Push(new Group { width = width, height = height });
        }

        internal static void PopWindow()
        {
            Groups.Clear();
            if (Saved.Count > 0)
                foreach (var g in Saved.Pop()) Groups.Push(g);
            if (Groups.Count == 0) Groups.Push(new Group { width = Screen.width, height = Screen.height });
        }

        private static Group Top
        {
            get { if (Groups.Count == 0) ResetLayout(); return Groups.Peek(); }
        }

        private static float Remaining(Group g) => g.horizontal ? g.width - g.cursor : g.width;

        /// <summary>Takes the next place of the given size in the current group.</summary>
        internal static Rect Place(float width, float height, RectOffset margin)
        {
            var g = Top;
            Rect r;
            if (g.horizontal)
            {
                r = new Rect(g.x + g.cursor + margin.left, g.y + margin.top, width, height);
                g.cursor += width + margin.horizontal;
                g.extent = Math.Max(g.extent, height + margin.vertical);
            }
            else
            {
                r = new Rect(g.x + margin.left, g.y + g.cursor + margin.top, width, height);
                g.cursor += height + margin.vertical;
                g.extent = Math.Max(g.extent, width + margin.horizontal);
            }
            s_lastRect = r;
            return r;
        }

        internal static Rect GetRect(Vector2 natural, GUIStyle style, GUILayoutOption[] options, GUIContent content)
        {
            var g = Top;
            var margin = style?.margin ?? new RectOffset();
            float w = natural.x, h = natural.y;
            bool stretch = (style?.stretchWidth ?? true) && !g.horizontal && (style == null || style.fixedWidth <= 0f);
            float? fixedW = null, fixedH = null;
            float minW = 0f, maxW = float.MaxValue, minH = 0f, maxH = float.MaxValue;
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    switch (o.kind)
                    {
                        case GUILayoutOption.Kind.Width: fixedW = o.value; break;
                        case GUILayoutOption.Kind.Height: fixedH = o.value; break;
                        case GUILayoutOption.Kind.MinWidth: minW = o.value; break;
                        case GUILayoutOption.Kind.MaxWidth: maxW = o.value; break;
                        case GUILayoutOption.Kind.MinHeight: minH = o.value; break;
                        case GUILayoutOption.Kind.MaxHeight: maxH = o.value; break;
                        case GUILayoutOption.Kind.StretchWidth: stretch = o.value != 0f; break;
                    }
                }
            if (fixedW.HasValue) w = fixedW.Value;
            else if (stretch) w = Math.Max(w, Remaining(g) - margin.horizontal);
            w = Math.Min(Math.Max(w, minW), maxW);
            if (fixedH.HasValue) h = fixedH.Value;
            else if (style != null && content != null && style.wordWrap) h = style.CalcHeight(content, w);
            h = Math.Min(Math.Max(h, minH), maxH);
            return Place(w, h, margin);
        }

        internal static Rect LastRect => s_lastRect;

        // ---- groups ----

        public static void BeginArea(Rect screenRect)
        {
            GUI.PushOffset(screenRect.position);
            PushWindow(screenRect.width, screenRect.height);
        }

        /// <summary>
        /// The style is ignored, while Unity draws it as the area's background.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        /// <summary>
        /// The text is ignored, while Unity shows it in the area.
        /// </summary>
        public static void BeginArea(Rect screenRect, string text) => BeginArea(screenRect);

        public static void EndArea()
        {
            PopWindow();
            GUI.PopOffset();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void EndHorizontal() => End();

        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void EndVertical() => End();

        /// <summary>
        /// Of the options only Width is read, and a new group always takes the parent's full
        /// height, so Height, MinHeight and the like have no effect. The style's padding moves and
        /// narrows the group, but its margin and background are ignored.
        /// </summary>
        private static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var parent = Top;
            float width = Remaining(parent);
            if (options != null)
                foreach (var o in options)
                    if (o != null && o.kind == GUILayoutOption.Kind.Width) width = o.value;
            var pad = style?.padding ?? new RectOffset();
            float x = parent.horizontal ? parent.x + parent.cursor : parent.x;
            float y = parent.horizontal ? parent.y : parent.y + parent.cursor;
            Groups.Push(new Group
            {
                horizontal = horizontal,
                x = x + pad.left,
                y = y + pad.top,
                width = Math.Max(0f, width - pad.horizontal),
                height = parent.height,
            });
        }

        private static void End()
        {
            if (Groups.Count <= 1) return;
            var g = Groups.Pop();
            float w = g.horizontal ? g.cursor : Math.Max(g.extent, 0f);
            float h = g.horizontal ? g.extent : g.cursor;
            if (!g.horizontal && Top.horizontal == false) w = g.width;
            Place(w, h, new RectOffset());
        }

        // ---- scroll views ----

        private static readonly Stack<Rect> ScrollRects = new Stack<Rect>();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, style, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, GUI.skin.horizontalScrollbar,
                            GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar,
            params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, horizontalScrollbar, verticalScrollbar, GUI.skin.scrollView, options);

        /// <summary>
        /// Takes a rect in the current group (its Height option, or what is left of the group's
        /// height) and lays the contents out from its top, moved up by the scroll position.
        /// The scroll position is returned as it came.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            // alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar and background are
            // ignored, and nothing is clipped. Only a fixedWidth on verticalScrollbar narrows the
            // contents, while Unity clips them to the rect and draws scrollbars only when needed
            // unless told to always show them.
            var g = Top;
            float height = Math.Max(0f, g.height - (g.horizontal ? 0f : g.cursor));
            float? w = null;
            if (options != null)
                foreach (var o in options)
                {
                    if (o == null) continue;
                    if (o.kind == GUILayoutOption.Kind.Height) height = o.value;
                    if (o.kind == GUILayoutOption.Kind.Width) w = o.value;
                }
            var rect = Place(w ?? Remaining(g), height, new RectOffset());
            ScrollRects.Push(rect);
            float bar = verticalScrollbar != null && verticalScrollbar.fixedWidth > 0f ? verticalScrollbar.fixedWidth : 0f;
            GUI.PushOffset(rect.position - scrollPosition);
            PushWindow(Math.Max(0f, rect.width - bar), float.MaxValue / 4f);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            PopWindow();
            GUI.PopOffset();
            if (ScrollRects.Count > 0) ScrollRects.Pop();
        }

        /// <summary>
        /// handleScrollWheel is ignored, and no scroll wheel events are handled at all.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) => EndScrollView();

        // ---- space ----

        public static void Space(float pixels)
        {
            var g = Top;
            g.cursor += pixels;
        }

        // ---- controls ----

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Of(text), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Of(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(GUIContent.Of(text), GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(GUIContent.Of(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Of(text), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Of(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), text, maxLength, style);

        // ---- options ----

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.StretchWidth, expand ? 1f : 0f);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style) => GetRect(content, style, null);

        /// <summary>The next place in the current layout group for the content in the style.</summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUILayout.GetRect(style != null ? style.CalcSize(content) : new GUIStyle().CalcSize(content), style, options, content);

        public static Rect GetRect(float width, float height) => GetRect(width, height, GUIStyle.none, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height, GUIStyle.none, options);

        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
        {
            // A plain size does not stretch unless asked to.
            var opts = new List<GUILayoutOption> { GUILayout.ExpandWidth(false) };
            if (options != null) opts.AddRange(options);
            return GUILayout.GetRect(new Vector2(width, height), style, opts.ToArray(), null);
        }
    }
}
