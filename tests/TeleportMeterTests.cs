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
        readonly StringWriter _out = new StringWriter();
        readonly TextWriter _console = System.Console.Out;

        public TeleportMeterTests() => System.Console.SetOut(_out);

        public void Dispose() => System.Console.SetOut(_console);

        bool Shown(string text) => _out.ToString().Contains("[message] " + text);

        /// <summary>B joins and accepts the host's invitation (look, press G).</summary>
        static Remote Grouped(World world, string name = "PlayerB")
        {
            var b = world.Join(name, new Vector3(20f, 0f, 0f));
            world.Until(() => Character.GetAllCharacters().OfType<Player>().Any(p => p.GetPlayerName() == name), name + "'s character");
            world.Run("look " + name);
            world.Run("press G");
            b.Send(Net.C.Respond, true);
            world.Until(() => b.Messages().Contains(name + " joined the group"), name + " in the group");
            return b;
        }

        static bool Pin(string name) => Minimap.instance.m_pins.Any(p => p.m_type == Minimap.PinType.Boss && p.m_name == name);

        // Job 17: A goes to B once B says yes, pays nothing, waits out the cool-down; the leader summons B.
        [Fact]
        public void TeleportsToAMemberAndSummonsOne()
        {
            using var world = new World();
            var b = Grouped(world);
            b.Move(new Vector3(100f, 0f, 40f));
            b.Status();
            world.Run("press F6");
            world.Run("click Go to");
            world.Until(() => Shown("Request sent to PlayerB"), "the request");
            // The server numbers its questions from 1 in each world.
            b.Send(Net.C.AskAnswer, true, 1);
            world.Until(() => Shown("Teleporting to PlayerB"), "the teleport");
            Assert.Equal(100f, Player.m_localPlayer.transform.position.x);
            world.Until(() => b.Messages().Contains("PlayerA is teleporting to you"), "B told");
            world.Until(() => World.Screen().Contains("You can teleport again in"), "the cool-down on the menu");
            world.Run("click Go to");
            world.Until(() => Shown("You can teleport again in"), "the refusal");

            world.Run("click Summon");
            b.Send(Net.C.AskAnswer, true, 2);
            world.Until(() => b.Received.Any(p => { p.SetPos(0); return p.ReadByte() == (byte)Net.S.Teleport; }), "B summoned");
        }

        // Job 17's rules: a no, a busy member, no answer, teleports off, a forbidden item, the price.
        [Fact]
        public void TeleportRequestsAreRefusedByTheRules()
        {
            using var world = new World();
            var b = Grouped(world);
            world.Run("press F6");
            world.Run("click Go to");
            world.Run("click Go to");
            world.Until(() => Shown("PlayerB is answering another request right now"), "busy");
            b.Send(Net.C.AskAnswer, false, 1);
            world.Until(() => Shown("PlayerB declined the request"), "the no");

            int asked = _out.ToString().Split("Request sent").Length;
            world.Run("give CopperOre 1");
            world.Run("click Go to");
            Assert.True(Shown("You can't teleport while carrying some items"));
            Assert.Equal(asked, _out.ToString().Split("Request sent").Length);
            Plugin.CfgTeleportAnyItems.Value = true;
            Plugin.CfgTeleportCostItem.Value = "Coins";
            Plugin.CfgTeleportCostAmount.Value = 10;
            world.Until(() => World.Screen().Contains("Teleport cost: 10 x Coins"), "the price on the menu");
            world.Run("click Go to");
            Assert.True(Shown("You need 10 x Coins to teleport"));
            world.Run("give Coins 15");
            world.Run("click Go to");
            world.Until(() => _out.ToString().Split("Request sent").Length > asked, "the request");
            b.Send(Net.C.AskAnswer, true, 2);
            world.Until(() => Shown("Teleporting to PlayerB"), "the paid teleport");
            world.Run("status");
            Assert.Contains("inventory: 1 x Copper ore, 5 x Coins", _out.ToString());
            b.Send(Net.C.TeleportAsk, Play.PlayerIdOf("PlayerA"), true);
            world.Until(() => b.Messages().Contains(Strings.T("not_leader")), "a summon by a member");
            world.Run("click Summon");
            world.Run("skip 14");
            world.Run("skip 14");
            world.Run("skip 3");
            world.Until(() => Shown("PlayerB did not answer the request"), "the expiry");

            b.Status();
            Plugin.CfgTeleport.Value = false;
            b.Send(Net.C.TeleportAsk, Play.PlayerIdOf("PlayerA"), false);
            world.Until(() => b.Messages().Contains("Group teleporting is turned off on this server"), "teleports off");
        }
    }
}
