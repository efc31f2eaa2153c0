// Stand-in for playing the game: starts a machine of the world and carries out what the player types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds one "_GameMain" object holding the network, scene and object-database components. Unless
/// the mode is "server", that object also gets the HUD, chat, map and input components and a
/// separate camera object, and Game is added last. Run splits a line on spaces and matches the
/// first word case-insensitively, first against words that need no local player, such as input,
/// clicks, the clock, quit, spawn and admin. Other words act only once SpawnLocalPlayer has set
/// Player.m_localPlayer; before that, and for unknown words, Run returns false. Find picks the
/// matching scene instance nearest the local player. Screen, Status and Map print what the last GUI
/// pass and the game objects hold.
/// </summary>
public static class Play
{
    internal const float EyeHeight = 1.6f;
    public static bool Quit { get; private set; }

    internal static string Where(Vector3 p) =>
        "(" + p.x.ToString("0.#", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.#", CultureInfo.InvariantCulture) + ")";

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>A player's id is stable for his name, so a restarted server knows him again.</summary>
    public static long PlayerIdOf(string name) => Math.Abs((long)name.ToLowerInvariant().GetStableHashCode()) + 1000L;

    /// <summary>
    /// Starts this machine: mode is server, host or join; port is the one to listen on or connect to.
    /// </summary>
    public static void Start(string mode, string name, string address, int port, string world, string language)
    {
        Game.PlayerName = name;
        new Localization(language);
        bool server = mode != "join";
        bool dedicated = mode == "server";
        var root = new GameObject("_GameMain");
        root.AddComponent<ZNet>().StartMachine(server, dedicated, world, address, port);
        root.AddComponent<ZNetScene>();
        root.AddComponent<ObjectDB>();
        if (!dedicated)
        {
            root.AddComponent<Hud>();
            root.AddComponent<EnemyHud>();
            root.AddComponent<MessageHud>();
            root.AddComponent<InventoryGui>();
            root.AddComponent<Minimap>();
            root.AddComponent<Chat>();
            root.AddComponent<TextInput>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
        }
        root.AddComponent<Game>();
    }

    internal static void SpawnLocalPlayer()
    {
        string name = Game.PlayerName;
        GameObject go = ZNetScene.instance.Spawn("Player", Vector3.zero, zdo =>
        {
            zdo.Set(ZDOVars.s_playerID, PlayerIdOf(name));
            zdo.Set(ZDOVars.s_playerName, name);
        });
        Player.m_localPlayer = go.GetComponent<Player>();
        go.AddComponent<PlayerController>();
        ZNet.instance.SetCharacterID(Player.m_localPlayer.GetZDOID());
    }

    internal static GuiBar Bar(string name, Transform parent, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var bar = go.AddComponent<GuiBar>();
        var fill = new GameObject("bar", typeof(RectTransform));
        fill.transform.SetParent(go.transform, false);
        fill.AddComponent<Image>().color = color;
        bar.m_bar = (RectTransform)fill.transform;
        return bar;
    }

    /// <summary>The game's bar over a character: a Health part with its fast, friendly and slow bars, and the name.</summary>
    internal static GameObject HudTemplate(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(go.transform, false);
        ((RectTransform)health.transform).sizeDelta = new Vector2(100f, 10f);
        Bar("health_fast", health.transform, new Color(0.8f, 0.1f, 0.1f));
        Bar("health_fast_friendly", health.transform, new Color(0.2f, 0.8f, 0.2f));
        Bar("health_slow", health.transform, new Color(0.9f, 0.9f, 0.9f));
        var label = new GameObject("Name", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        label.AddComponent<TextMeshProUGUI>();
        go.SetActive(false);
        return go;
    }

    /// <summary>The player, creature, piece or tombstone of that name nearest to the local player (only a character when asked).</summary>
    static GameObject Find(string name, bool character = false)
    {
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        bool Named(GameObject go)
        {
            if (go.GetComponent<Player>() is Player p) return p != Player.m_localPlayer && Same(p.GetPlayerName(), name);
            if (go.GetComponent<TombStone>() is TombStone t) return Same(t.GetOwnerName(), name) || Same("tombstone", name);
            if (go.GetComponent<Character>() is Character c) return Same(go.name, name) || Same(c.GetHoverName(), name);
            return Same(go.name, name) || Same(PieceWord(go.name), name);
        }
        return ZNetScene.instance.Instances.Where(go => Named(go) && (!character || go.GetComponent<Character>() != null))
            .OrderBy(go => Vector3.Distance(go.transform.position, from)).FirstOrDefault();
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static string PieceWord(string prefab) =>
        prefab == "piece_chest_wood" ? "chest" : prefab == "piece_chest_private" ? "privatechest" : prefab == "guard_stone" ? "ward" : prefab;

    /// <summary>Carries out one line of the player's (or the server console's) input; false if it is no game command.</summary>
    public static bool Run(string line)
    {
        string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        string rest = line.Trim().Length > a[0].Length ? line.Trim().Substring(a[0].Length).Trim() : "";
        Player me = Player.m_localPlayer;
        switch (a[0].ToLowerInvariant())
        {
            case "press": Input.Press(Key(a[1])); return true;
            case "hold": Input.Hold(Key(a[1])); return true;
            case "release": Input.Release(Key(a[1])); return true;
            case "mouse": Input.mousePosition = new Vector3(F(a[1]), F(a[2]), 0f); return true;
            case "click":
                if (rest.StartsWith("#")) GuiRecord.QueueClickButton(int.Parse(rest.Substring(1)));
                else GuiRecord.QueueClick(rest);
                return true;
            case "type": GuiRecord.TypeInto(int.Parse(a[1]), rest.Length > a[1].Length ? rest.Substring(a[1].Length).Trim() : ""); return true;
            case "skip": Time.Advance(F(a[1])); System.Console.WriteLine("[game] the clock is at " + Time.realtimeSinceStartup.ToString("0", CultureInfo.InvariantCulture) + " s"); return true;
            case "quit":
                ZNet.instance?.Shutdown();
                Quit = true;
                return true;
            // The server console spawns too; the creature is then the server's.
            case "spawn":
            {
                int level = a.Length > 2 ? int.Parse(a[2]) : 1;
                Vector3 at = a.Length > 4 ? new Vector3(F(a[3]), 0f, F(a[4])) : (me != null ? me.transform.position : Vector3.zero) + new Vector3(0f, 0f, 5f);
                if (ZNetScene.instance.GetPrefab(a[1])?.GetComponent<Character>() == null) { System.Console.WriteLine("[game] no such creature: " + a[1]); return true; }
                GameObject go = ZNetScene.instance.Spawn(a[1], at, zdo => zdo.Set(ZDOVars.s_level, level));
                System.Console.WriteLine("[game] " + go.GetComponent<Character>().GetHoverText() + " at " + Where(at));
                return true;
            }
            case "admin":
                ZNet.instance.m_adminList.Add(rest);
                System.Console.WriteLine("[game] " + rest + " is on the admin list");
                return true;
        }
        if (me == null) return false;
        switch (a[0].ToLowerInvariant())
        {
            case "say": Chat.instance.SendInput(rest); return true;
            case "ping": Chat.instance.SendPing(new Vector3(F(a[1]), 0f, F(a[2]))); return true;
            case "move": me.transform.position = new Vector3(F(a[1]), 0f, F(a[2])); System.Console.WriteLine("[game] standing at " + Where(me.transform.position)); return true;
            case "look": Look(rest); return true;
            case "hit":
            {
                Character target = Find(a[1], true)?.GetComponent<Character>();
                if (target == null) { System.Console.WriteLine("[game] nothing called " + a[1]); return true; }
                var hit = new HitData { m_damage = F(a[2]), m_point = target.transform.position, m_hitType = HitData.HitType.PlayerHit };
                if (a.Length > 3) hit.m_hitType = a[3] == "burn" ? HitData.HitType.Burning : HitData.HitType.Poisoned;
                else hit.SetAttacker(me);
                target.Damage(hit);
                return true;
            }
            case "hurt":
            {
                var hit = new HitData { m_damage = F(a[1]), m_point = me.transform.position, m_hitType = HitData.HitType.EnemyHit };
                if (a.Length > 3) hit.SetAttacker(Find(a[3])?.GetComponent<Character>());
                me.Damage(hit);
                return true;
            }
            case "stamina": me.m_stamina = F(a[1]); me.m_maxStamina = F(a[2]); System.Console.WriteLine("[game] stamina " + a[1] + " / " + a[2]); return true;
            case "eitr": me.m_eitr = F(a[1]); me.m_maxEitr = F(a[2]); System.Console.WriteLine("[game] eitr " + a[1] + " / " + a[2]); return true;
            case "die": me.Damage(new HitData { m_damage = me.GetHealth() + 1f, m_hitType = HitData.HitType.Self }); return true;
            case "loot":
            {
                TombStone stone = ZNetScene.instance.Instances.Select(go => go.GetComponent<TombStone>())
                    .FirstOrDefault(t => t != null && Same(t.GetOwnerName(), rest));
                if (stone == null) System.Console.WriteLine("[game] no tombstone of " + rest);
                else { stone.Interact(me, false, false); System.Console.WriteLine("[game] emptied the tombstone of " + rest); }
                return true;
            }
            case "build":
            {
                string prefab = a[1] == "ward" ? "guard_stone" : a[1] == "privatechest" ? "piece_chest_private" : "piece_chest_wood";
                Vector3 at = a.Length > 3 ? new Vector3(F(a[2]), 0f, F(a[3])) : me.transform.position + new Vector3(0f, 0f, 2f);
                long creator = me.GetPlayerID();
                ZNetScene.instance.Spawn(prefab, at, zdo => zdo.Set(ZDOVars.s_creator, creator));
                System.Console.WriteLine("[game] built " + a[1] + " at " + Where(at));
                return true;
            }
            case "open":
            {
                Container chest = Find(rest)?.GetComponent<Container>();
                if (chest == null) System.Console.WriteLine("[game] no " + rest);
                else chest.Interact(me, false, false);
                return true;
            }
            case "remove":
            {
                Piece piece = Find(rest)?.GetComponent<Piece>();
                if (piece == null) System.Console.WriteLine("[game] no " + rest);
                else if (!me.RemovePiece(piece)) System.Console.WriteLine("[game] could not remove " + rest);
                return true;
            }
            case "pvp": InventoryGui.instance.m_pvp.isOn = a[1] == "on"; return true;
            case "skill": me.RaiseSkill((Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), a[1], true), F(a[2])); return true;
            case "give":
                System.Console.WriteLine(me.GetInventory().AddItem(a[1], int.Parse(a[2])) ? "[game] got " + a[2] + " x " + a[1] : "[game] no such item: " + a[1]);
                return true;
            case "effect":
                System.Console.WriteLine(me.GetSEMan().AddStatusEffect(rest.GetStableHashCode()) != null ? "[game] effect " + rest : "[game] no such effect: " + rest);
                return true;
            case "status": Status(me); return true;
            case "screen": Screen(); return true;
            case "map": Map(); return true;
        }
        return false;
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>Turns the camera onto a thing: it is then under the crosshair and hovered.</summary>
    static void Look(string name)
    {
        Player me = Player.m_localPlayer;
        GameObject target = Find(name);
        if (target == null)
        {
            me.m_hovering = null;
            me.m_hoveringCreature = null;
            me.LookAt(me.transform.position + Vector3.up * Play.EyeHeight + new Vector3(0f, 50f, 1f));
            System.Console.WriteLine("[game] looking at the sky");
            return;
        }
        Character c = target.GetComponent<Character>();
        me.LookAt(c != null ? c.GetCenterPoint() : target.transform.position + Vector3.up * 0.5f);
        GameCamera.instance.transform.position = me.transform.position + Vector3.up * EyeHeight;
        GameCamera.instance.transform.rotation = me.LookRotation();
        me.m_hovering = target;
        me.m_hoveringCreature = c;
        Hoverable hover = target.GetComponents<MonoBehaviour>().OfType<Hoverable>().FirstOrDefault();
        System.Console.WriteLine("[hover] " + (hover != null ? hover.GetHoverText().Replace("\n", "  ") : target.name)
            + "  " + Mathf.RoundToInt(Vector3.Distance(me.transform.position, target.transform.position)) + " m");
    }

    static void Status(Player me)
    {
        System.Console.WriteLine("[status] " + me.GetPlayerName() + " at " + Where(me.transform.position)
            + "  health " + Mathf.CeilToInt(me.GetHealth()) + " / " + Mathf.CeilToInt(me.GetMaxHealth())
            + "  pvp " + (me.IsPVPEnabled() ? "on" : "off")
            + "  cursor " + (Cursor.lockState == CursorLockMode.Locked ? "locked" : "free"));
        System.Console.WriteLine("[status] skills: " + string.Join(", ", me.m_skills.Levels.Select(s => s.Key + " " + s.Value.ToString("0.00", CultureInfo.InvariantCulture))));
        System.Console.WriteLine("[status] inventory: " + string.Join(", ", me.GetInventory().GetAllItems().Select(i => i.m_stack + " x " + Localization.instance.Localize(i.m_shared.m_name))));
        System.Console.WriteLine("[status] effects: " + string.Join(", ", me.GetSEMan().GetStatusEffects().Select(s => s.name)));
        System.Console.WriteLine("[status] others: " + string.Join(", ", Player.GetAllPlayers().Where(p => p != me).Select(p => p.GetPlayerName() + " " + Mathf.RoundToInt(Vector3.Distance(p.transform.position, me.transform.position)) + " m")));
    }

    /// <summary>What the last GUI pass drew (labels, buttons, fields, pictures, boxes), then the game's bars on the HUD and the names over others.</summary>
    static void Screen()
    {
        int button = 0, field = 0;
        var drawn = GuiRecord.Last;
        for (int i = 0; i < drawn.Count; i++)
        {
            var e = drawn[i];
            switch (e.Kind)
            {
                case "label":
                    // A shadowed text is drawn several times; its last pass holds its colour.
                    if (i + 1 < drawn.Count && drawn[i + 1].Kind == "label" && drawn[i + 1].Text == e.Text) continue;
                    System.Console.WriteLine("[screen] " + e.Text.Replace("\n", " / ") + "  " + ColorUtility.ToHtmlStringRGB(e.Color));
                    break;
                case "button":
                    System.Console.WriteLine("[screen] #" + ++button + " [" + (e.Text.Length > 0 ? e.Text : "swatch " + ColorUtility.ToHtmlStringRGB(Under(drawn, i))) + "]" + (e.Enabled ? "" : " (disabled)"));
                    break;
                case "texture":
                    // A plain 1x1 fill (panel, bar) is a box; a shadowed picture is printed once, by its last pass.
                    if (e.Text == "1x1")
                    {
                        System.Console.WriteLine("[screen] box " + Mathf.RoundToInt(e.Rect.width) + "x" + Mathf.RoundToInt(e.Rect.height) + " at (" + Mathf.RoundToInt(e.Rect.x) + ", " + Mathf.RoundToInt(e.Rect.y) + ")  " + ColorUtility.ToHtmlStringRGB(e.Color));
                        continue;
                    }
                    if (i + 1 < drawn.Count && drawn[i + 1].Kind == "texture" && drawn[i + 1].Text == e.Text) continue;
                    System.Console.WriteLine("[screen] picture " + e.Text + " at (" + Mathf.RoundToInt(e.Rect.center.x) + ", " + Mathf.RoundToInt(e.Rect.center.y) + ")  " + ColorUtility.ToHtmlStringRGB(e.Color));
                    break;
                case "field":
                    System.Console.WriteLine("[screen] field " + ++field + ": \"" + e.Text + "\"");
                    break;
            }
        }
        if (Hud.instance != null)
            foreach (GuiBar bar in Hud.instance.m_rootObject.GetComponentsInChildren<GuiBar>(false))
                System.Console.WriteLine("[screen] game bar " + bar.transform.parent.parent.name + "/" + bar.name + " " + bar.GetValue().ToString("0.00", CultureInfo.InvariantCulture));
        foreach (Character c in Character.GetAllCharacters())
        {
            string over = EnemyHud.instance != null ? EnemyHud.instance.NameOver(c) : null;
            if (over != null) System.Console.WriteLine("[screen] name over " + c.GetHoverName() + ": " + over);
        }
    }

    /// <summary>The colour a button without text shows: the last picture drawn under it.</summary>
    static Color Under(List<GuiRecord.Entry> drawn, int i)
    {
        for (int j = i - 1; j >= 0; j--)
            if (drawn[j].Kind == "texture" && drawn[i].Rect.Contains(drawn[j].Rect.center)) return drawn[j].Color;
        return drawn[i].Color;
    }

    static void Map()
    {
        Minimap map = Minimap.instance;
        foreach (var pin in map.m_pins)
            System.Console.WriteLine("[map] " + pin.m_type + " \"" + pin.m_name + "\" at " + Where(pin.m_pos));
        System.Console.WriteLine("[map] explored " + map.Explored() + " pixels, " + map.ExploredByOthers() + " of them from others");
    }
}
