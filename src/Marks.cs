using UnityEngine;

namespace GardeRio
{
    /// <summary>The group's mark: one target all of us can see, a pin on the map, a panel over it.</summary>
    internal static class Marks
    {
        private static Minimap.PinData _pin;
        private static ZDOID _pinFor = ZDOID.None;
        private static Minimap _map;

        // The live object of the mark is looked up at most twice a second (FindInstance is not free)
        // and kept until the game takes it away.
        private static ZDOID _cachedId = ZDOID.None;
        private static Character _cached;
        private static float _nextLookup;

        internal static void Forget()
        {
            _pin = null;
            _map = null;
            _cached = null;
            _cachedId = ZDOID.None;
        }

        internal static Character Target()
        {
            if (!Extra.Marked) return null;

            // known means the cache already belongs to the current mark.
            bool known = _cachedId == Extra.MarkId;

            // A destroyed Unity object compares equal to null, so a despawned target falls through
            // to a new lookup.
            if (known && _cached != null) return _cached;

            float now = Time.realtimeSinceStartup;
            // This mark was searched for within the last half second and not found, so report
            // nothing rather than search again.
            if (known && now < _nextLookup) return null;

            _cachedId = Extra.MarkId;
            _nextLookup = now + 0.5f;
            // Cleared before any early return, so a stale character is never handed out.
            _cached = null;

            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ZDOMan.instance == null) return null;

            GameObject inst = scene.FindInstance(Extra.MarkId);
            _cached = inst != null ? inst.GetComponent<Character>() : null;
            return _cached;
        }

        internal static Vector3 Above(Character target)
        {
            // If GetTopPoint throws, the fallback is 2.5 m above the feet.
            try { return target.GetTopPoint() + Vector3.up * 0.6f; }
            catch { return target.transform.position + Vector3.up * 2.5f; }
        }

        internal static string Label()
        {
            string name = Extra.MarkName ?? "";
            try { if (Localization.instance != null) name = Localization.instance.Localize(name); } catch { }
            // One star per level above the first, at most five.
            if (Extra.MarkLevel > 1) name += " " + new string('*', Mathf.Min(Extra.MarkLevel - 1, 5));
            // Example: a level-3 target named Troll reads "Troll **".
            return name;
        }

        /// <summary>Marks the target the player is looking at; the marked one again, or nothing,
        /// takes the mark back.</summary>
        internal static void Toggle(Player me)
        {
            // Without the host's feature word there is no mark to set or clear.
            if (me == null || !Client.InGroup || !Extra.Known) return;

            Character target = Pick(me);
            ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;

            if (view == null || !view.IsValid())
            {
                // Nothing - unmarks, so one key does both.
                if (Extra.Marked) Send(false, ZDOID.None, Vector3.zero, "", 1);
                return;
            }

            ZDOID id = view.GetZDO().m_uid;
            // The mark is compared by network id, so marking the same creature again clears it.
            if (Extra.Marked && id == Extra.MarkId)
            {
                Send(false, ZDOID.None, Vector3.zero, "", 1);
                return;
            }

            string name = target is Player ? ((Player)target).GetPlayerName() : target.m_name;
            Send(true, id, target.transform.position, name, target.GetLevel());
        }

        private static void Send(bool set, ZDOID id, Vector3 position, string name, int level)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.Mark);
            pkg.Write(set);
            if (set)
            {
                pkg.Write(id);
                pkg.Write(position);
                pkg.Write(name ?? "");
                pkg.Write(level);
            }
            Net.ToServer(pkg);
        }

        private static bool CanMark(Character candidate, Player me)
        {
            if (candidate == null || candidate == me || candidate.IsDead()) return false;
            Player asPlayer = candidate as Player;
            // Other players can be marked, but group members cannot.
            return asPlayer == null || !Client.IsMember(asPlayer.GetPlayerID());
        }

        /// <summary>What the character is hovering, else the one nearest the center of the view,
        /// within 80 meters.</summary>
        private static Character Pick(Player me)
        {
            Character hover = me.GetHoverCreature();
            if (CanMark(hover, me)) return hover;

            if (GameCamera.instance == null) return null;
            Transform cam = GameCamera.instance.transform;

            Character best = null;
            // Only candidates less than 4 degrees off the view center qualify, and the smallest
            // angle wins.
            float bestAngle = 4f;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!CanMark(candidate, me)) continue;

                Vector3 toIt = candidate.GetCenterPoint() - cam.position;
                if (toIt.magnitude > 80f) continue;

                float angle = Vector3.Angle(cam.forward, toIt);
                if (angle < bestAngle) { bestAngle = angle; best = candidate; }
            }
            return best;
        }

        /// <summary>The pin on the map: it follows the target while it is loaded, else stays at the
        /// position the host last gave.</summary>
        internal static void Sync()
        {
            Minimap map = Minimap.instance;
            if (map == null) { _pin = null; _map = null; return; }

            // A new Minimap has none of the old pins, so the old reference is dropped without
            // RemovePin.
            if (_map != map)
            {
                _pin = null;
                _map = map;
            }

            if (!Plugin.CfgMark.Value || !Plugin.CfgMarkPin.Value || !Client.InGroup || !Extra.Marked)
            {
                if (_pin != null) map.RemovePin(_pin);
                _pin = null;
                return;
            }

            // The mark moved to another target, so the old pin and its label are rebuilt.
            if (_pin != null && _pinFor != Extra.MarkId)
            {
                map.RemovePin(_pin);
                _pin = null;
            }

            Character target = Target();
            // While the target is not loaded, the pin rests at the host's last position.
            Vector3 where = target != null ? target.transform.position : Extra.MarkPos;

            if (_pin == null)
            {
                _pin = map.AddPin(where, Minimap.PinType.Boss, Label(), false, false);
                _pinFor = Extra.MarkId;
            }
            else _pin.m_pos = where;
        }
    }
}
