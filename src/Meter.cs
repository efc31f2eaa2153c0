using System;
using System.Collections.Generic;
using UnityEngine;

namespace GardeRio
{
    /// <summary>How much damage each group member dealt. A dedicated server credits the totals
    /// itself; a client sends what it counted to the host.</summary>
    internal static class Meter
    {
        private struct LastHit
        {
            public long PlayerId;
            public float At;
        }

        private static readonly Dictionary<long, float> Credits = new Dictionary<long, float>();
        private static readonly Dictionary<int, LastHit> LastHits = new Dictionary<int, LastHit>();
        private static float _nextFlush;

        internal static void Reset()
        {
            Credits.Clear();
            LastHits.Clear();
        }

        // The player who last hit this victim within the past fifteen seconds, or 0.
        internal static long LastAttacker(Character victim)
        {
            if (victim == null) return 0L;
            LastHit last;
            if (!LastHits.TryGetValue(victim.GetInstanceID(), out last)) return 0L;
            // Example: a hit at 100 s keeps counting until just before 115 s.
            return Time.realtimeSinceStartup - last.At < 15f ? last.PlayerId : 0L;
        }

        /// <summary>Credits the HP a victim loses to the player who dealt it.</summary>
        internal static void Record(Character victim, HitData hit, float lost)
        {
            // Players and tamed creatures earn no credit.
            if (victim == null || lost <= 0f || victim.IsPlayer() || victim.IsTamed()) return;

            float now = Time.realtimeSinceStartup;
            int victimId = victim.GetInstanceID();

            long attacker = 0L;
            Player p;
            if (hit != null && (p = hit.GetAttacker() as Player) != null)
            {
                attacker = p.GetPlayerID();
                if (attacker != 0L)
                {
                    // Clearing every entry past 300 victims bounds memory. A burn or poison still
                    // running on a cleared victim then goes uncredited.
                    if (LastHits.Count > 300) LastHits.Clear();
                    LastHits[victimId] = new LastHit { PlayerId = attacker, At = now };
                }
            }
            else if (hit != null && (hit.m_hitType == HitData.HitType.Burning
                                  || hit.m_hitType == HitData.HitType.Poisoned))
            {
                // Burning and poison carry no attacker; they go to the player who hit the victim last.
                LastHit last;
                if (LastHits.TryGetValue(victimId, out last) && now - last.At < 15f) attacker = last.PlayerId;
            }
            if (attacker == 0L) return;

            float soFar;
            Credits.TryGetValue(attacker, out soFar);
            Credits[attacker] = soFar + lost;
        }

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextFlush) return;
            // Credits are collected for up to a second and then sent in one message.
            _nextFlush = now + 1f;
            if (Credits.Count == 0) return;

            // Traveling, or no network any more: nothing must be queued.
            if (ZNet.instance == null || !Net.Ready) { Credits.Clear(); return; }

            // A dedicated server credits the totals itself. A client sends only once the host has
            // spoken.
            if (ZNet.instance.IsDedicated())
            {
                foreach (KeyValuePair<long, float> pair in Credits)
                    Server.Credit(pair.Key, pair.Value);
            }
            else if (Client.ServerPresent && Extra.Known)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write((byte)Net.C.Damage);
                // The count and the entries are both capped at 32, so the count always matches
                // what follows.
                pkg.Write(Mathf.Min(Credits.Count, 32));
                int written = 0;
                foreach (KeyValuePair<long, float> pair in Credits)
                {
                    if (written++ >= 32) break;
                    pkg.Write(pair.Key);
                    pkg.Write(pair.Value);
                }
                Net.ToServer(pkg);
            }

            // Cleared in every case, so each total is sent at most once.
            Credits.Clear();
        }

        internal static void AskReset()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.MeterReset);
            Net.ToServer(pkg);
        }
    }
}
