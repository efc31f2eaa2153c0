// Stand-in for the game's screens: map, chat and console, messages, HUD and enemy huds, inventory, camera, language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;
    internal readonly List<PinData> m_pins = new List<PinData>();
    internal MapMode m_mode = MapMode.Small;
    private float m_pixelSize = 64f;
    private int m_textureSize = 256;
    private Texture2D m_fogTexture;
    private bool[] m_explored;
    private bool[] m_exploredOthers;
    public float m_exploreRadius = 100f;

    void Awake()
    {
        instance = this;
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        m_explored = new bool[m_textureSize * m_textureSize];
        m_exploredOthers = new bool[m_textureSize * m_textureSize];
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    /// <summary>
    /// This stub always returns false. In the game, it is true while a pin name is being typed on
    /// the map.
    /// </summary>
    public static bool InTextInput() => false;
    internal void Toggle() => m_mode = m_mode == MapMode.Large ? MapMode.Small : MapMode.Large;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    private bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        m_fogTexture.SetPixel(x, y, Color.clear);
        return true;
    }

    private bool ExploreOthers(int x, int y)
    {
        if (m_exploredOthers[y * m_textureSize + x]) return false;
        m_exploredOthers[y * m_textureSize + x] = true;
        m_fogTexture.SetPixel(x, y, Color.clear);
        return true;
    }

    /// <summary>Uncovers the map around the player, as he walks.</summary>
    void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (IsOpen() && Input.GetKeyDown(KeyCode.Escape)) m_mode = MapMode.Small;
        WorldToPixel(Player.m_localPlayer.transform.position, out int cx, out int cy);
        int r = Mathf.CeilToInt(m_exploreRadius / m_pixelSize);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) Explore(x, y);
    }

    /// <summary>How many map pixels are uncovered: by walking, and by the explorations of others.</summary>
    internal int Explored() => Enumerable.Range(0, m_explored.Length).Count(i => m_explored[i] || m_exploredOthers[i]);
    internal int ExploredByOthers() => Enumerable.Range(0, m_explored.Length).Count(i => m_exploredOthers[i] && !m_explored[i]);
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class UserInfo
{
    public string Name = "";
    public string Gamertag = "";
    public static UserInfo GetLocalUser() => new UserInfo { Name = Game.PlayerName ?? "", Gamertag = Game.PlayerName ?? "" };
}

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string ArgsAll = "";
        public string FullLine = "";
        public Terminal Context;
        public int Length => Args.Length;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        readonly ConsoleEvent _action;

        /// <summary>
        /// isCheat, isNetwork, onlyServer, isSecret and allowInDevBuild are ignored in this stub,
        /// so every command can always run. In the game, these flags restrict who may run a command
        /// and when.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            _action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => _action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_terminalInitialized;

    protected virtual void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
            args.Context.AddString(string.Join(", ", commands.Keys.OrderBy(k => k))));
    }

    public virtual void AddString(string text) => System.Console.WriteLine("[console] " + text);

    /// <summary>
    /// skipAllowedCheck is ignored here because this stub makes no allowed check at all.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!commands.TryGetValue(parts[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + parts[0]);
            return;
        }
        int space = text.IndexOf(' ');
        command.RunAction(new ConsoleEventArgs
        {
            Args = parts, FullLine = text, Context = this,
            ArgsAll = space < 0 ? "" : text.Substring(space + 1)
        });
    }
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake() { instance = this; base.Awake(); }
    /// <summary>
    /// This stub always returns false. In the game, it is true while the console window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Chat : Terminal
{
    public static Chat instance;
    private float m_hideTimer = 10f;
    bool m_focused;
    internal readonly Dictionary<long, string> m_worldTexts = new Dictionary<long, string>();

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    void Start() => ZRoutedRpc.instance.Register<Vector3, int, string, string>("ChatMessage", RPC_ChatMessage);

    public bool HasFocus() => m_focused;
    internal void Focus() { m_focused = true; m_hideTimer = 0f; System.Console.WriteLine("[game] chat box open"); }

    void Update()
    {
        m_hideTimer += Time.deltaTime;
        if (m_focused && (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Return) && Time.frameCount > _focusedFrame)))
            m_focused = false;
        if (!m_focused) _focusedFrame = Time.frameCount;
    }
    int _focusedFrame;

    public override void AddString(string text)
    {
        m_hideTimer = 0f;
        string plain = Regex.Replace(text, "<color=(#[0-9A-Fa-f]+)>", "").Replace("</color>", "");
        Match colour = Regex.Match(text, "<color=(#[0-9A-Fa-f]+)>");
        System.Console.WriteLine("[chat] " + plain + (colour.Success ? "  (" + colour.Groups[1].Value + ")" : ""));
    }

    /// <summary>A line typed into the chat box and sent: a leading / runs a command.</summary>
    public void SendInput(string text)
    {
        m_focused = false;
        if (string.IsNullOrEmpty(text)) return;
        if (text[0] == '/') { TryRunCommand(text.Substring(1)); return; }
        SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", at, (int)type, UserInfo.GetLocalUser().Name, text);
    }

    /// <summary>The middle click on the map: a ping everyone sees.</summary>
    public void SendPing(Vector3 position)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, UserInfo.GetLocalUser().Name, "");
    }

    void RPC_ChatMessage(long sender, Vector3 position, int type, string name, string text)
    {
        if (type == (int)Talker.Type.Ping) AddInworldText(null, sender, position, Talker.Type.Ping, new UserInfo { Name = name }, text);
        else AddString(name + ": " + text);
    }

    private void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        m_worldTexts[senderID] = user.Name;
        System.Console.WriteLine("[inworld] " + user.Name + (string.IsNullOrEmpty(text) ? "" : ": " + text) + " at " + Play.Where(position));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    void Awake() => instance = this;

    /// <summary>
    /// This stub prints the text at once and ignores amount, icon and insertToFront. The game
    /// queues messages and shows them on screen with their icon and count.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertToFront = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        System.Console.WriteLine("[message] " + text + (type == MessageType.Center ? "  (centre)" : ""));
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    float m_value = 1f;
    public void SetValue(float value) => m_value = value;
    public float GetValue() => m_value;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public GuiBar m_staminaBar2Fast, m_staminaBar2Slow, m_eitrBarFast, m_eitrBarSlow;
    internal bool m_userHidden;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform), typeof(Canvas));
        m_rootObject.transform.SetParent(transform, false);
        m_staminaBar2Fast = Play.Bar("StaminaFast", transform, new Color(1f, 0.78f, 0.1f));
        m_staminaBar2Slow = Play.Bar("StaminaSlow", transform, new Color(0.6f, 0.45f, 0.06f));
        m_eitrBarFast = Play.Bar("EitrFast", transform, new Color(0.5f, 0.55f, 1f));
        m_eitrBarSlow = Play.Bar("EitrSlow", transform, new Color(0.3f, 0.33f, 0.6f));
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class Sadle : MonoBehaviour { }

/// <summary>The names and bars over other characters.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud;
    public GameObject m_baseHudPlayer;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake()
    {
        instance = this;
        m_baseHud = Play.HudTemplate("BaseHud");
        m_baseHudPlayer = Play.HudTemplate("BaseHudPlayer");
    }

    void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);
    }

    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (var gone in m_huds.Keys.Where(c => c == null || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance).ToList())
        {
            if (m_huds[gone].m_gui != null) UnityEngine.Object.Destroy(m_huds[gone].m_gui);
            m_huds.Remove(gone);
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            if (!m_huds.TryGetValue(c, out HudData hud))
            {
                GameObject gui = UnityEngine.Object.Instantiate(c.IsPlayer() ? m_baseHudPlayer : m_baseHud, transform);
                gui.SetActive(true);
                hud = new HudData { m_character = c, m_gui = gui, m_name = gui.transform.Find("Name").GetComponent<TextMeshProUGUI>() };
                m_huds[c] = hud;
            }
            // Only the name is written here. The game's enemy hud also shows a health bar and
            // level stars.
            hud.m_name.text = c.GetHoverName();
        }
    }

    /// <summary>The name shown over a character, as the hud last wrote it.</summary>
    internal string NameOver(Character c) => m_huds.TryGetValue(c, out HudData hud) ? hud.m_name.text : null;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Toggle m_pvp;
    bool m_visible;
    Container m_currentContainer;

    void Awake()
    {
        instance = this;
        m_pvp = new GameObject("PVP").AddComponent<Toggle>();
        m_pvp.transform.SetParent(transform, false);
        m_pvp.onValueChanged.AddListener(OnPvPChanged);
    }

    void OnPvPChanged(bool on) => Player.m_localPlayer?.SetPVP(on);

    public static bool IsVisible() => instance != null && instance.m_visible;
    internal void Toggle() { if (m_visible) Hide(); else Show(null); }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        System.Console.WriteLine("[game] inventory open" + (container != null ? " with " + container.GetHoverName() : ""));
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer?.Close();
        m_currentContainer = null;
        System.Console.WriteLine("[game] inventory closed");
    }

    void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
    }
}

public class StoreGui : MonoBehaviour
{
    /// <summary>
    /// This stub always returns false. In the game, it is true while the trader's store is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    /// <summary>
    /// This stub always returns false. In the game, it is true while the game menu is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    internal bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    internal Camera m_camera;

    void Awake()
    {
        instance = this;
        m_camera = gameObject.AddComponent<Camera>();
    }

    void Update() => UpdateMouseCapture();

    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    /// <summary>
    /// This stub places a first-person view at eye height. The game's camera follows the player
    /// from behind, at a distance that can be changed.
    /// </summary>
    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.transform.position + Vector3.up * Play.EyeHeight;
        transform.rotation = p.LookRotation();
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.m_camera : null;
}

/// <summary>The game's language, and its own texts for the tokens the plug-in and this stand-in use.</summary>
public class Localization
{
    public static Localization instance;
    readonly string m_language;
    static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
    {
        { "enemy_boar", "Boar" }, { "enemy_neck", "Neck" }, { "enemy_greyling", "Greyling" }, { "enemy_troll", "Troll" },
        { "enemy_deer", "Deer" }, { "enemy_skeleton", "Skeleton" }, { "enemy_wolf", "Wolf" },
        { "enemy_eikthyr", "Eikthyr" }, { "enemy_gdking", "The Elder" }, { "enemy_bonemass", "Bonemass" },
        { "enemy_dragon", "Moder" }, { "enemy_goblinking", "Yagluth" }, { "enemy_seekerqueen", "The Queen" }, { "enemy_fader", "Fader" },
        { "item_coins", "Coins" }, { "item_flint", "Flint" }, { "item_wood", "Wood" }, { "item_copperore", "Copper ore" },
        { "item_boar_meat", "Boar meat" }, { "item_leatherscraps", "Leather scraps" }, { "item_trophy_eikthyr", "Eikthyr trophy" },
        { "item_hardantler", "Hard antler" }, { "item_trophy_boar", "Boar trophy" },
        { "piece_chest_wood", "Chest" }, { "piece_chest_private", "Personal chest" }, { "piece_guardstone", "Ward" },
        { "piece_tombstone", "Tombstone" }, { "piece_tombstone_recovered", "Items recovered" },
        { "msg_noteleport", "You can't teleport while carrying some items" }, { "msg_inuse", "In use" },
        { "msg_cantopen", "You can't open this" }, { "msg_privatezone", "This area is protected" },
        { "msg_pvpon", "PvP is on" }, { "msg_pvpoff", "PvP is off" }, { "msg_cantremovenow", "You can't remove this now" },
        { "se_burning_name", "Burning" }, { "se_poison_name", "Poisoned" }, { "se_wet_name", "Wet" }, { "se_rested_name", "Rested" },
    };

    public Localization(string language) { m_language = language; instance = this; }
    /// <summary>
    /// The texts are one fixed English table, whatever language is stored here. The game loads its
    /// texts for the selected language.
    /// </summary>
    public string GetSelectedLanguage() => m_language;

    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => Texts.TryGetValue(m.Groups[1].Value, out string t) ? t : "[" + m.Groups[1].Value + "]");
}

/// <summary>The game itself: once the world's network is up it starts, and the local player comes in.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    internal static string PlayerName;
    void Awake() => instance = this;

    private void Start()
    {
        if (!ZNet.instance.IsDedicated()) Play.SpawnLocalPlayer();
    }
}
