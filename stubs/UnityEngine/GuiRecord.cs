// Stand-in for the Unity engine: GuiRecord is the stand-in's own note of what IMGUI drew, and its queued clicks and typing.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only. During a frame's Repaint pass GUI.Label, GUI.Button, GUI.TextField and
    /// GUI.DrawTexture(WithTexCoords) add an entry to Current; once the frame's passes are done
    /// Last holds that frame's list. Clicks and typing queued here are played in the next frame.
    /// </summary>
    public static class GuiRecord
    {
        /// <summary>One drawn thing: Kind is "label", "button", "field" or "texture"; Rect in screen pixels from the top left.</summary>
        public sealed class Entry
        {
            public string Kind;
            public string Text;
            public Rect Rect;
            public bool Enabled;
            public Color Color;

            public override string ToString() => string.Format(CultureInfo.InvariantCulture,
                "{0} \"{1}\" at ({2:F0}, {3:F0}) {4:F0}x{5:F0}{6}", Kind, Text, Rect.x, Rect.y, Rect.width, Rect.height,
                Enabled ? "" : " (disabled)");
        }

        internal sealed class Click
        {
            public string Text;       // matched inside the button's text, ignoring case
            public int Number;        // or the n-th button, from 1
            public Vector2? ScreenPoint;
            public bool Spent;
            public int Seen;          // buttons met so far in the MouseDown pass
        }

        private sealed class Typing
        {
            public int Number;
            public string Text;
        }

        private static readonly object Gate = new object();
        private static readonly Queue<Click> Clicks = new Queue<Click>();
        private static Typing s_typing;
        private static int s_fields;

        /// <summary>The list the running frame's Repaint pass adds to.</summary>
        public static List<Entry> Current { get; private set; } = new List<Entry>();

        /// <summary>What the last finished frame drew.</summary>
        public static List<Entry> Last { get; private set; } = new List<Entry>();

        /// <summary>The next frame's MouseDown pass clicks the first enabled button whose text contains the text (ignoring case).</summary>
        public static void QueueClick(string text)
        {
            lock (Gate) Clicks.Enqueue(new Click { Text = text ?? "" });
        }

        /// <summary>The next frame's MouseDown pass clicks button n (from 1, in the order of the last repaint), if it is enabled.</summary>
        public static void QueueClickButton(int n)
        {
            lock (Gate) Clicks.Enqueue(new Click { Number = n });
        }

        /// <summary>Text field n (from 1, in the order of the last repaint) gets the text the next time it is drawn, and the keyboard.</summary>
        public static void TypeInto(int n, string text)
        {
            lock (Gate) s_typing = new Typing { Number = n, Text = text ?? "" };
        }

        // ---- used by the engine and GUI ----

        internal static bool Recording;
        internal static Click ActiveClick;

        internal static void BeginFrame(out Click click)
        {
            lock (Gate) click = Clicks.Count > 0 ? Clicks.Dequeue() : null;
            if (click != null) click.ScreenPoint = Aim(click);
            Current = new List<Entry>();
        }

        internal static void EndFrame() => Last = Current;

        internal static void BeginPass()
        {
            s_fields = 0;
            if (ActiveClick != null) ActiveClick.Seen = 0;
        }

        internal static void Add(string kind, string text, Rect rect, bool enabled, Color color)
        {
            if (!Recording) return;
            Current.Add(new Entry { Kind = kind, Text = text, Rect = rect, Enabled = enabled, Color = color });
        }

        // The pointer for the click: the middle of the button it names in the last repaint.
        private static Vector2? Aim(Click click)
        {
            int n = 0;
            foreach (var e in Last)
            {
                if (e.Kind != "button") continue;
                n++;
                bool hit = click.Number > 0
                    ? n == click.Number
                    : e.Enabled && e.Text.IndexOf(click.Text, StringComparison.OrdinalIgnoreCase) >= 0;
                if (hit) return e.Rect.center;
            }
            return null;
        }

        /// <summary>Called by each GUI.Button in the MouseDown pass: true when it takes the queued click.</summary>
        internal static bool TakeClick(string text, bool enabled)
        {
            var click = ActiveClick;
            if (click == null || click.Spent) return false;
            click.Seen++;
            bool named = click.Number > 0
                ? click.Seen == click.Number
                : (text ?? "").IndexOf(click.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!named || !enabled) return false;
            click.Spent = true;
            return true;
        }

        /// <summary>Called by each GUI.TextField: the typed text when this is the field it was typed into.</summary>
        internal static bool TakeTyped(out string text)
        {
            s_fields++;
            lock (Gate)
            {
                if (s_typing != null && s_typing.Number == s_fields)
                {
                    text = s_typing.Text;
                    s_typing = null;
                    return true;
                }
            }
            text = null;
            return false;
        }

        // The place of the text field being drawn in the running pass, from 1.
        internal static int FieldNumber => s_fields;

        internal static void Reset()
        {
            lock (Gate) { Clicks.Clear(); s_typing = null; }
            Recording = false;
            ActiveClick = null;
            s_fields = 0;
            Current = new List<Entry>();
            Last = new List<Entry>();
        }
    }
}
