// Stand-in for the Unity engine: camera, physics, textures, sprites, fonts, canvas, screen and log.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Messages go only to the process console here, unlike Unity, which writes them to the
        /// Player or Editor log and the Console window.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 in this stub, unlike Unity, which reports the current
        /// window or display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    // ---- camera ----

    public class Camera : Behaviour
    {
        /// <summary>
        /// A new camera starts at 65 degrees in this stub, unlike Unity, where a new Camera's
        /// default field of view is 60 degrees.
        /// </summary>
        public float fieldOfView { get; set; } = 65f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>
        /// A plain perspective projection onto the 1920x1080 screen: x and y in pixels from the
        /// bottom left, z the depth along the camera's forward (negative behind it).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float depth = local.z;
            float d = Math.Abs(depth) < 1e-6f ? (depth < 0f ? -1e-6f : 1e-6f) : depth;
            float focal = pixelHeight / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(pixelWidth / 2f + local.x * focal / d, pixelHeight / 2f + local.y * focal / d, depth);
        }
    }

    // ---- physics: every collider is a sphere ----

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>A plain sphere: centre (a local offset) and radius, scaled by the transform.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Every active collider the ray meets within maxDistance, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (var o in Object.Live.ToArray())
            {
                if (!(o is Collider c) || c.m_destroyed || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger)
                {
                    bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                        (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
                    if (!hitTriggers) continue;
                }
                // Ray against sphere: |origin + t dir - centre| = r. A ray starting inside a
                // collider does not hit it, as in Unity.
                var centre = c.WorldCenter;
                float r = c.WorldRadius;
                var oc = origin - centre;
                float b = Vector3.Dot(oc, dir);
                float cc = oc.sqrMagnitude - r * r;
                if (cc <= 0f) continue;
                float disc = b * b - cc;
                if (disc < 0f) continue;
                float t = -b - (float)Math.Sqrt(disc);
                if (t < 0f || t > maxDistance) continue;
                var point = origin + dir * t;
                hits.Add(new RaycastHit { collider = c, point = point, normal = (point - centre).normalized, distance = t });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
    }

    public struct LayerMask
    {
        // The game's layers by name (a fixed table in the stand-in).
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 }, { "character_net", 14 },
            { "static_solid", 15 }, { "piece_nonsolid", 16 }, { "character_ghost", 17 }, { "hitbox", 19 },
            { "Default_small", 20 }, { "character_noenv", 26 }, { "vehicle", 28 },
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) =>
            layerName != null && Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    // ---- textures, sprites, fonts ----

    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }
    public class Texture : Object
    {
        protected int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
    }

    /// <summary>Pixels kept in a Color array, row by row from the bottom.</summary>
    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        /// <summary>Stand-in only: how many times Apply has been called.</summary>
        public int applyCount;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = Math.Max(0, width);
            m_height = Math.Max(0, height);
            format = textureFormat;
            m_pixels = new Color[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        public override int width { get => m_width; set => throw new NotSupportedException("A Texture2D keeps its size; use Reinitialize."); }
        public override int height { get => m_height; set => throw new NotSupportedException("A Texture2D keeps its size; use Reinitialize."); }

        private int Index(int x, int y)
        {
            // Out of range coordinates repeat, as with the default wrap mode.
            x = ((x % m_width) + m_width) % m_width;
            y = ((y % m_height) + m_height) % m_height;
            return y * m_width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (m_pixels.Length == 0) return;
            m_pixels[Index(x, y)] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("SetPixels needs width * height colours.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Both flags are ignored, and no pixels are uploaded to the GPU or mipmaps rebuilt in this
        /// stub. Apply only adds one to applyCount, unlike Unity, which uploads the changed pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => applyCount++;

        public bool Reinitialize(int width, int height)
        {
            m_width = width; m_height = height;
            m_pixels = new Color[width * height];
            return true;
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }
    }

    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }

    /// <summary>A part of a texture. Its properties can be set by the stand-in's callers.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public Rect textureRect { get; set; }
        public Vector2 pivot { get; set; }
        public Vector4 border { get; set; }
        public bool packed { get; set; }
        public SpritePackingMode packingMode { get; set; } = SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation { get; set; } = SpritePackingRotation.None;
        public float pixelsPerUnit { get; set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                textureRect = rect,
                pivot = pivot,
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    /// <summary>A font that has every character except the ones listed in missingCharacters.</summary>
    public class Font : Object
    {
        /// <summary>Stand-in only: the characters this font lacks.</summary>
        public readonly HashSet<char> missingCharacters = new HashSet<char>();

        public Font() { }
        public Font(string name) { this.name = name; }

        public bool dynamic { get; set; } = true;
        public int fontSize { get; set; } = 16;

        public bool HasCharacter(char c) => !missingCharacters.Contains(c);
    }

    // ---- canvas ----

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        /// <summary>Stand-in only: how many times ForceUpdateCanvases has been called.</summary>
        public static int forceUpdateCount;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }

        /// <summary>
        /// No canvas or layout is rebuilt in this stub, and the call only adds one to
        /// forceUpdateCount, unlike Unity, which brings every canvas's layout and geometry up to
        /// date.
        /// </summary>
        public static void ForceUpdateCanvases() => forceUpdateCount++;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Plain: screen pixels map one to one onto world units on the rectangle's plane, so the
        /// answer is (x, y, the rectangle's z). The camera is not used.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            if (rect == null) { worldPoint = Vector3.zero; return false; }
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
    }
}
