/*
 * Runs a host or dedicated server with remote players through group scaling, boss lists, Discord
 * announcements, the status file, the public API, the language tables and the sender check. Each
 * test builds its own World, joins Remote players, drives them with console commands and Net
 * messages, and uses Until to pump frames until the expected state appears. A Said captures
 * printed output for the test's lifetime. Dispose releases it and resets the language statics,
 * which otherwise persist across games in the same process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BepInEx;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    // Jobs 31 to 37: group scaling, the boss list, Discord, the status file, the API, languages, the sender check.
    public class ServerFeatureTests : IDisposable
    {
        // What the machine printed ([message], [drop], [log] ...) while the test ran.
        readonly Said _printed = new Said();

        /// <summary>
        /// Both steps run after every test, so even a failed test leaves the language tables unread
        /// for the next one.
        /// </summary>
        public void Dispose()
        {
            _printed.Dispose();
            RestartLanguages();
        }

        string Printed() => _printed.ToString();

        static long A => Play.PlayerIdOf("PlayerA");

        /// <summary>
        /// Only living creatures match, so one with the same name killed earlier in the test is
        /// skipped.
        /// </summary>
        static Character Creature(string name) => Character.GetAllCharacters().First(c => c.name == name && !c.IsDead());

        /// <summary>The host invites the remote into its group and the remote accepts.</summary>
        static void Group(World world, Remote r)
        {
            // The host sends the invitation, the remote answers yes, and Until waits for the API
            // to report both in one group.
            Client.Invite(r.Uid);
            r.Send(Net.C.Respond, true);
            world.Until(() => Api.SameGroup(A, r.PlayerId), r.Name + " in the group");
        }

        // Job 31: hits, blows and loot scale with the extra members near the fight; a boss's loot and members far off do not.
        [Fact]
        public void GroupScalingFollowsTheMembersNearTheFight()
        {
            using var world = new World(config: "[4 - Server]\nGroup scaling = true\n");
            // B and C stand 3 m either side of the host, near enough for scaling to count them.
            var b = world.Join("PlayerB", new Vector3(3f, 0f, 0f));
            var c = world.Join("PlayerC", new Vector3(-3f, 0f, 0f));
            Group(world, b);
            Group(world, c);
            world.Run("spawn Troll 1 0 5");
            world.Run("hit Troll 100");
            // With two extra members near, the hit is divided by 1.4: 100 takes about 71.43 off
            // 600, leaving about 528.57.
            Assert.Equal(600f - 100f / 1.4f, Creature("Troll").GetHealth(), 2);
            world.Run("hurt 50 by Troll");
            // The troll's blow of 50 is scaled as well, which leaves the host's health at 45.
            Assert.Equal(45f, Player.m_localPlayer.GetHealth(), 2);
            world.Run("spawn Boar");
            world.Run("hit Boar 100");
            world.Run("spawn Eikthyr");
            world.Run("hit Eikthyr 1000");
            Assert.Contains("[drop] RawMeat x6\n[drop] LeatherScraps x2\n", Printed());
            Assert.Contains("[drop] TrophyEikthyr x1\n[drop] HardAntler x3\n", Printed());

            // At 100 m each, both members are out of range; Until waits for their new positions to
            // arrive before the next hit.
            b.Move(new Vector3(100f, 0f, 0f));
            c.Move(new Vector3(-100f, 0f, 0f));
            world.Until(() => Player.GetAllPlayers().All(p => p == Player.m_localPlayer || Mathf.Abs(p.transform.position.x) > 50f), "the others far off");
            world.Run("hit Troll 100");
            // Now the hit lands in full: about 528.57 minus 100 leaves about 428.57, which is
            // written here as 500 minus 100/1.4.
            Assert.Equal(500f - 100f / 1.4f, Creature("Troll").GetHealth(), 2);
        }

        // Job 32: a boss killed on the host goes on the group's and the guild's list once, and raises the skill bonus.
        [Fact]
        public void BossGoesOnTheListsOnce()
        {
            using var world = new World();
            var b = world.Join("PlayerB", new Vector3(3f, 0f, 0f));
            Group(world, b);
            Guilds.Create("Wolf Pack", "WOLF");
            world.Until(() => Guilds.InGuild, "the guild");
            world.Run("skill Swords 1");
            // Eikthyr is killed twice, with 3 s skipped after each kill, yet each victory line is
            // printed only once, so a repeat kill is not counted again.
            for (int i = 0; i < 2; i++)
            {
                world.Run("spawn Eikthyr");
                world.Run("hit Eikthyr 5000");
                world.Run("skip 3");
            }
            world.Until(() => b.Messages().Contains("Your group's first victory over Eikthyr"), "PlayerB told");
            world.Run("press F6");
            world.Until(() => World.Screen().Contains("Bosses beaten (1): Eikthyr  (+2% skill gain)"), "the boss on the group tab");
            // The same skill call printed +1.10 before the boss and +1.12 after it, which reflects
            // the +2% shown on the group tab.
            world.Run("skill Swords 1");
            Assert.Contains("[skill] Swords +1.10\n", Printed());
            Assert.Contains("[skill] Swords +1.12\n", Printed());
            Assert.Single(Printed().Split('\n'), l => l.Contains("Your group's first victory over Eikthyr"));
            Assert.Single(Printed().Split('\n'), l => l.Contains("Your guild's first victory over Eikthyr"));
        }

        // Job 32's rules on a dedicated server, which counts its own kill: players within 100 m, the game's bosses, the switch.
        [Fact]
        public void ServerCountsOnlyGameBossesWithPlayersNear()
        {
            using var world = new World("server");
            var b = world.Join("PlayerB", new Vector3(3f, 0f, 0f));
            // C stands 150 m off, beyond the 100 m the server counts, so its guild must get
            // nothing.
            var c = world.Join("PlayerC", new Vector3(150f, 0f, 0f));
            b.Send(Net.C.GuildCreate, "Near Ones", "NEAR");
            c.Send(Net.C.GuildCreate, "Far Ones", "FAR");
            world.Until(() => Api.StatusJson().Contains("Far Ones"), "both guilds");
            world.Run("spawn Eikthyr 1 0 5");
            // The boss is damaged on the server itself, so the server counts the kill rather than
            // a client reporting it.
            Creature("Eikthyr").Damage(new HitData { m_damage = 1000f });
            world.Until(() => b.Messages().Any(m => m.Contains("first victory")), "the near guild told");
            // A client's kill report for a troll, which is not one of the game's bosses, must
            // change nothing. The guild create sent after it is refused, and the arrival of that
            // refusal shows the report has been handled.
            b.Send(Net.C.BossKill, "$enemy_troll", 1, b.PlayerId);
            b.Send(Net.C.GuildCreate, "Again", "AGN");
            world.Until(() => b.Messages().Contains("You are already in a guild"), "the troll's report handled");
            Assert.Equal(new[] { "Your guild's first victory over Eikthyr" }, b.Messages().Where(m => m.Contains("victory")));
            Assert.DoesNotContain(c.Messages(), m => m.Contains("victory"));

            // With the progression switch off, the king's kill leaves the counts at 1 for the near
            // guild and 0 for the far one.
            Plugin.CfgProgression.Value = false;
            world.Run("spawn gd_king 1 0 5");
            Creature("gd_king").Damage(new HitData { m_damage = 5000f });
            var bosses = JsonDocument.Parse(Api.StatusJson()).RootElement.GetProperty("guilds").EnumerateArray()
                .ToDictionary(g => g.GetProperty("name").GetString(), g => g.GetProperty("bosses").GetInt32());
            Assert.Equal((1, 0), (bosses["Near Ones"], bosses["Far Ones"]));
        }

        // Job 33: guild news reaches the webhook stand-in through its proxy with the markup gone; other kinds and addresses send nothing.
        [Fact]
        public void GuildNewsGoesToTheWebhook()
        {
            // The webhook process writes its certificate as PEM to this temp file, and it listens
            // on a free port because 0 is passed.
            string cert = Path.GetTempFileName();
            // The path climbs from the test output folder to the stubs folder and reuses this
            // build's configuration name, which is the parent of the output folder.
            string dll = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "Webhook", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Webhook.dll");
            var lines = new ConcurrentQueue<string>();
            using var hook = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 0 --cert " + cert) { RedirectStandardOutput = true });
            hook.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            hook.BeginOutputReadLine();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            World world = null;
            // Polls the queued output and pumps one frame per try once the world exists, so the
            // game can send while the test waits; 300 tries at 30 ms give about 9 s.
            bool Heard(string text, int tries = 300)
            {
                for (int i = 0; i < tries && !lines.Any(l => l.Contains(text)); i++) { world?.Frames(1); System.Threading.Thread.Sleep(30); }
                return lines.Any(l => l.Contains(text));
            }
            try
            {
                Assert.True(Heard("listening on"), "the webhook stand-in did not start");
                // The port is read from the first output line, between its first colon and the
                // comma that follows.
                string port = lines.First().Split(':')[1].Split(',')[0];
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
                Assert.Equal(new Uri("http://127.0.0.1:" + port), WebRequest.DefaultWebProxy.GetProxy(new Uri("https://discord.com/")));
                var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(cert));
                // Only a certificate whose hash matches the one the process wrote is accepted. The
                // callback and the proxy are process-wide, which is why finally resets them.
                ServicePointManager.ServerCertificateValidationCallback = (s, presented, chain, errors) => presented?.GetCertHashString() == trusted.Thumbprint;

                world = new World(config: "[5 - Outside]\nDiscord webhook URL = https://discord.com/api/webhooks/1/test\nDiscord announcements = guilds\n");
                var b = world.Join("PlayerB");
                Group(world, b);
                Finder.Set(true, "come along");
                // The name carries markdown and a mention marker. The heard message has them
                // stripped down to Wolf Pack, bolded, with mention parsing turned off.
                b.Send(Net.C.GuildCreate, "*Wolf_ @Pack*", "WOLF");
                Assert.True(Heard("[webhook] {\"content\":\"The guild **Wolf Pack** [WOLF] was founded by PlayerB.\",\"allowed_mentions\":{\"parse\":[]}}"), string.Join("\n", lines));
                // Announcements are set to guilds only, so the finder listing sent earlier must
                // not reach the webhook.
                Assert.DoesNotContain(lines, l => l.Contains("looking for members"));

                // With a URL that is not on discord.com nothing may be sent, so the disband is
                // confirmed through the status JSON, and 50 tries, about 1.5 s, must hear no
                // disband line.
                Plugin.CfgDiscordUrl.Value = "https://127.0.0.1:" + port + "/api/webhooks/1/test";
                b.Send(Net.C.GuildDisband);
                world.Until(() => !Api.StatusJson().Contains("Wolf Pack"), "the guild disbanded");
                Assert.False(Heard("disbanded", 50));
            }
            finally
            {
                // Runs even when an assert fails, so later tests get the default proxy and
                // certificate checks back.
                world?.Dispose();
                hook.Kill();
                ServicePointManager.ServerCertificateValidationCallback = null;
                WebRequest.DefaultWebProxy = proxy;
                File.Delete(cert);
            }
        }

        // Job 34: status.json on a dedicated server is valid JSON with quotes and backslashes in a name, and is rewritten every 30 s.
        [Fact]
        public void StatusFileIsRewrittenAsValidJson()
        {
            using var world = new World("server", config: "[5 - Outside]\nWrite status file = true\n");
            string file = Path.Combine(Paths.ConfigPath, "GardeRio", "status.json");
            world.Until(() => File.Exists(file), "the status file");
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            int before = c.Received.Count;
            b.Send(Net.C.Invite, c.Uid);
            world.Until(() => c.Received.Count > before, "the invitation");
            c.Send(Net.C.Respond, true);
            world.Until(() => Api.SameGroup(b.PlayerId, c.PlayerId), "the group");
            b.Send(Net.C.SetName, "The \"Best\" \\ band");
            world.Until(() => Api.StatusJson().Contains("Best"), "the group's name");
            // The group exists in memory while the file still lists none, because the file is
            // rewritten only on its 30 s interval.
            Assert.Contains("\"groups\":[]", File.ReadAllText(file));

            // Advancing 31 s passes the interval, and two frames let the rewrite happen before the
            // file is parsed.
            Time.Advance(31f);
            world.Frames(2);
            var status = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            Assert.Equal(Plugin.Version, status.GetProperty("version").GetString());
            var group = status.GetProperty("groups")[0];
            // Parsing succeeds and the name comes back intact, so its quotes and backslash were
            // escaped when written.
            Assert.Equal("The \"Best\" \\ band", group.GetProperty("name").GetString());
            Assert.Equal("PlayerB", group.GetProperty("leader").GetString());
            Assert.Equal(new[] { "PlayerB", "PlayerC" }, group.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        }

        // Job 35: what another plug-in may ask: the same group, the same guild (never with oneself), the status JSON.
        [Fact]
        public void ApiAnswersForGroupsAndGuilds()
        {
            using var world = new World();
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            Group(world, b);
            b.Send(Net.C.GuildCreate, "Wolf Pack", "WOLF");
            b.Send(Net.C.GuildInvite, ZNet.GetUID());
            world.Until(() => World.Screen().Contains("PlayerB [WOLF] invites you to their guild"), "the guild invitation");
            world.Run("press Y");
            world.Until(() => Api.SameGuild(A, b.PlayerId), "PlayerA in the guild");
            // SameGroup holds in either order, is false across groups and false for a player
            // paired with itself; SameGuild is checked the same way.
            Assert.True(Api.SameGroup(b.PlayerId, A));
            Assert.False(Api.SameGroup(A, c.PlayerId));
            Assert.False(Api.SameGroup(A, A));
            Assert.False(Api.SameGuild(c.PlayerId, b.PlayerId));
            Assert.False(Api.SameGuild(b.PlayerId, b.PlayerId));
            var status = JsonDocument.Parse(Api.StatusJson()).RootElement;
            // The host, B and C all run the mod, which gives 3.
            Assert.Equal(3, status.GetProperty("playersWithMod").GetInt32());
            Assert.Equal("PlayerB", status.GetProperty("guilds")[0].GetProperty("leader").GetString());
        }

        /// <summary>The language tables are read once a game: each test's game starts them again.</summary>
        static void RestartLanguages()
        {
            // The four private statics go back to their start values: _chosenFor to null, _nextAsk
            // to -1, and the two flags to false. If a field is renamed, GetField returns null and
            // SetValue throws.
            foreach (string field in new[] { "_ready", "_templateWritten", "_chosenFor", "_nextAsk" })
            {
                FieldInfo f = typeof(Languages).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
                f.SetValue(null, field == "_chosenFor" ? null : field == "_nextAsk" ? -1f : (object)false);
            }
        }

        // Job 36: the game's language, the setting at once, shorthands, the fallback, files over tables, a relative, the template.
        [Fact]
        public void TextsFollowTheChosenLanguage()
        {
            using var world = new World(language: "German");
            string folder = Path.Combine(Paths.ConfigPath, "GardeRio", "lang");
            Directory.CreateDirectory(folder);
            // The Polish file has a comment line and a line without =, which leaves one text, as
            // the printed count below confirms.
            File.WriteAllText(Path.Combine(folder, "Polish.txt"), "# Polish, a start\nmenu_title = Grupa\nno equals sign here\n");
            File.WriteAllText(Path.Combine(folder, "German.txt"), "menu_title = Truppe\n");
            File.WriteAllText(Path.Combine(folder, "Portuguese_Brazilian.txt"), "menu_title = Grupo\n");
            // The tables were read when the world started, so they are reset here to pick up these
            // files.
            RestartLanguages();
            world.Until(() => Client.ServerPresent, "the server");
            world.Run("press F6");
            // Each pair sets the language and gives the texts that must be on screen, split at |.
            // The game language is German, and its file overrides only the title while the rest
            // comes from the built-in table. Klingon falls back to English, and
            // Portuguese_European uses the Brazilian file.
            foreach (var (language, texts) in new[] { ("auto", "Truppe|[Meine Gruppe]"), ("Turkish", "[Grubum]"), ("en", "[My group]"),
                ("tr", "[Grubum]"), ("Klingon", "[My group]"), ("Polish", "Grupa|[My group]"), ("Portuguese_European", "Grupo") })
            {
                Plugin.CfgLanguage.Value = language;
                world.Frames(2);
                foreach (string text in texts.Split('|')) Assert.Contains(text, World.Screen());
            }
            Assert.Contains("Language file 'Polish.txt': 1 texts for Polish.", Printed());
            // Keys are the parts before = on lines that are not comments, and the template must
            // list each key once.
            var keys = File.ReadAllLines(Path.Combine(folder, "_template.txt")).Where(l => l.Contains('=') && l[0] != '#').Select(l => l.Split('=')[0]).ToList();
            Assert.Equal(keys.Count, keys.Distinct().Count());
            Assert.Contains("menu_title=Group", File.ReadAllLines(Path.Combine(folder, "_template.txt")));
        }

        // Job 37: a routed message claiming another machine, or the server, counts for the machine whose connection it came on.
        [Fact]
        public void ServerTakesTheSenderFromTheConnection()
        {
            using var world = new World();
            var b = world.Join("PlayerB");
            var c = world.Join("PlayerC");
            Guilds.Create("Alpha", "ALP");
            // B's message claims to come from C, yet the guild's leader is PlayerB, the player
            // whose connection it arrived on.
            b.SendAs(c.Uid, Net.C.GuildCreate, "Wolf Pack", "WOLF");
            world.Until(() => Api.StatusJson().Contains("Wolf Pack"), "the guild");
            Assert.Contains("\"tag\":\"WOLF\",\"leader\":\"PlayerB\"", Api.StatusJson());
            // Claiming the host's id only disbands B's own guild, and the host's Alpha remains.
            b.SendAs(ZNet.GetUID(), Net.C.GuildDisband);
            world.Until(() => !Api.StatusJson().Contains("Wolf Pack"), "PlayerB's guild disbanded");
            Assert.Contains("Alpha", Api.StatusJson());
        }
    }
}
