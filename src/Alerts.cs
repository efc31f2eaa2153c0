using System.Collections.Generic;
using UnityEngine;

namespace GardeRio;

/// <summary>
/// Heads-up messages, raised once on the way into the danger rather than once per snapshot.
/// </summary>
static class Alerts
{
    /// <summary>
    /// Last low state per member id. LastTold holds when each member's message was last shown.
    /// </summary>
    static readonly Dictionary<long, bool> WasLow = new Dictionary<long, bool>();
    static readonly Dictionary<long, float> LastTold = new Dictionary<long, float>();

    internal static bool IsLow(Client.Member member)
    {
        // Zero health, or an unknown maximum, never counts as low, so a death does not raise this
        // warning.
        if (!Plugin.CfgLowHealthAlert.Value || !member.Online || member.MaxHp <= 0f || member.Hp <= 0f)
            return false;
        // The percent is held to 5..75. With 25 and 40 of 200 Hp, 0.2 < 0.25, so the member is
        // low.
        return member.Hp / member.MaxHp < Mathf.Clamp(Plugin.CfgLowHealthPercent.Value, 5, 75) / 100f;
    }

    internal static void Check()
    {
        foreach (var member in Client.Members)
        {
            if (member.Id == Client.MyId) continue;
            var low = IsLow(member);
            WasLow.TryGetValue(member.Id, out var was);
            WasLow[member.Id] = low;
            // Fires only on the change from not low to low.
            if (!low || was) continue;

            // A member may cross the threshold back and forth between hits -- one heads-up
            // per twenty seconds per member is plenty.
            var now = Time.realtimeSinceStartup;
            if (LastTold.TryGetValue(member.Id, out var told) && now - told < 20f) continue;
            LastTold[member.Id] = now;

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Strings.T("low_health", member.Name), 0, null, false, true);
        }
    }
}
