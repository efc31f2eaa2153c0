using System.Collections.Generic;
using System.Linq;

namespace GardeRio;

/// <summary>
/// Group pins on the map.
/// </summary>
static class Pins
{
    /// <summary>
    /// Keyed by member id. The pins belong to the map held in _map.
    /// </summary>
    static readonly Dictionary<long, Minimap.PinData> Shown = new Dictionary<long, Minimap.PinData>();
    static Minimap _map;

    internal static void Forget()
    {
        Shown.Clear();
        _map = null;
    }

    internal static void Sync()
    {
        var map = Minimap.instance;
        // With no map there is nothing to remove pins from, so the table is only dropped.
        if (map == null) { Forget(); return; }
        // A new map does not hold the old pins.
        if (_map != map) { Shown.Clear(); _map = map; }

        var wanted = new HashSet<long>();
        if (Plugin.CfgMapPins.Value && Client.InGroup)
        {
            // Players who share their position already show on the map; only the others get a pin.
            var nativeUids = new HashSet<long>();
            if (ZNet.instance != null)
                foreach (var pi in ZNet.instance.GetPlayerList())
                    if (pi.m_publicPosition) nativeUids.Add(pi.m_characterID.UserID);

            foreach (var member in Client.Members)
            {
                if (member.Id == Client.MyId || !member.Online) continue;
                if (nativeUids.Contains(member.Uid)) continue;
                wanted.Add(member.Id);

                // An existing pin is moved in place rather than added again.
                if (Shown.TryGetValue(member.Id, out var pin) && pin != null)
                {
                    pin.m_pos = member.Pos;
                    continue;
                }
                pin = map.AddPin(member.Pos, Minimap.PinType.Player, member.Name, false, false);
                if (pin != null) Shown[member.Id] = pin;
            }
        }

        // Anyone who has left, gone offline, or the setting turned off.
        foreach (var id in Shown.Keys.ToList())
        {
            // Shown.Keys is copied above because entries are removed inside the loop.
            if (wanted.Contains(id)) continue;
            var gone = Shown[id];
            Shown.Remove(id);
            if (gone != null) map.RemovePin(gone);
        }
    }
}
