/*
 * Holds, as static fields, the last state the host sent this client: enabled features, the
 * question waiting for an answer, the group's finder listing, the shared mark, and fight damage
 * stats. Read decodes one package in a fixed order and reads each optional section only when the
 * flag before it is set. Reset returns the fields to their defaults.
 */
using System;
using UnityEngine;

namespace GardeRio
{
    /// <summary>What the host tells this client: the features he has turned on, and the
    /// question in front of this player, if there is one.</summary>
    internal static class Extra
    {
        internal static bool Known;
        internal static bool Teleport;
        internal static bool TeleportAnyItems;
        internal static float TeleportWait;
        internal static bool GroupWards;
        internal static bool GroupChests;
        internal static bool FinderOn;

        // The question on this player's screen: 0 = none, otherwise its kind.
        internal static byte AskKind;
        internal static string AskFrom = "";
        internal static float AskSecondsLeft;
        internal static int AskId;
        /// <summary>
        /// The id of the last question this client answered. When the host sends that same id
        /// again, Read clears AskKind so the answered question does not come back.
        /// </summary>
        internal static int AnsweredId;

        // This group's note, for everyone.
        internal static bool Listed;
        internal static string Note = "";

        // The group's mark on the map, and the dealt-damage stats.
        internal static bool Marked;
        internal static ZDOID MarkId = ZDOID.None;
        internal static Vector3 MarkPos;
        internal static string MarkName = "";
        internal static int MarkLevel = 1;
        internal static string MarkBy = "";
        internal static bool Fight;
        internal static float FightSeconds;
        internal static float FightIdle;

        internal static void Reset()
        {
            Known = false;
            Teleport = false;
            TeleportAnyItems = false;
            TeleportWait = 0f;
            GroupWards = false;
            GroupChests = false;
            FinderOn = false;
            AskKind = 0;
            AskFrom = "";
            AskSecondsLeft = 0f;
            Listed = false;
            Note = "";
            Marked = false;
            Fight = false;
            FightSeconds = 0f;
            FightIdle = 0f;
        }

        /// <summary>
        /// The reads must follow the host's write order exactly, because a single skipped or extra
        /// field shifts every value after it. Known turns true as soon as any package is read.
        /// </summary>
        internal static void Read(ZPackage pkg)
        {
            Known = true;
            Teleport = pkg.ReadBool();
            TeleportAnyItems = pkg.ReadBool();
            TeleportWait = pkg.ReadSingle();
            GroupWards = pkg.ReadBool();
            GroupChests = pkg.ReadBool();
            FinderOn = pkg.ReadBool();

            AskKind = pkg.ReadByte();
            // The sender, seconds and id are only present for a nonzero kind. Otherwise they keep
            // their old values, and AskKind 0 alone means there is no question.
            if (AskKind != 0)
            {
                AskFrom = pkg.ReadString() ?? "";
                AskSecondsLeft = pkg.ReadSingle();
                AskId = pkg.ReadInt();
                if (AskId == AnsweredId) AskKind = 0;
            }

            Listed = pkg.ReadBool();
            Note = pkg.ReadString() ?? "";

            Marked = pkg.ReadBool();
            // When Marked is false, the mark fields keep their previous values. Only the flag
            // tells whether they are current.
            if (Marked)
            {
                MarkId = pkg.ReadZDOID();
                MarkPos = pkg.ReadVector3();
                MarkName = pkg.ReadString() ?? "";
                MarkLevel = pkg.ReadInt();
                MarkBy = pkg.ReadString() ?? "";
            }

            Fight = pkg.ReadBool();
            // Returning early leaves FightSeconds, FightIdle and every member's Dealt value as
            // they were.
            if (!Fight) return;

            FightSeconds = pkg.ReadSingle();
            FightIdle = pkg.ReadSingle();
            int dealt = pkg.ReadInt();
            // Amounts are matched to members by their position in Client.Members, not by id. For
            // example, with dealt 5 and three members, five floats are read and only the first
            // three are stored. No more than 32 amounts are read.
            for (int i = 0; i < dealt && i < 32; i++)
            {
                float amount = pkg.ReadSingle();
                if (i < Client.Members.Count) Client.Members[i].Dealt = amount;
            }
        }
    }
}
