/*
 * Tests group play between the host's player, PlayerA, and remote players. It covers invitations
 * by looking, by key and by message, their refusals and expiry, the group menu and how it holds
 * the game's input, leadership changes, group chat and pings. Remotes act by sending client
 * messages and read the server's replies from their received packets. The helpers at the end read
 * those packets: Of picks one kind and rewinds each packet past its kind byte, and InviteOn reads
 * the inviter from a remote's latest snapshot. Gather makes the host lead a group of the given
 * remotes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    public class GroupTests
    {
        // Job 3: the hover prompt (none beyond the range), the key, the prompt on the other side, the expiry.
        [Fact]
        public void InviteByLookingAndItExpires()
        {
            // Records what the host's game prints, so hovers and messages can be checked.
            using var said = new Said();
            using var world = new World();
            // B stands 10 m away and C 40 m away, and only the nearer one gets an invite prompt.
            var b = world.Join("PlayerB", new Vector3(10f, 0f, 0f));
            world.Join("PlayerC", new Vector3(40f, 0f, 0f));
            world.Run("look PlayerB");
            world.Until(() => World.Screen().Contains("[G] Invite PlayerB to your group"), "the hover prompt");
            world.Run("look PlayerC");
            // The hover line proves C was looked at, so the missing prompt comes from distance and
            // not from a missed look.
            Assert.True(said.Has("[hover] PlayerC"));
            Assert.DoesNotContain("Invite PlayerC", World.Screen());
            world.Run("look PlayerB");
            world.Run("press G");
            world.Until(() => InviteOn(b) == "PlayerA" && said.Has("[message] Invitation sent to PlayerB"), "the invitation");
            // Five skips of 13 s pass 65 s. B reports after each one, so the server keeps B online
            // while the invitation runs out.
            for (int i = 0; i < 5; i++) { world.Run("skip 13"); b.Status(); }
            world.Until(() => said.Has("[message] The invitation to PlayerB expired"), "the expiry");
            // B reports once more before the wait for its snapshot's inviter to clear.
            b.Status();
            world.Until(() => InviteOn(b) == null, "B's prompt to go");
        }

        // The refusals: already in a group, not the leader, a full group (neither with a prompt), nobody.
        [Fact]
        public void InviteRefusals()
        {
            using var said = new Said();
            using var world = new World();
            var b = world.Join("PlayerB", new Vector3(10f, 0f, 0f));
            var c = world.Join("PlayerC", new Vector3(0f, 0f, 10f));
            // C invites the host, who accepts with Y, so the host is a member of C's group but not
            // its leader.
            c.Send(Net.C.Invite, ZNet.GetUID());
            world.Until(() => World.Screen().Contains("PlayerC invited you to a group"), "C's invitation");
            world.Run("press Y");
            world.Until(() => c.Messages().Contains("PlayerA joined the group"), "A in C's group");
            // B's invitation to a player already in a group is refused back to B.
            b.Send(Net.C.Invite, ZNet.GetUID());
            world.Until(() => b.Messages().Contains("PlayerA is already in a group"), "the grouped refusal");

            // The rule reaches the host's client before the look, so the prompt is hidden. The
            // direct Client.Invite still reaches the server, which refuses it.
            Plugin.CfgAnyMemberCanInvite.Value = false;
            world.Until(() => !Client.AnyMemberCanInvite, "the rule on A's machine");
            world.Run("look PlayerB");
            Assert.DoesNotContain("Invite PlayerB", World.Screen());
            Client.Invite(b.Uid);
            world.Until(() => said.Has("[message] Only the group leader can do that"), "the leader refusal");

            Plugin.CfgAnyMemberCanInvite.Value = true;
            // Members may invite again, but C and the host already meet the cap of 2. Neither the
            // prompt nor C's own invitation gets through.
            Plugin.CfgMaxGroupSize.Value = 2;
            world.Until(() => Client.MaxSize == 2 && Client.AnyMemberCanInvite, "the size on A's machine");
            world.Run("look PlayerB");
            Assert.DoesNotContain("Invite PlayerB", World.Screen());
            c.Send(Net.C.Invite, b.Uid);
            world.Until(() => c.Messages().Contains("The group is full (max 2)"), "the full refusal");

            // The uid 42 matches no player. The refusal text comes from the strings table, and B
            // is never left with an invitation.
            b.Send(Net.C.Invite, 42L);
            world.Until(() => b.Messages().Contains(Strings.T("player_not_found")), "the not found refusal");
            Assert.Null(InviteOn(b));
        }

        // Job 4: N tells the inviter; the menu's Accept makes the inviter's group; a third joins it.
        [Fact]
        public void AnsweringInvitations()
        {
            using var world = new World();
            var b = world.Join("PlayerB", new Vector3(10f, 0f, 0f));
            var c = world.Join("PlayerC", new Vector3(0f, 0f, 10f));
            // The first invitation is declined with N, and the inviter B is told.
            b.Send(Net.C.Invite, ZNet.GetUID());
            world.Until(() => World.Screen().Contains("[Y] Accept     [N] Decline"), "the prompt");
            world.Run("press N");
            world.Until(() => b.Messages().Contains("PlayerA declined the invitation"), "the decline");

            b.Send(Net.C.Invite, ZNet.GetUID());
            // A second invitation is answered with the menu's Accept button instead of the key.
            world.Run("press F6");
            world.Until(() => World.Screen().Contains("[Accept]"), "the menu's buttons");
            world.Run("click Accept");
            // The default cap shows as 6. B, the inviter, leads the group that the acceptance
            // created.
            world.Until(() => World.Screen().Contains("Members (2/6)"), "the new group");
            Assert.Contains("PlayerB  (leader)", World.Screen());
            world.Until(() => b.Messages().Contains("PlayerA joined the group"), "B told of the join");

            // B, now the leader, invites C. C's snapshot shows PlayerB as the inviter before C
            // accepts.
            b.Send(Net.C.Invite, c.Uid);
            world.Until(() => InviteOn(c) == "PlayerB", "C's invitation");
            c.Send(Net.C.Respond, true);
            world.Until(() => World.Screen().Contains("Members (3/6)"), "the third member");
            world.Until(() => c.Messages().Contains("PlayerC joined the group"), "C told of the join");
        }

        // An invitation to a new group is void once its inviter has gone.
        [Fact]
        public void InvitationOfAGonePlayerIsVoid()
        {
            using var said = new Said();
            using var world = new World();
            // B invites the host, then disconnects and is dropped from the world's remotes, so
            // nothing reports for B any more.
            var b = world.Join("PlayerB");
            b.Send(Net.C.Invite, ZNet.GetUID());
            world.Until(() => World.Screen().Contains("PlayerB invited you to a group"), "the prompt");
            b.Dispose();
            world.Remotes.Remove(b);
            // 16 s pass so the server counts B as gone. The prompt is still shown, but accepting
            // it is refused and the host stays out of any group.
            world.Run("skip 16");
            world.Until(() => World.Screen().Contains("PlayerB invited you to a group"), "the prompt again");
            world.Run("press Y");
            world.Until(() => said.Has("[message] That invitation is no longer valid"), "the void answer");
            Assert.False(Client.InGroup);
        }

        // Job 5: the key opens and closes the menu, not over the inventory; tabs, samples, Invite; the game held meanwhile.
        [Fact]
        public void MenuHoldsTheGameWhileOpen()
        {
            using var said = new Said();
            using var world = new World();
            var b = world.Join("PlayerB", new Vector3(10f, 0f, 0f));
            Player me = Player.m_localPlayer;
            // Tab opens the inventory, and F6 does nothing over it. A second Tab shuts the
            // inventory, and F6 then opens the menu.
            world.Run("press Tab");
            world.Run("press F6");
            Assert.DoesNotContain("[Close  [F6]]", World.Screen());
            world.Run("press Tab");
            world.Run("press F6");
            world.Until(() => World.Screen().Contains("[Invite]") && World.Screen().Contains("[Admin]"), "the menu");
            // Every tab label and the sample text must be on screen.
            foreach (string part in new[] { "[My group]", "[Find a group]", "[Guild]", "[Duel]", "Sample member 2" })
                Assert.Contains(part, World.Screen());
            world.Run("click Find a group");
            Assert.Contains("Groups you can ask to join", World.Screen());
            world.Run("click My group");
            world.Run("click Invite");
            world.Until(() => InviteOn(b) == "PlayerA", "the invitation");

            // Position and yaw are saved to show that movement, attack, mouse look and Tab do
            // nothing while the menu is open. The cursor also stays free.
            Vector3 at = me.transform.position;
            float yaw = me.m_yaw;
            foreach (string line in new[] { "hold W", "press Mouse0", "mouse 500 300", "press Tab" }) world.Run(line);
            Assert.Equal(at, me.transform.position);
            Assert.Equal(yaw, me.m_yaw);
            Assert.False(said.Has("attacks") || InventoryGui.IsVisible());
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Escape shuts the menu. The same inputs then move, turn and attack, and the cursor
            // locks again.
            foreach (string line in new[] { "press Escape", "press Mouse0", "mouse 900 300", "release W" }) world.Run(line);
            Assert.NotEqual(at, me.transform.position);
            Assert.NotEqual(yaw, me.m_yaw);
            Assert.True(said.Has("[game] PlayerA attacks"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // Return gives the chat field focus, so F6 goes to chat and does not open the menu.
            world.Run("press Return");
            world.Run("press F6");
            Assert.True(Chat.instance.HasFocus());
            Assert.DoesNotContain("[Close  [F6]]", World.Screen());
        }

        // Job 6: the leader removes and promotes; a leaving leader is replaced; a group of one disbands.
        [Fact]
        public void RemovePromoteLeave()
        {
            using var said = new Said();
            using var world = new World();
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            var d = world.Join("PlayerD");
            // The host leads B, C and D, four players in all.
            Gather(world, b, c, d);
            world.Run("press F6");
            world.Until(() => World.Screen().Contains("[Remove]"), "the leader's buttons");
            // The first Remove button is B's, and the host's member list drops to three.
            world.Run("click Remove");
            world.Until(() => b.Messages().Contains("You were removed from the group")
                && c.Messages().Contains("PlayerB was removed from the group") && Client.Members.Count == 3, "the removal");
            // The first Make leader button now belongs to C.
            world.Run("click Make leader");
            world.Until(() => c.Messages().Contains("PlayerC is now the group leader"), "C leading");
            // When C leaves, the lead passes to the host rather than to D. When D leaves, the host
            // is alone and the group disbands.
            c.Send(Net.C.Leave);
            world.Until(() => d.Messages().Contains("PlayerC left the group") && d.Messages().Contains("PlayerA is now the group leader"), "A leading again");
            d.Send(Net.C.Leave);
            world.Until(() => said.Has("[message] PlayerD left the group") && said.Has("[message] The group was disbanded"), "the end");
        }

        // A member may take the lead once the leader has been offline for 300 s, not before.
        [Fact]
        public void TakingTheLeadOfAnAbsentLeader()
        {
            // This is a dedicated server, so A and B are both remotes and A can go offline.
            using var world = new World("server");
            var a = world.Join("PlayerA");
            var b = world.Join("PlayerB");
            a.Send(Net.C.Invite, b.Uid);
            world.Until(() => InviteOn(b) == "PlayerA", "the invitation");
            b.Send(Net.C.Respond, true);
            world.Until(() => a.Messages().Contains("PlayerB joined the group"), "the group");
            // A disconnects and 16 s pass, so A counts as offline. B reports to stay online.
            a.Dispose();
            world.Remotes.Remove(a);
            world.Run("skip 16");
            b.Status();
            // B promotes itself. This early, it gets the ordinary leader refusal.
            b.Send(Net.C.Promote, b.PlayerId);
            world.Until(() => b.Messages().Contains("Only the group leader can do that"), "the early refusal");
            // After 300 more seconds, B's self-promotion is accepted.
            world.Run("skip 300");
            b.Status();
            b.Send(Net.C.Promote, b.PlayerId);
            world.Until(() => b.Messages().Contains("PlayerB is now the group leader"), "the new leader");
        }

        // Job 7: /g and /p reach the group alone, without angle brackets; the refusals without a group or text.
        [Fact]
        public void GroupChatReachesTheGroupAlone()
        {
            using var said = new Said();
            using var world = new World();
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            // Without a group, /g is refused. After joining, empty text gives the usage line.
            world.Run("say /g hello");
            Assert.True(said.Has("[message] You need to be in a group to use group chat"));
            Gather(world, b);
            world.Run("say /g");
            Assert.True(said.Has("[message] Usage: /g your message"));
            // /p uses the same channel. The angle brackets are stripped but the letters inside are
            // kept, so "<b>there</b>" arrives as "bthere/b" in the group colour.
            world.Run("say /p hi <b>there</b>");
            world.Until(() => said.Has("[chat] [Group] PlayerA: hi bthere/b  (#7DFF8A)") && Of(b, Net.S.Chat).Any(), "the line");
            // B's chat packet carries the sender's player id, name and stripped text, in that
            // order. C is outside the group and gets none.
            var line = Of(b, Net.S.Chat).Single();
            Assert.Equal(Play.PlayerIdOf("PlayerA"), line.ReadLong());
            Assert.Equal("PlayerA", line.ReadString());
            Assert.Equal("hi bthere/b", line.ReadString());
            Assert.Empty(Of(c, Net.S.Chat));
        }

        // Job 8: the map ping with the group key, the game's own without; the look ping, its cooldown and held key.
        [Fact]
        public void GroupPings()
        {
            using var said = new Said();
            using var world = new World();
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            // This look ping at the boar comes before any group exists, so it reaches no one.
            world.Run("spawn Boar");
            world.Run("look Boar");
            world.Run("press Mouse2");
            Gather(world, b);
            // With LeftAlt held, the map ping goes to the group. Without it, the game's own ping
            // is made. Both appear in the world.
            foreach (string line in new[] { "hold LeftAlt", "ping 100 200", "release LeftAlt", "ping 50 60" }) world.Run(line);
            world.Until(() => said.Has("[inworld] PlayerA at (100, 200)") && said.Has("[inworld] PlayerA at (50, 60)"), "the pings");
            // A look ping 1 s later is sent. One 0.6 s after that falls within the cooldown and is
            // dropped.
            foreach (string line in new[] { "skip 1", "press Mouse2", "skip 0.6", "press Mouse2", "skip 1" }) world.Run(line);
            // Once look pings need LeftShift, Mouse2 alone sends nothing, while Mouse2 with Shift
            // held sends one.
            Plugin.CfgLookPingWith.Value = KeyCode.LeftShift;
            foreach (string line in new[] { "press Mouse2", "hold LeftShift", "press Mouse2", "release LeftShift" }) world.Run(line);
            world.Until(() => Of(b, Net.S.Ping).Count() == 3, "B's pings");
            world.Frames(10);
            // Each ping packet holds a long, a string and a position before its label. B's three
            // pings are the map ping with an empty label and two boar look pings.
            var labels = Of(b, Net.S.Ping).Select(p => { p.ReadLong(); p.ReadString(); p.ReadVector3(); return p.ReadString(); });
            Assert.Equal(new[] { "", "$enemy_boar", "$enemy_boar" }, labels);
            Assert.True(said.Has("[inworld] PlayerA · Boar at (0, 5)"));
            // C is not in the group and gets no ping.
            Assert.Empty(Of(c, Net.S.Ping));
        }

        /// <summary>The host's player invites each of them, and each accepts.</summary>
        static void Gather(World world, params Remote[] others)
        {
            // Each remote is invited and accepts in turn. The wait on the host's member list makes
            // sure each join landed before the next invitation.
            foreach (var r in others)
            {
                Client.Invite(r.Uid);
                world.Until(() => InviteOn(r) == "PlayerA", "the invitation to " + r.Name);
                r.Send(Net.C.Respond, true);
                world.Until(() => Client.Members.Any(m => m.Id == r.PlayerId), r.Name + " in the group");
            }
        }

        /// <summary>The server's packets of one kind to a remote, each read past its kind.</summary>
        static IEnumerable<ZPackage> Of(Remote r, Net.S kind) =>
            r.Received.ToList().Where(p => { p.SetPos(0); return p.ReadByte() == (byte)kind; });

        /// <summary>Who invited the remote, as its last snapshot says; null for nobody.</summary>
        static string InviteOn(Remote r)
        {
            // Only the latest snapshot counts. If there is no snapshot yet, the result is nobody.
            var last = Of(r, Net.S.Snapshot).LastOrDefault();
            if (last == null) return null;
            // Skips an int and two bools. The next bool says whether an inviter name follows.
            last.ReadInt(); last.ReadBool(); last.ReadBool();
            return last.ReadBool() ? last.ReadString() : null;
        }
    }
}
