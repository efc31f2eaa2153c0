/*
 * Keeps one death pin on the local minimap for each other group member who has a recorded death.
 * Each Sync call builds the set of members that should have a pin, adds new pins, moves existing
 * ones to the member's latest death position, and removes pins for members no longer in that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeRio
{
    /// <summary>Tombstone pins for the group's deaths: where each member fell,
    /// on everyone's map, gone again once that member has come back.</summary>
    internal static class DeathPins
    {
        /// <summary>
        /// Only pins created here are tracked, keyed by member id, so removal never touches pins
        /// the game or the player placed.
        /// </summary>
        private static readonly Dictionary<long, Minimap.PinData> Shown = new Dictionary<long, Minimap.PinData>();
        /// <summary>
        /// The Minimap instance the pins in Shown belong to, so Sync can notice when that instance
        /// has been replaced.
        /// </summary>
        private static Minimap _map;

        internal static void Forget()
        {
            Shown.Clear();
            _map = null;
        }

        internal static void Sync()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                Forget();
                return;
            }

            // A fresh Minimap (the player changed scene) forgets its pins.
            if (_map != map)
            {
                Shown.Clear();
                _map = map;
            }

            // Turning the setting off or leaving the group leaves this set empty, so the loop at
            // the end removes every shown pin.
            HashSet<long> wanted = new HashSet<long>();
            if (Plugin.CfgDeathPins.Value && Client.InGroup)
                foreach (Client.Member m in Client.Members)
                    if (m.Id != Client.MyId && m.HasDeath)
                    {
                        wanted.Add(m.Id);

                        Minimap.PinData pin;
                        if (Shown.TryGetValue(m.Id, out pin) && pin != null)
                        {
                            pin.m_pos = m.DeathPos;
                        }
                        else
                        {
                            pin = map.AddPin(m.DeathPos, Minimap.PinType.Death, m.Name, false, false);
                            if (pin != null) Shown[m.Id] = pin;
                        }
                    }

            // The keys are copied with ToList because entries are removed inside the loop, and
            // removing from a Dictionary while enumerating its Keys throws.
            foreach (long id in Shown.Keys.ToList())
                if (!wanted.Contains(id))
                {
                    Minimap.PinData pin = Shown[id];
                    Shown.Remove(id);
                    if (pin != null) map.RemovePin(pin);
                }
        }
    }
}
