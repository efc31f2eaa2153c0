/*
 * Holds this player's guild as last read from a server reply: its name, tag, colour, leader, size
 * limit, members and bosses. Every action goes through Send, which writes a one-byte opcode and
 * any arguments, hands the package to Net.ToServer, and clears the throttle, so the next
 * RequestInfo fetches the result at once. RegisterCommands adds the "gu" chat and "gvault" console
 * commands, and does so only once. Say sends a trimmed guild chat line. ShowChat prints an
 * incoming line tinted in the guild colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// Guilds: a group of groups. Its chat, its vault and the same tag on every name.
    /// </summary>
    internal static class Guilds
    {
        internal static bool InGuild;
        internal static string Name = "";
        internal static string Tag = "";
        internal static int Color;
        internal static long Leader;
        /// <summary>
        /// Stays at 30 until a reply carries a value.
        /// </summary>
        internal static int Max = 30;
        internal static readonly List<Member> Members = new List<Member>();
        internal static readonly List<string> Bosses = new List<string>();
        private static float _nextRequest;
        private static bool _registered;

        internal sealed class Member
        {
            public long Id;
            public string Name = "";
            public byte Rank;
            public bool Online;
        }

        internal static void Reset()
        {
            // Only the flag and the lists are cleared; Name, Tag, Color, Leader and Max keep their
            // last values.
            InGuild = false;
            Members.Clear();
            Bosses.Clear();
            _nextRequest = 0f;
        }

        private static void Send(Net.C op, System.Action<ZPackage> fill = null)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)op);
            if (fill != null) fill(pkg);
            Net.ToServer(pkg);
            // Let the ordinary request put it right straight away.
            _nextRequest = 0f;
        }

        /// <summary>If this player has a guild, where it is up to.</summary>
        internal static void RequestInfo()
        {
            float now = Time.realtimeSinceStartup;
            // At most one GuildInfo request goes out every 3 seconds of real time. Real time keeps counting
            // when the game's time scale is changed.
            if (now < _nextRequest) return;
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.GuildInfo);
            Net.ToServer(pkg);
            _nextRequest = now + 3f;
        }

        internal static void Read(ZPackage pkg)
        {
            Members.Clear();
            Bosses.Clear();

            InGuild = pkg.ReadBool();
            // When not in a guild nothing more is read, and the earlier Name, Tag and other fields
            // are left as they were.
            if (!InGuild) return;

            // This int is read and discarded so that the fields after it line up with the package
            // layout.
            pkg.ReadInt();
            Name = pkg.ReadString() ?? "";
            Tag = pkg.ReadString() ?? "";
            Color = pkg.ReadInt();
            Leader = pkg.ReadLong();
            Max = pkg.ReadInt();

            int members = pkg.ReadInt();
            // At most 250 members and 64 bosses are read.
            for (int i = 0; i < members && i < 250; i++)
            {
                Members.Add(new Member
                {
                    Id = pkg.ReadLong(),
                    Name = pkg.ReadString() ?? "",
                    Rank = pkg.ReadByte(),
                    Online = pkg.ReadBool()
                });
            }

            int bosses = pkg.ReadInt();
            for (int i = 0; i < bosses && i < 64; i++) Bosses.Add(pkg.ReadString() ?? "");
        }

        internal static void Create(string name, string tag)
        {
            // Null arguments become empty strings, and the tag is upper-cased with Languages.Upper
            // before it is sent.
            Send(Net.C.GuildCreate, pkg => { pkg.Write(name ?? ""); pkg.Write(Languages.Upper(tag ?? "")); });
        }
        internal static void Invite(long uid)        => Send(Net.C.GuildInvite, pkg => pkg.Write(uid));
        internal static void Leave()                 => Send(Net.C.GuildLeave);
        internal static void Kick(long playerId)     => Send(Net.C.GuildKick,   pkg => pkg.Write(playerId));
        internal static void Disband()               => Send(Net.C.GuildDisband);
        internal static void SetColor(int color)     => Send(Net.C.GuildColor,  pkg => pkg.Write(color));
        internal static void SetRank(long playerId, byte rank) =>
            Send(Net.C.GuildRank, pkg => { pkg.Write(playerId); pkg.Write(rank); });

        internal static void RegisterCommands()
        {
            // Guards against registering the same commands twice when this is called again.
            if (_registered) return;
            _registered = true;

            new Terminal.ConsoleCommand("gu", "HL Groups: say something to your guild only",
                args => Say(args.ArgsAll));

            new Terminal.ConsoleCommand("gvault", "HL Groups: make the chest you are looking at your guild's vault, or stop it being one",
                args => Vault.Toggle());
        }

        private static void Say(string text)
        {
            if (!Plugin.CfgEnabled.Value) return;
            // Membership is judged by GuildsAndDuels.GuildId from the broadcast, not by InGuild
            // here.
            if (!Client.ServerPresent || GuildsAndDuels.GuildId == 0)
            {
                Vault.Tell(Strings.T("guild_none"));
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                Vault.Tell(Strings.T("guild_chat_usage"));
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.GuildChat);
            pkg.Write(text.Trim());
            Net.ToServer(pkg);
        }

        internal static void ShowChat(string from, string text)
        {
            // A colour of 0 or less falls back to the fixed default colour.
            string color = GuildsAndDuels.GuildColor > 0 ? Palette.Hex(GuildsAndDuels.GuildColor) : "#7DC8FF";
            // Angle brackets are stripped from the tag, the sender and the text so they cannot
            // open or close rich-text tags in the chat line; "a<b>c" becomes "abc".
            string tag = (GuildsAndDuels.GuildTag ?? "").Replace("<", "").Replace(">", "");
            GroupChat.Line("<color=" + color + ">[" + tag + "] "
                           + (from ?? "").Replace("<", "").Replace(">", "") + "</color>: "
                           + (text ?? "").Replace("<", "").Replace(">", ""));
        }
    }
}
