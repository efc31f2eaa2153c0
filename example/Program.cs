// The host's part: starts a game machine, loads the plug-in as BepInEx does, and runs Unity's frames,
// handing each line typed on standard input to the game.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using GardeRio;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "host";
string name = mode != "server" && args.Length > 1 && !args[1].StartsWith("--") ? args[1] : "";
string Option(string key, string fallback)
{
    int at = Array.IndexOf(args, key);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}
string[] to = Option("--to", "127.0.0.1:" + Option("--port", "2456")).Split(':');
string dir = Option("--dir", ".");

Paths.ConfigPath = Path.Combine(Path.GetFullPath(dir), "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Play.Start(mode, name, to[0], int.Parse(mode == "join" ? to[1] : Option("--port", "2456")),
    Option("--world", "Dedicated"), Option("--language", "English"));

var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) lines.Enqueue(line);
    lines.Enqueue("quit");
}) { IsBackground = true }.Start();

while (!Play.Quit)
{
    // One line a frame, so what a line does is drawn before the next is read.
    if (lines.TryDequeue(out string line) && !Host(line.Trim()) && !Play.Run(line))
        System.Console.WriteLine("[?] unknown command: " + line);
    Engine.Frame();
    Thread.Sleep(33);
}

// What the loader and other plug-ins do: settings by their key, and the plug-in's API.
static bool Host(string line)
{
    if (line.StartsWith("set ") && line.Contains('='))
    {
        string key = line.Substring(4, line.IndexOf('=') - 4).Trim();
        var found = Plugin.Instance.Config.Keys.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
        if (found == null) { System.Console.WriteLine("[config] no setting " + key); return true; }
        var entry = Plugin.Instance.Config[found];
        entry.SetSerializedValue(line.Substring(line.IndexOf('=') + 1).Trim());
        System.Console.WriteLine("[config] " + found.Key + " = " + entry.GetSerializedValue());
        return true;
    }
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // On a server with players joined, time passes in steps of 12 s, each followed by a second of
    // frames, so their machines keep reporting as they would while the time passes.
    if (a.Length == 2 && a[0] == "skip" && ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count > 0
        && float.TryParse(a[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds))
    {
        for (; seconds > 0f; seconds -= 12f)
        {
            Play.Run("skip " + Mathf.Min(12f, seconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
            for (int i = 0; i < 35; i++) { Engine.Frame(); Thread.Sleep(33); }
        }
        return true;
    }
    if (a.Length == 0 || a[0] != "api") return false;
    if (a.Length > 1 && a[1] == "status") System.Console.WriteLine("[api] " + Api.StatusJson());
    else if (a.Length > 3 && a[1] == "group") System.Console.WriteLine("[api] " + Api.SameGroup(Play.PlayerIdOf(a[2]), Play.PlayerIdOf(a[3])).ToString().ToLowerInvariant());
    else if (a.Length > 3 && a[1] == "guild") System.Console.WriteLine("[api] " + Api.SameGuild(Play.PlayerIdOf(a[2]), Play.PlayerIdOf(a[3])).ToString().ToLowerInvariant());
    else System.Console.WriteLine("[api] usage: api status | api group A B | api guild A B");
    return true;
}
