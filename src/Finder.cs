/*
 * Client side of the party finder. RequestList asks the host for the public groups no more than
 * once every three seconds, and Read replaces Groups with the host's answer. Set lists or unlists
 * this group with a note, and Join asks to join a group by its id. Every message is a ZPackage
 * that starts with a Net.C code byte and is sent with Net.ToServer.
 */
using System.Collections.Generic;

namespace GardeRio
{
    /// <summary>Party finder: the public groups that want members, and the answer about
    /// one's own group - is it listed, what does the note say.</summary>
    internal static class Finder
    {
        /// <summary>
        /// One listed group as the host described it. The fields are filled in the same order Read
        /// takes them from the package.
        /// </summary>
        internal sealed class Entry
        {
            public int Id;
            public string Name = "";
            public int Color;
            public string Leader = "";
            public bool LeaderOnline;
            public int Count;
            public int Max;
            public string Note = "";
        }

        internal static readonly List<Entry> Groups = new List<Entry>();
        private static float _nextRequest;

        internal static void Reset()
        {
            Groups.Clear();
            _nextRequest = 0f;
        }

        internal static void RequestList()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // A call before the next allowed time does nothing. For example, a request sent at
            // t=10 sets the next time to 13, so a call at t=12 sends nothing.
            if (now < _nextRequest) return;
            _nextRequest = now + 3f;

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.FinderList);
            Net.ToServer(pkg);
        }

        internal static void Read(ZPackage pkg)
        {
            // Clearing the list first keeps old and new entries from mixing. Only the first 100
            // entries are read.
            Groups.Clear();

            int n = pkg.ReadInt();
            for (int i = 0; i < n && i < 100; i++)
            {
                Entry entry = new Entry();
                entry.Id = pkg.ReadInt();
                entry.Name = pkg.ReadString() ?? "";
                entry.Color = pkg.ReadInt();
                entry.Leader = pkg.ReadString() ?? "";
                entry.LeaderOnline = pkg.ReadBool();
                entry.Count = pkg.ReadInt();
                entry.Max = pkg.ReadInt();
                entry.Note = pkg.ReadString() ?? "";
                Groups.Add(entry);
            }
        }

        internal static void Set(bool listed, string note)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.FinderSet);
            pkg.Write(listed);
            pkg.Write(note ?? "");
            Net.ToServer(pkg);

            // Setting this to zero lets the next RequestList go out at once, so the changed
            // listing shows up without the three-second wait.
            _nextRequest = 0f;
        }

        internal static void Join(int groupId)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.FinderJoin);
            pkg.Write(groupId);
            Net.ToServer(pkg);
        }
    }
}
