using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GardeRio;

/// <summary>
/// One-off pings ("come here", "attacking this"). A shared pin would be the wrong shape for this:
/// it would sit on the map all session.
///
/// Shown by the floating in-world text, so it needs nothing unbound and clears itself.
/// </summary>
static class GroupPing
{
    /// <summary>Text of the last ping shown.</summary>
    internal static string LastText = "";

    /// <summary>Where the last ping was shown.</summary>
    internal static Vector3 LastAt;

    /// <summary>
    /// Found by reflection. If it is null, Show does nothing.
    /// </summary>
    static readonly MethodInfo AddInworldText = AccessTools.Method(typeof(Chat), "AddInworldText");
    static float _nextLook;
    static int _lookMask;

    /// <summary>
    /// Pings what the crosshair is on right now: terrain, pieces, a container, a creature or
    /// another player, with its name where it has one.
    /// </summary>
    internal static void AtCrosshair(Player me)
    {
        var now = Time.realtimeSinceStartup;
        // At most one look ping every 0.75 s.
        if (now < _nextLook || GameCamera.instance == null) return;

        // Built once, on first use. A zero mask means it has not been built yet.
        if (_lookMask == 0)
            _lookMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
                "hitbox", "character_noenv", "vehicle", "item");

        var cam = GameCamera.instance.transform;
        // RaycastAll gives hits in no set order, hence the sort by distance. Range is 300 m, and
        // triggers are ignored.
        var hits = Physics.RaycastAll(cam.position, cam.forward, 300f, _lookMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (var hit in hits)
        {
            var collider = hit.collider;
            if (collider == null) continue;
            var character = collider.GetComponentInParent<Character>();
            // Our own body is skipped so the ping goes past our own character.
            if (character == me) continue;

            var point = hit.point;
            string name = "";
            if (character != null)
            {
                // Characters are pinged at their centre rather than at the hit point.
                point = character.GetCenterPoint();
                name = character is Player p ? p.GetPlayerName() : character.m_name;
            }
            else
            {
                var container = collider.GetComponentInParent<Container>();
                if (container != null) name = container.m_name;
                else
                {
                    var hover = collider.GetComponentInParent<Hoverable>();
                    if (hover != null) name = hover.GetHoverName() ?? "";
                }
            }

            // The nearest usable hit wins. If nothing is hit, there is no ping and no cooldown.
            _nextLook = now + 0.75f;
            Client.SendPing(point, name);
            return;
        }
    }

    // One floater per sender: the key is derived from the sender's id, so a new ping from the
    // same player takes the place of the last one.
    internal static void Show(long fromUid, string fromName, Vector3 position, string label = "")
    {
        var chat = Chat.instance;
        if (chat == null || AddInworldText == null) return;
        try
        {
            label = (label ?? "").Replace("<", "").Replace(">", "").Trim();
            // Localised on this end.
            if (label.Length > 0 && Localization.instance != null)
                label = Localization.instance.Localize(label).Trim();
            // Cut to 48 characters after localising, since localising can make the text longer.
            if (label.Length > 48) label = label.Substring(0, 48);
            LastText = label;
            LastAt = position;
            var userInfo = UserInfo.GetLocalUser();
            userInfo.Name = fromName + (label.Length > 0 ? " · " + label : "");
            // unchecked means no overflow check is applied. The same sender always gives the same
            // key, so a new floater replaces the old one.
            var anchor = unchecked(fromUid ^ 1212958544L);
            AddInworldText.Invoke(chat, new object[] { null, anchor, position, Talker.Type.Ping, userInfo, "" });
        }
        catch (Exception e) { Throttle.Warn("group ping", e); }
    }
}
