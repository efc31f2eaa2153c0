// Stand-in for the game's characters: creatures and players, hits and deaths, skills, effects, items and drops.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public float m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;

    /// <summary>
    /// In the game, HitData keeps damage by type and GetTotalDamage adds those types up. In this
    /// stub m_damage is one float, so no damage type or resistance ever reaches the total.
    /// </summary>
    public float GetTotalDamage() => m_damage;
    public void ApplyModifier(float multiplier) => m_damage *= multiplier;
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    internal void Serialize(ZPackage pkg) { pkg.Write(m_damage); pkg.Write((int)m_hitType); pkg.Write(m_point); pkg.Write(m_attacker); }
    internal static HitData Deserialize(ZPackage pkg) =>
        new HitData { m_damage = pkg.ReadSingle(), m_hitType = (HitType)pkg.ReadInt(), m_point = pkg.ReadVector3(), m_attacker = pkg.ReadZDOID() };
}

public class Character : MonoBehaviour, Hoverable
{
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
    public HitData m_lastHit;
    internal ZNetView m_nview;

    public static List<Character> GetAllCharacters() =>
        s_characters.Where(c => c != null && c.m_nview != null && c.m_nview.IsValid()).ToList();

    /// <summary>Joins the character to its object; the owner sets its health on first sight.</summary>
    internal virtual void Setup(ZNetView view)
    {
        m_nview = view;
        view.Register<HitData>("RPC_Damage", RPC_Damage);
        s_characters.Add(this);
        ZDO zdo = view.GetZDO();
        if (zdo.IsOwner() && zdo.GetFloat(ZDOVars.s_maxHealth) <= 0f)
        {
            zdo.Set(ZDOVars.s_maxHealth, m_health * GetLevel());
            zdo.Set(ZDOVars.s_health, m_health * GetLevel());
        }
    }

    void OnDestroy() => s_characters.Remove(this);
    internal virtual void OnZdoChanged() { }

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health);
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth);
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public bool IsDead() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public int GetLevel() => m_nview != null && m_nview.GetZDO() != null ? Math.Max(1, m_nview.GetZDO().GetInt(ZDOVars.s_level, 1)) : 1;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public virtual bool IsPVPEnabled() => m_nview.GetZDO().GetBool(ZDOVars.s_pvp);

    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public virtual string GetHoverText() =>
        GetHoverName() + (GetLevel() > 1 ? " " + new string('*', GetLevel() - 1) : "") + "  health " + Mathf.CeilToInt(GetHealth()) + " / " + Mathf.CeilToInt(GetMaxHealth());

    /// <summary>A hit goes to the machine that owns the character and is taken there.</summary>
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        // The game lets players hurt only players with PvP on.
        Character attacker = hit.GetAttacker();
        if (IsPlayer() && attacker != null && attacker.IsPlayer() && attacker != this && !(IsPVPEnabled() && attacker.IsPVPEnabled()))
            return;
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// The mod, showDamageText and triggerEffects arguments are ignored in this stub. The whole
    /// total comes straight off health, with no resistances, blocking or damage numbers as in the
    /// game.
    /// </summary>
    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        m_lastHit = hit;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        System.Console.WriteLine("[game] " + GetHoverName() + " died");
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub ignores target and secondaryAttack, starts no weapon attack and always returns
    /// true. In the game, an attack needs a weapon and enough stamina, and it can fail.
    /// </summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        System.Console.WriteLine("[game] " + GetHoverName() + " attacks");
        return true;
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride }
    internal readonly Dictionary<SkillType, float> Levels = new Dictionary<SkillType, float>();

    /// <summary>
    /// In this stub, factor goes straight onto the level. In the game, raising a skill fills an
    /// accumulator, and the level only grows once that fills.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        Levels.TryGetValue(skill, out float level);
        Levels[skill] = level + factor;
        System.Console.WriteLine("[skill] " + skill + " +" + factor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
    }
}

public class StatusEffect
{
    public string name = "";
    public string m_name = "";
    public Sprite m_icon;
    public int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    readonly List<StatusEffect> _effects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => _effects;

    /// <summary>
    /// resetTime, itemLevel and skillLevel are ignored here. The very object from ObjectDB is
    /// listed with no timer, so an effect added here never runs out or ends.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance.GetStatusEffect(nameHash);
        if (se != null && !_effects.Contains(se)) _effects.Add(se);
        return se;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    readonly SEMan m_seman = new SEMan();
    internal readonly Skills m_skills = new Skills();
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr;
    internal Vector3 m_moveDir;
    internal float m_yaw, m_pitch;
    internal GameObject m_hovering;
    internal Character m_hoveringCreature;
    const float Speed = 5f;

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null && p.m_nview != null && p.m_nview.IsValid()).ToList();

    internal override void Setup(ZNetView view)
    {
        m_health = 100f;
        base.Setup(view);
        s_players.Add(this);
    }

    void OnDestroy() => s_players.Remove(this);

    public long GetPlayerID() => m_nview.GetZDO().GetLong(ZDOVars.s_playerID);
    public string GetPlayerName() => m_nview.GetZDO().GetString(ZDOVars.s_playerName);
    public override string GetHoverName() => GetPlayerName();
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public SEMan GetSEMan() => m_seman;
    /// <summary>
    /// In this stub, InPlaceMode, IsAttached and InBed are always false, and AttachStop does
    /// nothing. In the game they follow build mode, sitting or riding, and sleeping.
    /// </summary>
    public bool InPlaceMode() => false;
    public bool IsAttached() => false;
    public void AttachStop() { }
    public bool InBed() => false;
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    public void SetPVP(bool enabled)
    {
        if (m_nview.GetZDO().GetBool(ZDOVars.s_pvp) == enabled) return;
        m_nview.GetZDO().Set(ZDOVars.s_pvp, enabled);
        Message(MessageHud.MessageType.Center, enabled ? "$msg_pvpon" : "$msg_pvpoff");
    }

    public bool IsTeleportable(bool anyItems) => anyItems || m_inventory.IsTeleportable();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// This stub moves the player at once, ignores rot and distantTeleport, and always returns
    /// true. In the game, a teleport fades out, waits for the area to load and can be refused.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        System.Console.WriteLine("[game] teleported to " + Play.Where(pos));
        return true;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>
    /// Only movedir and attack are used here; blocking, jumping, crouching, running and dodging are
    /// ignored.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        if (attack) StartAttack(null, false);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_yaw += mouseLook.x;
        m_pitch = Mathf.Clamp(m_pitch - mouseLook.y, -89f, 89f);
    }

    /// <summary>Turns the view onto a point.</summary>
    internal void LookAt(Vector3 point)
    {
        Vector3 d = point - (transform.position + Vector3.up * Play.EyeHeight);
        m_yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        m_pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
    }

    internal Quaternion LookRotation() => Quaternion.Euler(m_pitch, m_yaw, 0f);

    void Update()
    {
        if (this != m_localPlayer || m_moveDir == Vector3.zero) return;
        transform.position += Quaternion.Euler(0f, m_yaw, 0f) * m_moveDir * Speed * Time.deltaTime;
    }

    /// <summary>
    /// In the game, the dead player's object goes away and a new player spawns at the bed or the
    /// world's start point. This stub revives the same object in place with full health.
    /// </summary>
    protected override void OnDeath()
    {
        // The player leaves a tombstone with what he carried, and stands up again where he fell.
        Vector3 where = transform.position;
        System.Console.WriteLine("[game] " + GetPlayerName() + " died");
        long id = GetPlayerID();
        string name = GetPlayerName();
        var items = m_inventory.TakeAll();
        GameObject stone = ZNetScene.instance.Spawn("Player_tombstone", where, zdo =>
        {
            zdo.Set(ZDOVars.s_owner, id);
            zdo.Set(ZDOVars.s_ownerName, name);
        });
        stone.GetComponent<Container>().GetInventory().Put(items);
        m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        SetHealth(GetMaxHealth());
    }

    /// <summary>Takes down a piece the player looks at, under the game's own checks.</summary>
    internal bool RemovePiece(Piece piece)
    {
        if (!CheckCanRemovePiece(piece)) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position)) return false;
        piece.GetComponent<ZNetView>().ClaimOwnership();
        ZNetScene.instance.Destroy(piece.gameObject);
        System.Console.WriteLine("[game] removed " + Localization.instance.Localize(piece.m_name));
        return true;
    }

    private bool CheckCanRemovePiece(Piece piece)
    {
        if (!piece.m_canBeRemoved) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        return true;
    }
}

/// <summary>Reads the game's keys and mouse, and hands them to the player.</summary>
public class PlayerController : MonoBehaviour
{
    Player m_character;
    Vector3 _lastMouse;

    void Awake() => m_character = GetComponent<Player>();

    private bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible()
               && !TextInput.IsVisible() && !Minimap.InTextInput() && !StoreGui.IsVisible();
    }

    void Update()
    {
        if (m_character != Player.m_localPlayer || m_character == null) return;
        bool take = TakeInput();
        if (take)
        {
            if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.I)) InventoryGui.instance?.Toggle();
            if (Input.GetKeyDown(KeyCode.M)) Minimap.instance?.Toggle();
            if (Input.GetKeyDown(KeyCode.Return)) Chat.instance?.Focus();
        }
        Vector3 move = Vector3.zero;
        if (take)
        {
            if (Input.GetKey(KeyCode.W)) move.z += 1f;
            if (Input.GetKey(KeyCode.S)) move.z -= 1f;
            if (Input.GetKey(KeyCode.A)) move.x -= 1f;
            if (Input.GetKey(KeyCode.D)) move.x += 1f;
        }
        bool attack = take && Input.GetKeyDown(KeyCode.Mouse0);
        m_character.SetControls(move, attack, attack, false, false, false, false, false, false, false, false);
        Vector3 mouse = Input.mousePosition;
        Vector3 delta = mouse - _lastMouse;
        _lastMouse = mouse;
        m_character.SetMouseLook(take && Cursor.lockState == CursorLockMode.Locked ? new Vector2(delta.x, delta.y) * 0.1f : Vector2.zero);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
    }
    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public int CountItems(string name) => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public bool IsTeleportable() => _items.All(i => i.m_shared.m_teleportable);

    /// <summary>
    /// This inventory has no grid and no stack limit, so any count is added in one entry. The
    /// game's inventory fills slots and caps each stack at the item's maximum.
    /// </summary>
    public bool AddItem(string prefab, int count)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        if (item == null) return false;
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        var held = _items.FirstOrDefault(i => i.m_shared == shared);
        if (held != null) held.m_stack += count;
        else _items.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = count });
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) _items.Remove(item);
            if (amount <= 0) return;
        }
    }

    internal List<ItemDrop.ItemData> TakeAll() { var all = _items.ToList(); _items.Clear(); return all; }
    internal void Put(IEnumerable<ItemDrop.ItemData> items) => _items.AddRange(items);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake()
    {
        instance = this;
        AddItem("Coins", "$item_coins", true);
        AddItem("Flint", "$item_flint", true);
        AddItem("Wood", "$item_wood", true);
        AddItem("CopperOre", "$item_copperore", false);
        AddItem("RawMeat", "$item_boar_meat", true);
        AddItem("LeatherScraps", "$item_leatherscraps", true);
        AddItem("TrophyEikthyr", "$item_trophy_eikthyr", true);
        AddItem("HardAntler", "$item_hardantler", true);
        AddItem("TrophyBoar", "$item_trophy_boar", true);
        foreach (string name in new[] { "Burning", "Poison", "Wet", "Rested", "Shelter", "CampFire", "Resting", "Cold" })
        {
            var icon = new Texture2D(32, 32) { name = name };
            m_StatusEffects.Add(new StatusEffect
            {
                name = name, m_name = "$se_" + name.ToLowerInvariant() + "_name",
                m_icon = Sprite.Create(icon, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f))
            });
        }
    }

    void AddItem(string prefab, string name, bool teleportable)
    {
        var go = new GameObject(prefab);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_teleportable = teleportable;
        m_items.Add(go);
    }

    public GameObject GetItemPrefab(string name) =>
        m_items.FirstOrDefault(i => string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

/// <summary>What a dying creature drops.</summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public bool m_levelMultiplier = true;
    }

    static readonly System.Random Rng = new System.Random();
    public List<Drop> m_drops = new List<Drop>();
    Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            int amount = Rng.Next(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    internal void OnDeath() => DropItems(GenerateDropList(), transform.position, 0.5f);

    /// <summary>
    /// This stub only prints the drops. In the game, DropItems spawns the item objects scattered
    /// within dropArea around centerPos.
    /// </summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops) System.Console.WriteLine("[drop] " + drop.Key.name + " x" + drop.Value);
    }
}
