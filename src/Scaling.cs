using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// How much stronger a creature gets for every extra member of a group stood around it. On the server the
    /// settings come from its own config; a client takes them from the server's broadcast.
    /// </summary>
    internal static class Scaling
    {
        internal static Character Victim;
        internal static HitData Hit;

        private static bool OnServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static bool On
        {
            // The server reads its own config and a client reads the broadcast, so both agree on
            // scaling.
            get { return OnServer ? Plugin.CfgScaling.Value : Client.ServerPresent && GuildsAndDuels.Scaling; }
        }

        internal static float Health
        {
            // Server values are clamped to 0-200. Client values are taken as broadcast.
            get { return OnServer ? Mathf.Clamp(Plugin.CfgScaleHealth.Value, 0f, 200f) : GuildsAndDuels.ScaleHealth; }
        }

        internal static float Damage
        {
            get { return OnServer ? Mathf.Clamp(Plugin.CfgScaleDamage.Value, 0f, 200f) : GuildsAndDuels.ScaleDamage; }
        }

        internal static float Loot
        {
            get { return OnServer ? Mathf.Clamp(Plugin.CfgScaleLoot.Value, 0f, 200f) : GuildsAndDuels.ScaleLoot; }
        }

        private static float Range
        {
            // Range is clamped to 10-200 on the server.
            get { return OnServer ? Mathf.Clamp(Plugin.CfgScaleRange.Value, 10f, 200f) : GuildsAndDuels.ScaleRange; }
        }

        /// <summary>How many living members of the group, beyond the first, are within range of the spot.</summary>
        internal static int ExtraOf(int groupId, Vector3 position)
        {
            if (!On || groupId == 0) return 0;

            float range = Range;
            int count = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                // Distance here is full 3D, unlike the flat arena test.
                if (Vector3.Distance(player.transform.position, position) > range) continue;
                if (Roster.GroupIdOf(player.GetPlayerID()) == groupId) count++;
            }
            // Three members in range give 2 extra. One or none gives 0.
            return Mathf.Max(0, count - 1);
        }

        /// <summary>The group of whoever dealt the hit, or else of the one who last attacked the victim.</summary>
        internal static int GroupBehind(Character victim, HitData hit)
        {
            // A player who deals the hit directly counts first. Otherwise the last attacker Meter
            // recorded for the victim is used.
            long attacker = hit != null && hit.GetAttacker() is Player player
                ? player.GetPlayerID()
                : Meter.LastAttacker(victim);
            if (attacker == 0) return 0;
            return Roster.GroupIdOf(attacker);
        }
    }
}
