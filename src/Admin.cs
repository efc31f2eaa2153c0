/*
 * Keeps two lists (groups and guilds), each entry with its own people, filled from one server
 * package by Read. Requests for that list go out at most once every 3 seconds of real time. Act
 * and SetArena each write a one-byte opcode and then their arguments before handing the package to
 * Net.ToServer. Reset empties both lists and clears the throttle, so the next RequestList goes out
 * at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GardeRio
{
    internal static class Admin
    {
        internal sealed class Person
        {
            public long Id;
            public string Name = "";
            public bool Online;
        }

        internal sealed class Entry
        {
            public int Id;
            public string Title = "";
            public readonly List<Person> People = new List<Person>();
        }

        internal static readonly List<Entry> Groups = new List<Entry>();
        internal static readonly List<Entry> GuildList = new List<Entry>();
        private static float _nextRequest;

        internal static void Reset()
        {
            Groups.Clear();
            GuildList.Clear();
            _nextRequest = 0f;
        }

        internal static void RequestList()
        {
            float now = Time.realtimeSinceStartup;
            // A call at 10.0 sets the next allowed time to 13.0, so a call at 12.5 sends nothing.
            if (now < _nextRequest) return;
            _nextRequest = now + 3f;

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.AdminList);
            Net.ToServer(pkg);
        }

        private static void ReadEntries(ZPackage pkg, List<Entry> into)
        {
            // Cleared first so that each reply replaces the list rather than adding to it.
            into.Clear();
            int count = pkg.ReadInt();
            // Reads at most 200 entries and at most 250 people in each, however large the counts
            // sent.
            for (int i = 0; i < count && i < 200; i++)
            {
                Entry entry = new Entry { Id = pkg.ReadInt(), Title = pkg.ReadString() ?? "" };
                int people = pkg.ReadInt();
                for (int k = 0; k < people && k < 250; k++)
                {
                    entry.People.Add(new Person { Id = pkg.ReadLong(), Name = pkg.ReadString() ?? "", Online = pkg.ReadBool() });
                }
                into.Add(entry);
            }
        }

        internal static void Read(ZPackage pkg)
        {
            // Both lists come from the same package, so the groups must be read before the guilds.
            ReadEntries(pkg, Groups);
            ReadEntries(pkg, GuildList);
        }

        internal static void Act(byte action, int id, long playerId)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.AdminAct);
            pkg.Write(action);
            pkg.Write(id);
            pkg.Write(playerId);
            Net.ToServer(pkg);
        }

        internal static void SetArena(float radius)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.ArenaSet);
            pkg.Write(radius);
            Net.ToServer(pkg);
        }
    }
}
