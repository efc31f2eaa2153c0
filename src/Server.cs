using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using BepInEx;

using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// The server side: groups, guilds, duels, and everything members ask of one another.
    ///
    /// All state lives on the machine running the world. Groups and guilds are saved to files of
    /// their own; readiness, teleports, marks and fights are kept in memory only.
    /// </summary>
    internal static class Server
    {
        // The machines running the mod, as the server knows them, by machine and by character.
        private static readonly Dictionary<long, Server.Online> ByUid = new();
        private static readonly Dictionary<long, Server.Online> ByPlayer = new();

        // Our groups, who is in which, the names the server has seen, and what waits on whom.
        private static readonly Dictionary<int, Server.Group> Groups = new();
        private static readonly Dictionary<long, int> GroupOf = new();
        private static readonly Dictionary<long, string> Names = new();
        private static readonly Dictionary<long, Server.Invite> Invites = new();
        private static readonly Dictionary<long, Server.Death> Deaths = new();
        private static readonly Dictionary<long, float> WentOffline = new();

        private static bool _loaded;
        private static float _loadedAt;
        private static int _nextId = 1;
        private static float _nextTick;
        private static bool _groupsDirty;

        // A member falls silent when they stop talking for this long: gone, or crashed.
        private const float SilenceLimit = 15.0f;

        // Messages per second each machine is allowed; more are dropped.
        private const int OpsPerSecond = 30;

        // How long a leader must be offline before a member may take the lead.
        private const float LeaderAbsence = 300.0f;

        // Gone this long outside a fight, the meter goes with it; a hit within this long of
        // another is still the same fight.
        private const float FightGap = 20.0f;

        private static int _rosterStamp;
        private static float _nextRosterRefresh;

        // How far from the one marking it a marked object may be.
        private const float MarkReach = 150f;

        private static bool _guildsLoaded;
        private static bool _guildsDirty;
        private static HashSet<string> _bossNames;
        private static bool _arena;
        private static Vector3 _arenaCentre;
        private static float _arenaRadius;
        private static float _nextStatus;

        private static float Now => Time.realtimeSinceStartup;
        /// <summary>
        /// Group size is always between 2 and 10, whatever the setting.
        /// </summary>
        private static int Max => Mathf.Clamp(Plugin.CfgMaxGroupSize.Value, 2, 10);

        internal static void Reset()
        {
            ByUid.Clear();
            ByPlayer.Clear();
            Groups.Clear();
            GroupOf.Clear();
            Names.Clear();
            Invites.Clear();
            Deaths.Clear();
            WentOffline.Clear();
            _groupsDirty = false;

            ResetExtras();
            ResetGuildsAndDuels();
            _nextId = 1;
            _loaded = false;
            _nextTick = 0f;
        }

        /// <summary>
        /// Called every frame; once a second it drops the silent, expires what has run out,
        /// writes what changed, and sends each member a fresh snapshot.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Net.Ready) return;
            EnsureLoaded();

            float now = Now;
            if (now < _nextTick) return;
            // The schedule restarts from the moment of this tick, so the work runs at most once a
            // second.
            _nextTick = now + 1.0f;

            // Silence is how we know someone has closed the game or lost the connection.
            foreach (Online onlinePlayer in ByUid.Values.ToList())
            {
                // Fifteen seconds without a report removes the machine.
                if (now - onlinePlayer.LastSeen <= SilenceLimit) continue;

                ByUid.Remove(onlinePlayer.Uid);
                // The player may already have come back on another machine, which ReadStatus
                // registers as a new entry. ByPlayer is cleared only if it still points at this
                // silent entry, so the newer one is not dropped.
                if (ByPlayer.TryGetValue(onlinePlayer.PlayerId, out Online registered) && registered == onlinePlayer)
                {
                    ByPlayer.Remove(onlinePlayer.PlayerId);
                    WentOffline[onlinePlayer.PlayerId] = now;   // so the leadership may be taken from them if they stay away
                }
            }

            // Invitations time out, as do death markers, after an hour.
            foreach (KeyValuePair<long, Server.Invite> pending in Invites.ToList())
                if (pending.Value.Expires < now)
                {
                    Invites.Remove(pending.Key);
                    if (ByPlayer.TryGetValue(pending.Value.From, out Online inviter))
                        Tell(inviter, "invite_expired", NameOf(pending.Key));
                }

            foreach (KeyValuePair<long, Death> d in Deaths.ToList())
                if (now - d.Value.At > 3600f) Deaths.Remove(d.Key);

            // A ready check runs until its time is up, then its result stays on view briefly.
            foreach (Server.Group readyGroup in Groups.Values)
            {
                // A ReadyUntil of 0 means no check is open or showing.
                if (readyGroup.ReadyUntil <= 0f) continue;

                if (now >= readyGroup.ReadyUntil)
                {
                    if (!readyGroup.ReadyConcluded) ConcludeReady(readyGroup, true);
                    else { readyGroup.ReadyUntil = 0f; readyGroup.ReadyAnswers.Clear(); }
                }
                else if (!readyGroup.ReadyConcluded && EveryoneAnswered(readyGroup))
                    ConcludeReady(readyGroup, false);
            }

            TickExtras(now);
            TickGuildsAndDuels(now);

            // Whatever changed since the last second is written to disk.
            Flush();

            foreach (Online onlinePlayer in ByUid.Values.ToList())
                SendSnapshot(onlinePlayer);
        }

        /// <summary>
        /// One message from a member. What a member says is believed only in regard to their own
        /// character; the rest is checked against what the server itself knows.
        /// </summary>
        internal static void Handle(long sender, ZPackage pkg)
        {
            EnsureLoaded();

            Net.C op = (Net.C)pkg.ReadByte();

            // A status report is how a machine becomes known, so it is read before anything is
            // counted against it.
            if (op == Net.C.Status)
            {
                ReadStatus(sender, pkg);
                return;
            }

            // Someone who has not said who they are may say nothing at all.
            if (!ByUid.TryGetValue(sender, out Online member)) return;

            // A budget of messages per second, so a machine sending in a loop cannot flood the server.
            float now = Now;
            // Reported is reset with the message budget, so the damage cap in Report shares this
            // one-second window.
            if (now - member.OpsSince >= 1f) { member.OpsSince = now; member.Ops = 0; member.Reported = 0f; }

            // Counted before comparing: the 31st message within a second is dropped, and so are
            // all the rest until a second has passed since OpsSince.
            if (++member.Ops > OpsPerSecond) return;

            switch (op)
            {
                case Net.C.Invite:   OnInvite(member, pkg.ReadLong()); break;
                case Net.C.Respond:  OnRespond(member, pkg.ReadBool()); break;
                case Net.C.Leave:    OnLeave(member); break;
                case Net.C.Kick:     OnKick(member, pkg.ReadLong()); break;
                case Net.C.Promote:  OnPromote(member, pkg.ReadLong()); break;
                case Net.C.Chat:     OnChat(member, pkg.ReadString()); break;

                // A spot on the map, and an optional label for it.
                case Net.C.Ping:
                    Vector3 where = pkg.ReadVector3();
                    // The label is optional and is cut to 48 characters; a packet that ends after
                    // the position gets an empty one.
                    OnPing(member, where, pkg.GetPos() < pkg.Size() ? Clean(pkg.ReadString(), 48) : "");
                    break;

                // Where they fell, or where they were last seen if the client does not say.
                case Net.C.Died:
                    // A packet that ends without a position falls back on the last reported one.
                    OnDied(member, pkg.GetPos() < pkg.Size() ? pkg.ReadVector3() : member.Pos);
                    break;

                // Their own death marker, or a group member's, cleared.
                case Net.C.DeathCleared:
                {
                    long revived = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : member.PlayerId;
                    // Only one's own marker, or that of someone in the same group, may be cleared.
                    if ((revived == member.PlayerId || SameGroup(revived, member.PlayerId)) && Deaths.Remove(revived))
                        PushGroupOf(member);
                    break;
                }

                // A ready check: the leader opens it, the members answer.
                case Net.C.ReadyStart:  OnReadyStart(member); break;
                case Net.C.ReadyAnswer: OnReadyAnswer(member, pkg.ReadBool()); break;

                // The group's name and colour: the leader's to set.
                case Net.C.SetName: OnSetName(member, pkg.ReadString()); break;
                case Net.C.SetColor: OnSetColor(member, pkg.ReadInt()); break;

                default: HandleExtras(member, op, pkg); break;
            }
        }

        /// <summary>Who someone is, and how they stand—kept until they stop saying.</summary>
        private static void ReadStatus(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string name = pkg.ReadString() ?? "";
            float hp = pkg.ReadSingle();
            float maxHp = pkg.ReadSingle();
            Vector3 pos = pkg.ReadVector3();

            // Optional: an older client sends none.
            float stamina = 0f, maxStamina = 0f;
            if (pkg.GetPos() < pkg.Size())
            {
                stamina = pkg.ReadSingle();
                maxStamina = pkg.ReadSingle();
            }

            // Eitr and status effects, also optional; at most eight effects are read.
            float eitr = 0f, maxEitr = 0f;
            int[] effects = Array.Empty<int>();
            if (pkg.GetPos() < pkg.Size())
            {
                eitr = pkg.ReadSingle(); maxEitr = pkg.ReadSingle();
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 8);
                effects = new int[count];
                for (int n = 0; n < count; n++) effects[n] = pkg.ReadInt();
            }

            // Every field has been read before this return; a report with id 0 is dropped.
            if (id == 0) return;
            name = Clean(name, 64);

            // The claim stands only if the sender's own character in the world carries this
            // player id; the name is then read from that character. With no peer, only the
            // server's own machine is believed.
            ByUid.TryGetValue(sender, out Online claimant);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null && ZDOMan.instance != null)
            {
                ZDO own = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (own == null)
                {
                    if (claimant != null && claimant.PlayerId == id)
                    {
                        claimant.LastSeen = Now;
                        claimant.Hp = 0f;   // unreadable mid-load: shown as down for a moment
                    }
                    return;
                }
                // Believed only if the character object is owned by the sender, or its id was made
                // by the sender, and it carries the very player id claimed. Otherwise the report
                // is ignored and nothing is updated.
                if ((own.GetOwner() != sender && peer.m_characterID.UserID != sender) || own.GetLong(ZDOVars.s_playerID, 0L) != id)
                    return;
                string told = Clean(own.GetString(ZDOVars.s_playerName, ""), 64);
                if (told.Length > 0) name = told;
            }
            else if (sender != ZNet.GetUID())
                return;

            if (name.Length == 0) name = "?";

            // A machine that now plays another character is registered afresh.
            if (claimant != null && claimant.PlayerId != id)
            {
                // ByPlayer is cleared only if it still points to this machine.
                if (ByPlayer.TryGetValue(claimant.PlayerId, out Online held) && held == claimant) ByPlayer.Remove(claimant.PlayerId);
                ByUid.Remove(sender);
                claimant = null;
            }

            if (claimant == null)
            {
                // One character is tied to one machine. If this player id is already held by
                // another machine, that machine's entry is dropped from ByUid, and ByPlayer is
                // overwritten just below.
                if (ByPlayer.TryGetValue(id, out Online held)) ByUid.Remove(held.Uid);

                claimant = new Online { Uid = sender, PlayerId = id };
                ByUid[sender] = claimant;
                ByPlayer[id] = claimant;
                Plugin.Log.LogInfo($"{name} is using JALMENO Groups.");
            }

            claimant.Name = name;
            claimant.Hp = hp;
            claimant.MaxHp = maxHp;
            claimant.Pos = pos;
            claimant.Stamina = stamina;
            claimant.MaxStamina = maxStamina;
            claimant.Eitr = eitr;
            claimant.MaxEitr = maxEitr;
            claimant.Effects = effects;
            claimant.LastSeen = Now;

            // Names are remembered, and saved when the player is in a group.
            if (!Names.TryGetValue(id, out string noted) || noted != name)
            {
                Names[id] = name;
                // A name change is written to the file only for players in a group.
                if (GroupOf.ContainsKey(id)) Save();
            }
        }

        // ---- Groups --------------------------------------------------------------------------

        /// <summary>
        /// An invitation to the inviter's group, or to a new one that is made once it is accepted.
        /// </summary>
        private static void OnInvite(Online me, long targetUid)
        {
            if (!ByUid.TryGetValue(targetUid, out Online target) || target.PlayerId == me.PlayerId)
            {
                Tell(me, "player_not_found", "");
                return;
            }

            if (GroupOf.ContainsKey(target.PlayerId))
            {
                Tell(me, "already_in_group", target.Name);
                return;
            }

            // Within a group, only the leader invites, unless any member may.
            Group forming = GroupFor(me.PlayerId);
            if (forming != null && forming.Leader != me.PlayerId && !Plugin.CfgAnyMemberCanInvite.Value)
            {
                Tell(me, "not_leader", "");
                return;
            }

            if (forming != null && forming.Members.Count >= Max)
            {
                Tell(me, "group_full", Max.ToString());
                return;
            }

            // Keyed by the one invited, so a newer invitation replaces any earlier one. The
            // timeout is clamped to 10–600 seconds.
            Invites[target.PlayerId] = new Invite
            {
                From = me.PlayerId,
                FromName = me.Name,
                Expires = Now + Mathf.Clamp(Plugin.CfgInviteTimeout.Value, 10, 600)
            };
            Tell(me, "invite_sent", target.Name);
            SendSnapshot(target);
        }

        private static void OnRespond(Online me, bool accept)
        {
            if (!Invites.TryGetValue(me.PlayerId, out Invite invite)) return;
            Invites.Remove(me.PlayerId);

            // The invitation is removed first, so an expired one is dropped whether accepted or
            // not.
            if (invite.Expires < Now) return;
            ByPlayer.TryGetValue(invite.From, out Online inviter);

            if (!accept)
            {
                if (inviter != null) Tell(inviter, "invite_declined", me.Name);
                SendSnapshot(me);
                return;
            }

            // The player may have joined another group while the invitation waited.
            if (GroupOf.ContainsKey(me.PlayerId))
            {
                Tell(me, "you_in_group", "");
                return;
            }

            Group into = GroupFor(invite.From);
            if (into == null)
            {
                // A new group needs its inviter online to lead it. An existing group takes the new
                // member even with the inviter away.
                if (inviter == null)
                {
                    Tell(me, "invite_void", ""); // the inviter has gone since
                    SendSnapshot(me);
                    return;
                }

                into = new Group { Id = _nextId++, Leader = invite.From };
                into.Members.Add(invite.From);
                Groups[into.Id] = into;
                GroupOf[invite.From] = into.Id;
            }
            else
            {
                // Only-leaders-invite may have been set, or the lead may have changed, while the
                // invitation waited.
                if (into.Leader != invite.From && !Plugin.CfgAnyMemberCanInvite.Value)
                {
                    Tell(me, "invite_void", "");
                    SendSnapshot(me);
                    return;
                }
                if (into.Members.Count >= Max)
                {
                    Tell(me, "group_full", Max.ToString());
                    return;
                }
            }

            into.Members.Add(me.PlayerId);
            GroupOf[me.PlayerId] = into.Id;
            Save();

            TellGroup(into, "joined", me.Name);
            Push(into);
        }

        private static void OnLeave(Online me)
        {
            Group group = GroupFor(me.PlayerId);
            if (group != null) Remove(group, me.PlayerId, false);
        }

        /// <summary>The leader, putting someone of their own group out of it.</summary>
        private static void OnKick(Online me, long targetId)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;

            if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }
            if (targetId == me.PlayerId || !group.Members.Contains(targetId)) return;

            Remove(group, targetId, true);
        }

        /// <summary>
        /// The leader hands the lead to another member; or a member takes it, once the leader has
        /// been offline for the set time.
        /// </summary>
        private static void OnPromote(Online me, long targetId)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;

            if (group.Leader != me.PlayerId && targetId == me.PlayerId)
            {
                // A leader not seen offline since the world loaded is timed from the load. Loaded
                // at 50 and the leader never online, a member may take the lead from 350.
                float since = WentOffline.TryGetValue(group.Leader, out float gone) ? gone : _loadedAt;

                bool leaderOffline = !ByPlayer.ContainsKey(group.Leader);
                if (!leaderOffline || Now - since < LeaderAbsence)
                {
                    Tell(me, "not_leader", "");
                    return;
                }

                group.Leader = me.PlayerId;
                Save();
                TellGroup(group, "promoted", me.Name);
                Push(group);
                return;
            }

            if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }
            if (targetId == me.PlayerId || !group.Members.Contains(targetId)) return;

            group.Leader = targetId;
            Save();
            TellGroup(group, "promoted", NameOf(targetId));
            Push(group);
        }

        private static void OnChat(Online me, string text)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;

            // A line at most every 0.4 seconds, on top of the message budget.
            if (Now - me.LastChat < 0.4f) return;
            me.LastChat = Now;

            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length == 0) return;
            // Lines are cut to 300 characters.
            if (text.Length > 300) text = text.Substring(0, 300);

            foreach (long member in group.Members)
                if (ByPlayer.TryGetValue(member, out Online recipient))
                {
                    ZPackage line = new ZPackage();
                    line.Write((byte)Net.S.Chat);
                    line.Write(me.PlayerId);
                    line.Write(me.Name);
                    line.Write(text);
                    Net.ToClient(recipient.Uid, line);
                }
        }

        /// <summary>One member's finger on the map, passed on to their group alone—never anyone else's.</summary>
        private static void OnPing(Online me, Vector3 position, string label)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;

            // No spot far outside the world (or not a number at all), and none too often.
            if (Now < me.NextPing || !(position.sqrMagnitude < 30000f * 30000f)) return;

            me.NextPing = Now + 0.5f;   // at most two a second

            foreach (long member in group.Members)
                if (ByPlayer.TryGetValue(member, out Online recipient))
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write((byte)Net.S.Ping);
                    pkg.Write(me.Uid);
                    pkg.Write(me.Name);
                    pkg.Write(position);
                    pkg.Write(label);
                    Net.ToClient(recipient.Uid, pkg);
                }
        }

        /// <summary>A member's death, at the place it happened—told to their group alone.</summary>
        private static void OnDied(Online me, Vector3 position)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;

            // Only the latest death of each member is kept.
            Deaths[me.PlayerId] = new Death { Pos = position, At = Now };
            // The duel point is scored before the members are told.
            DuelDeath(group, me, position);

            foreach (long member in group.Members)
                if (member != me.PlayerId && ByPlayer.TryGetValue(member, out Online other))
                    Tell(other, "died", me.Name);

            Push(group);
        }

        /// <summary>Sends everyone in the member's group a fresh snapshot.</summary>
        private static void PushGroupOf(Online me)
        {
            Group group = GroupFor(me.PlayerId);
            if (group != null) Push(group);
        }

        // A ready check: the leader opens it and counts as ready, the members answer, and it
        // settles when all online members have answered or the time is up.

        private static void OnReadyStart(Online me)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;
            if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }

            group.ReadyUntil = Now + 30f;
            group.ReadyConcluded = false;
            group.ReadyBy = me.Name;
            group.ReadyAnswers.Clear();
            // The one who starts the check counts as ready.
            group.ReadyAnswers[me.PlayerId] = 1;   // the leader, in

            TellGroup(group, "ready_started", me.Name);
            Push(group);
        }

        private static void OnReadyAnswer(Online me, bool ready)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null || group.ReadyUntil <= 0f || group.ReadyConcluded) return;

            // 1 means ready and 2 means not ready; 0 (unanswered) is never stored.
            group.ReadyAnswers[me.PlayerId] = (byte)(ready ? 1 : 2);
            if (EveryoneAnswered(group)) ConcludeReady(group, false);
            Push(group);
        }

        /// <summary>Everyone of the ones still here has answered—the ones gone are not waited for.</summary>
        private static bool EveryoneAnswered(Group group)
        {
            // Members who are offline are not waited for. With no one online, All over nothing is
            // true, and the check concludes.
            return group.Members.Where(member => ByPlayer.ContainsKey(member))
                                .All(member => group.ReadyAnswers.ContainsKey(member));
        }

        private static void ConcludeReady(Group group, bool timedOut)
        {
            group.ReadyConcluded = true;
            // ReadyUntil now marks the end of the result's display. When the tick reaches it, the
            // check is cleared.
            group.ReadyUntil = Now + 8f;   // kept visible, briefly, so everyone sees the answer

            // Offline members are left out; an online member who did not answer counts as holding,
            // the same as one who said not ready.
            List<string> holding = group.Members
                .Where(member => ByPlayer.ContainsKey(member)
                              && (!group.ReadyAnswers.TryGetValue(member, out byte ans) || ans != 1))
                .Select(NameOf).ToList();

            // Everyone ready starts a countdown of 3, which TickGuildsAndDuels sends once a second.
            if (holding.Count == 0) { TellGroup(group, "ready_all", ""); group.Countdown = 3; }
            else TellGroup(group, timedOut ? "ready_timeout" : "ready_not_all", string.Join(", ", holding));
        }

        /// <summary>A group's own name—the leader's to set: '' clears it.</summary>
        private static void OnSetName(Online me, string name)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;
            if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }

            name = Clean(name, 24);
            group.Name = name;
            Save();
            if (name.Length > 0) TellGroup(group, "name_set", name);   // clearing it is nobody's news
            Push(group);
        }

        /// <summary>A group's own colour—the leader's to set.</summary>
        private static void OnSetColor(Online me, int color)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;
            if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }

            // Colours are always 0–7.
            group.Color = Mathf.Clamp(color, 0, 7);
            Save();
            Push(group);
        }

        private static void Remove(Group group, long playerId, bool kicked)
        {
            string gone = NameOf(playerId);

            group.Members.Remove(playerId);
            GroupOf.Remove(playerId);

            if (ByPlayer.TryGetValue(playerId, out Online outside))
            {
                if (kicked) Tell(outside, "you_kicked", "");
                SendSnapshot(outside);
            }

            // A group left with fewer than two members disbands. The one who remains is told who
            // left, and is then told the group is gone.
            if (group.Members.Count < 2)
            {
                // Held in a list, since the set of them is about to change.
                List<long> disbanded = group.Members.ToList();
                foreach (long member in disbanded) GroupOf.Remove(member);
                Groups.Remove(group.Id);

                foreach (long member in disbanded)
                    if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                    {
                        Tell(onlinePlayer, kicked ? "kicked" : "left", gone);
                        Tell(onlinePlayer, "disbanded", "");
                        SendSnapshot(onlinePlayer);
                    }
            }
            else
            {
                TellGroup(group, kicked ? "kicked" : "left", gone);

                // A leader who goes is replaced by the first member online, otherwise by the first member.
                if (group.Leader == playerId)
                {
                    // No online player has id 0, since ReadStatus drops id 0, so 0 here means no
                    // member is online. The first member is then taken whether online or not.
                    long next = group.Members.FirstOrDefault(member => ByPlayer.ContainsKey(member));
                    group.Leader = next != 0 ? next : group.Members[0];
                    TellGroup(group, "promoted", NameOf(group.Leader));
                }

                Push(group);
            }

            Save();
        }

        private static Group GroupFor(long playerId)
        {
            return GroupOf.TryGetValue(playerId, out int id) && Groups.TryGetValue(id, out Server.Group group)
                ? group
                : null;
        }

        /// <summary>Whoever is known by a name, or "?" if nobody is.</summary>
        private static string NameOf(long playerId)
        {
            return Names.TryGetValue(playerId, out string name) && !string.IsNullOrEmpty(name) ? name : "?";
        }

        private static void Tell(Online target, string key, string arg = "")
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.S.Message);
            pkg.Write(key);
            pkg.Write(arg ?? "");
            Net.ToClient(target.Uid, pkg);
        }

        private static void TellGroup(Group group, string key, string arg = "")
        {
            foreach (long member in group.Members)
                if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                    Tell(onlinePlayer, key, arg);
        }

        private static void Push(Group group)
        {
            foreach (long member in group.Members)
                if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                    SendSnapshot(onlinePlayer);
        }

        /// <summary>
        /// Everything needed to draw groups and colour the nameplates: who is in each, and how
        /// they stand, and what the server's settings allow.
        /// </summary>
        private static void SendSnapshot(Online target)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.S.Snapshot);
            pkg.Write(Max);
            pkg.Write(Plugin.CfgFriendlyFire.Value);
            pkg.Write(Plugin.CfgAnyMemberCanInvite.Value);

            // An invitation past its expiry is hidden at once, though the tick removes it only
            // within the next second.
            if (Invites.TryGetValue(target.PlayerId, out Invite waiting) && waiting.Expires >= Now)
            {
                pkg.Write(true);
                pkg.Write(waiting.FromName ?? "");
            }
            else pkg.Write(false);

            Group group = GroupFor(target.PlayerId);
            if (group == null) pkg.Write(0);
            else
            {
                pkg.Write(group.Id);
                pkg.Write(group.Leader);
                pkg.Write(group.Members.Count);

                foreach (long member in group.Members)
                {
                    bool known = ByPlayer.TryGetValue(member, out Online onlinePlayer);
                    pkg.Write(member);
                    pkg.Write(NameOf(member));
                    pkg.Write(known);
                    pkg.Write(known ? onlinePlayer.Hp : 0f);
                    pkg.Write(known ? onlinePlayer.MaxHp : 0f);
                    pkg.Write(known ? onlinePlayer.Pos : Vector3.zero);
                    pkg.Write(known ? onlinePlayer.Uid : 0L);   // the member's machine, 0 when offline
                }
            }

            // The machines that run the mod, capped at 256.
            int shown = ByUid.Count <= 256 ? ByUid.Count : 256;
            pkg.Write(shown);
            foreach (long uid in ByUid.Keys)
            {
                if (shown-- <= 0) break;
                pkg.Write(uid);
            }

            // Stamina, after all of that, so that a client on an older build reads only what it
            // knows and no further.
            pkg.Write(group != null ? group.Members.Count : 0);
            if (group != null)
                foreach (long member in group.Members)
                {
                    bool known = ByPlayer.TryGetValue(member, out Online held);
                    pkg.Write(known ? held.Stamina : 0f);
                    pkg.Write(known ? held.MaxStamina : 0f);
                }

            // Eitr and status effects, the same again.
            pkg.Write(group != null ? group.Members.Count : 0);
            if (group != null)
                foreach (long member in group.Members)
                {
                    bool known = ByPlayer.TryGetValue(member, out Online held);
                    pkg.Write(known ? held.Eitr : 0f);
                    pkg.Write(known ? held.MaxEitr : 0f);
                    int[] list = known ? held.Effects : Array.Empty<int>();
                    pkg.Write(list.Length);
                    foreach (int hash in list) pkg.Write(hash);
                }

            // The skill bonus for being in a group, raised by the bosses the group has beaten.
            pkg.Write(Plugin.CfgSkillBonus.Value > 0
                ? Mathf.Clamp(Plugin.CfgSkillBonus.Value + BossBonus(group), 0, 100) : 0);
            pkg.Write(Mathf.Clamp(Plugin.CfgBonusRange.Value, 5f, 200f));
            pkg.Write(Plugin.CfgShareExploration.Value);
            pkg.Write(Mathf.Clamp(Plugin.CfgShareRadius.Value, 20f, 1000f));

            // The group's name and colour, its ready check, and each member's answer and death marker.
            pkg.Write(group != null ? group.Name : "");
            pkg.Write(group != null ? group.Color : 0);
            bool readying = group != null && group.ReadyUntil > Now;
            pkg.Write(readying);
            // The time left is sent only while the check is open. Once concluded it is 0, and the
            // result stays shown until ReadyUntil.
            pkg.Write(readying && !group.ReadyConcluded ? group.ReadyUntil - Now : 0f);
            pkg.Write(readying ? group.ReadyBy : "");
            pkg.Write(group != null ? group.Members.Count : 0);
            if (group != null)
                foreach (long member in group.Members)
                {
                    byte answer = 0;
                    // Answers are sent only while a check or its result is on view; otherwise
                    // every member reads 0.
                    if (readying) group.ReadyAnswers.TryGetValue(member, out answer);
                    pkg.Write(answer);
                    bool fell = Deaths.TryGetValue(member, out Death death);
                    pkg.Write(fell);
                    if (fell) pkg.Write(death.Pos);
                }

            // Teleports, asks, marks, the meter and the finder; then guilds, duels and bosses.
            WriteExtras(pkg, target, group);
            WriteGuildsAndDuels(pkg, target, group);

            Net.ToClient(target.Uid, pkg);
        }

        /// <summary>
        /// The groups survive a restart, in a file of their own for each world, kept in BepInEx's
        /// config folder.
        /// </summary>
        private static string FilePath()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world)) world = "world";

            foreach (char bad in Path.GetInvalidFileNameChars()) world = world.Replace(bad, '_');

            return Path.Combine(Paths.ConfigPath, "GardeRio", world + ".groups.txt");
        }

        /// <summary>
        /// A file we could not read is moved aside—where an administrator may repair it—rather
        /// than overwritten, which would discard it.
        /// </summary>
        private static void SetAside(string path, Exception reason)
        {
            try
            {
                if (!File.Exists(path)) return;

                // The timestamp keeps one unreadable file from overwriting another set aside
                // earlier, to the second.
                string moved = path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Move(path, moved);
                Plugin.Log.LogError($"Could not read {path} ({reason.Message}). It was kept as {moved}; starting with an empty list.");
            }
            catch (Exception moving)
            {
                Plugin.Log.LogError($"Could not read {path} ({reason.Message}) and could not set it aside either ({moving.Message}).");
            }
        }

        /// <summary>Written over a file, never into it: a write cut short must not be the copy that is kept.</summary>
        private static void WriteSafely(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            string spare = path + ".tmp";
            File.WriteAllText(spare, contents, new System.Text.UTF8Encoding(false));

            // File.Replace needs the target to exist and keeps the previous copy as ".bak". The
            // first write simply moves the spare into place.
            if (File.Exists(path)) File.Replace(spare, path, path + ".bak");
            else File.Move(spare, path);
        }

        /// <summary>As ReadAllLines, but tolerant of a byte order mark at the start.</summary>
        private static string[] ReadLines(string path)
        {
            string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            // A byte order mark on the first line would keep its first field from matching "N",
            // "G" or "I".
            if (lines.Length > 0) lines[0] = lines[0].TrimStart('\uFEFF');
            return lines;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a file that fails is set aside once rather than retried on
            // every call.
            _loaded = true;
            _loadedAt = Now;

            string path = FilePath();
            try
            {
                if (!File.Exists(path)) return;

                foreach (string line in ReadLines(path))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length >= 3 && parts[0] == "N"
                        && long.TryParse(parts[1], out long remembered))
                    {
                        Names[remembered] = Clean(string.Join("|", parts.Skip(2)), 64);
                        continue;
                    }

                    // Later fields are optional, so groups written by earlier builds still load.
                    if (parts.Length >= 4 && parts[0] == "G"
                        && int.TryParse(parts[1], out int groupId) && long.TryParse(parts[2], out long leaderId))
                    {
                        // An id of 0 or below is never used. When an id appears twice, the first
                        // line wins.
                        if (groupId <= 0 || Groups.ContainsKey(groupId)) continue;

                        Group restored = new Group { Id = groupId, Leader = leaderId };
                        foreach (string raw in parts[3].Split(','))
                        {
                            if (restored.Members.Count >= 32) break;
                            // A player already placed in an earlier group is skipped, so no one
                            // ends up in two groups. At most 32 members are read per group.
                            if (!long.TryParse(raw, out long member) || GroupOf.ContainsKey(member)) continue;
                            restored.Members.Add(member);
                            GroupOf[member] = groupId;
                        }

                        // A group left with fewer than two valid members is not restored, and the
                        // entries just added to GroupOf are taken back.
                        if (restored.Members.Count < 2)
                        {
                            foreach (long member in restored.Members) GroupOf.Remove(member);
                            continue;
                        }

                        // A leader who is not among the loaded members is replaced by the first
                        // member.
                        if (!restored.Members.Contains(restored.Leader)) restored.Leader = restored.Members[0];
                        if (parts.Length >= 5 && int.TryParse(parts[4], out int colour))
                            restored.Color = Mathf.Clamp(colour, 0, 7);
                        // Everything after the fifth separator is the name; Clean drops any '|'
                        // that the rejoining brings back.
                        if (parts.Length >= 6) restored.Name = Clean(string.Join("|", parts.Skip(5)), 24);

                        Groups[groupId] = restored;
                        // Keeps new ids clear of every loaded one: loading ids 3 and 7 makes the
                        // next new group 8.
                        _nextId = Math.Max(_nextId, groupId + 1);
                        continue;
                    }

                    // Lines that are neither N nor G are passed on; F and B lines need their group
                    // to exist already, which the order of writing ensures.
                    LoadExtras(parts);
                }

                Plugin.Log.LogInfo($"Loaded {Groups.Count} group(s) from {path}.");
            }
            catch (Exception readProblem)
            {
                // Nothing half-read is kept; the file is moved aside so it may be repaired.
                Groups.Clear();
                GroupOf.Clear();
                _nextId = 1;
                SetAside(path, readProblem);
            }
        }

        /// <summary>Marks the groups to be written on the next flush.</summary>
        private static void Save() => _groupsDirty = true;

        /// <summary>Writes the groups and the guilds, if they changed.</summary>
        internal static void Flush()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Nothing is written before the file has been read, since writing the empty state
            // would replace the saved groups.
            if (_groupsDirty && _loaded) { _groupsDirty = false; WriteGroups(); }
            FlushGuilds();
        }

        private static void WriteGroups()
        {
            try
            {
                string path = FilePath();
                System.Text.StringBuilder lines = new System.Text.StringBuilder();

                foreach (Group group in Groups.Values)
                {
                    // "G|id|leader|members|colour|name", then a name line for each member.
                    lines.Append("G|").Append(group.Id).Append('|').Append(group.Leader).Append('|')
                         .Append(string.Join(",", group.Members)).Append('|').Append(group.Color).Append('|')
                         .Append(group.Name).Append('\n');

                    foreach (long member in group.Members)
                        lines.Append("N|").Append(member).Append('|').Append(Clean(NameOf(member), 64)).Append('\n');
                }

                // Lines that refer to a group come after all groups, so they load once it exists.
                foreach (Server.Group group in Groups.Values) SaveExtras(lines, group);

                WriteSafely(path, lines.ToString());
            }
            catch (Exception saveProblem)
            {
                Plugin.Log.LogWarning($"Could not save the groups: {saveProblem.Message}");
            }
        }

        private static string Quote(string text)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder("\"");
            foreach (char c in text ?? "")
            {
                // Quotes and backslashes are escaped and control characters become spaces, so that
                // the JSON string stays valid.
                if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
                else if (c < ' ') { b.Append(' '); }
                else { b.Append(c); }
            }
            return b.Append('"').ToString();
        }

        private static string MembersJson(IEnumerable<long> members)
        {
            return "[" + string.Join(",", members.Select(member =>
                "{\"name\":" + Quote(NameOf(member)) + ",\"online\":" + (ByPlayer.ContainsKey(member) ? "true" : "false") + "}")) + "]";
        }

        /// <summary>Who is on the server and in what, as JSON for the optional status file.</summary>
        internal static string StatusJson()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return "{}";
            EnsureLoaded();
            EnsureGuilds();

            IEnumerable<string> groupParts = Groups.Values.Select(group =>
                "{\"id\":" + group.Id + ",\"name\":" + Quote(group.Name)
                + ",\"leader\":" + Quote(NameOf(group.Leader))
                + ",\"listed\":" + (group.Listed ? "true" : "false") + ",\"bosses\":" + group.Bosses.Count
                + ",\"members\":" + MembersJson(group.Members) + "}");

            IEnumerable<string> guildParts = Guilds.Values.Select(guild =>
                "{\"id\":" + guild.Id + ",\"name\":" + Quote(guild.Name)
                + ",\"tag\":" + Quote(guild.Tag) + ",\"leader\":" + Quote(NameOf(guild.Leader))
                + ",\"bosses\":" + guild.Bosses.Count
                + ",\"members\":" + MembersJson(guild.Members) + "}");

            IEnumerable<string> duelParts = Duels.Select(duel =>
                "{\"a\":" + duel.A + ",\"b\":" + duel.B + ",\"scoreA\":" + duel.ScoreA + ",\"scoreB\":" + duel.ScoreB + "}");

            return "{\"version\":" + Quote(Plugin.Version) + ",\"playersWithMod\":" + ByUid.Count
                 + ",\"groups\":[" + string.Join(",", groupParts) + "]"
                 + ",\"guilds\":[" + string.Join(",", guildParts) + "]"
                 + ",\"duels\":[" + string.Join(",", duelParts) + "]}";
        }

        /// <summary>A machine running the mod, as the server knows it.</summary>
        private sealed class Online
        {
            public long Uid;
            public long PlayerId;
            public float Hp;
            public float MaxHp;
            public Vector3 Pos;
            public float Stamina;
            public float MaxStamina;

            public float Eitr;
            public float MaxEitr;
            public int[] Effects = Array.Empty<int>();

            public string Name = "";
            public float LastChat;   // so nobody may flood their group or guild with talk
            public float LastSeen;
            public float NextPing;   // so nobody may lead their group's compass around by the nose
            public float OpsSince;   // the budget—fed in Handle(), so it caps a machine whatever it sends
            public int Ops;
            public float Reported;   // damage this machine has reported, this second
            public bool Admin;       // the last admin check, good until AdminUntil
            public float AdminUntil;
        }

        /// <summary>A group: its leader, its members, and what they share.</summary>
        private sealed class Group
        {
            public int Id;
            public long Leader;
            public int Color;

            public float ReadyUntil;      // ready check—open until this time
            public bool ReadyConcluded;   // settled, still visible until ReadyUntil
            public readonly Dictionary<long, byte> ReadyAnswers = new();   // 0 not answered, 1 ready, 2 not ready

            // What every member's compass points at, set by any member.
            public bool Marked;

            // A marked player's position is not refreshed from the world.
            public bool MarkIsPlayer;
            public ZDOID MarkId;
            public Vector3 MarkPos;
            public string MarkName = "";
            public int MarkLevel = 1;
            public string MarkBy = "";
            public float MarkAt;

            // The fight meter: when the current fight began and when it last saw damage.
            public float FightStart;
            public float FightLast;

            public readonly Dictionary<long, float> Dealt = new();   // damage by member, this fight

            public string Name = "";      // what the leader calls it; '' until one is given
            public readonly List<long> Members = new();
            public readonly List<string> Bosses = new();   // the bosses the group has beaten, once of each
            public string ReadyBy = "";   // who started the ready check

            public string Note = "";       // the group finder's note

            public bool Listed;           // on the group finder's board

            public int Countdown;         // counts down once everyone is ready
        }

        /// <summary>The server's record of one member's death: where, and when.</summary>
        private sealed class Death
        {
            public Vector3 Pos;
            public float At;
        }

        /// <summary>An offer waiting on one who has it.</summary>
        private sealed class Invite
        {
            public long From;
            public string FromName;
            public float Expires;
        }

        // ---- Teleports, asks, marks, the fight meter and the group finder ---------------------

        /// <summary>
        /// A question waiting on one player's answer: a teleport, a request to join, a guild
        /// invitation or a duel challenge.
        /// </summary>
        private sealed class Ask
        {
            public AskKind Kind;
            public int Id;                // an identity of its own—so no older reply may answer a newer
            public long From;              // who asked
            public float Expires;
            public string FromName = "";   // shown while it waits
            public int Subject;            // the guild, or the challenging group
            public int Other;              // the challenged group
        }

        private enum AskKind : byte
        {
            None = 0,
            TeleportToYou = 1,
            Summon = 2,
            Join = 3,          // asked of the group's leader; From wants in
            Guild = 4,         // a guild's invitation; Subject is the guild
            Duel = 5,          // a group's challenge; Subject is theirs, Other the one named
        }

        /// <summary>A teleport under way, and whom it goes to.</summary>
        private sealed class Trip
        {
            public long Destination;   // the player moved to
            public float Expires;
        }

        // ---- Guilds and duels -------------------------------------------------------------------

        /// <summary>A lasting organisation above groups, saved with the world.</summary>
        private sealed class Guild
        {
            public int Id;
            public int Color;
            public long Leader;

            public string Name = "";
            public string Tag = "";

            public readonly List<long> Members = new();
            public readonly HashSet<long> Officers = new();   // between the members and the leader
            public readonly List<string> Bosses = new();      // the kind of boss brought down, once apiece
        }

        /// <summary>
        /// Two groups at war: each death of one group's member scores a point for the other.
        /// </summary>
        private sealed class Duel
        {
            public int A;
            public int B;
            public int ScoreA;
            public int ScoreB;
            public float Ends;
            public int Target;   // the first to this score ends the duel: 0 for none
        }

        private static readonly Dictionary<int, Guild> Guilds = new();
        private static readonly Dictionary<long, int> GuildOf = new();
        private static readonly List<Duel> Duels = new();
        private static readonly Dictionary<long, float> LastBossReport = new();

        private static int _nextGuildId = 1;

        private static int MaxGuild => Mathf.Clamp(Plugin.CfgMaxGuildSize.Value, 2, 200);

        private static readonly Dictionary<long, Ask> Asks = new();
        private static readonly Dictionary<long, float> TeleportReadyAt = new();
        private static readonly Dictionary<long, Trip> Trips = new();
        private static readonly HashSet<long> RosterSent = new();

        private static int _nextAskId = 1;

        private static void ResetExtras()
        {
            Asks.Clear();
            TeleportReadyAt.Clear();
            Trips.Clear();
            RosterSent.Clear();
            _rosterStamp = 0;
            _nextRosterRefresh = 0f;
            _nextAskId = 1;
        }

        /// <summary>Whether two players share a group.</summary>
        internal static bool SameGroup(long a, long b)
        {
            // Player id 0 is never counted as sharing a group.
            return a != 0 && b != 0
                && GroupOf.TryGetValue(a, out int ga) && GroupOf.TryGetValue(b, out int gb) && ga == gb;
        }

        private static void Put(long toPlayerId, Ask ask)
        {
            // Each ask gets a new id, and it replaces anything already waiting on that player.
            ask.Id = _nextAskId++;
            Asks[toPlayerId] = ask;
        }

        /// <summary>
        /// A hash of who is in which group and guild: when it changes, everyone is sent the
        /// roster again.
        /// </summary>
        private static int RosterStamp()
        {
            // The hash is allowed to wrap around on overflow.
            unchecked
            {
                int hash = 17;
                foreach (Group g in Groups.Values)
                {
                    hash = hash * 31 + g.Id;
                    foreach (long m in g.Members) hash = hash * 31 + m.GetHashCode();
                }
                // The guild hash is folded in, so guild changes also trigger a resend.
                return hash * 31 + GuildStamp();
            }
        }

        /// <summary>
        /// Expires asks and trips, keeps the group marks current, and sends the roster to
        /// whoever has not had the latest one.
        /// </summary>
        private static void TickExtras(float now)
        {
            foreach (KeyValuePair<long, Ask> ask in Asks.ToList())
                if (ask.Value.Expires < now)
                {
                    Asks.Remove(ask.Key);
                    if (ByPlayer.TryGetValue(ask.Value.From, out Online asker)) Tell(asker, "ask_expired", NameOf(ask.Key));
                }

            foreach (KeyValuePair<long, Trip> trip in Trips.ToList())
                if (trip.Value.Expires < now) Trips.Remove(trip.Key);   // undone, or came to nothing

            // A mark goes when its object is gone from the world, or after a quarter of an hour.
            foreach (Group group in Groups.Values)
            {
                if (!group.Marked) continue;

                ZDO marked = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(group.MarkId) : null;
                if (marked == null || now - group.MarkAt > 900f) group.Marked = false;
                else if (!group.MarkIsPlayer) group.MarkPos = marked.GetPosition();   // a thing may move
            }

            // The roster is sent once, then only when something it shows has changed (or once a
            // minute)—not once a second.
            foreach (long left in RosterSent.ToList())
                if (!ByUid.ContainsKey(left)) RosterSent.Remove(left);

            int stamp = RosterStamp();
            // A changed membership resends the roster to everyone, as does each minute. A change
            // that happens to leave the hash the same is still sent within that minute.
            if (stamp != _rosterStamp || now >= _nextRosterRefresh)
            {
                _rosterStamp = stamp;
                _nextRosterRefresh = now + 60f;
                RosterSent.Clear();
            }

            foreach (Online onlinePlayer in ByUid.Values)
            {
                // Add fails for a machine already sent the current roster.
                if (!RosterSent.Add(onlinePlayer.Uid)) continue;

                ZPackage packet = new ZPackage();
                packet.Write((byte)Net.S.Roster);

                // Capped, so the message may not grow without bound.
                List<Group> rostered = Groups.Values.Take(2000).ToList();
                packet.Write(rostered.Count);
                foreach (Group group in rostered)
                {
                    packet.Write(group.Id);
                    packet.Write(group.Members.Count);
                    foreach (long m in group.Members) packet.Write(m);
                }

                WriteGuildRoster(packet);
                Net.ToClient(onlinePlayer.Uid, packet);
            }
        }

        /// <summary>Teleports, answers, marks, the meter and the finder; the rest goes on to HandleGuildsAndDuels.</summary>
        private static void HandleExtras(Online me, Net.C op, ZPackage pkg)
        {
            switch (op)
            {
                case Net.C.TeleportAsk:   OnTeleportAsk(me, pkg.ReadLong(), pkg.ReadBool()); break;
                case Net.C.AskAnswer:     OnAskAnswer(me, pkg.ReadBool(), pkg.ReadInt()); break;
                case Net.C.TeleportStarted: OnTeleportStarted(me); break;
                case Net.C.Mark:
                    if (pkg.ReadBool()) OnMark(me, pkg.ReadZDOID(), pkg.ReadVector3(), pkg.ReadString(), pkg.ReadInt());
                    else OnUnmark(me);
                    break;
                case Net.C.Damage:
                {
                    int n = Mathf.Clamp(pkg.ReadInt(), 0, 32);
                    for (int i = 0; i < n; i++) Report(me, pkg.ReadLong(), pkg.ReadSingle());
                    break;
                }
                case Net.C.MeterReset:    OnMeterReset(me); break;
                case Net.C.FinderList:    OnFinderList(me); break;
                case Net.C.FinderSet:     OnFinderSet(me, pkg.ReadBool(), pkg.ReadString()); break;
                case Net.C.FinderJoin:    OnFinderJoin(me, pkg.ReadInt()); break;
                default:                  HandleGuildsAndDuels(me, op, pkg); break;
            }
        }

        // ---- Teleporting -----------------------------------------------------------------------

        /// <summary>How long one must wait before teleporting again; 0 with none pending.</summary>
        private static float TeleportWait(long playerId)
        {
            return TeleportReadyAt.TryGetValue(playerId, out float at) ? Mathf.Max(0f, at - Now) : 0f;
        }

        /// <summary>Whether something already asked of them still waits on their answer.</summary>
        private static bool Busy(long playerId)
        {
            // An ask past its expiry but not yet swept by the tick does not make its player busy.
            return Asks.TryGetValue(playerId, out Ask ask) && ask.Expires >= Now;
        }

        private static void OnTeleportAsk(Online me, long targetId, bool summon)
        {
            if (!Plugin.CfgTeleport.Value) { Tell(me, "teleport_off", ""); return; }

            Group group = GroupFor(me.PlayerId);
            if (group == null || targetId == me.PlayerId || !group.Members.Contains(targetId)) return;

            if (summon && group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }

            if (!ByPlayer.TryGetValue(targetId, out Online target))
            {
                Tell(me, "member_offline", NameOf(targetId));
                return;
            }

            // Whoever would move must be off cool-down: the one summoned, or the one asking.
            float wait = TeleportWait(summon ? target.PlayerId : me.PlayerId);
            if (wait > 0f)
            {
                if (summon) Tell(me, "teleport_wait_other", target.Name);
                else Tell(me, "teleport_wait", Mathf.CeilToInt(wait).ToString());
                return;
            }

            if (Busy(targetId)) { Tell(me, "ask_busy", target.Name); return; }

            Put(targetId, new Ask
            {
                Kind = summon ? AskKind.Summon : AskKind.TeleportToYou,
                From = me.PlayerId,
                FromName = me.Name,
                Expires = Now + 30f
            });
            Tell(me, "ask_sent", target.Name);
            SendSnapshot(target);
        }

        private static void OnAskAnswer(Online me, bool yes, int id)
        {
            // The answer carries the ask's own id. A reply to an ask that has since been replaced
            // by a newer one matches nothing and is ignored, and the newer ask stays open.
            if (!Asks.TryGetValue(me.PlayerId, out Ask ask) || ask.Id != id) return;
            Asks.Remove(me.PlayerId);

            if (ask.Expires < Now) return;
            ByPlayer.TryGetValue(ask.From, out Online asker);

            if (!yes)
            {
                if (asker != null) Tell(asker, "ask_declined", me.Name);
                SendSnapshot(me);
                return;
            }

            // A request to join, accepted by the group's leader.
            if (ask.Kind == AskKind.Join)
            {
                AcceptJoin(me, ask.From);
                SendSnapshot(me);
                return;
            }

            if (ask.Kind == AskKind.Guild)
            {
                AcceptGuildInvite(me, ask.From, ask.Subject);
                SendSnapshot(me);
                return;
            }

            if (ask.Kind == AskKind.Duel)
            {
                AcceptDuel(me, ask.From, ask.Subject, ask.Other);
                SendSnapshot(me);
                return;
            }

            // Teleporting may have been switched off, or the asker may have left the group during
            // the wait, so both are checked again.
            if (asker != null && Plugin.CfgTeleport.Value)
            {
                Group group = GroupFor(me.PlayerId);
                if (group != null && group.Members.Contains(ask.From))
                {
                    // For a summon, the one answering moves to the asker; for a request, the asker
                    // moves to the one answering.
                    Online mover = ask.Kind == AskKind.Summon ? me : asker;
                    Online destination = ask.Kind == AskKind.Summon ? asker : me;

                    float wait = TeleportWait(mover.PlayerId);
                    if (wait > 0f) Tell(asker, "teleport_wait_other", mover.Name);
                    else SendTeleport(mover, destination);
                }
            }

            SendSnapshot(me);
        }

        private static void SendTeleport(Online mover, Online destination)
        {
            // The cool-down is reserved now, since the journey may take a few seconds and must
            // not be arranged twice while it is made; TeleportStarted is what says it was made.
            TeleportReadyAt[mover.PlayerId] = Now + 10f;
            // The trip lapses after FightGap, 20 seconds.
            Trips[mover.PlayerId] = new Trip { Destination = destination.PlayerId, Expires = Now + FightGap };

            // The destination is the server's record of where that member stands.
            ZPackage packet = new ZPackage();
            packet.Write((byte)Net.S.Teleport);
            packet.Write(destination.Pos);
            packet.Write(destination.Name);
            Net.ToClient(mover.Uid, packet);
        }

        private static void OnTeleportStarted(Online me)
        {
            if (!Trips.TryGetValue(me.PlayerId, out Trip trip)) return;
            Trips.Remove(me.PlayerId);
            if (trip.Expires < Now) return;

            // The real cool-down starts only once the mover reports the teleport under way,
            // clamped to 0–3600 seconds.
            TeleportReadyAt[me.PlayerId] = Now + Mathf.Clamp(Plugin.CfgTeleportCooldown.Value, 0, 3600);

            if (ByPlayer.TryGetValue(trip.Destination, out Online destination))
                Tell(destination, "teleport_incoming", me.Name);

            SendSnapshot(me);
        }

        // ---- Group marker ----------------------------------------------------------------------

        private static void OnMark(Online me, ZDOID id, Vector3 position, string name, int level)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null || id.IsNone()) return;

            // Only an object the server knows, near the one marking it; its position is the
            // server's, never what the client claims.
            ZDO marked = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // Distance is taken from the server's record of the marker's position, which is
            // refreshed each status report.
            if (marked == null || Vector3.Distance(marked.GetPosition(), me.Pos) > MarkReach) return;

            // The client's claimed position is replaced by the server's.
            position = marked.GetPosition();

            group.Marked = true;
            // A character object carrying a player id marks a player; TickExtras then leaves its
            // position as first marked.
            group.MarkIsPlayer = marked.GetLong(ZDOVars.s_playerID, 0L) != 0;
            group.MarkId = id;
            group.MarkPos = position;
            group.MarkName = Clean(name, 64);
            // The level is clamped to 1–10.
            group.MarkLevel = Mathf.Clamp(level, 1, 10);
            group.MarkBy = me.Name;
            group.MarkAt = Now;

            foreach (long member in group.Members)
                if (member != me.PlayerId && ByPlayer.TryGetValue(member, out Online other))
                    Tell(other, "mark_set", me.Name);

            Push(group);
        }

        private static void OnUnmark(Online me)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null || !group.Marked) return;
            group.Marked = false;
            Push(group);
        }

        // ---- The fight meter -------------------------------------------------------------------

        /// <summary>
        /// Damage a machine reports for a player near it, capped at 100,000 a second for each
        /// reporting machine.
        /// </summary>
        private static void Report(Online reporter, long playerId, float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            if (!ByPlayer.TryGetValue(playerId, out Online dealer)) return;
            if (Vector3.Distance(dealer.Pos, reporter.Pos) > 200f) return;

            // The cap is per reporting machine and per second, since Handle resets Reported with
            // the message budget. With 80,000 already reported this second, a report of 30,000
            // credits 20,000 and any further one credits nothing.
            amount = Mathf.Min(amount, 100000f - reporter.Reported);
            if (amount <= 0f) return;

            reporter.Reported += amount;
            Credit(playerId, amount);
        }

        /// <summary>Adds damage to the player's group's meter, starting a new fight after a pause.</summary>
        internal static void Credit(long playerId, float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;

            Group group = GroupFor(playerId);
            if (group == null) return;

            float now = Now;
            // FightStart of 0 means no fight. A hit more than FightGap after the last one starts a
            // new fight and clears the meter: hits at 100 and at 125 are 25 seconds apart, so the
            // second one starts afresh.
            if (group.FightStart <= 0f || now - group.FightLast > FightGap)
            {
                group.Dealt.Clear();
                group.FightStart = now;
            }
            group.FightLast = now;

            group.Dealt.TryGetValue(playerId, out float sofar);
            group.Dealt[playerId] = sofar + Mathf.Min(amount, 1000000f);
        }

        private static void OnMeterReset(Online me)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;

            group.Dealt.Clear();
            group.FightStart = 0f;
            group.FightLast = 0f;
            Push(group);
        }

        // ---- The group finder ------------------------------------------------------------------

        private static void OnFinderSet(Online me, bool listed, string note)
        {
            Group group = GroupFor(me.PlayerId);
            if (group == null) return;
            if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }
            if (!Plugin.CfgFinder.Value) { Tell(me, "finder_off", ""); return; }

            // Only a change from unlisted to listed is announced; editing the note or listing
            // again says nothing.
            bool newlyListed = listed && !group.Listed;
            group.Listed = listed;
            group.Note = Clean(note, 60);
            Save();

            Tell(me, listed ? "finder_listed" : "finder_unlisted", "");
            if (newlyListed)
                Outside.Announce("finder", Strings.T("dc_finder", Outside.Plain(Plain(group)), Outside.Plain(group.Note)));

            Push(group);
        }

        private static void OnFinderList(Online me)
        {
            // At most 50 listed groups are sent, and none when the finder is off.
            List<Group> listed = Plugin.CfgFinder.Value
                ? Groups.Values.Where(group => group.Listed).Take(50).ToList()
                : new List<Group>();

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.S.Finder);
            pkg.Write(listed.Count);
            foreach (Group group in listed)
            {
                pkg.Write(group.Id);
                pkg.Write(group.Name);
                pkg.Write(group.Color);
                pkg.Write(NameOf(group.Leader));
                pkg.Write(ByPlayer.ContainsKey(group.Leader));
                pkg.Write(group.Members.Count);
                pkg.Write(Max);
                pkg.Write(group.Note);
            }
            Net.ToClient(me.Uid, pkg);
        }

        private static void OnFinderJoin(Online me, int groupId)
        {
            if (!Plugin.CfgFinder.Value) { Tell(me, "finder_off", ""); return; }
            if (GroupOf.ContainsKey(me.PlayerId)) { Tell(me, "you_in_group", ""); return; }

            if (!Groups.TryGetValue(groupId, out Group group) || !group.Listed) { Tell(me, "finder_gone", ""); return; }
            if (group.Members.Count >= Max) { Tell(me, "group_full", Max.ToString()); return; }

            if (!ByPlayer.TryGetValue(group.Leader, out Online leader)) { Tell(me, "finder_leader_offline", ""); return; }
            if (Busy(leader.PlayerId)) { Tell(me, "ask_busy", leader.Name); return; }

            Put(leader.PlayerId, new Ask
            {
                Kind = AskKind.Join,
                From = me.PlayerId,
                FromName = me.Name,
                Expires = Now + 60f
            });
            Tell(me, "ask_sent", leader.Name);
            SendSnapshot(leader);
        }

        private static void AcceptJoin(Online leader, long requesterId)
        {
            Group group = GroupFor(leader.PlayerId);
            // A join request is granted only by the group's current leader.
            if (group == null || group.Leader != leader.PlayerId) return;

            if (GroupOf.ContainsKey(requesterId)) { Tell(leader, "already_in_group", NameOf(requesterId)); return; }
            if (group.Members.Count >= Max) { Tell(leader, "group_full", Max.ToString()); return; }

            group.Members.Add(requesterId);
            GroupOf[requesterId] = group.Id;
            // Any invitation waiting on the new member is dropped, since they are now in a group.
            Invites.Remove(requesterId);
            Save();

            TellGroup(group, "joined", NameOf(requesterId));
            Push(group);
        }

        /// <summary>
        /// Text fit to show and to save: no markup brackets, no field separators, no control or
        /// line-separator characters, trimmed and cut to length.
        /// </summary>
        private static string Clean(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";

            System.Text.StringBuilder b = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                // '|' is dropped because it separates the fields of the saved files, and the angle
                // brackets would be read as markup.
                if (c == '<' || c == '>' || c == '|') continue;
                // These line and paragraph separators become spaces, so that one saved record
                // stays on one line.
                bool separator = c == '\u2028' || c == '\u2029' || c == '\u0085';
                b.Append(char.IsControl(c) || separator ? ' ' : c);
            }

            string cleaned = b.ToString().Trim();
            // The cut may leave a trailing space, which is trimmed again; the result may be
            // shorter than max.
            return cleaned.Length <= max ? cleaned : cleaned.Substring(0, max).Trim();
        }

        private static void WriteExtras(ZPackage pkg, Online target, Group group)
        {
            pkg.Write(Plugin.CfgTeleport.Value);
            pkg.Write(Plugin.CfgTeleportAnyItems.Value);
            pkg.Write(TeleportWait(target.PlayerId));
            pkg.Write(Plugin.CfgGroupWards.Value);
            pkg.Write(Plugin.CfgGroupChests.Value);
            pkg.Write(Plugin.CfgFinder.Value);

            // What waits on this player's answer, if anything.
            if (Asks.TryGetValue(target.PlayerId, out Ask ask) && ask.Expires >= Now)
            {
                pkg.Write((byte)ask.Kind);
                pkg.Write(ask.FromName ?? "");
                pkg.Write(ask.Expires - Now);
                pkg.Write(ask.Id);
            }
            else pkg.Write((byte)AskKind.None);

            pkg.Write(group != null && group.Listed);
            pkg.Write(group != null ? group.Note : "");

            bool marked = group != null && group.Marked;
            pkg.Write(marked);
            if (marked)
            {
                pkg.Write(group.MarkId);
                pkg.Write(group.MarkPos);
                pkg.Write(group.MarkName);
                pkg.Write(group.MarkLevel);
                pkg.Write(group.MarkBy);
            }

            // The meter: how long the fight has run, how long since the last hit, and each member's share.
            bool fighting = group != null && group.FightStart > 0f;
            pkg.Write(fighting);
            if (fighting)
            {
                float idle = Now - group.FightLast;
                // While the fight is live this is the time since it began. Once it has been idle
                // past the gap, the time is held at its last hit, and it is never under one
                // second. Start 100, last hit 130: at 140 it shows 40; at 160, idle for 30, it
                // stays at 30.
                pkg.Write(Mathf.Max(1f, (idle <= FightGap ? Now : group.FightLast) - group.FightStart));
                pkg.Write(idle);
                pkg.Write(group.Members.Count);
                foreach (long member in group.Members)
                {
                    group.Dealt.TryGetValue(member, out float dealt);
                    pkg.Write(dealt);
                }
            }
        }

        private static void SaveExtras(System.Text.StringBuilder text, Group group)
        {
            SaveBosses(text, group);
            // An F line is written only when there is something to restore: a listing or a note.
            if (group.Listed || group.Note.Length > 0)
                text.Append("F|").Append(group.Id).Append('|').Append(group.Listed ? 1 : 0).Append('|').Append(group.Note).Append('\n');
        }

        private static void LoadExtras(string[] parts)
        {
            if (parts.Length >= 3 && parts[0] == "B")
            {
                LoadBosses(parts);
                return;
            }

            if (parts.Length < 3 || parts[0] != "F" || !int.TryParse(parts[1], out int groupId)
                || !Groups.TryGetValue(groupId, out Group group)) return;

            group.Listed = parts[2] == "1";
            // Pieces of a note are rejoined with spaces, and the note is cleaned to 60 characters.
            group.Note = parts.Length >= 4 ? Clean(string.Join(" ", parts.Skip(3)), 60) : "";
        }

        // ---- Guilds ----------------------------------------------------------------------------

        private static void ResetGuildsAndDuels()
        {
            Guilds.Clear();
            GuildOf.Clear();
            Duels.Clear();
            LastBossReport.Clear();
            _nextGuildId = 1;
            _guildsLoaded = false;
            _guildsDirty = false;
            _bossNames = null;
            _arena = false;
            _nextStatus = 0f;
        }

        private static int GuildStamp()
        {
            unchecked
            {
                int hash = 19;
                foreach (Guild g in Guilds.Values)
                {
                    hash = hash * 31 + g.Id;
                    hash = hash * 31 + g.Color;
                    // Colour and tag are part of the hash because the roster's nameplates show
                    // them.
                    hash = hash * 31 + g.Tag.GetHashCode();
                    foreach (long m in g.Members) hash = hash * 31 + m.GetHashCode();
                }
                return hash;
            }
        }

        /// <summary>A tag as compared with others, the Turkish dotted and dotless i folded to I.</summary>
        private static string FoldTag(string tag)
        {
            return (tag ?? "").Replace('\u0130', 'I').Replace('\u0131', 'I').ToUpperInvariant().Replace('\u0130', 'I');
        }

        internal static bool SameGuild(long a, long b)
        {
            EnsureGuilds();
            return a != 0 && b != 0
                && GuildOf.TryGetValue(a, out int ga) && GuildOf.TryGetValue(b, out int gb) && ga == gb;
        }

        internal static int GuildIdOf(long playerId)
        {
            EnsureGuilds();
            return GuildOf.TryGetValue(playerId, out int id) ? id : 0;
        }

        internal static bool GuildExists(int id)
        {
            EnsureGuilds();
            return Guilds.ContainsKey(id);
        }

        internal static int GroupIdOf(long playerId)
        {
            return GroupOf.TryGetValue(playerId, out int id) ? id : 0;
        }

        private static Guild GuildFor(long playerId)
        {
            return GuildOf.TryGetValue(playerId, out int id) && Guilds.TryGetValue(id, out Guild guild) ? guild : null;
        }

        /// <summary>2 for the leader, 1 for an officer, 0 for a member.</summary>
        private static byte RankOf(Guild guild, long playerId)
        {
            if (guild.Leader == playerId) return 2;
            return (byte)(guild.Officers.Contains(playerId) ? 1 : 0);
        }

        private static void TellGuild(Guild guild, string key, string arg = "")
        {
            foreach (long member in guild.Members)
                if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                    Tell(onlinePlayer, key, arg);
        }

        /// <summary>The group's name, or its leader's after a tilde.</summary>
        private static string TitleOf(Group group)
        {
            return group.Name.Length > 0 ? group.Name : "~" + NameOf(group.Leader);
        }

        /// <summary>The group's name, or "the group of" its leader, for announcements.</summary>
        private static string Plain(Group group)
        {
            return group.Name.Length > 0 ? group.Name : Strings.T("finder_group_of", NameOf(group.Leader));
        }

        private static string Localized(string token)
        {
            try
            {
                return Localization.instance != null ? Localization.instance.Localize(token) : token;
            }
            catch
            {
                return token;
            }
        }

        /// <summary>Whether the machine is the host or on the server's admin list; checked every ten seconds.</summary>
        private static bool IsAdmin(Online who)
        {
            float now = Now;
            // An admin check is reused for ten seconds, so a change to the admin list takes up to
            // that long to show.
            if (now < who.AdminUntil) return who.Admin;
            who.AdminUntil = now + 10f;

            try
            {
                if (ZNet.instance == null) who.Admin = false;
                else if (who.Uid == ZNet.GetUID()) who.Admin = true;
                else
                {
                    ZNetPeer peer = ZNet.instance.GetPeer(who.Uid);
                    // A peer is an admin when its host name is on the server's admin list.
                    who.Admin = peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
                }
            }
            catch
            {
                who.Admin = false;
            }
            return who.Admin;
        }

        /// <summary>Countdowns, duels that have run out or lost a side, and the status file.</summary>
        private static void TickGuildsAndDuels(float now)
        {
            EnsureGuilds();

            foreach (Group group in Groups.Values)
            {
                // Counts down one step per tick. From 3 it sends "3", "2" and "1", then marks -1
                // so that "go" comes a tick later, which is four seconds in all. At 0 nothing is
                // sent.
                if (group.Countdown > 0)
                {
                    TellGroup(group, "countdown", group.Countdown.ToString());
                    group.Countdown--;
                    if (group.Countdown == 0) group.Countdown = -1;
                }
                else if (group.Countdown == -1)
                {
                    group.Countdown = 0;
                    TellGroup(group, "countdown_go", "");
                }
            }

            foreach (Duel duel in Duels.ToList())
            {
                bool hasA = Groups.ContainsKey(duel.A);
                bool hasB = Groups.ContainsKey(duel.B);
                // A duel whose group no longer exists ends with that side counted as giving up. If
                // both are gone, A is treated as the one that gave up.
                if (!hasA || !hasB) EndDuel(duel, !hasA ? duel.A : duel.B);
                else if (now >= duel.Ends) EndDuel(duel, 0);
            }

            if (Plugin.CfgStatusFile.Value && now >= _nextStatus)
            {
                // The status file is written at most every 30 seconds.
                _nextStatus = now + 30f;
                Outside.WriteStatus(StatusJson());
            }
        }

        /// <summary>Guilds, duels, the arena, bosses and administration.</summary>
        private static void HandleGuildsAndDuels(Online me, Net.C op, ZPackage pkg)
        {
            EnsureGuilds();

            switch (op)
            {
                case Net.C.GuildCreate:  OnGuildCreate(me, pkg.ReadString(), pkg.ReadString()); break;
                case Net.C.GuildInvite:  OnGuildInvite(me, pkg.ReadLong()); break;
                case Net.C.GuildLeave:
                {
                    Guild guild = GuildFor(me.PlayerId);
                    if (guild != null) RemoveFromGuild(guild, me.PlayerId, false);
                    SendGuildInfo(me);
                    break;
                }
                case Net.C.GuildKick:    OnGuildKick(me, pkg.ReadLong()); break;
                case Net.C.GuildRank:    OnGuildRank(me, pkg.ReadLong(), pkg.ReadByte()); break;
                case Net.C.GuildDisband:
                {
                    Guild guild = GuildFor(me.PlayerId);
                    if (guild == null) break;
                    if (guild.Leader != me.PlayerId) Tell(me, "guild_leader_only", "");
                    else DisbandGuild(guild);
                    SendGuildInfo(me);
                    break;
                }
                case Net.C.GuildInfo:    SendGuildInfo(me); break;
                case Net.C.GuildChat:    OnGuildChat(me, pkg.ReadString()); break;
                case Net.C.GuildColor:
                {
                    Guild guild = GuildFor(me.PlayerId);
                    if (guild == null) break;
                    if (guild.Leader != me.PlayerId) { Tell(me, "guild_leader_only", ""); break; }
                    // Colours are always 0–7.
                    guild.Color = Mathf.Clamp(pkg.ReadInt(), 0, 7);
                    SaveGuilds();
                    PushGuild(guild);
                    break;
                }
                case Net.C.DuelList:      OnDuelList(me); break;
                case Net.C.DuelChallenge: OnDuelChallenge(me, pkg.ReadInt()); break;
                case Net.C.DuelEnd:
                {
                    Group group = GroupFor(me.PlayerId);
                    Duel duel = group != null ? DuelOf(group.Id) : null;
                    if (duel == null) break;
                    if (group.Leader != me.PlayerId) { Tell(me, "not_leader", ""); break; }
                    // The leader who ends their own duel is counted as giving up, so their group
                    // loses.
                    EndDuel(duel, group.Id);
                    break;
                }
                case Net.C.ArenaSet:     OnArenaSet(me, pkg.ReadSingle()); break;
                case Net.C.BossKill:
                {
                    string boss = pkg.ReadString();
                    int count = Mathf.Clamp(pkg.ReadInt(), 0, 32);
                    List<long> present = new List<long>();
                    for (int i = 0; i < count; i++) present.Add(pkg.ReadLong());

                    // One report every two seconds per player, and only for players near the one reporting.
                    if (LastBossReport.TryGetValue(me.PlayerId, out float last) && Now - last < 2f) break;
                    LastBossReport[me.PlayerId] = Now;
                    // Only players known online and within 200 of the reporter's recorded position
                    // are credited.
                    present = present.Where(id => ByPlayer.TryGetValue(id, out Online near)
                                                  && Vector3.Distance(near.Pos, me.Pos) <= 200f).ToList();
                    ReportBoss(boss, present);
                    break;
                }
                case Net.C.AdminList:
                    if (IsAdmin(me)) SendAdminList(me);
                    break;
                case Net.C.AdminAct:     OnAdminAct(me, pkg.ReadByte(), pkg.ReadInt(), pkg.ReadLong()); break;
                default: break;
            }
        }

        private static void OnGuildCreate(Online me, string name, string tag)
        {
            if (!Plugin.CfgGuilds.Value) { Tell(me, "guild_off", ""); return; }
            if (GuildOf.ContainsKey(me.PlayerId)) { Tell(me, "guild_already", ""); return; }

            name = Clean(name, 24);
            // Only letters and digits are kept, at most four, in upper case. " x_y-z12 " becomes
            // "XYZ1". The 8-character cut happens before the filter.
            tag = new string(Clean(tag, 8).Where(char.IsLetterOrDigit).Take(4).ToArray()).ToUpperInvariant();
            // A name needs at least three characters and a tag at least two.
            if (name.Length < 3 || tag.Length < 2) { Tell(me, "guild_bad_name", ""); return; }

            string folded = FoldTag(tag);
            // Names clash regardless of case, and tags clash after folding, so a tag written with
            // a dotted or dotless i collides with the same tag written with an I.
            if (Guilds.Values.Any(other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)
                                        || FoldTag(other.Tag) == folded))
            {
                Tell(me, "guild_taken", "");
                return;
            }

            Guild guild = new Guild { Id = _nextGuildId++, Name = name, Tag = tag, Leader = me.PlayerId };
            guild.Members.Add(me.PlayerId);
            Guilds[guild.Id] = guild;
            GuildOf[me.PlayerId] = guild.Id;
            SaveGuilds();

            Tell(me, "guild_created", name);
            Outside.Announce("guilds", Strings.T("dc_guild_created", Outside.Plain(name), Outside.Plain(tag), Outside.Plain(me.Name)));
            SendGuildInfo(me);
            SendSnapshot(me);
        }

        private static void OnGuildInvite(Online me, long targetUid)
        {
            Guild guild = GuildFor(me.PlayerId);
            if (guild == null) return;
            if (RankOf(guild, me.PlayerId) == 0) { Tell(me, "guild_no_rank", ""); return; }

            if (!ByUid.TryGetValue(targetUid, out Online target) || target.PlayerId == me.PlayerId)
            {
                Tell(me, "player_not_found", "");
                return;
            }
            if (GuildOf.ContainsKey(target.PlayerId)) { Tell(me, "guild_other_already", target.Name); return; }
            if (guild.Members.Count >= MaxGuild) { Tell(me, "guild_full", MaxGuild.ToString()); return; }
            if (Busy(target.PlayerId)) { Tell(me, "ask_busy", target.Name); return; }

            Put(target.PlayerId, new Ask
            {
                Kind = AskKind.Guild,
                From = me.PlayerId,
                FromName = me.Name + " [" + guild.Tag + "]",
                Expires = Now + 60f,
                Subject = guild.Id
            });
            Tell(me, "ask_sent", target.Name);
            SendSnapshot(target);
        }

        private static void AcceptGuildInvite(Online me, long inviterId, int guildId)
        {
            // The guild may have gone, the player may have joined another, or guilds may have been
            // switched off while the ask waited.
            if (!Guilds.TryGetValue(guildId, out Guild guild) || GuildOf.ContainsKey(me.PlayerId) || !Plugin.CfgGuilds.Value) return;

            // The inviter must still be in the guild, and still of a rank to invite.
            if (!guild.Members.Contains(inviterId) || RankOf(guild, inviterId) == 0) { Tell(me, "invite_void", ""); return; }
            if (guild.Members.Count >= MaxGuild) { Tell(me, "guild_full", MaxGuild.ToString()); return; }

            guild.Members.Add(me.PlayerId);
            GuildOf[me.PlayerId] = guild.Id;
            SaveGuilds();
            TellGuild(guild, "guild_joined", me.Name);
        }

        private static void OnGuildKick(Online me, long targetId)
        {
            Guild guild = GuildFor(me.PlayerId);
            if (guild == null || targetId == me.PlayerId || !guild.Members.Contains(targetId)) return;

            // Only someone of higher rank may put a member out.
            if (RankOf(guild, me.PlayerId) <= RankOf(guild, targetId)) { Tell(me, "guild_no_rank", ""); return; }

            RemoveFromGuild(guild, targetId, true);
            SendGuildInfo(me);
        }

        private static void OnGuildRank(Online me, long targetId, byte rank)
        {
            Guild guild = GuildFor(me.PlayerId);
            if (guild == null || targetId == me.PlayerId || !guild.Members.Contains(targetId)) return;
            if (guild.Leader != me.PlayerId) { Tell(me, "guild_leader_only", ""); return; }

            // Any rank of 2 or more hands on the lead; the new leader leaves the officer set so
            // that they hold only one rank.
            if (rank >= 2)
            {
                // The lead handed on; the old leader stays as an officer.
                guild.Officers.Remove(targetId);
                guild.Officers.Add(me.PlayerId);
                guild.Leader = targetId;
                TellGuild(guild, "guild_new_leader", NameOf(targetId));
            }
            else if (rank == 1)
            {
                if (guild.Officers.Add(targetId)) TellGuild(guild, "guild_promoted", NameOf(targetId));
            }
            else if (guild.Officers.Remove(targetId))
                TellGuild(guild, "guild_demoted", NameOf(targetId));

            SaveGuilds();
            PushGuild(guild);
            SendGuildInfo(me);
        }

        private static void RemoveFromGuild(Guild guild, long playerId, bool kicked)
        {
            string gone = NameOf(playerId);

            guild.Members.Remove(playerId);
            guild.Officers.Remove(playerId);
            GuildOf.Remove(playerId);

            if (ByPlayer.TryGetValue(playerId, out Online outside))
            {
                Tell(outside, kicked ? "guild_you_kicked" : "guild_you_left", guild.Name);
                SendSnapshot(outside);
            }

            // A guild is kept with a single member; it is removed only when empty.
            if (guild.Members.Count == 0) Guilds.Remove(guild.Id);
            else
            {
                TellGuild(guild, kicked ? "guild_kicked" : "guild_left", gone);

                // A leader who goes is replaced by the first officer, otherwise by the first member.
                if (guild.Leader == playerId)
                {
                    // An officer takes the lead first, else the first member. The new leader is
                    // removed from the officers so that RankOf does not count them twice.
                    long next = guild.Members.FirstOrDefault(member => guild.Officers.Contains(member));
                    guild.Leader = next != 0 ? next : guild.Members[0];
                    guild.Officers.Remove(guild.Leader);
                    TellGuild(guild, "guild_new_leader", NameOf(guild.Leader));
                }

                PushGuild(guild);
            }

            SaveGuilds();
        }

        private static void DisbandGuild(Guild guild)
        {
            // The list is copied and the guild object kept so that its name can still be told to
            // former members after it is gone from Guilds.
            List<long> members = guild.Members.ToList();
            Guilds.Remove(guild.Id);
            foreach (long member in members) GuildOf.Remove(member);
            guild.Members.Clear();
            guild.Officers.Clear();
            SaveGuilds();

            foreach (long member in members)
                if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                {
                    Tell(onlinePlayer, "guild_disbanded", guild.Name);
                    SendSnapshot(onlinePlayer);
                }

            Outside.Announce("guilds", Strings.T("dc_guild_disbanded", Outside.Plain(guild.Name)));
        }

        private static void PushGuild(Guild guild)
        {
            foreach (long member in guild.Members)
                if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                    SendSnapshot(onlinePlayer);
        }

        private static void OnGuildChat(Online me, string text)
        {
            Guild guild = GuildFor(me.PlayerId);
            if (guild == null) return;

            if (Now - me.LastChat < 0.4f) return;
            me.LastChat = Now;

            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length == 0) return;
            if (text.Length > 300) text = text.Substring(0, 300);

            foreach (long member in guild.Members)
                if (ByPlayer.TryGetValue(member, out Online recipient))
                {
                    ZPackage line = new ZPackage();
                    line.Write((byte)Net.S.GuildChat);
                    line.Write(me.Name);
                    line.Write(text);
                    Net.ToClient(recipient.Uid, line);
                }
        }

        private static void SendGuildInfo(Online me)
        {
            Guild guild = GuildFor(me.PlayerId);

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.S.GuildInfo);
            pkg.Write(guild != null);
            if (guild != null)
            {
                pkg.Write(guild.Id);
                pkg.Write(guild.Name);
                pkg.Write(guild.Tag);
                pkg.Write(guild.Color);
                pkg.Write(guild.Leader);
                pkg.Write(MaxGuild);
                pkg.Write(guild.Members.Count);
                foreach (long member in guild.Members)
                {
                    pkg.Write(member);
                    pkg.Write(NameOf(member));
                    pkg.Write(RankOf(guild, member));
                    pkg.Write(ByPlayer.ContainsKey(member));
                }
                pkg.Write(guild.Bosses.Count);
                foreach (string boss in guild.Bosses) pkg.Write(boss);
            }
            Net.ToClient(me.Uid, pkg);
        }

        /// <summary>Every guild's tag, colour and members, capped, for the nameplates.</summary>
        private static void WriteGuildRoster(ZPackage pkg)
        {
            EnsureGuilds();

            List<Guild> rostered = Guilds.Values.Take(2000).ToList();
            pkg.Write(rostered.Count);
            foreach (Guild guild in rostered)
            {
                // At most 250 members per guild go into the roster.
                List<long> some = guild.Members.Take(250).ToList();
                pkg.Write(guild.Id);
                pkg.Write(guild.Tag);
                pkg.Write(guild.Color);
                pkg.Write(some.Count);
                foreach (long m in some) pkg.Write(m);
            }
        }

        // ---- Duels and the arena ---------------------------------------------------------------

        private static Duel DuelOf(int groupId)
        {
            return Duels.FirstOrDefault(duel => duel.A == groupId || duel.B == groupId);
        }

        private static void OnDuelList(Online me)
        {
            Group mine = GroupFor(me.PlayerId);
            // Up to 50 groups, never the player's own.
            List<Group> others = Groups.Values.Where(group => group != mine).Take(50).ToList();

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.S.DuelList);
            pkg.Write(others.Count);
            foreach (Group group in others)
            {
                pkg.Write(group.Id);
                pkg.Write(TitleOf(group));
                pkg.Write(group.Members.Count);
                pkg.Write(ByPlayer.ContainsKey(group.Leader));
                pkg.Write(DuelOf(group.Id) != null);
            }
            Net.ToClient(me.Uid, pkg);
        }

        private static void OnDuelChallenge(Online me, int groupId)
        {
            if (!Plugin.CfgDuels.Value) { Tell(me, "duel_off", ""); return; }

            Group mine = GroupFor(me.PlayerId);
            if (mine == null) { Tell(me, "duel_need_group", ""); return; }
            if (mine.Leader != me.PlayerId) { Tell(me, "not_leader", ""); return; }
            if (DuelOf(mine.Id) != null) { Tell(me, "duel_busy_self", ""); return; }

            if (!Groups.TryGetValue(groupId, out Group other) || other == mine) { Tell(me, "duel_gone", ""); return; }
            if (DuelOf(other.Id) != null) { Tell(me, "duel_busy_other", ""); return; }

            if (!ByPlayer.TryGetValue(other.Leader, out Online leader)) { Tell(me, "finder_leader_offline", ""); return; }
            if (Busy(leader.PlayerId)) { Tell(me, "ask_busy", leader.Name); return; }

            Put(leader.PlayerId, new Ask
            {
                Kind = AskKind.Duel,
                From = me.PlayerId,
                FromName = TitleOf(mine),
                Expires = Now + 60f,
                Subject = mine.Id,
                Other = other.Id
            });
            Tell(me, "ask_sent", leader.Name);
            SendSnapshot(leader);
        }

        private static void AcceptDuel(Online me, long challengerId, int challengerGroup, int challengedGroup)
        {
            if (!Plugin.CfgDuels.Value || challengerGroup == challengedGroup) return;
            if (!Groups.TryGetValue(challengerGroup, out Group challenger) || !Groups.TryGetValue(challengedGroup, out Group challenged)) return;

            // Both must still lead the groups the challenge named.
            if (challenger.Leader != challengerId || challenged.Leader != me.PlayerId) { Tell(me, "invite_void", ""); return; }
            // Either group may have entered another duel while the challenge waited, so this is
            // checked again on acceptance.
            if (DuelOf(challenged.Id) != null || DuelOf(challenger.Id) != null) return;

            Duels.Add(new Duel
            {
                A = challenger.Id,
                B = challenged.Id,
                Ends = Now + Mathf.Clamp(Plugin.CfgDuelLength.Value, 60, 7200),
                Target = Mathf.Clamp(Plugin.CfgDuelTarget.Value, 0, 1000)
            });

            TellGroup(challenger, "duel_started", TitleOf(challenged));
            TellGroup(challenged, "duel_started", TitleOf(challenger));
            Outside.Announce("duels", Strings.T("dc_duel_started", Outside.Plain(Plain(challenger)), Outside.Plain(Plain(challenged))));
            Push(challenger);
            Push(challenged);
        }

        /// <summary>A member of a duelling group died: a point to the other side, inside the arena if one is required.</summary>
        private static void DuelDeath(Group group, Online who, Vector3 position)
        {
            Duel duel = DuelOf(group.Id);
            if (duel == null) return;

            // Only the horizontal distance is measured; height is ignored. With the centre at (0,
            // 50, 0) and a radius of 40, a death at (20, 200, 30) is 400 + 900 = 1300 from it
            // squared, within 1600, so it scores even though it is 150 higher.
            if (_arena && Plugin.CfgDuelArenaOnly.Value)
            {
                float dx = position.x - _arenaCentre.x;
                float dz = position.z - _arenaCentre.z;
                if (dx * dx + dz * dz > _arenaRadius * _arenaRadius) return;
            }

            if (duel.A == group.Id) duel.ScoreB++;
            else duel.ScoreA++;

            Groups.TryGetValue(duel.A, out Group a);
            Groups.TryGetValue(duel.B, out Group b);
            if (a != null) TellGroup(a, "duel_point", who.Name);
            if (b != null) TellGroup(b, "duel_point", who.Name);

            if (duel.Target > 0 && (duel.ScoreA >= duel.Target || duel.ScoreB >= duel.Target))
            {
                EndDuel(duel, 0);
                return;
            }

            if (a != null) Push(a);
            if (b != null) Push(b);
        }

        /// <summary>Ends a duel: a side that gave up loses; otherwise the higher score wins, or it is a draw.</summary>
        private static void EndDuel(Duel duel, int gaveUp)
        {
            // A duel already ended is not in the list, so a second end, for example from a death
            // and then the tick in the same second, does nothing.
            if (!Duels.Remove(duel)) return;

            Groups.TryGetValue(duel.A, out Group a);
            Groups.TryGetValue(duel.B, out Group b);

            // A side that gave up hands the win to the other. Otherwise the higher score wins, and
            // equal scores give 0, a draw.
            int winner = gaveUp != 0
                ? (gaveUp == duel.A ? duel.B : duel.A)
                : duel.ScoreA > duel.ScoreB ? duel.A : duel.ScoreB > duel.ScoreA ? duel.B : 0;

            // The score is shown from each side's point of view: a 3 to 1 duel reads "3 - 1" to A
            // and "1 - 3" to B.
            string scoreA = duel.ScoreA + " - " + duel.ScoreB;
            string scoreB = duel.ScoreB + " - " + duel.ScoreA;

            if (a != null)
            {
                TellGroup(a, winner == 0 ? "duel_draw" : winner == duel.A ? "duel_won" : "duel_lost", scoreA);
                Push(a);
            }
            if (b != null)
            {
                TellGroup(b, winner == 0 ? "duel_draw" : winner == duel.B ? "duel_won" : "duel_lost", scoreB);
                Push(b);
            }

            if (a != null && b != null)
            {
                string nameA = Outside.Plain(Plain(a));
                string nameB = Outside.Plain(Plain(b));
                Outside.Announce("duels", winner == 0
                    ? Strings.T("dc_duel_draw", nameA, nameB, scoreA)
                    : Strings.T("dc_duel_won", winner == duel.A ? nameA : nameB, winner == duel.A ? nameB : nameA, winner == duel.A ? scoreA : scoreB));
            }
        }

        /// <summary>An administrator sets the arena round where they stand, or removes it with a radius of 0.</summary>
        private static void OnArenaSet(Online me, float radius)
        {
            if (!IsAdmin(me)) { Tell(me, "admin_only", ""); return; }

            if (radius <= 0f)
            {
                _arena = false;
                Tell(me, "arena_cleared", "");
            }
            else
            {
                _arena = true;
                _arenaCentre = me.Pos;
                // The centre is the server's record of where the admin stands. The radius is
                // clamped to 10–1000.
                _arenaRadius = Mathf.Clamp(radius, 10f, 1000f);
                Tell(me, "arena_set", Mathf.RoundToInt(_arenaRadius).ToString());
            }

            Plugin.Log.LogInfo("Admin " + me.Name + " "
                + (_arena ? "set the arena at " + _arenaCentre + ", radius " + _arenaRadius : "removed the arena") + ".");
            // The arena is saved in the guild file.
            SaveGuilds();
        }

        // ---- Bosses ----------------------------------------------------------------------------

        private static int BossBonus(Group group)
        {
            if (group == null || !Plugin.CfgProgression.Value) return 0;
            // Each beaten boss adds the configured bonus, clamped to 0–20. Three bosses at 5 add
            // 15, and SendSnapshot clamps the total to 0–100. A base of 0 sends 0 whatever the
            // bosses.
            return group.Bosses.Count * Mathf.Clamp(Plugin.CfgBossBonus.Value, 0, 20);
        }

        /// <summary>
        /// A boss brought down with these players present: each of their groups and guilds that had
        /// not beaten it yet now has. Only the game's own bosses count.
        /// </summary>
        internal static void ReportBoss(string name, List<long> playerIds)
        {
            if (!Plugin.CfgProgression.Value || playerIds == null || playerIds.Count == 0) return;
            EnsureLoaded();
            EnsureGuilds();

            // Only letters, digits, '_' and '$' are kept, up to 48 characters. The game's
            // character names are localization tokens, and Localized turns them back into text for
            // announcements.
            name = new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '$').Take(48).ToArray());
            // Only names of the game's own boss prefabs count, so a made-up name adds nothing.
            if (name.Length == 0 || !BossNames().Contains(name)) return;

            HashSet<Group> groups = new HashSet<Group>();
            HashSet<Guild> guilds = new HashSet<Guild>();
            foreach (long playerId in playerIds.Take(32))
            {
                Group group = GroupFor(playerId);
                if (group != null) groups.Add(group);
                Guild guild = GuildFor(playerId);
                if (guild != null) guilds.Add(guild);
            }

            bool groupsChanged = false;
            foreach (Group group in groups)
            {
                if (group.Bosses.Contains(name)) continue;
                group.Bosses.Add(name);
                groupsChanged = true;
                TellGroup(group, "boss_first", name);
                Outside.Announce("bosses", Strings.T("dc_boss_group", Outside.Plain(Plain(group)), Localized(name)));
                Push(group);
            }
            if (groupsChanged) Save();

            bool guildsChanged = false;
            foreach (Guild guild in guilds)
            {
                if (guild.Bosses.Contains(name)) continue;
                guild.Bosses.Add(name);
                guildsChanged = true;
                TellGuild(guild, "guild_boss_first", name);
                Outside.Announce("bosses", Strings.T("dc_boss_guild", Outside.Plain(guild.Name), Localized(name)));
            }
            if (guildsChanged) SaveGuilds();
        }

        /// <summary>The names of the game's bosses, read once from its prefabs.</summary>
        private static HashSet<string> BossNames()
        {
            // An empty set is read again on the next call, in case the prefabs were not yet
            // loaded.
            if (_bossNames != null && _bossNames.Count > 0) return _bossNames;

            _bossNames = new HashSet<string>();
            try
            {
                if (ZNetScene.instance != null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                        if (character != null && character.m_boss && !string.IsNullOrEmpty(character.m_name))
                            _bossNames.Add(character.m_name);
                    }
            }
            catch (Exception problem)
            {
                Plugin.Log.LogWarning($"Could not read the game's list of bosses: {problem.Message}");
            }
            return _bossNames;
        }

        // ---- Administration --------------------------------------------------------------------

        private static void SendAdminList(Online me)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.S.AdminList);

            // The admin list is capped at 100 groups and 100 guilds, and at 60 members per guild.
            List<Group> groups = Groups.Values.Take(100).ToList();
            pkg.Write(groups.Count);
            foreach (Group group in groups)
            {
                pkg.Write(group.Id);
                pkg.Write(TitleOf(group));
                pkg.Write(group.Members.Count);
                foreach (long member in group.Members)
                {
                    pkg.Write(member);
                    pkg.Write(NameOf(member));
                    pkg.Write(ByPlayer.ContainsKey(member));
                }
            }

            List<Guild> guilds = Guilds.Values.Take(100).ToList();
            pkg.Write(guilds.Count);
            foreach (Guild guild in guilds)
            {
                pkg.Write(guild.Id);
                pkg.Write(guild.Name + " [" + guild.Tag + "]");
                List<long> some = guild.Members.Take(60).ToList();
                pkg.Write(some.Count);
                foreach (long member in some)
                {
                    pkg.Write(member);
                    pkg.Write(NameOf(member));
                    pkg.Write(ByPlayer.ContainsKey(member));
                }
            }

            Net.ToClient(me.Uid, pkg);
        }

        /// <summary>1 disbands a group, 2 removes a player from theirs; 3 and 4 the same for guilds.</summary>
        private static void OnAdminAct(Online me, byte action, int id, long playerId)
        {
            if (!IsAdmin(me)) { Tell(me, "admin_only", ""); return; }

            switch (action)
            {
                case 1:
                    if (Groups.TryGetValue(id, out Group group))
                    {
                        Plugin.Log.LogInfo($"Admin {me.Name} disbanded group {id} ({Plain(group)}).");
                        Disband(group);
                    }
                    break;
                case 2:
                {
                    Group playerGroup = GroupFor(playerId);
                    if (playerGroup != null)
                    {
                        Plugin.Log.LogInfo($"Admin {me.Name} removed {NameOf(playerId)} from group {playerGroup.Id}.");
                        // An admin removal is counted as a kick.
                        Remove(playerGroup, playerId, true);
                    }
                    break;
                }
                case 3:
                    if (Guilds.TryGetValue(id, out Guild guild))
                    {
                        Plugin.Log.LogInfo($"Admin {me.Name} disbanded guild {id} ({guild.Name}).");
                        DisbandGuild(guild);
                    }
                    break;
                case 4:
                {
                    Guild playerGuild = GuildFor(playerId);
                    if (playerGuild != null)
                    {
                        Plugin.Log.LogInfo("Admin " + me.Name + " removed " + NameOf(playerId) + " from guild " + playerGuild.Name + ".");
                        RemoveFromGuild(playerGuild, playerId, true);
                    }
                    break;
                }
            }

            SendAdminList(me);
        }

        private static void Disband(Group group)
        {
            List<long> members = group.Members.ToList();
            Groups.Remove(group.Id);
            foreach (long member in members) GroupOf.Remove(member);
            group.Members.Clear();
            Save();

            foreach (long member in members)
                if (ByPlayer.TryGetValue(member, out Online onlinePlayer))
                {
                    Tell(onlinePlayer, "disbanded", "");
                    SendSnapshot(onlinePlayer);
                }
        }

        // ---- The snapshot's last section ------------------------------------------------------

        // Guild and duel settings, monster scaling, the teleport cost, the player's guild, their
        // group's duel, the arena and the group's bosses.
        private static void WriteGuildsAndDuels(ZPackage pkg, Online target, Group group)
        {
            EnsureGuilds();

            pkg.Write(Plugin.CfgGuilds.Value);
            pkg.Write(Plugin.CfgGuildFriendlyFire.Value);
            pkg.Write(Plugin.CfgGuildWards.Value);
            pkg.Write(Plugin.CfgDuels.Value);

            pkg.Write(Plugin.CfgScaling.Value);
            // The whole-number scaling settings are clamped to 0–200 and sent as floats.
            pkg.Write((float)Mathf.Clamp(Plugin.CfgScaleHealth.Value, 0, 200));
            pkg.Write((float)Mathf.Clamp(Plugin.CfgScaleDamage.Value, 0, 200));
            pkg.Write((float)Mathf.Clamp(Plugin.CfgScaleLoot.Value, 0, 200));
            pkg.Write(Mathf.Clamp(Plugin.CfgScaleRange.Value, 10f, 200f));

            // The cost of a teleport: which item, and how many.
            pkg.Write((Plugin.CfgTeleportCostItem.Value ?? "").Trim());
            pkg.Write(Mathf.Clamp(Plugin.CfgTeleportCostAmount.Value, 0, 9999));

            pkg.Write(IsAdmin(target));

            // Own guild, then the group's duel.
            Guild guild = GuildFor(target.PlayerId);
            pkg.Write(guild != null ? guild.Id : 0);
            if (guild != null) { pkg.Write(guild.Name); pkg.Write(guild.Tag); pkg.Write(guild.Color);
                                 pkg.Write(RankOf(guild, target.PlayerId)); }   // leader, officer, member

            Duel duel = group != null ? DuelOf(group.Id) : null;
            pkg.Write(duel != null);
            if (duel != null)
            {
                // The scores are written from the target's own side, theirs first.
                bool mine = duel.A == group.Id;
                Group opponent;
                Groups.TryGetValue(mine ? duel.B : duel.A, out opponent);

                pkg.Write(opponent != null ? opponent.Id : 0);
                pkg.Write(opponent != null ? TitleOf(opponent) : "");
                pkg.Write(mine ? duel.ScoreA : duel.ScoreB);
                pkg.Write(mine ? duel.ScoreB : duel.ScoreA);
                pkg.Write(Mathf.Max(0f, duel.Ends - Now));
                pkg.Write(duel.Target);
            }

            pkg.Write(_arena);
            if (_arena) { pkg.Write(_arenaCentre); pkg.Write(_arenaRadius); }

            // Their bosses—unless progression is switched off.
            List<string> slain = group != null && Plugin.CfgProgression.Value
                ? group.Bosses.Take(64).ToList() : null;
            pkg.Write(slain != null ? slain.Count : 0);
            if (slain != null) foreach (string boss in slain) pkg.Write(boss);
            pkg.Write(Plugin.CfgProgression.Value ? Mathf.Clamp(Plugin.CfgBossBonus.Value, 0, 20) : 0);
        }

        private static void SaveBosses(System.Text.StringBuilder text, Group group)
        {
            if (group.Bosses.Count > 0)
                text.Append("B|").Append(group.Id).Append('|').Append(string.Join(",", group.Bosses)).Append('\n');
        }

        private static void LoadBosses(string[] parts)
        {
            if (parts.Length >= 3 && parts[0] == "B" && int.TryParse(parts[1], out int groupId)
                && Groups.TryGetValue(groupId, out Group group))
                foreach (string boss in parts[2].Split(','))
                    if (boss.Length > 0 && !group.Bosses.Contains(boss)) group.Bosses.Add(boss);
        }

        // ---- Guild persistence -----------------------------------------------------------------

        private static string GuildPath()
        {
            // A file of the world's own, beside its groups.
            string path = FilePath();
            // "world.groups.txt" becomes "world.guilds.txt"; any other path just has ".guilds"
            // appended.
            return path.EndsWith(".groups.txt") ? path.Substring(0, path.Length - ".groups.txt".Length) + ".guilds.txt" : path + ".guilds";
        }

        private static List<long> Ids(string text)
        {
            List<long> ids = new List<long>();
            foreach (string raw in (text ?? "").Split(','))
                if (long.TryParse(raw, out long id) && id != 0 && !ids.Contains(id)) ids.Add(id);
            return ids;
        }

        private static void EnsureGuilds()
        {
            if (_guildsLoaded) return;
            _guildsLoaded = true;

            string path = GuildPath();
            try
            {
                if (!File.Exists(path)) return;

                foreach (string line in ReadLines(path))
                {
                    string[] parts = line.Split('|');
                    // The "I" line holds the next guild id itself, so reading it back makes the
                    // next guild take exactly that id.
                    if (parts.Length == 2 && parts[0] == "I" && int.TryParse(parts[1], out int nextId))
                    {
                        _nextGuildId = Math.Max(_nextGuildId, nextId);
                        continue;
                    }
                    if (parts.Length < 3) continue;

                    // A name is taken only where the groups file has not already given one.
                    if (parts[0] == "N" && long.TryParse(parts[1], out long playerId))
                    { if (!Names.ContainsKey(playerId)) Names[playerId] = Clean(string.Join("|", parts.Skip(2)), 64); continue; }

                    // A guild: id, leader, colour, tag, name.
                    if (parts[0] == "U" && parts.Length >= 6 && int.TryParse(parts[1], out int guildId)
                        && long.TryParse(parts[2], out long leaderId))
                    {
                        // A colour that fails to parse is read as 0.
                        int.TryParse(parts[3], out int colour);
                        if (guildId <= 0 || Guilds.ContainsKey(guildId)) continue;
                        Guilds[guildId] = new Guild { Id = guildId, Leader = leaderId, Color = Mathf.Clamp(colour, 0, 7),
                                                      Tag = Clean(parts[4], 8), Name = Clean(string.Join("|", parts.Skip(5)), 24) };
                        _nextGuildId = Math.Max(_nextGuildId, guildId + 1);
                        continue;
                    }
                    {
                        if (parts[0] == "M" && int.TryParse(parts[1], out int gid) && Guilds.TryGetValue(gid, out Guild guild))
                        {
                            foreach (long member in Ids(parts[2]))
                                if (!GuildOf.ContainsKey(member) && guild.Members.Count < 200) { guild.Members.Add(member); GuildOf[member] = gid; }
                            continue;
                        }
                        {
                            if (parts[0] == "O" && int.TryParse(parts[1], out int officersGuildId) && Guilds.TryGetValue(officersGuildId, out Guild officersGuild))
                            { foreach (long o in Ids(parts[2])) officersGuild.Officers.Add(o); continue; }
                            {
                                if (parts[0] == "K" && int.TryParse(parts[1], out int bossesGuildId) && Guilds.TryGetValue(bossesGuildId, out Guild bossesGuild))
                                {
                                    foreach (string boss in parts[2].Split(',')) if (boss.Length > 0 && !bossesGuild.Bosses.Contains(boss)) bossesGuild.Bosses.Add(boss);
                                }
                                else if (parts[0] == "A" && parts.Length >= 5
                                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
                                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float ay)
                                    && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float az)
                                    && float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float ar) && ar > 0f)
                                { _arena = true; _arenaCentre = new Vector3(ax, ay, az); _arenaRadius = ar; }
                            }
                        }
                    }
                }

                // Guilds left without members are dropped. A missing leader is replaced by the
                // first member, and officers who are the leader or not members are removed.
                foreach (Guild g in Guilds.Values.ToList())
                {
                    if (g.Members.Count == 0) Guilds.Remove(g.Id);
                    else
                    {
                        if (!g.Members.Contains(g.Leader)) g.Leader = g.Members[0];
                        g.Officers.RemoveWhere(o => o == g.Leader || !g.Members.Contains(o));
                    }
                }

                Plugin.Log.LogInfo($"Loaded {Guilds.Count} guild(s) from {path}.");
            }
            catch (Exception problem)
            {
                // _guildsLoaded is already set, so after a failure the guilds start empty and the
                // file is not read again.
                Guilds.Clear(); GuildOf.Clear(); _arena = false;
                SetAside(path, problem);
            }
        }

        private static void SaveGuilds() => _guildsDirty = true;

        private static void FlushGuilds()
        {
            // Guilds are never written before they are read, for the same reason as the groups.
            if (!_guildsDirty || !_guildsLoaded) return;
            _guildsDirty = false;
            WriteGuilds();
        }

        private static void WriteGuilds()
        {
            try
            {
                string path = GuildPath();
                var text = new System.Text.StringBuilder();
                text.Append("I|").Append(_nextGuildId).Append('\n');
                foreach (Guild g in Guilds.Values)
                {
                    // "U|id|leader|colour|tag|name": the name last, as it is free text.
                    text.Append("U|").Append(g.Id).Append('|').Append(g.Leader).Append('|').Append(g.Color)
                        .Append('|').Append(g.Tag).Append('|').Append(g.Name).Append('\n');
                    text.Append("M|").Append(g.Id).Append('|').Append(string.Join(",", g.Members)).Append('\n');
                    if (g.Officers.Count > 0) text.Append("O|").Append(g.Id).Append('|').Append(string.Join(",", g.Officers)).Append('\n');
                    if (g.Bosses.Count > 0) text.Append("K|").Append(g.Id).Append('|').Append(string.Join(",", g.Bosses)).Append('\n');
                    foreach (long m in g.Members)
                        text.Append("N|").Append(m).Append('|').Append(Clean(NameOf(m), 64)).Append('\n');
                }
                // "R" with the invariant culture writes each number so that it reads back exactly,
                // with a point and never a comma, whatever the machine's culture.
                if (_arena)
                    text.Append("A|").Append(_arenaCentre.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                        .Append(_arenaCentre.y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                        .Append(_arenaCentre.z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                        .Append(_arenaRadius.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                WriteSafely(path, text.ToString());
            }
            catch (Exception problem) { Plugin.Log.LogWarning($"Could not save the guilds: {problem.Message}"); }
        }
    }
}
