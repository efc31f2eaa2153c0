using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GardeRio;

/// <summary>
/// The client's view of the group it is in: the latest snapshot plus hover/input state.
///
/// The server keeps sending snapshots while it is there. After 15 s of silence there is no
/// live session to talk to, and the mod switches itself off.
/// </summary>
static class Client
{
    /// <summary>
    /// One row of the group as the server sends it. Everything after Uid comes from optional
    /// snapshot tails, so with an older server those fields keep their defaults: zero, no effects,
    /// Ready 0.
    /// </summary>
    internal sealed class Member
    {
        public long Id;
        public string Name = "";
        public bool Online;
        public float Hp, MaxHp;
        public Vector3 Pos;
        /// <summary>Peer id, 0 = unknown.</summary>
        public long Uid;
        public float Stamina, MaxStamina;
        public int[] Effects = new int[0];
        /// <summary>0 unset / 1 ready / 2 not yet.</summary>
        public byte Ready;
        public bool HasDeath;
        public Vector3 DeathPos;
        public float Dealt;
        public float Eitr, MaxEitr;
    }

    /// <summary>The answers to a ready check, as Member.Ready holds them.</summary>
    internal enum Answer : byte { Ready = 1, Declined = 2 }

    internal static string GroupName = "";
    internal static int GroupColor;     // 24 bit RGB, 0 none
    internal static int SkillBonus;     // percent
    internal static float BonusRange = 30f;
    internal static bool ShareExploration;
    internal static float ShareRadius = 100f;
    internal static bool ReadyActive;
    internal static float ReadySecondsLeft;
    internal static string ReadyBy = "";
    internal static bool BonusActive;

    internal static readonly List<Member> Members = new List<Member>();
    internal static int GroupId;
    internal static long Leader;
    internal static int MaxSize = 6;
    internal static bool AnyMemberCanInvite = true;
    internal static bool FriendlyFire;
    internal static string InviteFrom;
    /// <summary>Player under the crosshair, for the hover invite hint. Null when none.</summary>
    internal static Player HoverTarget;
    /// <summary>False when the hovered player is not running the mod: no invite hint for them.</summary>
    internal static bool HoverHasMod = true;

    /// <summary>Players running the mod, as sent with the snapshot.</summary>
    internal static readonly HashSet<long> ModUids = new HashSet<long>();
    /// <summary>The server sent a mod list. False on an old server, where everyone counts as modded.</summary>
    internal static bool ModListKnown;
    /// <summary>Our own player id.</summary>
    internal static long MyId;

    static float _nextStatus;
    /// <summary>
    /// Starting at -100 keeps ServerPresent false until the first snapshot, because now + 100 is
    /// always above the 15 s limit.
    /// </summary>
    static float _lastSnapshot = -100f;
    static bool _present;
    /// <summary>
    /// Name and position from the last full status. They are sent again in the short status while
    /// there is no local character.
    /// </summary>
    static string _lastName = "";
    static Vector3 _lastPos;

    const float SilenceLimit = 15f;

    /// <summary>Effects left out of the strip.</summary>
    static readonly HashSet<int> QuietEffects = new HashSet<int> {
        SEMan.s_statusEffectShelter, SEMan.s_statusEffectCampFire, SEMan.s_statusEffectResting,
    };

    /// <summary>A ready check is waiting on our answer.</summary>
    internal static bool ReadyPending =>
        InGroup && ReadyActive && ReadySecondsLeft > 0f &&
        Members.FirstOrDefault(m => m.Id == MyId)?.Ready == 0;

    internal static bool ServerPresent => _present;
    internal static bool InGroup => ServerPresent && GroupId != 0;
    internal static bool IsLeader => InGroup && Leader == MyId;

    internal static bool IsMember(long playerId)
    {
        if (!InGroup || playerId == 0) return false;
        for (var i = 0; i < Members.Count; i++)
            if (Members[i].Id == playerId) return true;
        return false;
    }

    /// <summary>
    /// A full wipe, including MyId and every side table. Suspend is the lighter version and keeps
    /// those.
    /// </summary>
    internal static void Reset()
    {
        Members.Clear();
        GroupId = 0;
        Leader = 0;
        InviteFrom = null;
        HoverTarget = null;
        HoverHasMod = true;
        ModUids.Clear();
        ModListKnown = false;
        ResetServerRules();
		BonusActive = false;
        DeathPins.Forget();
        SharedMap.Forget();
		Marks.Forget();
		Finder.Reset();
		Roster.Reset();
        Meter.Reset();
        Guilds.Reset();
        Duels.Reset();
        Admin.Reset();
        MyId = 0;
        _lastSnapshot = -100f;
        _present = false;
        _nextStatus = 0f;
        // Cleared so that a hold left over from the last session cannot blank the first invite of
        // the next one.
        _inviteHiddenUntil = 0f;
        Extra.AnsweredId = 0;
        Ui.MenuOpen = false;
        Pins.Forget();
    }

    /// <summary>
    /// Stop talking to whatever server was there. Deliberately quieter than Reset: it leaves
    /// the side tables alone and only clears what the server sent.
    /// </summary>
    internal static void Suspend()
    {
        Ui.MenuOpen = false;
        HoverTarget = null;
        // Without this, Tick would count the server as present again for up to 15 s after the last
        // snapshot.
        _lastSnapshot = -100f;
        _present = false;
        Members.Clear();
        GroupId = 0;
        InviteFrom = null;
        ResetServerRules();
        // These run with the member list already empty, so they take down the group's markers. A
        // failure is only logged, because the state above is already cleared.
        try
        {
            Pins.Sync();
            DeathPins.Sync();
            Marks.Sync();
            if (Player.m_localPlayer != null) Duels.Tick(Player.m_localPlayer);
        }
        catch (Exception e)
        {
            Throttle.Warn("switching off", e);
        }
    }

    /// <summary>
    /// Everything here is refilled only from the rules tail of a snapshot, so a snapshot without
    /// that tail leaves the rules off rather than stale. BonusRange and ShareRadius are left as
    /// they were.
    /// </summary>
    static void ResetServerRules()
    {
        GroupName = "";
        GroupColor = 0;
        SkillBonus = 0;
        ShareExploration = false;
        ReadyActive = false;
        ReadySecondsLeft = 0f;
        ReadyBy = "";
        Extra.Reset();
        GuildsAndDuels.Reset();
    }

    internal static void Tick()
    {
        var now = Time.realtimeSinceStartup;
        // Worked out before any early return, so presence still lapses while there is no network
        // or no character.
        _present = now - _lastSnapshot < SilenceLimit;

        var me = Player.m_localPlayer;
        if (ZNet.instance == null || !Net.Ready) { HoverTarget = null; Ui.MenuOpen = false; return; }
        if (me == null)
        {
            // Still connected (the character menu is up, a menu panel closed). Say we are
            // here without a position or a name, so this is not mistaken for a player who has
            // gone: every other member keeps the last seen place until this player is ready.
            HoverTarget = null;
            Ui.MenuOpen = false;
            // The short status needs an id seen earlier from a character. It carries health 0 of 0
            // and the last position, and ends there, with no stamina, eitr or effects.
            if (MyId != 0 && now >= _nextStatus)
            {
                // Shares the one-second clock with the full status, so switching between the two
                // never sends twice in a second.
                _nextStatus = now + 1f;
                var pkg = new ZPackage();
                pkg.Write((byte)Net.C.Status); pkg.Write(MyId); pkg.Write(_lastName);
                pkg.Write(0f); pkg.Write(0f); pkg.Write(_lastPos);
                Net.ToServer(pkg);
            }
            return;
        }
        MyId = me.GetPlayerID();

        if (now >= _nextStatus)
        {
            _nextStatus = now + 1f;
            SendStatus(me);
        }

        // After 15 s of silence the group view is dropped, but the side tables are kept.
        if (!ServerPresent) { Members.Clear(); GroupId = 0; InviteFrom = null; }

        // Skill bonus depends on where the members are, so it is worked out here each second
        // rather than waiting on another packet.
        BonusActive = false;
        // Needs one other online member within BonusRange. Our own row is skipped, so a member
        // alone never gets the bonus. With a range of 30 and a member 25 m away, it is active.
        if (InGroup && SkillBonus > 0)
        {
            var mine = me.transform.position;
            foreach (var m in Members)
                if (m.Id != MyId && m.Online && Vector3.Distance(mine, m.Pos) <= BonusRange)
                { BonusActive = true; break; }
        }

        // Each step has its own try, so an error in one, such as keys, still lets markers, shared
        // map and duels run.
        try { UpdateHoverTarget(me); HandleKeys(); }
        catch (Exception e) { Throttle.Warn("keys", e); }
        try { Pins.Sync(); DeathPins.Sync(); Marks.Sync(); }
        catch (Exception e) { Throttle.Warn("map markers", e); }
        try { SharedMap.Tick(); }
        catch (Exception e) { Throttle.Warn("shared map", e); }
        try { Duels.Tick(me); }
        catch (Exception e) { Throttle.Warn("duel", e); }
    }

    static void SendStatus(Player me)
    {
        // Nothing is sent until our own id is known.
        if (MyId == 0) return;
        _lastName = me.GetPlayerName() ?? "";
        _lastPos = me.transform.position;
        var pkg = new ZPackage();
        pkg.Write((byte)Net.C.Status);
        pkg.Write(MyId);
        pkg.Write(_lastName);
        pkg.Write(me.GetHealth());
        pkg.Write(me.GetMaxHealth());
        pkg.Write(me.transform.position);
        pkg.Write(me.GetStamina());
        pkg.Write(me.GetMaxStamina());
        pkg.Write(me.GetEitr());
        pkg.Write(me.GetMaxEitr());
        // The effects strip.
        var fx = ActiveEffects(me);
        // The count goes first so the reader knows how many ints follow. It is at most 8.
        pkg.Write(fx.Count);
        foreach (var h in fx) pkg.Write(h);
        Net.ToServer(pkg);
    }

    /// <summary>
    /// Up to eight name hashes of the effects that have an icon.
    /// </summary>
    static List<int> ActiveEffects(Player me)
    {
        var outp = new List<int>();
        var seman = me.GetSEMan();
        if (seman == null) return outp;
        foreach (var se in seman.GetStatusEffects())
        {
            if (se == null || se.m_icon == null) continue;
            var h = se.NameHash();
            // Duplicates and quiet effects are skipped before Add, so they never use up one of the
            // 8 places.
            if (QuietEffects.Contains(h) || outp.Contains(h)) continue;
            outp.Add(h);
            if (outp.Count >= 8) break;
        }
        return outp;
    }

    static void UpdateHoverTarget(Player me)
    {
        HoverTarget = null;
        if (!ServerPresent || Ui.MenuOpen || Ui.Typing() || GameCamera.instance == null) return;
        if (InventoryGui.IsVisible() || Minimap.IsOpen()) return;
        // Inviting is open to the leader, or to every member when the server allows it.
        if (InGroup && !IsLeader && !AnyMemberCanInvite) return;
        // A full group has no room, so no hint shows.
        if (InGroup && Members.Count >= MaxSize) return;

        var cam = GameCamera.instance.transform;
        var maxDist = Plugin.CfgInviteRange.Value;
        // The target must be within 7 degrees of the camera's aim. The one closest to the centre
        // of view wins, not the nearest in distance.
        const float maxAngle = 7f;
        Player best = null;
        var bestAngle = maxAngle;

        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player == me || player.IsDead()) continue;
            // Ray from the camera to the body, so only someone on screen is picked.
            var to = player.GetCenterPoint() - cam.position;
            // Range is measured from our body, not the camera, so zooming the camera does not
            // change it.
            if (Vector3.Distance(player.transform.position, me.transform.position) > maxDist)
                continue;
            var angle = Vector3.Angle(cam.forward, to);
            if (angle >= bestAngle) continue;
            bestAngle = angle;
            best = player;
        }

        // The member check comes after the pick, so if the best-aimed player is already a member,
        // no hint shows.
        if (best == null || IsMember(best.GetPlayerID())) return;
        HoverTarget = best;
        // Checked by owner id, the same id Invite sends.
        HoverHasMod = HasMod(best.GetOwner());
    }

    static void HandleKeys()
    {
        var gameUi = InventoryGui.IsVisible() || Minimap.IsOpen();

        if (Ui.MenuOpen)
        {
            // The menu closes when an inventory or map panel opens, or on Escape.
            if (gameUi || Input.GetKeyDown(KeyCode.Escape)) Ui.MenuOpen = false;
        }

        // While typing in chat no key below reacts, the menu key included.
        if (Ui.Typing()) return;

        if (Input.GetKeyDown(Plugin.CfgMenuKey.Value))
            Ui.MenuOpen = !Ui.MenuOpen && !gameUi;

        // Point out whatever is looked at. No group, no ping: there is nobody to show it to.
        var lookKey = Plugin.CfgLookPingKey.Value;
        // A modifier of None means the ping key works alone.
        if (lookKey != KeyCode.None
            && InGroup && !Ui.MenuOpen && !gameUi
            && Input.GetKeyDown(lookKey)
            && (Plugin.CfgLookPingWith.Value == KeyCode.None || Input.GetKey(Plugin.CfgLookPingWith.Value))
            && Player.m_localPlayer is var me && me != null && !me.IsDead() && !me.InPlaceMode()
            && !Menu.IsVisible() && !StoreGui.IsVisible())
        {
            GroupPing.AtCrosshair(me);
        }

        // Accepting or declining invites is ours to own only when the group HUD is showing:
        // when the user hides it, the key goes back to whatever it does in the base game.
        if (!Hud.IsUserHidden())
        {
            // One prompt answers per press, in this order: invite, then ask, then ready check. All
            // three share the accept and decline keys.
            if (InviteFrom != null)
            {
                if (Input.GetKeyDown(Plugin.CfgAcceptKey.Value)) Respond(true);
                else if (Input.GetKeyDown(Plugin.CfgDeclineKey.Value)) Respond(false);
            }
            else if (Asks.Pending)
            {
                if (Input.GetKeyDown(Plugin.CfgAcceptKey.Value)) Asks.Answer(true, Extra.AskId);
                else if (Input.GetKeyDown(Plugin.CfgDeclineKey.Value)) Asks.Answer(false, Extra.AskId);
            }
            else if (ReadyPending)
            {
                if (Input.GetKeyDown(Plugin.CfgAcceptKey.Value)) AnswerReady(true);
                else if (Input.GetKeyDown(Plugin.CfgDeclineKey.Value)) AnswerReady(false);
            }
        }

        // A hovered player without the mod gets neither the hint nor the key invite.
        if (!Ui.MenuOpen && HoverTarget != null && HoverHasMod && Input.GetKeyDown(Plugin.CfgInviteKey.Value))
            Invite(HoverTarget.GetOwner());

        if (!Ui.MenuOpen && !InventoryGui.IsVisible() && !Minimap.IsOpen()
            && Input.GetKeyDown(Plugin.CfgMarkKey.Value))
            Marks.Toggle(Player.m_localPlayer);
    }

    // Actions
    internal static void Invite(long targetUid)
    {
        if (targetUid == 0) return;           // unknown target -- stay silent
        var pkg = new ZPackage();
        pkg.Write((byte)Net.C.Invite); pkg.Write(targetUid);
        Net.ToServer(pkg);
    }

    internal static void Respond(bool accept)
    {
        var pkg = new ZPackage();
        pkg.Write((byte)Net.C.Respond); pkg.Write(accept);
        Net.ToServer(pkg);
        InviteFrom = null;          // hidden at once rather than on the next snapshot
        // Snapshots in the next 1.5 s may still carry the old invite, and ReadSnapshot blanks it
        // until then.
        _inviteHiddenUntil = Time.realtimeSinceStartup + 1.5f;
    }

    internal static void Leave() { var p = new ZPackage(); p.Write((byte)Net.C.Leave); Net.ToServer(p); }
    internal static void Kick(long playerId) { var p = new ZPackage(); p.Write((byte)Net.C.Kick); p.Write(playerId); Net.ToServer(p); }
    internal static void Promote(long playerId) { var p = new ZPackage(); p.Write((byte)Net.C.Promote); p.Write(playerId); Net.ToServer(p); }

    internal static void SendChat(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var p = new ZPackage();
        p.Write((byte)Net.C.Chat); p.Write(text);
        Net.ToServer(p);
    }

    internal static void SendPing(Vector3 position, string label = "")
    {
        var p = new ZPackage();
        p.Write((byte)Net.C.Ping); p.Write(position); p.Write(label ?? "");
        Net.ToServer(p);
    }

    internal static void SendDied(Vector3 position)
    {
        if (!InGroup) return;
        var p = new ZPackage();
        p.Write((byte)Net.C.Died); p.Write(position);
        Net.ToServer(p);
    }

    internal static void SendDeathCleared(long ownerId)
    {
        if (!InGroup || ownerId == 0) return;
        var p = new ZPackage();
        p.Write((byte)Net.C.DeathCleared); p.Write(ownerId);
        Net.ToServer(p);
    }

    internal static void StartReadyCheck()
    {
        var p = new ZPackage();
        p.Write((byte)Net.C.ReadyStart);
        Net.ToServer(p);
    }

    internal static void AnswerReady(bool ready)
    {
        var p = new ZPackage();
        p.Write((byte)Net.C.ReadyAnswer); p.Write(ready);
        Net.ToServer(p);
        // Shown at once rather than on the next snapshot.
        var me = Members.FirstOrDefault(m => m.Id == MyId);
        // Same codes as Member.Ready. The next snapshot replaces this with the server's value.
        if (me != null) me.Ready = ready ? (byte)Answer.Ready : (byte)Answer.Declined;
    }

    internal static void SetGroupName(string name)
    {
        var p = new ZPackage();
        p.Write((byte)Net.C.SetName); p.Write(name ?? "");
        Net.ToServer(p);
    }

    internal static void SetGroupColor(int color)
    {
        var p = new ZPackage();
        p.Write((byte)Net.C.SetColor); p.Write(color);
        Net.ToServer(p);
    }

    // Networking
    internal static void Handle(ZPackage pkg)
    {
        // An unknown code matches no case, and the rest of the package is left unread.
        switch ((Net.S)pkg.ReadByte())
        {
            case Net.S.Snapshot: ReadSnapshot(pkg); break;
            case Net.S.Message:
            {
                var key = pkg.ReadString();
                var arg = pkg.ReadString();
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(
                        CentreMessages.Contains(key) ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                        Strings.T(key, Words.Args(arg)), 0, null, false, true);
                break;
            }
            case Net.S.Chat:
            {
                // The sender id is read only to get past it to the name and text.
                pkg.ReadLong();
                GroupChat.Show(pkg.ReadString(), pkg.ReadString());
                break;
            }
            case Net.S.Ping:
            {
                var from = pkg.ReadLong();
                var name = pkg.ReadString();
                var at = pkg.ReadVector3();
                // Optional tail, so an old server simply shows no label.
                var label = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
                GroupPing.Show(from, name, at, label);
                break;
            }
            case Net.S.Teleport:
            {
                Teleports.Go(pkg.ReadVector3(), pkg.ReadString());
                break;
            }
            case Net.S.Finder: Finder.Read(pkg); break;
            case Net.S.Roster: Roster.Read(pkg); break;
            case Net.S.GuildInfo: Guilds.Read(pkg); break;
            case Net.S.GuildChat: Guilds.ShowChat(pkg.ReadString(), pkg.ReadString()); break;
            case Net.S.DuelList: Duels.Read(pkg); break;
            case Net.S.AdminList: Admin.Read(pkg); break;
        }
    }

    static float _inviteHiddenUntil;

    static void ReadSnapshot(ZPackage pkg)
    {
        // Stamped before parsing, so a snapshot that fails further down still counts as a sign of
        // life.
        _lastSnapshot = Time.realtimeSinceStartup;
        MaxSize = pkg.ReadInt();
        FriendlyFire = pkg.ReadBool();
        AnyMemberCanInvite = pkg.ReadBool();
        // A prompt just answered stays hidden for a moment.
        InviteFrom = pkg.ReadBool() ? pkg.ReadString() : null;
        if (Time.realtimeSinceStartup < _inviteHiddenUntil) InviteFrom = null;
        // Rules are cleared on every snapshot and come back only if the rules tail is there.
        ResetServerRules();

        Members.Clear();
        GroupId = pkg.ReadInt();
        if (GroupId != 0)
        {
            Leader = pkg.ReadLong();
            var count = pkg.ReadInt();
            // Rows keep the server's order. Every tail below is matched to them by position, not
            // by id.
            for (var i = 0; i < count && i < 32; i++)
                Members.Add(new Member
                {
                    Id = pkg.ReadLong(), Name = pkg.ReadString(), Online = pkg.ReadBool(),
                    Hp = pkg.ReadSingle(), MaxHp = pkg.ReadSingle(), Pos = pkg.ReadVector3(),
                    Uid = pkg.ReadLong(),
                });
        }
        else Leader = 0;

        // An old server sends no mod list; then everyone counts as modded.
        ModUids.Clear();
        // ModListKnown is true exactly when bytes remain after the member rows.
        if (!(ModListKnown = pkg.GetPos() < pkg.Size())) { Alerts.Check(); return; }
        var modded = pkg.ReadInt();
        for (var i = 0; i < modded && i < 256; i++) ModUids.Add(pkg.ReadLong());

        // The tail grows, and a snapshot from an older build simply stops where it knows.
        if (pkg.GetPos() >= pkg.Size()) { Alerts.Check(); return; }
        var staminaRows = pkg.ReadInt();
        for (var i = 0; i < staminaRows && i < 32; i++)
        {
            var stamina = pkg.ReadSingle();
            var maxStamina = pkg.ReadSingle();
            // Entries past the member list are still read, to stay in step with the stream, and
            // then dropped.
            if (i < Members.Count) { Members[i].Stamina = stamina; Members[i].MaxStamina = maxStamina; }
        }

        if (pkg.GetPos() >= pkg.Size()) { Alerts.Check(); return; }
        var eitrRows = pkg.ReadInt();
        for (var i = 0; i < eitrRows && i < 32; i++)
        {
            var eitr = pkg.ReadSingle();
            var maxEitr = pkg.ReadSingle();
            // The effect count is held to 0..16. A negative count reads no effects.
            var n = Mathf.Clamp(pkg.ReadInt(), 0, 16);
            var fx = new int[n];
            for (var j = 0; j < n; j++) fx[j] = pkg.ReadInt();
            if (i < Members.Count) { Members[i].Eitr = eitr; Members[i].MaxEitr = maxEitr; Members[i].Effects = fx; }
        }

        // Server rules, tailed separately so an old server still works.
        if (pkg.GetPos() < pkg.Size())
        {
            SkillBonus = pkg.ReadInt();
            BonusRange = pkg.ReadSingle();
            ShareExploration = pkg.ReadBool();
            ShareRadius = pkg.ReadSingle();
            GroupName = pkg.ReadString() ?? "";
            GroupColor = pkg.ReadInt();
            ReadyActive = pkg.ReadBool();
            ReadySecondsLeft = pkg.ReadSingle();
            ReadyBy = pkg.ReadString() ?? "";
            var r = pkg.ReadInt();
            for (var i = 0; i < r && i < 32; i++)
            {
                var ready = pkg.ReadByte();
                var hasDeath = pkg.ReadBool();
                // A death position is present only when hasDeath is set, so it must be read
                // conditionally to keep the stream aligned.
                var deathAt = hasDeath ? pkg.ReadVector3() : Vector3.zero;
                if (i < Members.Count)
                {
                    Members[i].Ready = ready;
                    Members[i].HasDeath = hasDeath;
                    Members[i].DeathPos = deathAt;
                }
            }
            // Each is read only if bytes remain, and always in this order.
            if (pkg.GetPos() < pkg.Size()) Extra.Read(pkg);
            if (pkg.GetPos() < pkg.Size()) GuildsAndDuels.Read(pkg);
        }

        // Runs after every tail, so alerts see this snapshot's health.
        Alerts.Check();
    }

    static readonly HashSet<string> CentreMessages = new HashSet<string> {
        "died", "countdown", "countdown_go", "duel_started", "duel_won", "duel_lost", "duel_draw", "boss_first",
    };

    /// <summary>
    /// With no list from the server, everyone counts as modded.
    /// </summary>
    internal static bool HasMod(long uid) => !ModListKnown || ModUids.Contains(uid);
}
