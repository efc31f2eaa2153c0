// Stand-in for the Unity engine: the clock and the engine's frame loop (Engine is the stand-in's own).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The stand-in's clock: it moves only with Engine.Frame and Time.Advance.</summary>
    public static class Time
    {
        private const float FrameLength = 1f / 30f;
        private static double s_real;
        private static double s_scaled;

        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)s_real;
        public static float unscaledTime => (float)s_real;
        public static float time => (float)s_scaled;
        public static float deltaTime => FrameLength * timeScale;
        public static int frameCount { get; private set; }

        /// <summary>Stand-in only: moves the clock ahead (time by the seconds times timeScale).</summary>
        public static void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            s_real += seconds;
            s_scaled += seconds * timeScale;
        }

        internal static void NextFrame()
        {
            frameCount++;
            s_real += FrameLength;
            s_scaled += FrameLength * timeScale;
        }
    }

    /// <summary>
    /// Stand-in only: runs the engine's frames. Frame: the clock moves one frame (1/30 s); each
    /// active, enabled behaviour gets Start (once) and Update, then LateUpdate; then the IMGUI
    /// passes run every OnGUI for a Layout event, a Repaint event (which GuiRecord notes) and, when
    /// a click is queued, a MouseDown event; then key presses made for the frame are spent.
    /// </summary>
    public static class Engine
    {
        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            Time.NextFrame();
            Input.BeginFrame();
            try
            {
                var behaviours = MonoBehaviour.Behaviours.ToArray();

                foreach (var b in behaviours)
                    if (!b.m_started && Runs(b)) { b.m_started = true; b.Call("Start"); }
                foreach (var b in behaviours)
                    if (b.m_started && Runs(b)) b.Call("Update");
                foreach (var b in behaviours)
                    if (b.m_started && Runs(b)) b.Call("LateUpdate");

                GuiPasses();
            }
            finally
            {
                Input.EndFrame();
            }
        }

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Destroys every object and clears the registries, the input and the GUI state. The clock keeps running.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray())
            {
                try { Object.DestroyImmediate(o); }
                catch (Exception e) { Console.Error.WriteLine("Engine.Reset: " + e); }
            }
            Object.Live.Clear();
            MonoBehaviour.Behaviours.Clear();
            Input.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUI.ResetState();
            GUIUtility.keyboardControl = 0;
            GUIUtility.hotControl = 0;
            GuiRecord.Reset();
            Event.current = null;
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.m_awoken && b.isActiveAndEnabled;

        private static void GuiPasses()
        {
            var drawers = new List<MonoBehaviour>();
            foreach (var b in MonoBehaviour.Behaviours)
                if (b.Has("OnGUI")) drawers.Add(b);

            GuiRecord.BeginFrame(out var click);

            Pass(drawers, EventType.Layout, null);
            GuiRecord.Recording = true;
            try { Pass(drawers, EventType.Repaint, null); }
            finally { GuiRecord.Recording = false; }
            if (click != null)
            {
                GuiRecord.ActiveClick = click;
                try { Pass(drawers, EventType.MouseDown, click.ScreenPoint); }
                finally { GuiRecord.ActiveClick = null; }
            }

            GuiRecord.EndFrame();
            Event.current = null;
        }

        private static void Pass(List<MonoBehaviour> drawers, EventType type, Vector2? mouse)
        {
            // Event mouse positions count from the top left; Input's from the bottom left.
            var pointer = mouse ?? new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var e = new Event { type = type, button = 0, clickCount = type == EventType.MouseDown ? 1 : 0 };
            e.screenMouse = pointer;
            Event.current = e;
            GuiRecord.BeginPass();
            foreach (var b in drawers)
            {
                if (!Runs(b) || !b.m_started) continue;
                GUI.BeginCall();
                var m = MonoBehaviour.Find(b.GetType(), "OnGUI");
                try { m.Invoke(b, null); }
                catch (TargetInvocationException ex) when (ex.InnerException is ExitGUIException) { }
                catch (TargetInvocationException ex) { b.Report("OnGUI", ex.InnerException ?? ex); }
                finally { GUI.EndCall(); }
            }
        }
    }
}
