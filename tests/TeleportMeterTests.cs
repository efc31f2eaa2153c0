/*
 * Drives the host through group teleports, target marks, the combat meter and the group finder,
 * with remote players B and sometimes C. Grouped joins B 20 m away and puts it in the host's group
 * by looking at it and pressing G. Menu opens the F6 menu only when it is shut, and Listed reads
 * the server's finder packet field by field. Messages the host was shown are read back from the
 * Said capture, which Dispose releases.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    /// <summary>Jobs 17 to 20: teleports, marks, the combat meter, the group finder.</summary>
    public class TeleportMeterTests : IDisposable
    {
        // The message HUD prints what it shows; the host's lines are read from here.
        readonly Said _out = new Said();

        public void Dispose() => _out.Dispose();

        /// <summary>
        /// Matching the [message] prefix counts only lines the HUD displayed.
        /// </summary>
        bool Shown(string text) => _out.ToString().Contains("[message] " + text);

        /// <summary>B joins and accepts the host's invitation (look, press G).</summary>
        static Remote Grouped(World world, string name = "PlayerB")
        {
            var b = world.Join(name, new Vector3(20f, 0f, 0f));
            // The host can only look at B once B's character exists locally.
            world.Until(() => Character.GetAllCharacters().OfType<Player>().Any(p => p.GetPlayerName() == name), name + "'s character");
            world.Run("look " + name);
            world.Run("press G");
            b.Send(Net.C.Respond, true);
            world.Until(() => b.Messages().Contains(name + " joined the group"), name + " in the group");
            return b;
        }

        /// <summary>Opens the menu (left open or shut by an earlier test) on a tab.</summary>
        static void Menu(World world, string tab = "My group")
        {
            // Pressing F6 on an open menu would shut it, hence the check.
            if (!World.Screen().Contains("[Close  [F6]]")) world.Run("press F6");
            world.Run("click " + tab);
        }

        /// <summary>
        /// Marks show as Boss pins, so pins of other kinds never match.
        /// </summary>
        static bool Pin(string name) => Minimap.instance.m_pins.Any(p => p.m_type == Minimap.PinType.Boss && p.m_name == name);

        // Job 17: A goes to B once B says yes, pays nothing, waits out the cool-down; the leader summons B.
        [Fact]
        public void TeleportsToAMemberAndSummonsOne()
        {
            using var world = new World();
            var b = Grouped(world);
            b.Move(new Vector3(100f, 0f, 40f));
            b.Status();
            Menu(world);
            world.Run("click Go to");
            world.Until(() => Shown("Request sent to PlayerB"), "the request");
            // The server numbers its questions from 1 in each world.
            b.Send(Net.C.AskAnswer, true, 1);
            world.Until(() => Shown("Teleporting to PlayerB"), "the teleport");
            // The host lands on B's x of 100.
            Assert.Equal(100f, Player.m_localPlayer.transform.position.x);
            world.Until(() => b.Messages().Contains("PlayerA is teleporting to you"), "B told");
            world.Until(() => World.Screen().Contains("You can teleport again in"), "the cool-down on the menu");
            // A second try during the cool-down is refused with a message instead of sending a
            // request.
            world.Run("click Go to");
            world.Until(() => Shown("You can teleport again in"), "the refusal");

            world.Run("click Summon");
            // The summon is the server's second question in this world, so it is answered as 2.
            b.Send(Net.C.AskAnswer, true, 2);
            // Each received packet is rewound and its first byte compared with the Teleport kind.
            world.Until(() => b.Received.Any(p => { p.SetPos(0); return p.ReadByte() == (byte)Net.S.Teleport; }), "B summoned");
        }

        // Job 17's rules: a no, a busy member, no answer, teleports off, a forbidden item, the price.
        [Fact]
        public void TeleportRequestsAreRefusedByTheRules()
        {
            using var world = new World();
            var b = Grouped(world);
            Menu(world);
            // The second click comes while B still has the first request open, so it is refused as
            // busy.
            world.Run("click Go to");
            world.Run("click Go to");
            world.Until(() => Shown("PlayerB is answering another request right now"), "busy");
            b.Send(Net.C.AskAnswer, false, 1);
            world.Until(() => Shown("PlayerB declined the request"), "the no");

            // Split yields one more part than there are "Request sent" lines. Only the comparison
            // matters, so a refused click must leave the count unchanged.
            int asked = _out.ToString().Split("Request sent").Length;
            world.Run("give CopperOre 1");
            world.Run("click Go to");
            Assert.True(Shown("You can't teleport while carrying some items"));
            Assert.Equal(asked, _out.ToString().Split("Request sent").Length);
            // Once any item is allowed and the price is 10 coins, the refusal moves from the ore
            // to the price.
            Plugin.CfgTeleportAnyItems.Value = true;
            Plugin.CfgTeleportCostItem.Value = "Coins";
            Plugin.CfgTeleportCostAmount.Value = 10;
            world.Until(() => World.Screen().Contains("Teleport cost: 10 x Coins"), "the price on the menu");
            world.Run("click Go to");
            Assert.True(Shown("You need 10 x Coins to teleport"));
            world.Run("give Coins 15");
            world.Run("click Go to");
            world.Until(() => _out.ToString().Split("Request sent").Length > asked, "the request");
            // The paid request is question 2, because the refused clicks asked nothing.
            b.Send(Net.C.AskAnswer, true, 2);
            world.Until(() => Shown("Teleporting to PlayerB"), "the paid teleport");
            world.Run("status");
            // 15 coins minus the 10 paid leaves 5, and the ore went along with the host.
            Assert.Contains("inventory: 1 x Copper ore, 5 x Coins", _out.ToString());
            // B is only a member, so its summon is refused with the not_leader text.
            b.Send(Net.C.TeleportAsk, Play.PlayerIdOf("PlayerA"), true);
            world.Until(() => b.Messages().Contains(Strings.T("not_leader")), "a summon by a member");
            world.Run("click Summon");
            // 31 s pass in steps without an answer from B, and the summon expires.
            world.Run("skip 14");
            world.Run("skip 14");
            world.Run("skip 3");
            world.Until(() => Shown("PlayerB did not answer the request"), "the expiry");

            b.Status();
            // With teleports off, B's own request is refused.
            Plugin.CfgTeleport.Value = false;
            b.Send(Net.C.TeleportAsk, Play.PlayerIdOf("PlayerA"), false);
            world.Until(() => b.Messages().Contains("Group teleporting is turned off on this server"), "teleports off");
        }

        // Job 18: the mark for the group, its pin and caption; the same key takes it back; a kill ends it.
        [Fact]
        public void MarksATargetForTheGroup()
        {
            using var world = new World();
            var b = Grouped(world);
            world.Run("spawn Wolf 3 5 10");
            world.Run("look Wolf");
            world.Run("press H");
            world.Until(() => b.Messages().Contains("PlayerA marked a target"), "B told");
            // The caption gives the distance: the wolf placed 5 and 10 m off along two axes is
            // √125, about 11.2 m, shown as 11 m.
            world.Until(() => Pin("Wolf **") && World.Screen().Contains("Wolf **  11 m  100%"), "the pin and the caption");
            // Pressing H on the marked target takes the mark back; a third press sets it again.
            world.Run("press H");
            world.Until(() => !Pin("Wolf **"), "the mark taken back");
            world.Run("press H");
            world.Until(() => Pin("Wolf **"), "the mark again");
            // Killing the wolf removes its pin without any key press.
            world.Run("hit Wolf 500");
            world.Until(() => !Pin("Wolf **"), "the mark gone with the wolf");
        }

        // Job 18's rules: looking at nothing clears, a member is never marked, too far is refused, a mark lapses.
        [Fact]
        public void MarksFollowTheirRules()
        {
            using var world = new World();
            Grouped(world);
            // At 200 m the boar is too far, so no pin appears after three frames.
            world.Run("spawn Boar 1 0 200");
            world.Run("look Boar");
            world.Run("press H");
            world.Frames(3);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Boss);
            world.Run("spawn Wolf 1 0 10");
            world.Run("look Wolf");
            world.Run("press H");
            world.Until(() => Pin("Wolf"), "the mark");
            world.Run("look nothing");
            world.Run("press H");
            world.Until(() => !Pin("Wolf"), "the mark cleared");
            // Marking a group member is refused, so again no pin appears.
            world.Run("look PlayerB");
            world.Run("press H");
            world.Frames(3);
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Boss);
            world.Run("look Wolf");
            world.Run("press H");
            world.Until(() => Pin("Wolf"), "the mark");
            // The clock goes on in steps short enough to keep the host's player heard.
            for (int i = 0; i < 60; i++) world.Run("skip 14");
            // After 60 steps, 840 s, the mark still holds. Five more steps, 910 s in all, let it
            // lapse while B stays on screen.
            Assert.True(Pin("Wolf"));
            for (int i = 0; i < 5; i++) world.Run("skip 14");
            world.Until(() => !Pin("Wolf") && World.Screen().Contains("PlayerB"), "the mark lapsed");
        }

        // Job 19: each member's damage (a burn to the last hitter, none for a tame), reset, linger, drag.
        [Fact]
        public void CombatMeterCountsTheFightAndPanelsMove()
        {
            using var world = new World();
            var b = Grouped(world);
            world.Run("spawn Troll 1 0 10");
            world.Run("hit Troll 50");
            // B reports 30 damage of its own, so the total is A's 50 plus 30.
            b.Send(Net.C.Damage, 1, b.PlayerId, 30f);
            world.Until(() => World.Screen().Contains("total 80"), "the meter");
            world.Run("spawn Wolf 1 0 12");
            // The wolf is tamed through its ZDO, so its hit of 20 adds nothing.
            Character.GetAllCharacters().First(c => c.name == "Wolf").m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
            world.Run("hit Wolf 20");
            // The burn of 10 is credited to A as the troll's last hitter: A 60, B 30, total 90.
            world.Run("hit Troll 10 burn");
            world.Until(() => World.Screen().Contains("total 90"), "the burn");
            Assert.Contains("PlayerA\n60 ", World.Screen());
            Assert.Contains("PlayerB\n30 ", World.Screen());

            Menu(world);
            world.Run("click Reset the meter");
            world.Until(() => !World.Screen().Contains("Fight "), "the reset");
            // With a linger of 5 s, 6 s idle hides the meter. After 15 s more, a hit of 4 starts a
            // fresh fight that totals 4 rather than 11.
            Plugin.CfgMeterLinger.Value = 5;
            world.Run("hit Troll 7");
            world.Until(() => World.Screen().Contains("total 7"), "a new fight");
            world.Run("skip 6");
            world.Until(() => !World.Screen().Contains("total 7"), "the meter hidden");
            world.Run("skip 8");
            world.Run("skip 7");
            world.Run("hit Troll 4");
            world.Until(() => World.Screen().Contains("total 4"), "a fight after a pause");

            // The mouse moves +260 across and from 800 down to 600, and the GUI's y runs the other
            // way, so the panel goes from 24, 260 to 284, 460.
            world.Run("mouse 40 800");
            world.Run("hold Mouse0");
            world.Run("mouse 300 600");
            world.Run("release Mouse0");
            Assert.Equal((284f, 460f), (Plugin.CfgHudX.Value, Plugin.CfgHudY.Value));
            world.Run("click Reset panel positions");
            Assert.Equal((24f, 260f), (Plugin.CfgHudX.Value, Plugin.CfgHudY.Value));
        }

        /// <summary>The listed groups the server sends C: id, name, leader and count with the note.</summary>
        static System.Collections.Generic.List<(int Id, string Line)> Listed(World world, Remote c)
        {
            // Old packets are cleared, so the first Finder packet found answers this request.
            c.Received.Clear();
            c.Send(Net.C.FinderList);
            ZPackage list = null;
            // The match rewinds and reads the kind byte, which leaves list positioned at the group
            // count.
            world.Until(() => (list = c.Received.FirstOrDefault(p => { p.SetPos(0); return p.ReadByte() == (byte)Net.S.Finder; })) != null, "the list");
            var groups = new System.Collections.Generic.List<(int, string)>();
            for (int n = list.ReadInt(); n > 0; n--)
            {
                int id = list.ReadInt();
                string name = list.ReadString();
                // This int is read and dropped so that the later fields line up.
                list.ReadInt();
                string leader = list.ReadString();
                bool online = list.ReadBool();
                // Name and leader are joined without a space, so a group with an empty name gives
                // a line such as PlayerA True 2/6 trolls tonight.
                groups.Add((id, name + leader + " " + online + " " + list.ReadInt() + "/" + list.ReadInt() + " " + list.ReadString()));
            }
            return groups;
        }

        // Job 20: the leader lists the group with a note, C sees it and asks, the leader says yes; unlisting.
        [Fact]
        public void GroupFinderListsAndJoins()
        {
            using var world = new World();
            Grouped(world);
            var c = world.Join("PlayerC", new Vector3(-20f, 0f, 0f));
            Menu(world, "Find a group");
            world.Run("type 1 trolls tonight");
            world.Run("click List the group");
            world.Until(() => Shown("Your group is now listed"), "listed");
            var listed = Listed(world, c);
            // Two members of a six-place group, the leader online, with the typed note.
            Assert.Equal("PlayerA True 2/6 trolls tonight", Assert.Single(listed).Line);
            Assert.Contains("No groups are listed.", World.Screen());
            // C asks to join by the listed id, and the host accepts with Y.
            c.Send(Net.C.FinderJoin, listed[0].Id);
            world.Until(() => World.Screen().Contains("PlayerC wants to join your group"), "the ask");
            world.Run("press Y");
            world.Until(() => c.Messages().Contains("PlayerC joined the group"), "C in the group");

            world.Run("click Remove from the list");
            world.Until(() => Shown("Your group is no longer listed"), "unlisted");
            // After unlisting, the server sends C an empty list.
            Assert.Empty(Listed(world, c));
        }

        // Job 20's refusals: not the leader, already grouped, a full group, the leader away, the finder off.
        [Fact]
        public void GroupFinderRefusals()
        {
            using var world = new World();
            var b = Grouped(world);
            // B is not the leader, so a listing from it is refused.
            b.Send(Net.C.FinderSet, true, "me too");
            world.Until(() => b.Messages().Contains(Strings.T("not_leader")), "not the leader");
            var c = world.Join("PlayerC", new Vector3(-20f, 0f, 0f));
            Menu(world, "Find a group");
            world.Run("click List the group");
            int id = Assert.Single(Listed(world, c)).Id;
            b.Send(Net.C.FinderJoin, id);
            world.Until(() => b.Messages().Contains("You are already in a group"), "already grouped");
            // A and B already make two, so with a maximum of 2 the group is full for C; the
            // maximum goes back to 6 afterwards.
            Plugin.CfgMaxGroupSize.Value = 2;
            c.Send(Net.C.FinderJoin, id);
            world.Until(() => c.Messages().Contains("The group is full (max 2)"), "full");
            Plugin.CfgMaxGroupSize.Value = 6;
            world.Run("click My group");
            world.Run("click Make leader");
            world.Until(() => World.Screen().Contains("PlayerB  (leader)"), "B leading");
            // A 16 s skip leaves the new leader B unheard, so the server counts it offline when C
            // asks.
            world.Run("skip 16");
            c.Status();
            c.Send(Net.C.FinderJoin, id);
            world.Until(() => c.Messages().Contains("That group's leader is offline"), "the leader away");
            // With the finder off, the same request is refused with the finder's own message.
            Plugin.CfgFinder.Value = false;
            c.Send(Net.C.FinderJoin, id);
            world.Until(() => c.Messages().Contains("The group finder is turned off on this server"), "finder off");
        }
    }
}
