/*
 * When a boss dies, BossDied gathers the ids of up to 32 distinct players within 100 units of it.
 * A dedicated server passes them straight to Server.ReportBoss. Otherwise the client sends a
 * BossKill package holding the boss name, the count and each id, but only once the server
 * broadcast is known.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// Progress that follows the group: when a boss falls, the players around it are reported.
    /// </summary>
    internal static class Progress
    {
        internal static void BossDied(Character boss)
        {
            if (boss == null || string.IsNullOrEmpty(boss.m_name)) return;

            List<long> witnesses = new List<long>();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                if (Vector3.Distance(player.transform.position, boss.transform.position) > 100.0f) continue;
                long id = player.GetPlayerID();
                // A zero id is skipped and repeats are kept out, so each player is reported once.
                if (id != 0 && !witnesses.Contains(id)) witnesses.Add(id);
                if (witnesses.Count >= 32) break;
            }
            // Nothing is reported when nobody was near.
            if (witnesses.Count == 0 || ZNet.instance == null) return;

            if (ZNet.instance.IsDedicated())
            {
                Server.ReportBoss(boss.m_name, witnesses);
                return;
            }

            if (!Client.ServerPresent || !GuildsAndDuels.Known) return;

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.BossKill);
            pkg.Write(boss.m_name);
            pkg.Write(witnesses.Count);
            foreach (long id in witnesses) pkg.Write(id);
            Net.ToServer(pkg);
        }
    }
}
