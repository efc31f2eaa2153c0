/*
 * Tests guilds against a host player and remote players. It covers founding and its refusals,
 * ranks and leadership, guild chat, vault chests, wards and private chests, name tags and friendly
 * fire. The World and Said are fields, so xUnit makes a fresh pair for each test, and Dispose
 * closes them afterwards. Small helpers wrap the waits: Heard checks the host's printed text, Told
 * checks a remote's messages, and Found founds a guild through the menu and shuts it again. Accept
 * answers whatever question is pending with Y, and Built waits until a remote's piece exists in
 * the host's scene.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    public sealed class GuildTests : IDisposable
    {
        readonly World world = new World();
        // What the host's game prints.
        readonly Said said = new Said();

        public void Dispose()
        {
            said.Dispose();
            world.Dispose();
        }

        void Run(params string[] lines) { foreach (string line in lines) world.Run(line); }

        void Heard(string text) => world.Until(() => said.ToString().Contains(text), text);

        void Told(Remote remote, string text) => world.Until(() => remote.Messages().Contains(text), remote.Name + " told " + text);

        void Found(string name, string tag)
        {
            Run("press F6");
            world.Until(() => World.Screen().Contains("[Guild]"), "the Guild tab");
            Run("click Guild", "type 1 " + name, "type 2 " + tag, "click Found a guild");
            // A non-zero guild id on the host's client shows the founding went through.
            world.Until(() => GuildsAndDuels.GuildId != 0, "the guild");
            Close();
        }

        // The menu is left shut on its first tab, where the next test expects it.
        void Close() => Run("click My group", "press F6");

        void Accept()
        {
            // Either a server ask or a group invitation may be waiting, and Y answers both.
            world.Until(() => Asks.Pending || Client.InviteFrom != null, "a question");
            Run("press Y");
        }

        /// <summary>
        /// A piece built by a remote is found by the id that pairs the remote's uid with the number
        /// given to Build.
        /// </summary>
        void Built(Remote r, uint id) => world.Until(() => ZNetScene.instance.FindInstance(new ZDOID(r.Uid, id)) != null, "piece " + id);

        /// <summary>
        /// The server's guild id for the remote's player. 0 means the player has no guild.
        /// </summary>
        static int Guild(Remote r) => Server.GuildIdOf(r.PlayerId);

        // Job 21: founding on the tab, the tag cut to letters in upper case, leaving with two presses frees the name.
        [Fact]
        public void FoundsAGuildOnTheTabAndLeavesItWithTwoPresses()
        {
            // The tag "wo-l" keeps only its letters, in upper case, giving WOL.
            Found("Wolf Pack", "wo-l");
            Heard("The guild Wolf Pack was founded");
            Run("press F6", "click Guild");
            // A new guild holds 1 member out of a default 30.
            world.Until(() => World.Screen().Contains("Wolf Pack  [WOL]   Members (1/30)"), "the head");
            Assert.Contains("PlayerA  (leader)", World.Screen());
            // Leaving needs the second press on Sure?.
            Run("click Leave the guild");
            Assert.Contains("[Sure?]", World.Screen());
            Run("click Sure?");
            Heard("You left the guild Wolf Pack");
            world.Until(() => World.Screen().Contains("You are not in a guild."), "no guild");
            // The name and tag fields still hold Wolf Pack and wo-l. Founding again succeeds only
            // because leaving freed the name.
            Run("click Found a guild");
            world.Until(() => GuildsAndDuels.GuildId != 0, "the name free");
            Close();
        }

        // Job 21: the founding refusals; names clash in any case, tags also across a dotted or dotless i.
        [Fact]
        public void FoundingRefusesShortTakenAndSecondGuilds()
        {
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            // A 2-character name and a 1-letter tag are both too short.
            b.Send(Net.C.GuildCreate, "Wo", "W");
            Told(b, "A guild name needs at least 3 characters and its tag 2 to 4 letters or digits");
            // "w-i_ki9" loses its - and _ and is cut to 4 characters, so WIKI9 becomes WIKI.
            b.Send(Net.C.GuildCreate, "Wolf Pack", "w-i_ki9");
            Told(b, "The guild Wolf Pack was founded");
            world.Until(() => Roster.TagOf(b.PlayerId, out string tag, out _) && tag == "WIKI", "the tag WIKI");
            // Both attempts clash. WOLF PACK matches the name in another case, and wİkİ, with a
            // dotted capital İ, matches the tag WIKI.
            c.Send(Net.C.GuildCreate, "WOLF PACK", "BEAR");
            c.Send(Net.C.GuildCreate, "Bears", "wİkİ");
            world.Until(() => c.Messages().Count(m => m == "That name or tag belongs to another guild") == 2, "clashes");
            // B already leads a guild. With guilds turned off, C is refused even with a free name.
            b.Send(Net.C.GuildCreate, "Others", "OT");
            Told(b, "You are already in a guild");
            Plugin.CfgGuilds.Value = false;
            c.Send(Net.C.GuildCreate, "Bears", "BEAR");
            Told(c, "Guilds are turned off on this server");
        }

        // Jobs 22 and 21: invited from the tab, made officer, handed the lead twice-pressed; disbanding tells all.
        [Fact]
        public void MembersAreInvitedRankedAndHandedTheLead()
        {
            var b = world.Join("PlayerB");
            Found("Wolf Pack", "WOLF");
            // Invite on the tab goes to B, the only other player.
            Run("press F6", "click Guild");
            world.Until(() => World.Screen().Contains("[Invite]"), "Invite");
            Run("click Invite");
            Heard("Request sent to PlayerB");
            // B answers the request with yes. The host, as leader, sees B join and can rank B.
            b.Send(Net.C.AskAnswer, true, 1);
            Heard("PlayerB joined the guild");
            world.Until(() => World.Screen().Contains("[Make officer]"), "PlayerB");
            Run("click Make officer");
            Told(b, "PlayerB is now a guild officer");
            world.Until(() => World.Screen().Contains("PlayerB  (officer)"), "B an officer");
            // Handing over the lead needs Sure?. B then leads, and the host steps down to officer.
            Run("click Make leader", "click Sure?");
            Told(b, "PlayerB is now the guild leader");
            world.Until(() => World.Screen().Contains("PlayerA  (officer)"), "A an officer");
            // B, now the leader, disbands the guild, and the host and B are both told.
            b.Send(Net.C.GuildDisband);
            Heard("The guild Wolf Pack was disbanded");
            Told(b, "The guild Wolf Pack was disbanded");
            Close();
        }

        // Job 22: what each rank may do, the refusals, and an officer before a member taking a leaver's lead.
        [Fact]
        public void RanksDecideWhoMayInviteAndRemove()
        {
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            var d = world.Join("PlayerD");
            // B and D found separate guilds, and C joins B's.
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            d.Send(Net.C.GuildCreate, "Bears", "BEAR");
            world.Until(() => Guild(b) != 0 && Guild(d) != 0, "two guilds");
            b.Send(Net.C.GuildInvite, c.Uid);
            Told(b, "Request sent to PlayerC");
            c.Send(Net.C.AskAnswer, true, 1);
            Told(b, "PlayerC joined the guild");
            // C is a plain member, so inviting the host and kicking B are both refused by rank.
            c.Send(Net.C.GuildInvite, ZNet.GetUID());
            c.Send(Net.C.GuildKick, b.PlayerId);
            world.Until(() => c.Messages().Count(m => m == "Your guild rank does not allow that") == 2, "refusals");
            // D already belongs to another guild.
            b.Send(Net.C.GuildInvite, d.Uid);
            Told(b, "PlayerD is already in a guild");
            // With a cap of 2, B and C fill the guild. The cap goes back to 30 before the host
            // joins.
            Plugin.CfgMaxGuildSize.Value = 2;
            b.Send(Net.C.GuildInvite, ZNet.GetUID());
            Told(b, "The guild is full (max 2)");
            Plugin.CfgMaxGuildSize.Value = 30;
            b.Send(Net.C.GuildInvite, ZNet.GetUID());
            Accept();
            Told(b, "PlayerA joined the guild");
            // Rank 1 makes the host an officer, as C is told. When B leaves, the officer takes the
            // lead rather than C.
            b.Send(Net.C.GuildRank, Client.MyId, (byte)1);
            Told(c, "PlayerA is now a guild officer");
            b.Send(Net.C.GuildLeave);
            Told(c, "PlayerA is now the guild leader");
        }

        // Job 23: /gu reaches the guild alone, in light blue, then in the guild's colour; its refusals.
        [Fact]
        public void GuildChatReachesTheGuildInItsColour()
        {
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            // Without a guild, /gu is refused.
            Run("say /gu hi");
            Heard("[message] You are not in a guild.");
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            b.Send(Net.C.GuildInvite, ZNet.GetUID());
            Accept();
            // This waits until the host's client has the tag, which the chat line shows.
            world.Until(() => GuildsAndDuels.GuildTag == "WOLF", "the guild");
            Run("say /gu");
            Heard("[message] Usage: /gu your message");
            Run("say /gu hello");
            // The default guild chat colour is #7DC8FF.
            Heard("[chat] [WOLF] PlayerA: hello  (#7DC8FF)");
            // Matches a guild chat packet from PlayerA saying hello. B, in the guild, gets it, and
            // C does not.
            bool Line(ZPackage p) { p.SetPos(0); return p.ReadByte() == (byte)Net.S.GuildChat && p.ReadString() == "PlayerA" && p.ReadString() == "hello"; }
            world.Until(() => b.Received.Any(Line), "the line at B");
            Assert.DoesNotContain(c.Received, Line);
            // B sets colour 4. A few frames pass after the host's client has it, and the next line
            // shows as #73E673.
            b.Send(Net.C.GuildColor, 4);
            world.Until(() => GuildsAndDuels.GuildColor == 4, "the colour");
            world.Frames(15);
            Run("say /gu again");
            Heard("[chat] [WOLF] PlayerA: again  (#73E673)");
        }

        // Job 24: a vault says so on hover, opens for its guild, and holds against the others.
        [Fact]
        public void VaultOpensForItsGuildOnly()
        {
            var b = world.Join("PlayerB");
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            world.Until(() => Guild(b) != 0, "the guild");
            // B builds piece 2 as a chest whose vault key holds B's guild id. The roster wait
            // gives the host the tag it shows on hover.
            b.Build(2, "piece_chest_wood", new Vector3(0f, 0f, 3f), Vault.Key, Guild(b));
            Built(b, 2);
            world.Until(() => Roster.TagOf(b.PlayerId, out _, out _), "the roster");
            Run("look chest");
            Heard("[hover] Guild vault [WOLF]");
            // Outside the guild, the host can neither open nor remove the chest.
            Run("open chest");
            Heard("You can't open this");
            Run("remove chest");
            Heard("[game] could not remove chest");
            // After joining as a plain member, the host can open the chest, but its rank does not
            // allow /gvault.
            b.Send(Net.C.GuildInvite, ZNet.GetUID());
            Accept();
            world.Until(() => GuildsAndDuels.GuildId != 0, "the guild");
            Run("open chest");
            Heard("[game] inventory open with Chest");
            Run("say /gvault");
            Heard("Your guild rank does not allow that");
        }

        // Job 24: setting and clearing a vault, and what /gvault refuses.
        [Fact]
        public void GvaultSetsAndClearsItsOwnChestsOnly()
        {
            var b = world.Join("PlayerB");
            // Outside a guild, /gvault is refused.
            Run("say /gvault");
            Heard("You are not in a guild.");
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            world.Until(() => Guild(b) != 0, "B's guild");
            // Piece 2 is an ordinary chest of B's at x 20, and piece 3 at x −20 is a vault of B's
            // guild. Only the last one is waited for.
            b.Build(2, "piece_chest_wood", new Vector3(20f, 0f, 0f));
            b.Build(3, "piece_chest_wood", new Vector3(-20f, 0f, 0f), Vault.Key, Guild(b));
            Built(b, 3);
            // The host founds Bears. /gvault with nothing looked at is refused.
            Found("Bears", "BEAR");
            Run("say /gvault");
            Heard("Look at a chest first");
            // Near x 18 the host looks at B's plain chest, which the host did not build. Near x
            // −18 it looks at B's vault.
            Run("move 18 0", "look chest", "say /gvault");
            Heard("Only a chest you built can become a vault");
            Run("move -18 0", "look chest", "say /gvault");
            Heard("This chest is another guild's vault");
            // Back at the origin, the host builds its own chest and opens it, so the chest is in
            // use. Once it is shut, /gvault makes it a vault, and a second call clears it.
            Run("move 0 0", "build chest", "look chest", "open chest", "say /gvault");
            Heard("[message] In use");
            Run("press Escape", "say /gvault");
            Heard("This chest is now a vault of Bears");
            Run("say /gvault");
            Heard("This chest is no longer a guild vault");
        }

        // Job 25: a ward lets its builder's group and guild through by the server's switches; a private chest his group.
        [Fact]
        public void WardsAndPrivateChestsLetTheBuildersGroupIn()
        {
            // B stands 5 m out and builds a ward at 10 m, with a chest 2 m to each side: a plain
            // chest and a private one.
            var b = world.Join("PlayerB", new Vector3(0f, 0f, 5f));
            b.Build(2, "guard_stone", new Vector3(0f, 0f, 10f));
            b.Build(3, "piece_chest_wood", new Vector3(2f, 0f, 10f));
            b.Build(4, "piece_chest_private", new Vector3(-2f, 0f, 10f));
            Built(b, 4);
            // The host moves to 9 m, inside the ward, and is kept out until it joins B's group.
            Run("move 0 9", "open chest");
            Heard("This area is protected");
            b.Send(Net.C.Invite, ZNet.GetUID());
            Accept();
            world.Until(() => Client.InGroup, "the group");
            Run("open chest");
            Heard("[game] inventory open with Chest");
            // The private chest stays shut to group mates until group chests are switched on.
            Run("press Escape", "open privatechest");
            Heard("You can't open this");
            Plugin.CfgGroupChests.Value = true;
            Run("open privatechest");
            Heard("[game] inventory open with Personal chest");
            // With group wards off, the plain chest is refused again. Protected counts the warning
            // by splitting on it, so its value is the number of occurrences plus one, and any rise
            // means a new warning.
            Plugin.CfgGroupWards.Value = false;
            int Protected() => said.ToString().Split("This area is protected").Length;
            int before = Protected();
            Run("press Escape", "open chest");
            world.Until(() => Protected() > before, "the group kept out");
            // Joining B's guild lets the host through the ward again. A split into 3 parts means a
            // second "inventory open with Chest", the first one being from the group.
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            b.Send(Net.C.GuildInvite, ZNet.GetUID());
            Accept();
            world.Until(() => Server.SameGuild(b.PlayerId, Client.MyId), "the guild");
            Run("open chest");
            world.Until(() => said.ToString().Split("inventory open with Chest").Length == 3, "the guild let in");
        }

        // Job 26: the name over a player: his guild's tag in its colour, a group member's name in the group's colour.
        [Fact]
        public void NameTagsShowTheGuildTagAndTheGroupColour()
        {
            // B stands 5 m from the host, and over is found among the host's players.
            var b = world.Join("PlayerB", new Vector3(0f, 0f, 5f));
            Character over = null;
            string Name() => EnemyHud.instance.NameOver(over);
            world.Until(() => (over = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == "PlayerB")) != null, "PlayerB");
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            // Guild colour 2 shows as #F24C40 around the tag. After the host joins B's group and B
            // sets colour 5, B's name is coloured #59E6F2 too.
            b.Send(Net.C.GuildColor, 2);
            world.Until(() => Name() == "<color=#F24C40>[WOLF]</color> PlayerB", "the tag");
            b.Send(Net.C.Invite, ZNet.GetUID());
            Accept();
            b.Send(Net.C.SetColor, 5);
            world.Until(() => Name() == "<color=#F24C40>[WOLF]</color> <color=#59E6F2>PlayerB</color>", "the colour");
            // With name tags off, the plain name comes back.
            Plugin.CfgNameTags.Value = false;
            world.Until(() => Name() == "PlayerB", "a plain name");
        }

        // Job 27: no harm between group mates, nor guild mates outside a duel of their groups, unless switched on.
        [Fact]
        public void FriendlyFireSparesGroupAndGuildMates()
        {
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            var d = world.Join("PlayerD");
            // B, C and the host turn PvP on, so any protection comes from group or guild rules.
            b.Move(b.At, pvp: true);
            c.Move(c.At, pvp: true);
            Run("pvp on");
            float Health() => Player.m_localPlayer.GetHealth();
            b.Send(Net.C.Invite, ZNet.GetUID());
            Accept();
            world.Until(() => Client.InGroup, "the group");
            // A group mate's hit does nothing until friendly fire is on and has reached the host's
            // client. After that it takes 20 of 100.
            Run("hurt 20 by PlayerB");
            Assert.Equal(100f, Health());
            Plugin.CfgFriendlyFire.Value = true;
            world.Until(() => Client.FriendlyFire, "friendly fire on");
            Run("hurt 20 by PlayerB");
            Assert.Equal(80f, Health());
            c.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            c.Send(Net.C.GuildInvite, ZNet.GetUID());
            Accept();
            world.Until(() => Roster.SameGuild(c.PlayerId, Client.MyId), "the guild");
            // C is only a guild mate and still does no harm, even though friendly fire is on.
            Run("hurt 20 by PlayerC");
            Assert.Equal(80f, Health());
            // C forms a group with D, so B's group can challenge it, and C accepts.
            c.Send(Net.C.Invite, d.Uid);
            Told(c, "Invitation sent to PlayerD");
            d.Send(Net.C.Respond, true);
            world.Until(() => Roster.GroupIdOf(c.PlayerId) != 0, "C's group");
            b.Send(Net.C.DuelChallenge, Roster.GroupIdOf(c.PlayerId));
            Told(b, "Request sent to PlayerC");
            c.Send(Net.C.AskAnswer, true, 2);
            world.Until(() => GuildsAndDuels.InDuel, "the duel");
            // In a duel between their groups, the guild mate's hit lands: 80 − 20 = 60.
            Run("hurt 20 by PlayerC");
            Assert.Equal(60f, Health());
        }
    }
}
