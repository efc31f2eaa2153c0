using System.Collections.Generic;

namespace GardeRio
{
    /// <summary>Who is in whose group or guild, as far as this client knows.</summary>
    internal static class Roster
    {
        // On the host and a dedicated server the server's own tables answer; on clients
        // the tables below are filled from the host's word.
        private static readonly Dictionary<long, int> GroupOf = new Dictionary<long, int>();
        private static readonly Dictionary<long, int> GuildOf = new Dictionary<long, int>();
        private static readonly Dictionary<int, string> GuildTags = new Dictionary<int, string>();
        private static readonly Dictionary<int, int> GuildColors = new Dictionary<int, int>();

        // Has the host sent the guild part at all? An older host leaves it off.
        private static bool _guildsTold;

        private static bool OnServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static bool Wards
        {
            // The host answers from its own config. A client trusts the switch only while a server
            // is present.
            get { return OnServer ? Plugin.CfgGroupWards.Value : (Client.ServerPresent && Extra.GroupWards); }
        }

        internal static bool Chests
        {
            get { return OnServer ? Plugin.CfgGroupChests.Value : (Client.ServerPresent && Extra.GroupChests); }
        }

        internal static bool GuildWards
        {
            get { return OnServer ? Plugin.CfgGuildWards.Value : (Client.ServerPresent && GuildsAndDuels.GuildWards); }
        }

        internal static bool GuildsKnown
        {
            // A client knows guilds only after the host has sent the guild part.
            get { return OnServer || (Client.ServerPresent && _guildsTold); }
        }

        internal static void Reset()
        {
            GroupOf.Clear();
            GuildOf.Clear();
            GuildTags.Clear();
            GuildColors.Clear();
            _guildsTold = false;
        }

        internal static int GroupIdOf(long playerId)
        {
            // Player id 0 is treated as nobody and gets group 0, meaning no group.
            if (playerId == 0) return 0;
            if (OnServer) return Server.GroupIdOf(playerId);

            int id;
            return GroupOf.TryGetValue(playerId, out id) ? id : 0;
        }

        internal static int GuildIdOf(long playerId)
        {
            if (playerId == 0) return 0;
            if (OnServer) return Server.GuildIdOf(playerId);

            int id;
            return GuildOf.TryGetValue(playerId, out id) ? id : 0;
        }

        internal static bool GuildExists(int guildId)
        {
            return OnServer ? Server.GuildExists(guildId) : GuildTags.ContainsKey(guildId);
        }

        internal static bool SameGuild(long a, long b)
        {
            // A player is not his own guild mate, and guild 0 means none.
            if (a == 0 || b == 0 || a == b) return false;
            int gid = GuildIdOf(a);
            return gid != 0 && gid == GuildIdOf(b);
        }

        /// <summary>
        /// Reads only the client tables, including on the host.
        /// </summary>
        internal static string TagOfGuild(int guildId)
        {
            string tag;
            return GuildTags.TryGetValue(guildId, out tag) ? tag : "";
        }

        /// <summary>The player's guild tag and color, when the host told them and the tag isn't empty.</summary>
        internal static bool TagOf(long playerId, out string tag, out int color)
        {
            tag = "";
            color = 0;

            int guildId;
            if (!GuildOf.TryGetValue(playerId, out guildId) || !GuildTags.TryGetValue(guildId, out tag)) return false;
            GuildColors.TryGetValue(guildId, out color);
            return tag.Length > 0;
        }

        internal static void Read(ZPackage pkg)
        {
            // Each Read replaces the tables entirely.
            GroupOf.Clear();

            int groups = pkg.ReadInt();
            // Caps: 2000 groups of 64 members, and 2000 guilds of 250 members.
            for (int g = 0; g < groups && g < 2000; g++)
            {
                int id = pkg.ReadInt();
                int count = pkg.ReadInt();
                for (int i = 0; i < count && i < 64; i++)
                    GroupOf[pkg.ReadLong()] = id;
            }

            GuildOf.Clear();
            GuildTags.Clear();
            GuildColors.Clear();

            // A server older than the guild part sends none of it - that is not the same as every
            // guild having no tag, and reading past the end of what it sent isn't possible.
            _guildsTold = false;
            // Nothing left in the package means the guild part was not sent.
            if (pkg.GetPos() >= pkg.Size()) return;
            _guildsTold = true;

            int guilds = pkg.ReadInt();
            for (int g = 0; g < guilds && g < 2000; g++)
            {
                int id = pkg.ReadInt();
                GuildTags[id] = pkg.ReadString() ?? "";
                GuildColors[id] = pkg.ReadInt();

                int count = pkg.ReadInt();
                for (int i = 0; i < count && i < 250; i++)
                    GuildOf[pkg.ReadLong()] = id;
            }
        }

        internal static bool Same(long a, long b)
        {
            if (a == 0 || b == 0 || a == b) return false;
            // The host answers from the server's own tables.
            if (OnServer) return Server.SameGroup(a, b);

            int ga, gb;
            // Both players must be known. An unknown player shares no one's group.
            return GroupOf.TryGetValue(a, out ga) && GroupOf.TryGetValue(b, out gb) && ga == gb;
        }
    }
}
