/*
 * Carries every group message between clients and the server over two routed RPCs that each carry
 * one ZPackage. Register must run against each new ZRoutedRpc instance before anything can be
 * sent, and it also clears queued packages and resets Server and Client. Packages to the server
 * are handled as they arrive. Packages to a client are queued by OnToClient and handled later by
 * Pump. The byte enums C and S name the kinds of message each side sends.
 */
using System;
using System.Collections.Generic;

namespace GardeRio
{
    internal static class Net
    {
        /// <summary>
        /// Peers reach each other only when both registered the same names.
        /// </summary>
        internal const string ToServerRpc = "HLG_C2S";
        internal const string ToClientRpc = "HLG_S2C";
        /// <summary>
        /// Compared by reference, so a newer ZRoutedRpc instance counts as unregistered until
        /// Register runs again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        // Client messages
        internal enum C : byte
        {
            Status = 1, Invite = 2, Respond = 3, Leave = 4, Kick = 5, Promote = 6, Chat = 7,
            Ping = 8, Died = 9, DeathCleared = 10, ReadyStart = 11, ReadyAnswer = 12,
            SetName = 13, SetColor = 14, TeleportAsk = 15, AskAnswer = 16, Mark = 17,
            Damage = 18, MeterReset = 19, FinderList = 20, FinderSet = 21, FinderJoin = 22,
            GuildCreate = 23, GuildInvite = 24, GuildLeave = 25, GuildKick = 26, GuildRank = 27,
            GuildDisband = 28, GuildInfo = 29, GuildChat = 30, GuildColor = 31,
            DuelList = 32, DuelChallenge = 33, DuelEnd = 34, ArenaSet = 35, BossKill = 36,
            AdminList = 37, AdminAct = 38, TeleportStarted = 39
        }
        // Server messages
        internal enum S : byte
        {
            Snapshot = 1, Message = 2, Chat = 3, Ping = 4, Teleport = 5, Finder = 6, Roster = 7,
            GuildInfo = 8, GuildChat = 9, DuelList = 10, AdminList = 11
        }

        internal static bool Ready
        {
            get { return ZRoutedRpc.instance != null && ReferenceEquals(_registeredOn, ZRoutedRpc.instance); }
        }

        internal static void Register()
        {
            ZRoutedRpc instance = ZRoutedRpc.instance;
            // Returns when there is no instance or when the handlers are already on this one, so
            // repeated calls do nothing extra.
            if (instance == null || ReferenceEquals(_registeredOn, instance))
                return;
            try
            {
                instance.Register<ZPackage>(ToServerRpc, OnToServer);
                instance.Register<ZPackage>(ToClientRpc, OnToClient);
                // Set only after both registrations succeed, so Ready stays false if either
                // throws.
                _registeredOn = instance;
                // Packages queued from the earlier instance are dropped before the state is reset.
                Inbox.Clear();
                Server.Reset();
                Client.Reset();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not register the group RPCs: " + ex.Message);
            }
        }

        // Messages to the client are only queued here and worked off from Pump, a little at a time.
        private static readonly Queue<ZPackage> Inbox = new Queue<ZPackage>();

        private static void OnToServer(long sender, ZPackage pkg)
        {
            // Handled only on the server and only while the mod is enabled; anything else is
            // dropped without a reply.
            if (!Plugin.CfgEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            try
            {
                Server.Handle(sender, pkg);
            }
            catch (Exception ex)
            {
                Throttle.Warn("server message", ex);
            }
        }

        private static void OnToClient(long sender, ZPackage pkg)
        {
            if (!Plugin.CfgEnabled.Value || ZNet.instance == null || pkg == null)
                return;
            // Only messages from the server are accepted.
            long expected;
            // On a host the server is this process, so its own UID is the expected sender.
            if (ZNet.instance.IsServer())
                expected = ZNet.GetUID();
            else
            {
                ZNetPeer peer = ZNet.instance.GetServerPeer();
                if (peer == null)
                    return;
                expected = peer.m_uid;
            }
            if (sender != expected)
                return;
            // Once 512 packages are waiting, new ones are dropped until Pump works some off.
            if (Inbox.Count < 512)
                Inbox.Enqueue(pkg);
        }

        // Called every frame so the work is spread over the frames.
        internal static void Pump()
        {
            // At most 256 per call, so a full queue of 512 takes two calls to empty.
            for (int i = 0; i < 256 && Inbox.Count > 0; i++)
            {
                ZPackage pkg = Inbox.Dequeue();
                try
                {
                    Client.Handle(pkg);
                }
                catch (Exception ex)
                {
                    // A failing package is logged and skipped, and the rest of the batch still
                    // runs.
                    Throttle.Warn("client message", ex);
                }
            }
        }

        internal static void ToServer(ZPackage pkg)
        {
            // Sends are dropped without notice until Register has run on the current instance.
            if (Ready)
                ZRoutedRpc.instance.InvokeRoutedRPC(ToServerRpc, pkg);
        }

        internal static void ToClient(long uid, ZPackage pkg)
        {
            // The uid picks the one peer that receives the package.
            if (Ready)
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, ToClientRpc, pkg);
        }
    }
}
