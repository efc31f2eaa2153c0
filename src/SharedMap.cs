using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GardeRio
{
    /// <summary>Share map exploration: where a member has been, the group has been too.</summary>
    internal static class SharedMap
    {
        // Minimap's pixel conversion and fog reveal are not public, so they are bound by reflection.
        private delegate void WorldToPixelFn(Minimap map, Vector3 point, out int px, out int py);

        private static WorldToPixelFn _toPixel;
        private static Func<Minimap, int, int, bool> _exploreOthers;
        private static FieldInfo _pixelSize;
        private static FieldInfo _textureSize;
        private static FieldInfo _fog;
        private static bool _bound;
        private static bool _usable;
        private static float _nextTick;
        /// <summary>
        /// The position of each member's last reveal. Forget clears it, so every member reveals
        /// again.
        /// </summary>
        private static readonly Dictionary<long, Vector3> LastRevealed = new Dictionary<long, Vector3>();

        internal static void Forget() { LastRevealed.Clear(); }

        // Binding can fail on another Valheim build (a renamed member) - then this stays off, rather
        // than crashing - and the reason goes to the log.
        private static void Bind()
        {
            // Set before trying, so a failed bind is not retried on every tick.
            _bound = true;
            try
            {
                _toPixel = AccessTools.MethodDelegate<WorldToPixelFn>(AccessTools.Method(typeof(Minimap), "WorldToPixel"));
                _exploreOthers = AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(
                    AccessTools.Method(typeof(Minimap), "ExploreOthers", new Type[] { typeof(int), typeof(int) }));
                _pixelSize = AccessTools.Field(typeof(Minimap), "m_pixelSize");
                _textureSize = AccessTools.Field(typeof(Minimap), "m_textureSize");
                _fog = AccessTools.Field(typeof(Minimap), "m_fogTexture");
                _usable = _toPixel != null && _exploreOthers != null
                       && _pixelSize != null && _textureSize != null && _fog != null;
            }
            catch (Exception e)
            {
                _usable = false;
                Plugin.Log.LogWarning("Shared exploration is off: the map could not be bound. " + e.Message);
            }
        }

        internal static void Tick()
        {
            if (!Client.InGroup || !Client.ShareExploration) return;

            float now = Time.realtimeSinceStartup;
            if (now < _nextTick) return;
            // At most one pass every two seconds of real time.
            _nextTick = now + 2f;

            Minimap map = Minimap.instance;
            if (map == null) return;

            if (!_bound) Bind();
            if (!_usable) return;

            // Each online member uncovers the area around where he stands, once he has moved far enough.
            foreach (Client.Member m in Client.Members)
            {
                if (m.Id == Client.MyId || !m.Online) continue;

                Vector3 last;
                // A member who has moved less than 8 m since his last reveal is skipped. The first
                // sighting always reveals.
                if (LastRevealed.TryGetValue(m.Id, out last) && Vector3.Distance(last, m.Pos) < 8f) continue;

                LastRevealed[m.Id] = m.Pos;
                Reveal(map, m.Pos, Client.ShareRadius);
            }
        }

        private static void Reveal(Minimap map, Vector3 position, float radius)
        {
            float pixelSize = Convert.ToSingle(_pixelSize.GetValue(map));
            int size = Convert.ToInt32(_textureSize.GetValue(map));
            if (pixelSize <= 0f || size <= 0) return;

            // Radius in fog pixels, rounded up: a 50 m radius at 12 m per pixel gives r = 5.
            int r = Mathf.CeilToInt(radius / pixelSize);

            int cx, cy;
            _toPixel(map, position, out cx, out cy);

            bool changed = false;
            // Only pixels inside both the texture and the circle of radius r are visited. The
            // circle test uses squared distances, so no square root is needed.
            for (int y = cy - r; y <= cy + r; y++)
                if (y >= 0 && y < size)
                    for (int x = cx - r; x <= cx + r; x++)
                        if (x >= 0 && x < size)
                        {
                            int dx = x - cx, dy = y - cy;
                            // One true from ExploreOthers is enough to require the Apply below.
                            if (dx * dx + dy * dy <= r * r && _exploreOthers(map, x, y)) changed = true;
                        }

            // Without the Apply the texture keeps its old picture no matter what was written into it.
            if (!changed) return;

            Texture2D fog = _fog.GetValue(map) as Texture2D;
            if (fog != null) fog.Apply();
        }
    }
}
