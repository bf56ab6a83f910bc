// Stand-in for Unity's IMGUI (UnityEngine.GUI, GUILayout, GUIStyle, GUISkin, Event, ...): records
// the controls of each pass so the host can print them and drive them (click, type, slide).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Unity's EventType has more members than these, such as ContextClick and Ignore.
    /// </summary>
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
        Used,
    }

    public class Event
    {
        private static readonly Event currentEvent = new Event();

        public static Event current => currentEvent;

        public EventType type { get; set; } = EventType.Layout;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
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
        LowerRight,
    }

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
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle()
        {
        }

        /// <summary>A copy with states and offsets of its own, so editing it leaves the original alone.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperLeft };
    }

    /// <summary>Sizes mean nothing here: nothing is laid out.</summary>
    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly GUISkin defaultSkin = new GUISkin();

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin => defaultSkin;

        /// <summary>
        /// The rect is ignored, unlike Unity, which draws and hit-tests the button inside it.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            return GUIHost.DoButton(text);
        }

        /// <summary>
        /// Does nothing here. In Unity, this moves keyboard focus to the control that was given
        /// this name with GUI.SetNextControlName.
        /// </summary>
        public static void FocusControl(string name)
        {
        }

        /// <summary>
        /// Does nothing here. In Unity, this lets the player drag the window by the given area.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The style and options are ignored, and screenRect comes back unchanged. Unity returns
        /// the rect after layout and any drag.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIHost.Record(GUIControlKind.Window, text, "");
            func(id);
            return screenRect;
        }

        /// <summary>
        /// Layout groups do nothing here, unlike Unity, which arranges the controls between Begin
        /// and End in a column or row.
        /// </summary>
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

        /// <summary>
        /// The scroll position comes back exactly as given, whereas Unity returns it updated after
        /// the player scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUIHost.Record(GUIControlKind.Label, text, "");
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIHost.Record(GUIControlKind.Label, text, "");
        }

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIHost.Record(GUIControlKind.Box, text, "");
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUIHost.DoButton(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.DoButton(text);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.DoToggle(value, text);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.DoTextField(text);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUIHost.DoSlider(value, leftValue, rightValue);
        }

        /// <summary>
        /// xCount and the style are ignored, unlike Unity, which lays the buttons out xCount to a
        /// row.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.DoSelectionGrid(selected, texts);
        }

        /// <summary>
        /// Adds no gap here, unlike Unity, where it pushes the next control along by the given
        /// pixels.
        /// </summary>
        public static void Space(float pixels)
        {
        }

        /// <summary>
        /// Adds no stretching space here, unlike Unity.
        /// </summary>
        public static void FlexibleSpace()
        {
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption();
        }
    }

    public enum GUIControlKind
    {
        Window,
        Label,
        Button,
        Toggle,
        TextField,
        Slider,
        Box,
        Tab,
    }

    /// <summary>One control as drawn in a pass.</summary>
    public class GUIControl
    {
        public GUIControlKind Kind { get; }

        /// <summary>The text as given, rich-text tags included.</summary>
        public string Text { get; }

        /// <summary>Slider value ("0.###"), toggle "on"/"off", text field text, "selected" on the picked tab; else "".</summary>
        public string Value { get; }

        public GUIControl(GUIControlKind kind, string text, string value)
        {
            Kind = kind;
            Text = text ?? "";
            Value = value ?? "";
        }
    }

    /// <summary>
    /// The host's side of IMGUI: runs the passes of a frame, keeps what the Repaint pass drew, and
    /// delivers one queued click or value per frame to the control at the same place in draw order.
    /// </summary>
    public static class GUIHost
    {
        private class Pending
        {
            public int Index;
            public GUIControl Target;
            public EventType Type;
            public string Value;
        }

        private static readonly Regex Tags = new Regex("<[^>]*>");

        private static IReadOnlyList<GUIControl> controls = new List<GUIControl>();
        private static List<GUIControl> recording = new List<GUIControl>();
        private static Pending pending;
        private static bool inputPass;

        /// <summary>The controls of the last Repaint pass, in draw order.</summary>
        public static IReadOnlyList<GUIControl> Controls => controls;

        /// <summary>
        /// One frame of IMGUI: a Layout pass, then, with an input queued, the input pass and the
        /// Layout that Unity runs ahead of the next event, then a Repaint pass.
        /// </summary>
        public static void RunPasses(Action drawAll)
        {
            Pending input = pending;
            pending = null;
            try
            {
                RunPass(drawAll, EventType.Layout);
                if (input != null)
                {
                    pending = input;
                    inputPass = true;
                    try
                    {
                        RunPass(drawAll, input.Type);
                    }
                    finally
                    {
                        inputPass = false;
                        pending = null;
                    }
                    RunPass(drawAll, EventType.Layout);
                }
                RunPass(drawAll, EventType.Repaint);
            }
            finally
            {
                controls = recording;
                recording = new List<GUIControl>();
                Event.current.type = EventType.Layout;
            }
        }

        /// <summary>
        /// Queues a click on the occurrence-th Button, Toggle or Tab whose text, tags stripped, equals
        /// label, or (when none equals it) starts with it. False when there is no such control.
        /// </summary>
        public static bool Click(string label, int occurrence = 1)
        {
            string wanted = (label ?? "").Trim();
            List<int> exact = new List<int>();
            List<int> prefix = new List<int>();
            for (int i = 0; i < controls.Count; i++)
            {
                GUIControl c = controls[i];
                if (c.Kind != GUIControlKind.Button && c.Kind != GUIControlKind.Toggle && c.Kind != GUIControlKind.Tab) continue;
                string text = StripTags(c.Text).Trim();
                if (text == wanted) exact.Add(i);
                else if (text.StartsWith(wanted, StringComparison.Ordinal)) prefix.Add(i);
            }

            List<int> found = exact.Count > 0 ? exact : prefix;
            if (occurrence < 1 || occurrence > found.Count) return false;

            int index = found[occurrence - 1];
            pending = new Pending { Index = index, Target = controls[index], Type = EventType.MouseUp };
            return true;
        }

        /// <summary>
        /// Queues a value for control index of Controls: text for a TextField, an invariant float for
        /// a Slider, "on"/"off"/"true"/"false" for a Toggle. False for anything else.
        /// </summary>
        public static bool Set(int index, string value)
        {
            if (index < 0 || index >= controls.Count || value == null) return false;
            GUIControl c = controls[index];
            EventType type;

            switch (c.Kind)
            {
                case GUIControlKind.TextField:
                    type = EventType.KeyDown;
                    break;
                case GUIControlKind.Slider:
                    if (!float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
                    type = EventType.MouseDrag;
                    break;
                case GUIControlKind.Toggle:
                    if (ParseToggle(value) == null) return false;
                    type = EventType.MouseUp;
                    break;
                default:
                    return false;
            }

            pending = new Pending { Index = index, Target = c, Type = type, Value = value };
            return true;
        }

        public static string StripTags(string text)
        {
            return text == null ? "" : Tags.Replace(text, "");
        }

        private static void RunPass(Action drawAll, EventType type)
        {
            recording = new List<GUIControl>();
            Event.current.type = type;
            GUI.color = Color.white;
            drawAll();
        }

        // --- controls --------------------------------------------------------

        internal static void Record(GUIControlKind kind, string text, string value)
        {
            recording.Add(new GUIControl(kind, text, value));
        }

        internal static bool DoButton(string text)
        {
            bool clicked = Take(GUIControlKind.Button, text, out _);
            Record(GUIControlKind.Button, text, "");
            return clicked;
        }

        internal static bool DoToggle(bool value, string text)
        {
            if (Take(GUIControlKind.Toggle, text, out string given))
                value = given == null ? !value : ParseToggle(given).Value;
            Record(GUIControlKind.Toggle, text, value ? "on" : "off");
            return value;
        }

        internal static string DoTextField(string text)
        {
            text = text ?? "";
            if (Take(GUIControlKind.TextField, text, out string given)) text = given;
            Record(GUIControlKind.TextField, text, text);
            return text;
        }

        internal static float DoSlider(float value, float left, float right)
        {
            if (Take(GUIControlKind.Slider, "", out string given))
            {
                float v = float.Parse(given.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                value = Math.Clamp(v, Math.Min(left, right), Math.Max(left, right));
            }
            Record(GUIControlKind.Slider, "", value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        internal static int DoSelectionGrid(int selected, string[] texts)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                if (Take(GUIControlKind.Tab, texts[i], out _)) result = i;
                Record(GUIControlKind.Tab, texts[i], i == selected ? "selected" : "");
            }
            return result;
        }

        /// <summary>
        /// True when this is the input pass and the control about to be recorded is the queued
        /// one: same place in draw order, same kind, same text (a text field's text is its value).
        /// The event is then used, as Unity marks it, so it reaches one control only.
        /// </summary>
        private static bool Take(GUIControlKind kind, string text, out string value)
        {
            value = null;
            if (!inputPass || pending == null || pending.Index != recording.Count) return false;

            GUIControl target = pending.Target;
            bool same = target.Kind == kind && (kind == GUIControlKind.TextField || target.Text == (text ?? ""));
            if (!same) return false;

            value = pending.Value;
            pending = null;
            Event.current.type = EventType.Used;
            return true;
        }

        private static bool? ParseToggle(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "on":
                case "true":
                    return true;
                case "off":
                case "false":
                    return false;
                default:
                    return null;
            }
        }
    }
}
