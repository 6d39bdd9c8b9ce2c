// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, ...). Nothing is
// drawn on a screen: each OnGUI Repaint pass records what was drawn (GUI.Drawn, GUI.Text), controls
// are laid out with a simple row/column rule, and the stand-in-only GUI.Click / GUI.Type let the
// example and the tests press a control by its label or type into the next text field.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset(2, 2, 2, 2);

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        // A simple font: each character is 0.55 of the font size wide (0.6 bold), a line 1.3 high.
        float CharWidth => (fontSize > 0 ? fontSize : 13) * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
        float LineHeight => Mathf.Round((fontSize > 0 ? fontSize : 13) * 1.3f);

        string[] Lines(GUIContent c) => (richText ? GUI.Plain(c.text) : c.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(Mathf.Ceil(longest * CharWidth) + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            float room = Math.Max(CharWidth, width - padding.horizontal);
            int rows = 0;
            // Rows come from the character count alone, where Unity breaks wrapped text at word
            // boundaries.
            foreach (string l in Lines(content)) rows += Math.Max(1, (int)Math.Ceiling(l.Length * CharWidth / room));
            return rows * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
    }

    public sealed class GUILayoutOption
    {
        internal readonly bool height;
        internal readonly float value;
        internal GUILayoutOption(bool height, float value) { this.height = height; this.value = value; }
    }

    public static class GUIUtility
    {
        // 0 is "no control has the keyboard"; the text field that got typed into holds it.
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        // What one control drew in the last Repaint pass.
        public sealed class Item
        {
            public string Kind;      // Label, Button, Toggle, TextField, Slider, Texture
            public string Text;      // as given (rich-text tags kept); Plain(Text) drops them
            public Rect Position;
            public Texture Image;
            public Color Color;
            public bool On;          // a toggle's value after the pass; a button that acted
            public float Value;      // a slider's value
            public override string ToString() => Kind + " " + Plain(Text);
        }

        static GUISkin defaultSkin;
        static GUISkin current;
        static List<Item> building = new List<Item>();
        static readonly List<string> clicks = new List<string>();
        static string typed;
        static string nextName = "", focusName = "";
        static int controlId;
        internal static bool repaint = true;

        public static GUISkin skin { get => current ?? (current = defaultSkin ?? (defaultSkin = new GUISkin())); set => current = value; }
        public static Color color { get; set; } = Color.white;

        // ---- stand-in only

        // The controls drawn in the last Repaint pass, in order.
        public static IReadOnlyList<Item> Drawn { get; private set; } = new List<Item>();

        // The text of every label, button, toggle and field drawn in the last pass, without
        // rich-text tags, one per line.
        public static string Text
        {
            get
            {
                var sb = new StringBuilder();
                foreach (Item i in Drawn) if (!string.IsNullOrEmpty(i.Text)) sb.AppendLine(Plain(i.Text));
                return sb.ToString();
            }
        }

        // The next Button or Toggle whose label (with or without its rich-text tags) is this acts as
        // clicked: the button answers true, the toggle flips. It waits until such a control is drawn.
        public static void Click(string label) { clicks.Add(label); }

        // The next text field drawn answers this text (and takes the keyboard focus).
        public static void Type(string text) { typed = text; }

        public static string Plain(string text) => text == null ? "" : Regex.Replace(text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");

        // ---- the engine's API

        public static void SetNextControlName(string name) { nextName = name ?? ""; }
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? focusName : "";

        /// <summary>
        /// The style is ignored here, where Unity draws the text with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored here; Unity uses them to fit and blend the image.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Item i = Record("Texture", null, position);
            if (i != null) i.Image = image;
        }

        // ---- used by GUILayout and the frame loop

        internal static Item Record(string kind, string text, Rect at)
        {
            controlId++;
            nextName = "";
            if (!repaint) return null;
            var i = new Item { Kind = kind, Text = text, Position = at, Color = color };
            building.Add(i);
            return i;
        }

        internal static bool Clicked(string label)
        {
            if (!repaint || label == null) return false;
            string plain = Plain(label);
            int k = clicks.FindIndex(c => c == label || c == plain);
            if (k < 0) return false;
            clicks.RemoveAt(k);
            return true;
        }

        internal static string Typed(string text)
        {
            string name = nextName;
            if (!repaint || typed == null) return text;
            text = typed;
            typed = null;
            focusName = name;
            GUIUtility.keyboardControl = controlId + 1;
            return text;
        }

        // The OnGUI passes of a frame: a KeyDown event for each key pressed, then Repaint.
        internal static void Pass(Msg m)
        {
            foreach (KeyCode k in Input.Down) Run(m, new Event { type = EventType.KeyDown, keyCode = k });
            Run(m, new Event { type = EventType.Repaint });
        }

        static void Run(Msg m, Event e)
        {
            Event.current = e;
            repaint = e.type == EventType.Repaint;
            building = new List<Item>();
            foreach (Component c in Frames.components.ToArray())
            {
                if (c.dead || !c.live || !c.started || !c.Has(m)) continue;
                color = Color.white;
                current = null;
                GUILayout.Reset();
                c.Send(m);
            }
            if (repaint) Drawn = building;
            building = new List<Item>();
            repaint = true;
            Event.current = new Event { type = EventType.Repaint };
        }

        internal static void Clear()
        {
            clicks.Clear();
            typed = null;
            GUIUtility.keyboardControl = 0;
            Drawn = new List<Item>();
        }
    }

    public static class GUILayout
    {
        sealed class Group { public bool across; public float x, y, w, h; }
        static readonly Stack<Group> groups = new Stack<Group>();
        internal static Rect last;
        const float Gap = 4f;

        internal static void Reset()
        {
            groups.Clear();
            groups.Push(new Group());
        }

        static Group Top => groups.Count > 0 ? groups.Peek() : Push(false, 0, 0);
        static Group Push(bool across, float x, float y) { var g = new Group { across = across, x = x, y = y }; groups.Push(g); return g; }

        // The next place in the row or column, of the size the options or the content ask for.
        internal static Rect Place(Vector2 size, GUILayoutOption[] options)
        {
            float w = size.x, h = size.y;
            if (options != null)
                foreach (GUILayoutOption o in options) { if (o.height) h = o.value; else w = o.value; }
            Group g = Top;
            Rect r = g.across ? new Rect(g.x + g.w, g.y, w, h) : new Rect(g.x, g.y + g.h, w, h);
            if (g.across) { g.w += w + Gap; g.h = Math.Max(g.h, h); }
            else { g.h += h + Gap; g.w = Math.Max(g.w, w); }
            return last = r;
        }

        static float Wanted(GUILayoutOption[] options, float otherwise)
        {
            if (options != null) foreach (GUILayoutOption o in options) if (!o.height) return o.value;
            return otherwise;
        }

        static Rect Text(string text, GUIStyle style, GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            Vector2 size = style.CalcSize(c);
            float w = Wanted(options, size.x);
            return Place(new Vector2(w, style.CalcHeight(c, w)), options);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(false, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(true, height);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Record("Label", text, Text(text, style, options));

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Item i = GUI.Record("Button", text, Text(text, style, options));
            bool hit = GUI.Clicked(text);
            if (i != null) i.On = hit;
            return hit;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Item i = GUI.Record("Toggle", text, Text(text, style, options));
            if (GUI.Clicked(text)) value = !value;
            if (i != null) i.On = value;
            return value;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            text = GUI.Typed(text ?? "");
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            GUI.Record("TextField", text, Text(text, GUI.skin.textField, options));
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            // The bounds are ignored and the value comes back unchanged; Unity places the thumb by
            // them and returns the dragged value.
            GUI.Item i = GUI.Record("Slider", null, Place(new Vector2(Wanted(options, 100f), 12f), options));
            if (i != null) i.Value = value;
            return value;
        }

        public static void Space(float pixels)
        {
            Group g = Top;
            if (g.across) g.w += pixels; else g.h += pixels;
        }

        /// <summary>
        /// Empty here, so nothing is pushed apart; Unity's flexible space takes up the free room in
        /// the row or column.
        /// </summary>
        public static void FlexibleSpace() { }

        /// <summary>
        /// The options are ignored here, where Unity applies width and height options to the group.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false);
        public static void EndVertical() => End();

        /// <summary>
        /// No clipping or scrolling in this stub: the options are ignored, the contents lay out as
        /// a plain column and the position comes back unchanged, where Unity clips to a view and
        /// returns the scrolled position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Begin(false);
            return scrollPosition;
        }
        public static void EndScrollView() => End();

        static void Begin(bool across)
        {
            Group g = Top;
            float x = g.across ? g.x + g.w : g.x, y = g.across ? g.y : g.y + g.h;
            Push(across, x, y);
        }

        static void End()
        {
            if (groups.Count <= 1) return;
            Group inner = groups.Pop();
            Place(new Vector2(inner.w, inner.h), null);
        }

        public sealed class HorizontalScope : IDisposable
        {
            public HorizontalScope(params GUILayoutOption[] options) { BeginHorizontal(options); }
            public void Dispose() => EndHorizontal();
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GUILayout.Place(new Vector2(width, height), options);
        public static Rect GetLastRect() => GUILayout.last;
    }
}
