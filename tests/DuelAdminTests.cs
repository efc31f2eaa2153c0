/*
 * Drives a host game and its connected remote players through duels between groups and through the
 * admin tools, checking what each side's screen and messages show. Every test builds its own
 * World. Remotes act by sending client messages to the server, and each step waits with
 * world.Until for the expected text. TwoGroupsInADuel builds the shared starting point, two groups
 * of two in a running duel, from Group and the host's own key presses. Tests that open the menu
 * end by putting it back on the My group tab, because the menu keeps whichever tab was last shown.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    public class DuelAdminTests
    {
        /// <summary>Opens the menu at a tab once the server's rules brought it (the menu keeps it for later tests).</summary>
        static void Tab(World world, string tab)
        {
            // F6 toggles the menu, so it is pressed only when the menu is shut. The wait then lets
            // a tab that depends on the server's rules appear before it is clicked.
            if (!Ui.MenuOpen) world.Run("press F6");
            world.Until(() => World.Screen().Contains("[" + tab + "]"), "the " + tab + " tab");
            world.Run("click " + tab);
        }

        /// <summary>The screen with each text once (a shadowed text is drawn several times).</summary>
        static string Drawn()
        {
            // Blank lines are dropped before the comparison, so two copies of a text separated
            // only by a blank still count as neighbours.
            var lines = World.Screen().Split('\n').Where(line => line.Length > 0).ToArray();
            // A line is kept only when it differs from the one before it, so "X\nX\nY" becomes
            // "X\nY". Two different texts that are equal and adjacent collapse the same way.
            return string.Join("\n", lines.Where((line, i) => i == 0 || line != lines[i - 1]));
        }

        static void Group(World world, Remote leader, params Remote[] members)
        {
            // Members are brought in one at a time: each invitation is confirmed and answered
            // before the next one is sent.
            foreach (var m in members)
            {
                // The leader invites by the member's Uid, and the member answers with Respond
                // true. Both steps are confirmed from the leader's own messages.
                leader.Send(Net.C.Invite, m.Uid);
                world.Until(() => leader.Messages().Contains("Invitation sent to " + m.Name), "invited " + m.Name);
                m.Send(Net.C.Respond, true);
                world.Until(() => leader.Messages().Contains(m.Name + " joined the group"), m.Name + " to join");
            }
        }

        /// <summary>The host PlayerC leads D; A leads B; A challenges and the host accepts with its key.</summary>
        static Remote[] TwoGroupsInADuel(World world)
        {
            // A and B stand 10 m out. D stands 3 m from the host, close enough for the
            // look-and-press invite used below.
            var a = world.Join("PlayerA", new Vector3(0f, 0f, 10f));
            var b = world.Join("PlayerB", new Vector3(3f, 0f, 10f));
            var d = world.Join("PlayerD", new Vector3(3f, 0f, 0f));
            Group(world, a, b);
            // This waits until the host sees all four players, because looking at PlayerD needs
            // D's character in the host's scene.
            world.Until(() => Player.GetAllPlayers().Count == 4, "players");
            world.Run("look PlayerD");
            // G invites the player being looked at. D's Respond then makes the host the leader of
            // the second group.
            world.Run("press G");
            d.Send(Net.C.Respond, true);
            world.Until(() => Client.InGroup, "D to join");
            // A, as leader of the A-B group, challenges the host's group by its id, and Y accepts
            // on the host's side.
            a.Send(Net.C.DuelChallenge, Client.GroupId);
            world.Until(() => World.Screen().Contains("PlayerA's group challenges your group to a duel"), "the challenge");
            world.Run("press Y");
            // The host's score line starts at 0 - 0 and A is told separately, so both ends know
            // the duel began before the array is returned as A, B, D in that order.
            world.Until(() => World.Screen().Contains("Duel  0 - 0   against PlayerA's group"), "the score");
            world.Until(() => a.Messages().Contains("The duel has begun! Against: PlayerC's group"), "A told");
            return new[] { a, b, d };
        }

        // Job 28: the challenge from the Duel tab's list, PvP held on, deaths scored, the target ends it.
        [Fact]
        public void DuelHoldsPvpAndEndsAtThePointTarget()
        {
            // The host is PlayerC, and a score of two ends the duel.
            using var world = new World(name: "PlayerC", config: "[4 - Server]\nDuel point target = 2\n");
            Tab(world, "Duel");
            // Before any group exists, the Duel tab shows this refusal instead of a challenge
            // list. F6 then shuts the menu, so TwoGroupsInADuel starts with it closed.
            Assert.Contains("You need to be in a group to duel.", World.Screen());
            world.Run("press F6");
            var r = TwoGroupsInADuel(world);
            Remote a = r[0], b = r[1], d = r[2];
            // Turning PvP off is ignored while the duel runs.
            world.Run("pvp off");
            Assert.True(Player.m_localPlayer.IsPVPEnabled());

            // D dies where it stands. A death in the host's group scores for the other side, so
            // the host's line reads 0 - 1.
            d.Send(Net.C.Died, d.At);
            world.Until(() => World.Screen().Contains("Duel  0 - 1"), "a point");
            world.Until(() => b.Messages().Contains("PlayerD fell"), "B told");
            // The host's own death brings A's group to 2, the target. A sees 2 - 0 from its side,
            // PvP is let go, and the score line leaves the screen.
            world.Run("die");
            world.Until(() => a.Messages().Contains("You won the duel! Score 2 - 0"), "the win");
            world.Until(() => !Player.m_localPlayer.IsPVPEnabled(), "PvP off");
            Assert.DoesNotContain("Duel  ", World.Screen());
            // The menu is returned to its first tab for the next test.
            Tab(world, "My group");
        }

        // Job 28's list and its refusals, on a dedicated server: no group, not the leader, duels off,
        // the leader offline, a group already in a duel.
        [Fact]
        public void DuelChallengesAreRefused()
        {
            // This is a dedicated server with no host player, so all seven players, A to G, are
            // remotes.
            using var world = new World("server");
            var r = "ABCDEFG".Select(c => world.Join("Player" + c)).ToArray();
            // Groups form in order, giving id 1 to A and B, 2 to C and D, and 3 to E and F. G
            // stays alone.
            Remote a = r[0], b = r[1], c = r[2], e = r[4], g = r[6];
            Group(world, a, b);
            Group(world, c, r[3]);
            Group(world, e, r[5]);

            // Sends a challenge to a group id and waits for the given refusal in the sender's
            // messages.
            void Refused(Remote who, int group, string text)
            {
                who.Send(Net.C.DuelChallenge, group);
                world.Until(() => who.Messages().Contains(text), text);
            }
            Refused(g, 1, "You need to be in a group to duel.");
            // B belongs to group 1 but does not lead it.
            Refused(b, 2, "Only the group leader can do that");
            // The switch is put back at once so that the later refusals are reached instead of
            // this one.
            Plugin.CfgDuels.Value = false;
            Refused(a, 2, "Duels are turned off on this server");
            Plugin.CfgDuels.Value = true;

            // Time moves 16 s ahead, and every remote except E then reports. Only E, the leader of
            // group 3, counts as offline.
            Time.Advance(16f);
            world.Frames(2);
            foreach (var one in r.Where(one => one != e)) one.Status();
            Refused(a, 3, "That group's leader is offline");
            // E reports again, so the last refusal comes from the duel and not from E being
            // offline.
            e.Status();

            // This real challenge to group 2 is put to its leader C, who accepts, and A is told
            // the duel began.
            a.Send(Net.C.DuelChallenge, 2);
            world.Until(() => a.Messages().Contains("Request sent to PlayerC"), "the challenge");
            c.Send(Net.C.AskAnswer, true, 1);
            world.Until(() => a.Messages().Contains("The duel has begun! Against: PlayerC's group"), "the duel");
            // Both sides of the running duel are now refused: A's own group is in it, and group 2
            // is taken when E asks for it.
            Refused(a, 3, "Your group is already in a duel");
            Refused(e, 2, "That group is in another duel right now");
        }

        // Job 28's other ends, and job 29's rule: only deaths inside the arena score; giving up
        // (pressed twice) loses; time up with equal scores is a draw.
        [Fact]
        public void DuelScoresInTheArenaAndEndsByGivingUpOrTime()
        {
            // Duels last 60 s here, and the arena is put at the host's position before any duel
            // starts.
            using var world = new World(name: "PlayerC", config: "[4 - Server]\nDuel length seconds = 60\n");
            Tab(world, "Admin");
            world.Run("click Put the arena here");
            world.Run("press F6");
            var r = TwoGroupsInADuel(world);
            Remote a = r[0], d = r[2];

            // The first death is 100 m out and the second is at D's spot 3 m away. Only one of
            // them scores, so the line reads 0 - 1 and not 0 - 2.
            d.Send(Net.C.Died, new Vector3(100f, 0f, 0f));
            d.Send(Net.C.Died, d.At);
            world.Until(() => World.Screen().Contains("Duel  0 - 1"), "a point");
            // D is a member, not the leader, so the server refuses its DuelEnd.
            d.Send(Net.C.DuelEnd);
            world.Until(() => d.Messages().Contains("Only the group leader can do that"), "D refused");
            Tab(world, "Duel");
            // Giving up needs a second press on Sure?. The host's side concedes and A wins 1 - 0.
            world.Run("click Give up the duel");
            Assert.Contains("[Sure?]", World.Screen());
            world.Run("click Sure?");
            world.Until(() => a.Messages().Contains("You won the duel! Score 1 - 0"), "A to win");
            // A was told of exactly one fall, so the death outside the arena was not announced.
            Assert.Single(a.Messages(), "PlayerD fell");

            world.Run("press F6");
            // The host's group is challenged again and accepts, which starts a second duel with no
            // deaths.
            a.Send(Net.C.DuelChallenge, Client.GroupId);
            world.Until(() => World.Screen().Contains("challenges your group"), "the challenge");
            world.Run("press Y");
            world.Until(() => World.Screen().Contains("Duel  0 - 0"), "the duel");
            // Five seconds at a time, every machine still reporting.
            for (int i = 0; i < 14 && !a.Messages().Contains("The duel ended in a draw. Score 0 - 0"); i++)
            {
                // A's packets are counted before each step, so the wait proves the server sent
                // something after the advance. Fourteen steps of 5 s reach 70 s, past the 60 s
                // length, and every remote reports each time so that none drops offline.
                int seen = a.Received.Count;
                Time.Advance(5f);
                world.Until(() => a.Received.Count > seen, "the next second");
                foreach (var one in world.Remotes) one.Status();
            }
            // The score is still 0 - 0 when time runs out, so the duel ends in a draw.
            Assert.Contains("The duel ended in a draw. Score 0 - 0", a.Messages());
            Tab(world, "My group");
        }

        // Job 29: an admin (the host) puts the arena where he stands; PvP is held inside it; it is
        // removed with two presses; a text radius sends nothing, 5 is held to 10; others are refused.
        [Fact]
        public void AdminPutsTheArenaWherePvpIsHeld()
        {
            // Captures what the host's game prints, which is where the arena confirmation goes.
            using var said = new Said();
            using var world = new World();
            var b = world.Join("PlayerB", new Vector3(20f, 0f, 20f));
            Tab(world, "Admin");
            Assert.Contains("No arena is set.", World.Screen());
            // Field 1 holds the radius. Text that is not a number makes the button do nothing.
            world.Run("type 1 abc");
            world.Run("click Put the arena here");
            Assert.DoesNotContain("Arena set", said.ToString());
            // A radius of 5 is raised to 10.
            world.Run("type 1 5");
            world.Run("click Put the arena here");
            world.Until(() => said.ToString().Contains("Arena set, radius 10 m"), "radius 10");
            world.Run("type 1 40");
            world.Run("click Put the arena here");
            world.Until(() => World.Screen().Contains("An arena is set, radius 40 m."), "the arena");
            // The arena pin sits at the origin, where the host stands.
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Arena" && p.m_pos == Vector3.zero);
            world.Until(() => Player.m_localPlayer.IsPVPEnabled(), "PvP on inside");
            world.Run("click Duel");
            Assert.Contains("You are inside the arena: PvP is on.", World.Screen());
            // Standing 100 m from the centre of an arena with radius 40, the tab reports 100 − 40
            // = 60 m to its edge, and PvP is released.
            world.Run("move 100 0");
            world.Until(() => !Player.m_localPlayer.IsPVPEnabled(), "PvP off outside");
            Assert.Contains("The arena is 60 m away", World.Screen());

            // B is not a server admin, so its ArenaSet is refused.
            b.Send(Net.C.ArenaSet, 40f);
            world.Until(() => b.Messages().Contains("Only server admins can do that"), "B refused");
            world.Run("click Admin");
            // Removing the arena needs the second press on Sure?. The map pin going away shows the
            // removal took effect.
            world.Run("click Remove the arena");
            world.Run("click Sure?");
            world.Until(() => !Minimap.instance.m_pins.Any(p => p.m_name == "Arena"), "no pin");
            Tab(world, "My group");
        }

        // Job 30: the admin tab lists groups and guilds; remove and disband (pressed twice) each,
        // told to those concerned and logged with the admin's name; others are refused.
        [Fact]
        public void AdminTabRemovesAndDisbands()
        {
            using var said = new Said();
            using var world = new World();
            // B, C and D join. The host PlayerA stays out of the group and the guild that it will
            // manage.
            var r = "BCD".Select(c => world.Join("Player" + c)).ToArray();
            Remote b = r[0], c = r[1], d = r[2];
            Group(world, b, c, d);
            // C founds the guild and invites D, who accepts. The guild then has two members while
            // the group has three.
            c.Send(Net.C.GuildCreate, "Iron Wolves", "IW");
            world.Until(() => c.Messages().Contains("The guild Iron Wolves was founded"), "the guild");
            c.Send(Net.C.GuildInvite, d.Uid);
            world.Until(() => c.Messages().Contains("Request sent to PlayerD"), "the ask");
            d.Send(Net.C.AskAnswer, true, 1);
            // B is not an admin, so its AdminAct is refused.
            b.Send(Net.C.AdminAct, (byte)1, 1, 0L);
            world.Until(() => b.Messages().Contains("Only server admins can do that"), "B refused");

            Tab(world, "Admin");
            world.Until(() => World.Screen().Contains("Iron Wolves [IW]   (2)"), "the lists");
            // Drawn removes shadow copies so the lists can be compared exactly. Each group and
            // guild heading shows its count, then a Disband button, then every member with a
            // Remove button.
            Assert.Contains("Groups (1)\nPlayerB's group   (3)\n[Disband]\nPlayerB\n[Remove]\nPlayerC\n[Remove]\nPlayerD\n[Remove]\n"
                + "Guilds (1)\nIron Wolves [IW]   (2)\n[Disband]\nPlayerC\n[Remove]\nPlayerD\n[Remove]", Drawn());
            // Buttons are clicked by number here because several share the label Remove. The wait
            // for a count of 2 shows that D left the group.
            world.Run("click #9");
            world.Until(() => d.Messages().Contains("You were removed from the group"), "D removed");
            world.Until(() => World.Screen().Contains("PlayerB's group   (2)"), "the list");
            world.Run("click #11");
            world.Until(() => d.Messages().Contains("You were removed from the guild Iron Wolves"), "D out");
            // With D gone from both, the first Disband is the group's. Once the group is gone, the
            // next Disband is the guild's. Each needs Sure?.
            world.Run("click Disband");
            world.Run("click Sure?");
            world.Until(() => b.Messages().Contains("The group was disbanded"), "disbanded");
            world.Run("click Disband");
            world.Run("click Sure?");
            world.Until(() => c.Messages().Contains("The guild Iron Wolves was disbanded"), "guild disbanded");
            // Both actions are logged with the admin's name, the id and, for a guild, its name.
            Assert.Contains("Admin PlayerA removed PlayerD from group 1.", said.ToString());
            Assert.Contains("Admin PlayerA disbanded guild 1 (Iron Wolves).", said.ToString());
            Tab(world, "My group");
        }
    }
}
