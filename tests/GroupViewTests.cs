// Jobs 9 to 16: the member list, pins and markers, deaths, skill bonus, shared map, ready check,
// the group's name and colour, and keeping the groups over a restart.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    public class GroupViewTests
    {
        static readonly int Burning = "Burning".GetStableHashCode(), Shelter = "Shelter".GetStableHashCode();


        /// <summary>PlayerB joins 10 m off; the host looks at him and presses G, and he accepts.</summary>
        static Remote Grouped(World world)
        {
            var b = world.Join("PlayerB", new Vector3(10f, 0f, 0f));
            world.Until(() => Client.ModUids.Contains(b.Uid) && Player.GetAllPlayers().Count == 2, "PlayerB known");
            world.Run("look PlayerB");
            world.Run("press G");
            b.Send(Net.C.Respond, true);
            world.Until(() => Client.IsMember(b.PlayerId), "PlayerB in the group");
            return b;
        }

        /// <summary>B's full status: health, place, stamina, eitr and effects.</summary>
        static void Report(Remote b, float hp, Vector3 at, float eitr = 0f, params int[] effects)
        {
            b.Move(at, hp);
            b.Send(Net.C.Status, new object[] { b.PlayerId, b.Name, hp, 100f, at, 80f, 100f, eitr, 60f, effects.Length }
                .Concat(effects.Cast<object>()).ToArray());
        }

        static Client.Member Row(Remote b) => Client.Members.FirstOrDefault(m => m.Id == b.PlayerId);

        static Minimap.PinData Pin(Minimap.PinType type) => Minimap.instance.m_pins.FirstOrDefault(p => p.m_type == type && p.m_name == "PlayerB");

        static string Colour(string label) => ColorUtility.ToHtmlStringRGB(GuiRecord.Last.Last(e => e.Text == label).Color);

        /// <summary>B's last snapshot holds this number.</summary>
        static bool Carries(Remote b, int value) => BitConverter.ToString(b.Received.Last(p => p.GetArray()[0] == (byte)Net.S.Snapshot).GetArray())
            .Contains(BitConverter.ToString(BitConverter.GetBytes(value)));

        /// <summary>The game's bars shown on the HUD, by the copy they belong to.</summary>
        static string[] Copies() => Hud.instance.m_rootObject.GetComponentsInChildren<GuiBar>(false)
            .Select(g => g.transform.parent.parent.name).Distinct().OrderBy(n => n).ToArray();

        /// <summary>Clicks colour swatch i of the group tab.</summary>
        static void Swatch(World world, int i) =>
            world.Run("click #" + (GuiRecord.Last.Where(e => e.Kind == "button").ToList().FindIndex(e => e.Text == "") + 1 + i));

        static int Count(Said said, string text) => said.ToString().Split(text).Length - 1;

        // Job 9: B's row with the game's bar copies (eitr too) and icons, no quiet effects sent, the
        // flash and one message when low, none for a death; the leader gold, offline grey.
        [Fact]
        public void MemberListShowsRowsBarsIconsAndTheLowHealthAlert()
        {
            using var world = new World();
            using var said = new Said();
            var b = Grouped(world);
            world.Run("effect Burning");
            world.Run("effect Shelter");
            world.Until(() => Carries(b, Burning), "A's effects sent to B");
            Assert.False(Carries(b, Shelter));
            Report(b, 100f, new Vector3(40f, 0f, 0f), 30f, Burning);
            world.Until(() => World.Screen().Contains("40 m") && Row(b).MaxEitr > 0f, "B's row");
            Assert.Contains("100 / 100", World.Screen());
            Assert.DoesNotContain("PlayerA", World.Screen());
            Assert.Equal(new[] { "GardeRio_Eitr", "GardeRio_Health", "GardeRio_Stamina" }, Copies());
            Assert.Contains(GuiRecord.Last, e => e.Text == "Burning");

            Report(b, 20f, b.At);
            world.Until(() => Count(said, "PlayerB is in danger: very low health!") == 1, "the alert");
            Assert.Contains(GuiRecord.Last, e => e.Text == "1x1" && e.Color.r > 0.9f && e.Color.g < 0.2f);
            foreach (float hp in new[] { 100f, 20f, 0f })
            {
                Report(b, hp, b.At);
                world.Until(() => Row(b).Hp == hp, "B at " + hp);
            }
            Assert.Equal(1, Count(said, "in danger"));

            world.Run("press F6");
            world.Run("click Make leader");
            world.Run("press F6");
            world.Until(() => Client.Leader == b.PlayerId, "B leading");
            Assert.Equal("FFD152", Colour("PlayerB"));
            b.Dispose();
            Time.Advance(16f);
            world.Until(() => World.Screen().Contains("offline"), "B offline");
            Assert.Equal("9E9E9E", Colour("PlayerB"));
        }

        // Plain bars with the setting off, or (with a warning) when the game has no bar to copy.
        [Fact]
        public void PlainBarsWhenGameBarsAreOffOrMissing()
        {
            using var world = new World();
            using var said = new Said();
            Plugin.CfgVanillaBars.Value = false;
            Grouped(world);
            world.Until(() => World.Screen().Contains("100 / 100"), "B's row");
            Assert.Empty(Copies());
            Assert.Contains(GuiRecord.Last, e => e.Text == "1x1" && e.Color.g > 0.7f && e.Color.r < 0.3f);
            EnemyHud.instance.m_baseHudPlayer.transform.Find("Health").name = "Other";
            Plugin.CfgVanillaBars.Value = true;
            world.Frames(2);
            Assert.Empty(Copies());
            Assert.Contains("drawing plain bars instead", said.ToString());
        }

        // Job 10: B's pin follows him, goes with the setting and when he leaves; a caption over B, an arrow out of view, none near.
        [Fact]
        public void MembersOnTheMapAndDirectionMarkers()
        {
            using var world = new World();
            var b = Grouped(world);
            Report(b, 100f, new Vector3(100f, 0f, 0f));
            world.Until(() => Pin(Minimap.PinType.Player)?.m_pos.x == 100f, "B's pin");
            world.Run("look PlayerB");
            var over = GuiRecord.Last.Last(e => e.Text == "PlayerB  100 m").Rect.center;
            Assert.True(Mathf.Abs(over.x - 960f) < 5f && over.y < 540f && over.y > 480f, over.ToString());
            Assert.DoesNotContain(GuiRecord.Last, e => e.Text == "32x32");
            world.Run("look sky");
            Assert.Contains("PlayerB  100 m", World.Screen());
            Assert.Contains(GuiRecord.Last, e => e.Text == "32x32" && (Mathf.Abs(e.Rect.center.x - 960f) > 700f || Mathf.Abs(e.Rect.center.y - 540f) > 300f));

            Report(b, 100f, new Vector3(10f, 0f, 0f));
            world.Until(() => Pin(Minimap.PinType.Player)?.m_pos.x == 10f, "the pin following B");
            Assert.DoesNotContain("PlayerB  ", World.Screen());
            Plugin.CfgMapPins.Value = false;
            world.Frames(2);
            Assert.Null(Pin(Minimap.PinType.Player));
            Plugin.CfgMapPins.Value = true;
            b.Send(Net.C.Leave);
            world.Until(() => Pin(Minimap.PinType.Player) == null, "the pin gone with B");
        }

        // Job 11: A's death told to B, not to A; B's pinned where he fell, cleared by his emptied tombstone, lapsing after an hour.
        [Fact]
        public void DeathsAreToldPinnedClearedAndLapse()
        {
            using var world = new World();
            using var said = new Said();
            var b = Grouped(world);
            world.Run("die");
            world.Until(() => b.Messages().Contains("PlayerA died"), "B told");
            Assert.DoesNotContain("[message] PlayerA died", said.ToString());

            var fell = new Vector3(50f, 0f, 50f);
            b.Send(Net.C.Died, fell);
            world.Until(() => Pin(Minimap.PinType.Death)?.m_pos == fell, "B's death pin");
            Assert.Contains("[message] PlayerB died", said.ToString());
            b.Send(Net.C.DeathCleared, b.PlayerId);
            world.Until(() => Pin(Minimap.PinType.Death) == null, "the pin cleared");

            b.Send(Net.C.Died, fell);
            world.Until(() => Pin(Minimap.PinType.Death) != null, "the pin again");
            Time.Advance(3601f);
            b.Status();
            world.Until(() => Row(b)?.Online == true, "B back after the hour");
            world.Frames(2);
            Assert.Null(Pin(Minimap.PinType.Death));
        }

        // Job 12: the plain gain alone; 10 % more with B near, shown; none with B far off, or at 0 % on the server.
        [Fact]
        public void SkillBonusWhileAMemberIsNear()
        {
            using var world = new World();
            var skills = Player.m_localPlayer.m_skills.Levels;
            world.Run("skill Swords 1");
            Assert.Equal(1f, skills[Skills.SkillType.Swords], 3);
            var b = Grouped(world);
            world.Until(() => Client.BonusActive, "the bonus");
            world.Run("skill Swords 1");
            Assert.Equal(2.1f, skills[Skills.SkillType.Swords], 3);
            Assert.Contains("Group bonus: +10% skill gain", World.Screen());

            Plugin.CfgSkillBonus.Value = 0;
            world.Until(() => !Client.BonusActive, "no bonus at 0 %");
            world.Run("skill Swords 1");
            Assert.Equal(3.1f, skills[Skills.SkillType.Swords], 3);
            Plugin.CfgSkillBonus.Value = 10;
            Report(b, 100f, new Vector3(50f, 0f, 0f));
            world.Until(() => Row(b).Pos.x == 50f, "B far off");
            Assert.False(Client.BonusActive);
        }

        // Job 13: the map uncovered around B far off, by the shared radius; off on the server, no more.
        [Fact]
        public void SharedExplorationAroundMembers()
        {
            using var world = new World();
            var b = Grouped(world);
            Report(b, 100f, new Vector3(600f, 0f, 600f));
            world.Until(() => Minimap.instance.ExploredByOthers() > 0, "the map around B");
            // 100 m at 64 m a pixel: a circle of radius 2, 13 pixels.
            Assert.Equal(13, Minimap.instance.ExploredByOthers());
            Plugin.CfgShareExploration.Value = false;
            world.Until(() => !Client.ShareExploration, "sharing off");
            Report(b, 100f, new Vector3(-600f, 0f, 600f));
            world.Until(() => Row(b).Pos.x == -600f, "B moved");
            world.Frames(70);
            Assert.Equal(13, Minimap.instance.ExploredByOthers());
        }

        // Job 14: from the leader's menu; all ready and the countdown; B not ready, marked red; the time up; B may not start one.
        [Fact]
        public void ReadyCheck()
        {
            using var world = new World();
            using var said = new Said();
            var b = Grouped(world);
            world.Run("press F6");
            world.Run("click Start a ready check");
            world.Until(() => b.Messages().Contains("PlayerA started a ready check"), "B told");
            b.Send(Net.C.ReadyAnswer, true);
            world.Until(() => said.ToString().Contains("[message] Go!"), "the countdown");
            Assert.Matches("Everyone is ready!(?s).*] 3 .*] 2 .*] 1 .*] Go!", said.ToString());

            b.Status();
            world.Run("click Start a ready check");
            b.Send(Net.C.ReadyAnswer, false);
            world.Until(() => said.ToString().Contains("Not ready: PlayerB") && GuiRecord.Last.Any(
                e => e.Text == "1x1" && e.Rect.width < 12f && e.Color.r > 0.85f && e.Color.g < 0.3f), "B not ready, marked red");

            b.Status();
            world.Run("click Start a ready check");
            // In steps, each with a report from B, so the server never finds him silent.
            foreach (float seconds in new[] { 13f, 13f, 5f })
            {
                Time.Advance(seconds);
                Report(b, 100f, b.At + Vector3.right);
                world.Until(() => Row(b)?.Pos == b.At, "B's report");
            }
            world.Until(() => said.ToString().Contains("Time is up. Not ready or no answer: PlayerB"), "the time up");
            b.Send(Net.C.ReadyStart);
            world.Until(() => b.Messages().Contains("Only the group leader can do that"), "B refused");
        }

        // Job 15: the leader's name, cleaned, told, as title and chat tag; cleared quietly; a swatch colours
        // them; a member not leading has neither field nor swatches.
        [Fact]
        public void GroupNameAndColour()
        {
            using var world = new World();
            using var said = new Said();
            var b = Grouped(world);
            world.Run("press F6");
            world.Run("type 1 Wo<l>v|es");
            world.Run("click Save");
            world.Until(() => b.Messages().Contains("The group is now called: Wolves"), "B told");

            Swatch(world, 2);
            world.Until(() => Client.GroupColor == 2, "the colour");
            world.Frames(2);
            Assert.Equal("F24C40", Colour("Wolves"));
            b.Send(Net.C.Chat, "hi");
            world.Until(() => said.ToString().Contains("[chat] [Wolves] PlayerB: hi  (#F24C40)"), "the chat tag");

            world.Run("type 1 ");
            world.Run("click Save");
            world.Until(() => Client.GroupName == "", "the name cleared");
            Assert.Equal(1, Count(said, "is now called"));

            world.Run("click Make leader");
            world.Until(() => Client.Leader == b.PlayerId, "B leading");
            Assert.DoesNotContain(GuiRecord.Last, e => e.Kind == "field" || e.Kind == "button" && e.Text == "");
        }

        // Job 16: a named, coloured, listed group with a boss is back after a restart, named in the frame of
        // the quit; lines that are no record, and a group of one, are passed over.
        [Fact]
        public void GroupsAreKeptOverARestart()
        {
            using var world = new World();
            var b = Grouped(world);
            world.Run("spawn Eikthyr 1 0 5");
            world.Run("hit Eikthyr 1000");
            world.Until(() => GuildsAndDuels.Bosses.Count == 1, "the boss on the list");
            world.Run("press F6");
            world.Run("click Find a group");
            world.Run("type 1 LF healer");
            world.Run("click List the group");
            world.Until(() => Extra.Listed, "the listing");
            world.Run("click My group");
            Swatch(world, 2);
            world.Until(() => Client.GroupColor == 2, "the colour");
            world.Run("type 1 Wolves");
            // The name reaches the server in this frame, and the game quits before another.
            Play.Run("click Save");
            Engine.Frame();

            using var said = new Said();
            world.Restart(() =>
            {
                string file = Directory.GetFiles(Path.Combine(Paths.ConfigPath, "GardeRio"), "*.groups.txt").Single();
                File.AppendAllText(file, "junk\nG|9|5|5|1|Alone\nG|x|1|1,2\n");
            });
            b = world.Join("PlayerB", new Vector3(10f, 0f, 0f));
            world.Until(() => Row(b)?.Online == true && Extra.Known, "the group back");
            Assert.Contains("Loaded 1 group(s)", said.ToString());
            Assert.Equal(("Wolves", 2, Client.MyId), (Client.GroupName, Client.GroupColor, Client.Leader));
            Assert.Equal(("LF healer", true), (Extra.Note, Extra.Listed));
            Assert.Equal(new[] { "$enemy_eikthyr" }, GuildsAndDuels.Bosses);
        }
    }
}
