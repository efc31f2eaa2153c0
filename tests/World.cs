// The test harness: one machine played in this process as the example plays it (the plug-in on a
// GameObject, the game stand-in started, engine frames), and other machines as remotes on the
// stand-in network that speak the plug-in's own messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardeRio.Tests
{
    internal sealed class World : IDisposable
    {
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "garderio-" + Guid.NewGuid().ToString("N"));
        internal readonly List<Remote> Remotes = new List<Remote>();

        /// <summary>Starts a machine ("host" or "server"), with settings written to its file first.</summary>
        internal World(string mode = "host", string name = "PlayerA", string config = null, string language = "English")
        {
            Paths.ConfigPath = Path.Combine(Dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), config);
            _start = () =>
            {
                Engine.Reset();
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                Play.Start(mode, name, "127.0.0.1", 0, _world, language);
                Frames(3);
            };
            _start();
        }

        readonly string _world = "World" + Guid.NewGuid().ToString("N").Substring(0, 6);
        readonly Action _start;

        /// <summary>Quits the game (the server writes what it keeps), runs what happens meanwhile, and starts it again on the same world.</summary>
        internal void Restart(Action meanwhile = null)
        {
            Play.Run("quit");
            foreach (var r in Remotes) r.Dispose();
            Remotes.Clear();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            meanwhile?.Invoke();
            _start();
        }

        internal int Port => ZNet.instance.GetPort();

        internal Remote Join(string name, Vector3 at = default)
        {
            var remote = new Remote(name, Port, at);
            Remotes.Add(remote);
            Until(() => remote.Received.Count > 0, "the server to answer " + name);
            return remote;
        }

        internal void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Engine.Frame();
                foreach (var r in Remotes) r.Update();
            }
        }

        /// <summary>Runs frames (waiting for the network a little each) until the condition holds.</summary>
        internal void Until(Func<bool> condition, string what)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition()) return;
                Frames(1);
                System.Threading.Thread.Sleep(5);
            }
            Assert.Fail("Waited in vain for " + what + ".\n" + Screen());
        }

        /// <summary>A line as the example hands it to the game, then a frame to draw it.</summary>
        internal void Run(string line)
        {
            Assert.True(Play.Run(line), "unknown command " + line);
            Frames(2);
        }

        internal static string Screen() => string.Join("\n", GuiRecord.Last.Where(e => e.Kind != "texture").Select(e => e.Kind == "button" ? "[" + e.Text + "]" : e.Text));

        internal static string Settings(params string[] lines) => string.Join("\n", lines);

        public void Dispose()
        {
            foreach (var r in Remotes) r.Dispose();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Engine.Reset();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>What the game printed on this machine while it is kept.</summary>
    internal sealed class Said : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        readonly TextWriter _was = System.Console.Out;
        internal Said() => System.Console.SetOut(_out);
        internal bool Has(string text) => _out.ToString().Contains(text);
        public override string ToString() => _out.ToString();
        public void Dispose() => System.Console.SetOut(_was);
    }

    /// <summary>Another player's machine: it joins, shows its character and speaks the plug-in's messages.</summary>
    internal sealed class Remote : IDisposable
    {
        internal readonly string Name;
        internal readonly long Uid;
        internal readonly long PlayerId;
        internal Vector3 At;
        internal readonly List<ZPackage> Received = new List<ZPackage>();
        readonly ZRpc _rpc;
        long _server;
        int _revision;

        internal Remote(string name, int port, Vector3 at)
        {
            Name = name;
            PlayerId = Play.PlayerIdOf(name);
            Uid = PlayerId * 7 + 3;
            At = at;
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            _rpc = new ZRpc(new ZSocket(client));
            _rpc.Register("PeerInfo", (rpc, pkg) =>
            {
                _server = pkg.ReadLong();
                Move(At);
                var id = new ZPackage();
                id.Write(Character);
                _rpc.Invoke("CharacterID", id);
                Status();
            });
            _rpc.Register("RoutedRPC", (rpc, pkg) =>
            {
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg);
                if (data.m_methodHash != Net.ToClientRpc.GetStableHashCode()) return;
                data.m_parameters.SetPos(0);
                Received.Add(data.m_parameters.ReadPackage());
            });
            var hello = new ZPackage();
            hello.Write(Uid);
            hello.Write(name);
            _rpc.Invoke("PeerInfo", hello);
        }

        internal ZDOID Character => new ZDOID(Uid, 1u);

        /// <summary>The character's state, as its owner sends it to the server.</summary>
        internal void Move(Vector3 at, float health = 100f, bool pvp = false)
        {
            At = at;
            var pkg = new ZPackage();
            pkg.Write(Character); pkg.Write("Player"); pkg.Write(Uid); pkg.Write(at); pkg.Write(++_revision);
            pkg.Write(pvp ? 1 : 0);
            if (pvp) { pkg.Write(ZDOVars.s_pvp); pkg.Write(1); }
            pkg.Write(1); pkg.Write(ZDOVars.s_playerID); pkg.Write(PlayerId);
            pkg.Write(2); pkg.Write(ZDOVars.s_health); pkg.Write(health); pkg.Write(ZDOVars.s_maxHealth); pkg.Write(100f);
            pkg.Write(1); pkg.Write(ZDOVars.s_playerName); pkg.Write(Name);
            _rpc.Invoke("ZDOData", pkg);
        }

        /// <summary>A piece this player built (ints set on it as key, value, ...), owned now by the server's machine.</summary>
        internal void Build(uint id, string prefab, Vector3 at, params int[] ints)
        {
            var pkg = new ZPackage();
            pkg.Write(new ZDOID(Uid, id)); pkg.Write(prefab); pkg.Write(_server); pkg.Write(at); pkg.Write(1);
            pkg.Write(ints.Length / 2);
            for (int i = 0; i + 1 < ints.Length; i += 2) { pkg.Write(ints[i]); pkg.Write(ints[i + 1]); }
            pkg.Write(1); pkg.Write(ZDOVars.s_creator); pkg.Write(PlayerId);
            pkg.Write(0); pkg.Write(0);
            _rpc.Invoke("ZDOData", pkg);
        }

        internal void Status(float health = 100f) => Send(Net.C.Status, PlayerId, Name, health, 100f, At);

        /// <summary>One of the plug-in's messages to the server, from this machine.</summary>
        internal void Send(Net.C op, params object[] values) => SendAs(Uid, op, values);

        /// <summary>The same, claiming another machine as its sender.</summary>
        internal void SendAs(long sender, Net.C op, params object[] values)
        {
            var message = new ZPackage();
            message.Write((byte)op);
            foreach (object v in values) message.WriteObject(v);
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_senderPeerID = sender, m_targetPeerID = _server, m_methodHash = Net.ToServerRpc.GetStableHashCode()
            };
            data.m_parameters.Write(message);
            var pkg = new ZPackage();
            data.Serialize(pkg);
            _rpc.Invoke("RoutedRPC", pkg);
        }

        /// <summary>The texts the server told this machine (its Message packets: key and argument).</summary>
        internal List<string> Messages()
        {
            var said = new List<string>();
            foreach (var pkg in Received)
            {
                pkg.SetPos(0);
                if (pkg.ReadByte() == (byte)Net.S.Message) said.Add(Strings.T(pkg.ReadString(), Words.Args(pkg.ReadString())));
            }
            return said;
        }

        internal void Update() => _rpc.Update();

        public void Dispose() => _rpc.m_socket.Close();
    }
}
