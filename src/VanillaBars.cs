using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GardeRio
{
    /// <summary>
    /// The game's own health, stamina and eitr bars, one copy per member and bar.
    /// They live in their own layer, kept as the last child of the HUD so they are drawn
    /// above the rest of it.
    /// </summary>
    internal static class VanillaBars
    {
        internal enum Kind { Health, Stamina, Eitr }

        static readonly Dictionary<long, Bar> Bars = new Dictionary<long, Bar>();
        static RectTransform _layout;
        static Canvas _canvas;
        static bool _failed;

        static readonly Color StaminaFallback = new Color(1f, 0.8f, 0.1f);
        static readonly Color EitrFallback    = new Color(0.55f, 0.6f, 1f);

        internal static float Scale = 1f;
        static int _layoutFrame = -1;

        sealed class Bar
        {
            public GameObject Root;
            public RectTransform RootRect;
            public GuiBar Fast, Slow;
            public Vector2 Size, Offset;
            public int Frame;
        }

        /// <summary>Draws one value through the matching copied bar. False if that is not possible.</summary>
        internal static bool Place(long memberId, Kind kind, Rect rect, float part)
        {
            if (!Plugin.CfgVanillaBars.Value || _failed) return false;
            try
            {
                if (!EnsureLayout()) return false;

                // Kinds take 0 to 2, so keys never collide across members and each member uses
                // four slots. For example, member 5 with Stamina gives key 21.
                long key = memberId * 4 + (int)kind;
                if (!Bars.TryGetValue(key, out Bar bar) || bar.Root == null)
                {
                    // Beyond 96 copies all are destroyed rather than evicting one. Bars still in
                    // use are copied again on their next Place.
                    if (Bars.Count > 96) DestroyAll();
                    bar = Create(kind);
                    Bars[key] = bar;
                }

                // Scales the copy so that its measured health part fills rect. For example, a Size
                // of 200x20 drawn into 100x10 gives 0.5 on both axes.
                float sx = rect.width / bar.Size.x;
                float sy = rect.height / bar.Size.y;
                bar.RootRect.localScale = new Vector3(sx, sy, 1f);
                // Offset is scaled as well, so the health part's top-left lands on rect's corner.
                // Rect y grows downwards while layout y grows upwards, hence the minus.
                bar.RootRect.localPosition = new Vector3(
                    rect.x - bar.Offset.x * sx,
                    -rect.y - bar.Offset.y * sy,
                    0f);
                if (!bar.Root.activeSelf) bar.Root.SetActive(true);

                part = Mathf.Clamp01(part);
                bar.Fast.SetValue(part);
                if (bar.Slow != null) bar.Slow.SetValue(part);
                bar.Frame = Time.frameCount;
                return true;
            }
            catch (Exception ex)
            {
                // This stays set until NewScene, so a failing copy is not retried every frame.
                _failed = true;
                Plugin.Log.LogWarning(
                    "The game's own bar could not be used, drawing plain bars instead. " + ex.GetType().Name + ": " + ex.Message);
                DestroyAll();
                return false;
            }
        }

        /// <summary>Lets the copied bars be tried again after an earlier failure.</summary>
        internal static void NewScene() { _failed = false; }

        /// <summary>Hides every bar.</summary>
        internal static void HideAll()
        {
            foreach (Bar bar in Bars.Values)
                if (bar.Root != null && bar.Root.activeSelf) bar.Root.SetActive(false);
        }

        /// <summary>Hides the bars that were not placed since the previous frame.</summary>
        internal static void LateTick()
        {
            if (Bars.Count == 0) return;
            // Without a layout its copies are gone too, so the entries only hold destroyed
            // objects.
            if (_layout == null) { Bars.Clear(); return; }

            // A bar placed in this frame or the previous one stays. For example, one placed in
            // frame 10 is hidden by LateTick in frame 12.
            int previousFrame = Time.frameCount - 1;
            foreach (Bar bar in Bars.Values)
                if (bar.Root != null && bar.Frame < previousFrame && bar.Root.activeSelf) bar.Root.SetActive(false);
        }

        static void DestroyAll()
        {
            foreach (Bar bar in Bars.Values) if (bar.Root != null) UnityEngine.Object.Destroy(bar.Root);
            Bars.Clear();
        }

        static bool EnsureLayout()
        {
            Hud hud = Hud.instance;
            EnemyHud enemy = EnemyHud.instance;
            if (hud == null || hud.m_rootObject == null || enemy == null) return false;

            if (_layout == null)
            {
                // Old entries belonged to the destroyed layout.
                Bars.Clear();

                _layout = new GameObject("GardeRioBars", typeof(RectTransform)).transform as RectTransform;
                _layout.SetParent(hud.m_rootObject.transform, false);
                _layout.anchorMin = _layout.anchorMax = new Vector2(0f, 1f);
                _layout.pivot = new Vector2(0f, 1f);
                _layout.sizeDelta = Vector2.zero;
                _canvas = hud.m_rootObject.GetComponentInParent<Canvas>();
                // Forces the placement below to run in this frame.
                _layoutFrame = -1;
            }

            // Placement is measured at most once per frame, however many bars are placed.
            if (_layoutFrame == Time.frameCount) return true;
            _layoutFrame = Time.frameCount;

            // World placement needs the parent and a real transform scale.
            if (!(_layout.parent is RectTransform root)) return false;
            // Overlay canvases convert screen points without a camera.
            Camera cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;
            // Two points 100 pixels apart along the top screen edge give world units per screen
            // pixel.
            RectTransformUtility.ScreenPointToWorldPointInRectangle(
                root, new Vector2(0, Screen.height), cam, out Vector3 origin);
            RectTransformUtility.ScreenPointToWorldPointInRectangle(
                root, new Vector2(100, Screen.height), cam, out Vector3 aside);
            float worldPerPixel = Vector3.Distance(origin, aside) / 100f;
            Vector3 parentScale = root.lossyScale;
            if (worldPerPixel <= 0f || Mathf.Approximately(parentScale.x, 0f) || Mathf.Approximately(parentScale.y, 0f)) return false;

            _layout.position = origin;
            // Dividing by the parent's world scale makes one layout unit equal Scale screen
            // pixels. For example, worldPerPixel 0.01, parent 0.01 and Scale 1.5 give a local scale of 1.5.
            _layout.localScale = new Vector3(Scale * worldPerPixel / parentScale.x, Scale * worldPerPixel / parentScale.y, 1f);
            // Runs every frame, so the bars stay above HUD parts added later.
            _layout.SetAsLastSibling();
            return true;
        }

        static Color ColorOf(GuiBar source, Color fallback)
        {
            if (source == null || source.m_bar == null) return fallback;
            Image image = source.m_bar.GetComponent<Image>();
            return image != null ? image.color : fallback;
        }

        static void Paint(GuiBar bar, Color color)
        {
            if (bar == null || bar.m_bar == null) return;
            Image image = bar.m_bar.GetComponent<Image>();
            if (image != null) image.color = color;
        }

        /// <summary>
        /// Copies the game's own player bar, so whatever it is made of is copied exactly.
        /// Only child objects are hidden; nothing is added to the copy.
        /// </summary>
        static Bar Create(Kind kind)
        {
            EnemyHud enemy = EnemyHud.instance;
            // The player bar is preferred; the base bar is used only when no player bar exists.
            GameObject source = enemy.m_baseHudPlayer != null ? enemy.m_baseHudPlayer : enemy.m_baseHud;
            if (source == null) throw new InvalidOperationException("the game has no bar to copy");

            // Parented to the layout so that the measurements below are in layout space.
            GameObject copy = UnityEngine.Object.Instantiate(source, _layout);
            try
            {
                copy.name = "GardeRio_" + kind;
                // The source may be an inactive template.
                copy.SetActive(true);

                // The copy's own rotation and scale are reset.
                if (!(copy.transform is RectTransform rect) ||
                    !(copy.transform.Find("Health") is RectTransform health))
                    throw new InvalidOperationException("the copied bar has no 'Health' part");
                rect.localRotation = Quaternion.identity;
                rect.localScale = Vector3.one;

                // Everything except the health part is hidden, as is any text in it.
                foreach (Transform child in copy.transform)
                    if (child != health) child.gameObject.SetActive(false);
                foreach (TMP_Text text in health.GetComponentsInChildren<TMP_Text>(true))
                    text.gameObject.SetActive(false);
                // The copies must not catch clicks meant for the game.
                foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget = false;

                // The friendly fast bar is preferred over the plain one; the slow bar is kept.
                GuiBar fast = Find(health, "health_fast");
                GuiBar friendly = Find(health, "health_fast_friendly");
                GuiBar slow = Find(health, "health_slow");

                GuiBar bar = friendly != null ? friendly : fast;
                if (bar == null) throw new InvalidOperationException("the copied bar has no 'health_fast' part");
                // Only the chosen fast bar is shown.
                if (fast != null && fast != bar) fast.gameObject.SetActive(false);
                bar.gameObject.SetActive(true);
                if (slow != null) slow.gameObject.SetActive(true);

                // Stamina and eitr are copies of the health bar, so they are painted in the
                // HUD's own colours for them.
                Hud hud = Hud.instance;
                if (kind == Kind.Stamina)
                {
                    Paint(bar, ColorOf(hud != null ? hud.m_staminaBar2Fast : null, StaminaFallback));
                    // The slow fallback is the fast colour at 60%, here (0.6, 0.48, 0.06).
                    Paint(slow, ColorOf(hud != null ? hud.m_staminaBar2Slow : null, StaminaFallback * 0.6f));
                }
                else if (kind == Kind.Eitr)
                {
                    Paint(bar, ColorOf(hud != null ? hud.m_eitrBarFast : null, EitrFallback));
                    Paint(slow, ColorOf(hud != null ? hud.m_eitrBarSlow : null, EitrFallback * 0.6f));
                }

                // The size and offset of the health part are measured once in layout space.
                Canvas.ForceUpdateCanvases();
                Vector3[] corners = new Vector3[4];
                health.GetWorldCorners(corners);
                // Corner 1 is top-left and corner 3 is bottom-right.
                Vector3 a = _layout.InverseTransformPoint(corners[1]);
                Vector3 b = _layout.InverseTransformPoint(corners[3]);
                Vector2 size = new Vector2(b.x - a.x, a.y - b.y);
                // A degenerate size would make Place divide by almost zero.
                if (size.x < 1f || size.y < 1f) throw new InvalidOperationException("the copied bar has no size");

                return new Bar
                {
                    Root = copy,
                    RootRect = rect,
                    Fast = bar,
                    Slow = slow,
                    Size = size,
                    Offset = new Vector2(a.x - rect.localPosition.x, a.y - rect.localPosition.y),
                    Frame = Time.frameCount,
                };
            }
            catch
            {
                // The half-built copy is removed before rethrowing, so Place's handler leaves
                // nothing behind.
                UnityEngine.Object.Destroy(copy);
                throw;
            }
        }

        static GuiBar Find(Transform parent, string name)
        {
            Transform child = parent.Find(name);
            return child != null ? child.GetComponent<GuiBar>() : null;
        }
    }
}
