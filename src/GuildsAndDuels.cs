/*
 * Holds the single snapshot of what the server broadcast: its settings and scaling, the cost item,
 * admin status, this player's guild, their duel, the arena and the boss list. Read fills it in a
 * fixed order and sets Known. Optional blocks are read only when the flag or id before them says
 * they are present. Reset restores the defaults, and Duels, Guilds and Progress read the fields
 * directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// Everything the server can say about its settings, this player's guild and their duel.
    /// </summary>
    internal static class GuildsAndDuels
    {
        internal static bool Known;
        internal static bool GuildsOn;
        internal static bool GuildFriendlyFire;
        internal static bool GuildWards;
        internal static bool DuelsOn;
        internal static bool Scaling;
        internal static float ScaleHealth;
        internal static float ScaleDamage;
        internal static float ScaleLoot;
        /// <summary>
        /// 50 is the starting value only; Reset does not touch the Scale values, the scores, the
        /// duel timer or the arena centre and radius.
        /// </summary>
        internal static float ScaleRange = 50f;
        internal static string CostItem = "";
        internal static int CostAmount;
        internal static bool IsAdmin;

        internal static int GuildId;
        internal static string GuildName = "";
        internal static string GuildTag = "";
        internal static int GuildColor;
        internal static byte GuildRank;

        internal static bool InDuel;
        internal static int EnemyGroup;
        internal static string EnemyName = "";
        internal static int MyScore;
        internal static int TheirScore;
        internal static float DuelSecondsLeft;
        internal static int DuelTarget;
        internal static bool Arena;
        internal static Vector3 ArenaCentre;
        internal static float ArenaRadius;

        internal static readonly List<string> Bosses = new List<string>();
        internal static int BossBonus;

        internal static void Reset()
        {
            Known = false;
            GuildsOn = false;
            // Friendly fire is reset to true while every other switch is reset to false.
            GuildFriendlyFire = true;
            GuildWards = false;
            DuelsOn = false;
            Scaling = false;
            CostItem = "";
            CostAmount = 0;
            IsAdmin = false;
            GuildId = 0;
            GuildName = "";
            GuildTag = "";
            GuildColor = 0;
            GuildRank = 0;
            InDuel = false;
            EnemyGroup = 0;
            EnemyName = "";
            Arena = false;
            Bosses.Clear();
            BossBonus = 0;
        }

        /// <summary>The tuning, the costs, this player's guild and their duel.</summary>
        internal static void Read(ZPackage pkg)
        {
            Known = true;
            GuildsOn = pkg.ReadBool();
            GuildFriendlyFire = pkg.ReadBool();
            GuildWards = pkg.ReadBool();
            DuelsOn = pkg.ReadBool();
            Scaling = pkg.ReadBool();
            ScaleHealth = pkg.ReadSingle();
            ScaleDamage = pkg.ReadSingle();
            ScaleLoot = pkg.ReadSingle();
            ScaleRange = pkg.ReadSingle();
            CostItem = pkg.ReadString() ?? "";
            CostAmount = pkg.ReadInt();
            IsAdmin = pkg.ReadBool();

            GuildId = pkg.ReadInt();
            // The guild fields are sent only for a non-zero id. With no guild, the old name, tag,
            // colour and rank stay, so callers check GuildId first.
            if (GuildId != 0)
            {
                GuildName = pkg.ReadString() ?? "";
                GuildTag = pkg.ReadString() ?? "";
                GuildColor = pkg.ReadInt();
                GuildRank = pkg.ReadByte();
            }

            InDuel = pkg.ReadBool();
            // The duel fields are sent only during a duel, and EnemyGroup otherwise keeps its last
            // value; Duels.IsEnemy checks InDuel before using it.
            if (InDuel)
            {
                EnemyGroup = pkg.ReadInt();
                EnemyName = pkg.ReadString() ?? "";
                MyScore = pkg.ReadInt();
                TheirScore = pkg.ReadInt();
                DuelSecondsLeft = pkg.ReadSingle();
                DuelTarget = pkg.ReadInt();
            }

            Arena = pkg.ReadBool();
            // The centre and radius are read only when an arena exists; Duels.InArena checks Arena
            // first.
            if (Arena)
            {
                ArenaCentre = pkg.ReadVector3();
                ArenaRadius = pkg.ReadSingle();
            }

            Bosses.Clear();
            int bosses = pkg.ReadInt();
            // At most 64 boss names are read, and BossBonus follows the list.
            for (int i = 0; i < bosses && i < 64; i++) Bosses.Add(pkg.ReadString() ?? "");
            BossBonus = pkg.ReadInt();
        }
    }
}
