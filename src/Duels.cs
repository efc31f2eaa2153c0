/*
 * Handles the client's side of duels. It keeps a throttled list of groups that can be challenged,
 * and it sends challenge and give-up messages. Enemy and arena checks use only the state held in
 * GuildsAndDuels. Tick first keeps a single map pin on the arena centre. It then holds the
 * player's PvP on while they are in a duel or inside the arena circle, and restores the earlier
 * setting once neither applies. Reset puts the inventory toggle back if PvP was being held.
 */
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GardeRio
{
    /// <summary>
    /// Duels. The arena is found from the server's broadcast. Everything else here is the client's own half -
    /// forcing the PvP bit while there, the list, and the map pin.
    /// </summary>
    internal static class Duels
    {
        internal sealed class Entry
        {
            public int Id;
            public string Title = "";
            public int Count;
            public bool LeaderOnline;
            public bool Busy;
        }

        internal static readonly List<Entry> Groups = new List<Entry>();
        private static float _nextRequest;

        /// <summary>
        /// True from the tick that starts holding PvP on until the tick that lets it go; _before is
        /// the PvP state captured at that first tick.
        /// </summary>
        private static bool _forced;
        private static bool _before;
        /// <summary>
        /// The pin and the minimap it was added to, so a new minimap instance can be told apart
        /// from the old one.
        /// </summary>
        private static Minimap.PinData _pin;
        private static Minimap _map;

        internal static bool PvpHeld { get { return _forced; } }

        internal static void Reset()
        {
            Groups.Clear();
            _nextRequest = 0f;

            // Only the inventory toggle is set back here, without firing its change handler; the
            // player's own PvP flag is not changed by Reset.
            if (_forced && InventoryGui.instance != null && InventoryGui.instance.m_pvp != null)
                InventoryGui.instance.m_pvp.SetIsOnWithoutNotify(_before);
            _forced = false;
            _pin = null;
            _map = null;
        }

        internal static void RequestList()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextRequest) return;
            _nextRequest = now + 3f;

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.DuelList);
            Net.ToServer(pkg);
        }

        internal static void Read(ZPackage pkg)
        {
            Groups.Clear();
            int count = pkg.ReadInt();
            // At most 100 entries are read.
            for (int i = 0; i < count && i < 100; i++)
            {
                Groups.Add(new Entry
                {
                    Id = pkg.ReadInt(),
                    Title = pkg.ReadString() ?? "",
                    Count = pkg.ReadInt(),
                    LeaderOnline = pkg.ReadBool(),
                    Busy = pkg.ReadBool()
                });
            }
        }

        internal static void Challenge(int groupId)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.DuelChallenge);
            pkg.Write(groupId);
            Net.ToServer(pkg);
        }

        internal static void GiveUp()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.DuelEnd);
            Net.ToServer(pkg);
        }

        /// <summary>With whom they are in a duel, by the roster - or not at all.</summary>
        internal static bool IsEnemy(long playerId)
        {
            // A zero EnemyGroup never matches, so a player with no group is never counted as an
            // enemy.
            return Client.ServerPresent && GuildsAndDuels.InDuel && GuildsAndDuels.EnemyGroup != 0
                   && Roster.GroupIdOf(playerId) == GuildsAndDuels.EnemyGroup;
        }

        internal static bool InArena(Vector3 position)
        {
            if (!Client.ServerPresent || !GuildsAndDuels.Arena) return false;
            float dx = position.x - GuildsAndDuels.ArenaCentre.x;
            float dz = position.z - GuildsAndDuels.ArenaCentre.z;
            // Squared distance on the x-z plane, ignoring height. With centre (0,0,0) and radius
            // 10, the point (6,50,8) gives 36+64=100, which is not more than 100, so it counts as
            // inside.
            return dx * dx + dz * dz <= GuildsAndDuels.ArenaRadius * GuildsAndDuels.ArenaRadius;
        }

        // ----------------------------------------------------------------- client

        /// <summary>
        /// PvP is held on while it is owed and let fall again the moment it is not - back to what it was before.
        /// </summary>
        internal static void Tick(Player me)
        {
            SyncPin();

            bool wanted = Client.ServerPresent && GuildsAndDuels.Known
                          && (GuildsAndDuels.InDuel || InArena(me.transform.position));

            Toggle toggle = InventoryGui.instance != null ? InventoryGui.instance.m_pvp : null;

            if (wanted)
            {
                // The earlier state is captured only on the first forcing tick; later ticks would
                // otherwise record the forced true.
                if (!_forced)
                {
                    _forced = true;
                    _before = me.IsPVPEnabled();
                }
                // The toggle and the player's flag are each changed only when they differ, so a
                // steady state does no work each tick.
                if (toggle != null && !toggle.isOn) toggle.SetIsOnWithoutNotify(true);
                if (!me.IsPVPEnabled()) me.SetPVP(true);
            }
            else if (_forced)
            {
                _forced = false;
                // Both are put back to _before, and only where they differ from it.
                if (toggle != null && toggle.isOn != _before) toggle.SetIsOnWithoutNotify(_before);
                if (me.IsPVPEnabled() != _before) me.SetPVP(_before);
            }
        }

        private static void SyncPin()
        {
            Minimap map = Minimap.instance;
            if (map == null) { _pin = null; _map = null; return; }

            // A different minimap instance means the old pin belonged to the old map, so it is
            // forgotten rather than removed.
            if (_map != map) { _pin = null; _map = map; }

            bool wanted = Client.ServerPresent && GuildsAndDuels.Arena;
            if (!wanted)
            {
                if (_pin != null) map.RemovePin(_pin);
                _pin = null;
                return;
            }

            // The pin is added once and afterwards only moved, so repeated ticks do not stack
            // pins.
            if (_pin == null)
                _pin = map.AddPin(GuildsAndDuels.ArenaCentre, Minimap.PinType.Icon3, Strings.T("arena"), false, false, 0L, default(PlatformUserID));
            else
                _pin.m_pos = GuildsAndDuels.ArenaCentre;
        }
    }
}
