/*
 * Entry point of the mod: at load it registers every setting with the BepInEx config file, then
 * applies each Harmony patch class on its own so that one that fails to apply only turns off its
 * own part. After that Unity drives the mod through three callbacks. Update pumps the network and
 * then ticks the server, client and combat meter in that order. LateUpdate refreshes the bars, and
 * OnGUI draws the interface. The rest of the mod reads the static logger and the Cfg entries set
 * here. The Enabled switch gates all three callbacks. Throttle limits repeated warnings to one per
 * kind every 30 seconds.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// The attribute reads the three constants below, so the id, name and version are each declared
    /// once. The id is also used as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Changing this id gives the plugin a new identity to BepInEx and a new Harmony owner id.
        /// </summary>
        public const string Guid = "com.lannoren.groups";
        public const string DisplayName = "HL Groups";
        public const string Version = "0.6.0";

        /// <summary>
        /// Assigned at the start of Awake. It stays null until then, so other code that reaches the
        /// plugin through it must not run earlier.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// BepInEx logger for this plugin, assigned in Awake. Throttle.Warn writes through it, so
        /// warnings can only be logged after Awake has run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Static so any class can read a setting through its Value without holding the plugin. All
        /// of these are assigned only in Awake. Entries whose description says only the server's
        /// value counts act as server rules.
        /// </summary>
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<string> CfgLanguage;
        internal static ConfigEntry<KeyCode> CfgInviteKey;
        internal static ConfigEntry<KeyCode> CfgMenuKey;
        internal static ConfigEntry<KeyCode> CfgAcceptKey;
        internal static ConfigEntry<KeyCode> CfgDeclineKey;
        internal static ConfigEntry<float> CfgInviteRange;
        internal static ConfigEntry<bool> CfgHud;
        internal static ConfigEntry<float> CfgHudX;
        internal static ConfigEntry<float> CfgHudY;
        internal static ConfigEntry<float> CfgHudScale;
        internal static ConfigEntry<bool> CfgMapPins;
        internal static ConfigEntry<bool> CfgStamina;
        internal static ConfigEntry<bool> CfgGameFont;
        internal static ConfigEntry<bool> CfgEitr;
        internal static ConfigEntry<bool> CfgStatusIcons;
        internal static ConfigEntry<bool> CfgMarkers;
        internal static ConfigEntry<float> CfgMarkerDistance;
        internal static ConfigEntry<bool> CfgLowHealthAlert;
        internal static ConfigEntry<int> CfgLowHealthPercent;
        internal static ConfigEntry<KeyCode> CfgGroupPingKey;
        internal static ConfigEntry<KeyCode> CfgLookPingKey;
        internal static ConfigEntry<KeyCode> CfgLookPingWith;
        internal static ConfigEntry<bool> CfgDeathPins;
        internal static ConfigEntry<int> CfgSkillBonus;
        internal static ConfigEntry<float> CfgBonusRange;
        internal static ConfigEntry<bool> CfgShareExploration;
        internal static ConfigEntry<float> CfgShareRadius;
        internal static ConfigEntry<int> CfgMaxGroupSize;
        internal static ConfigEntry<bool> CfgAnyMemberCanInvite;
        internal static ConfigEntry<int> CfgInviteTimeout;
        internal static ConfigEntry<bool> CfgFriendlyFire;

        /// <summary>
        /// A second group of settings, bound later in Awake. Where an entry is listed here has no
        /// effect on which config section it belongs to.
        /// </summary>
        internal static ConfigEntry<KeyCode> CfgMarkKey;
        internal static ConfigEntry<bool> CfgMark;
        internal static ConfigEntry<bool> CfgMarkPin;
        internal static ConfigEntry<bool> CfgMeter;
        internal static ConfigEntry<float> CfgMeterX;
        internal static ConfigEntry<float> CfgMeterY;
        internal static ConfigEntry<int> CfgMeterLinger;
        internal static ConfigEntry<bool> CfgTeleport;
        internal static ConfigEntry<int> CfgTeleportCooldown;
        internal static ConfigEntry<bool> CfgTeleportAnyItems;
        internal static ConfigEntry<bool> CfgGroupWards;
        internal static ConfigEntry<bool> CfgGroupChests;
        internal static ConfigEntry<bool> CfgFinder;
        internal static ConfigEntry<bool> CfgVanillaBars;
        internal static ConfigEntry<bool> CfgNameTags;
        internal static ConfigEntry<string> CfgMenuTint;
        internal static ConfigEntry<bool> CfgDuelScore;
        internal static ConfigEntry<bool> CfgGuilds;
        internal static ConfigEntry<int> CfgMaxGuildSize;
        internal static ConfigEntry<bool> CfgGuildFriendlyFire;
        internal static ConfigEntry<bool> CfgGuildWards;
        internal static ConfigEntry<bool> CfgDuels;
        internal static ConfigEntry<int> CfgDuelLength;
        internal static ConfigEntry<int> CfgDuelTarget;
        internal static ConfigEntry<bool> CfgDuelArenaOnly;
        internal static ConfigEntry<bool> CfgScaling;
        internal static ConfigEntry<int> CfgScaleHealth;
        internal static ConfigEntry<int> CfgScaleDamage;
        internal static ConfigEntry<int> CfgScaleLoot;
        internal static ConfigEntry<float> CfgScaleRange;
        internal static ConfigEntry<bool> CfgProgression;
        internal static ConfigEntry<int> CfgBossBonus;
        internal static ConfigEntry<string> CfgTeleportCostItem;
        internal static ConfigEntry<int> CfgTeleportCostAmount;
        internal static ConfigEntry<string> CfgDiscordUrl;
        internal static ConfigEntry<string> CfgDiscordEvents;
        internal static ConfigEntry<bool> CfgStatusFile;

        /// <summary>
        /// Starts true so that if the mod is already switched off on the first frame, the
        /// switch-off work in Update still runs once.
        /// </summary>
        bool _wasEnabled = true;
        /// <summary>
        /// Each Config.Bind call returns the value already stored in the config file, or the given
        /// default if there is none. The section string, not the order of the calls, decides which
        /// group an entry appears under. The numbered prefixes on the section names give the groups
        /// a fixed order. Patches are applied only after every entry exists, so patch code that
        /// reads a Cfg field finds it assigned.
        /// </summary>
        void Awake()
        {
            // Set before anything else so code run later in Awake, and every Harmony patch, can
            // reach the plugin and its logger.
            Instance = this;
            Log = Logger;

            // Read on every Update, LateUpdate and OnGUI call, so changing it takes effect on the
            // next frame without a restart.
            CfgEnabled = Config.Bind("1 - General", "Enabled", true,
                "Master switch for the whole mod.");
            // A plain string with no allowed-value list, so any text is accepted here. Matching it
            // to a language is left to the code that reads it.
            CfgLanguage = Config.Bind("1 - General", "Language", "auto",
                "Language of the group interface. auto follows the language the game is set to. To " +
                "force one, write the game's name for it: English, Turkish, German, French, Spanish, " +
                "Russian, or any language you added as a file in BepInEx/config/GardeRio/lang.");

            CfgInviteKey = Config.Bind("2 - Keys", "Invite key", KeyCode.G,
                "Look at another player and press this key to invite them to your group.");
            CfgMenuKey = Config.Bind("2 - Keys", "Menu key", KeyCode.F6,
                "Opens and closes the group menu.");
            CfgAcceptKey = Config.Bind("2 - Keys", "Accept key", KeyCode.Y,
                "Accepts a pending group invitation.");
            CfgDeclineKey = Config.Bind("2 - Keys", "Decline key", KeyCode.N,
                "Declines a pending group invitation.");
            // A KeyCode setting, so it names a key to hold, not a key that fires on its own.
            CfgGroupPingKey = Config.Bind("2 - Keys", "Group ping modifier", KeyCode.LeftAlt,
                "Hold this key while pinging the map to show the ping to your group only.");
            // The default middle mouse button overlaps the game's secondary attack, as the
            // description warns. KeyCode.None is the value that turns this ping off.
            CfgLookPingKey = Config.Bind("2 - Keys", "Ping what you look at", KeyCode.Mouse2,
                "Pings the creature, chest, object or spot under your crosshair for your group. Mouse2 " +
                "is the middle mouse button, which the game also uses for the secondary attack: with a " +
                "weapon in hand both happen, so pick another key here or set the key below. Not used " +
                "while building. None switches it off.");
            // The default KeyCode.None means no held key is required, so the ping key above works
            // on its own.
            CfgLookPingWith = Config.Bind("2 - Keys", "Ping what you look at: held key", KeyCode.None,
                "If set, the ping key above only works while this key is held, for example LeftAlt.");
            // AcceptableValueRange makes BepInEx clamp an out-of-range value to the nearest bound.
            // For example, 500 written in the file is read as 100, and 1 is read as 3.
            CfgInviteRange = Config.Bind("2 - Keys", "Invite range", 30f,
                new ConfigDescription("How close, in meters, the player you look at must be for the invite prompt.",
                new AcceptableValueRange<float>(3f, 100f)));
            CfgHud = Config.Bind("3 - Display", "Show group members", true,
                "Shows group members with health bars on screen.");
            // X and Y are given in pixels for a 1080-pixel-high screen, so the reading code is
            // expected to scale them to the actual resolution.
            CfgHudX = Config.Bind("3 - Display", "Member list X", 24f,
                "Left edge of the member list, in pixels at 1080p.");
            CfgHudY = Config.Bind("3 - Display", "Member list Y", 260f,
                "Top edge of the member list, in pixels at 1080p.");
            // Clamped to between 0.5 and 2. The default of 1 draws the interface at its base size.
            CfgHudScale = Config.Bind("3 - Display", "Scale", 1.0f,
                new ConfigDescription("Size of the group interface.", new AcceptableValueRange<float>(0.5f, 2f)));
            CfgMapPins = Config.Bind("3 - Display", "Show members on map", true,
                "Marks group members on the map and minimap, at any distance.");
            CfgStamina = Config.Bind("3 - Display", "Show stamina", true,
                "Shows a thin stamina bar under each member's health bar.");
            CfgGameFont = Config.Bind("3 - Display", "Use game font", true,
                "Draws the group interface with the game's own font. Text the game font cannot draw " +
                "falls back to the built-in font.");
            CfgEitr = Config.Bind("3 - Display", "Show eitr", true,
                "Shows a thin eitr bar for members who have eitr.");
            CfgStatusIcons = Config.Bind("3 - Display", "Show status effects", true,
                "Shows each member's active status effects, such as poison or burning, as icons.");
            CfgMarkers = Config.Bind("3 - Display", "Show direction markers", true,
                "Shows a tag over distant group members and an arrow at the screen edge for those " +
                "out of view.");
            // Clamped to between 5 and 200 meters. Members nearer than this value get no marker.
            CfgMarkerDistance = Config.Bind("3 - Display", "Direction marker distance", 25f,
                new ConfigDescription("Members closer than this many meters get no marker; the game " +
                "shows their name.", new AcceptableValueRange<float>(5f, 200f)));
            CfgLowHealthAlert = Config.Bind("3 - Display", "Low health alert", true,
                "Flashes a member's health bar and shows a message when their health gets low.");
            // An integer percent clamped to between 5 and 75. With the default of 25, a member at
            // 24 of 100 health counts as low and one at 25 does not, since the description says
            // "below".
            CfgLowHealthPercent = Config.Bind("3 - Display", "Low health percent", 25,
                new ConfigDescription("Health below this share of the maximum counts as low.",
                new AcceptableValueRange<int>(5, 75)));
            CfgDeathPins = Config.Bind("3 - Display", "Show death markers", true,
                "Marks on the map where group members last died, until they collect their tombstone.");

            // From here on, most entries are server rules; the client's own copy of them has no
            // effect. The group size is clamped to between 2 and 10.
            CfgMaxGroupSize = Config.Bind("4 - Server", "Maximum group size", 6,
                new ConfigDescription("Largest allowed group. Only the server's value counts.",
                new AcceptableValueRange<int>(2, 10)));
            CfgAnyMemberCanInvite = Config.Bind("4 - Server", "Any member can invite", true,
                "If off, only the group leader can invite. Only the server's value counts.");
            // Clamped to between 10 and 600 seconds, so an invitation can never stay open forever
            // or time out at once.
            CfgInviteTimeout = Config.Bind("4 - Server", "Invite timeout seconds", 60,
                new ConfigDescription("How long an invitation stays open. Only the server's value counts.",
                new AcceptableValueRange<int>(10, 600)));
            CfgFriendlyFire = Config.Bind("4 - Server", "Friendly fire in groups", false,
                "If off, members of the same group cannot damage each other. Only the server's value " +
                "counts.");


            // An integer percent from 0 to 100. The range allows 0, which the description gives as
            // the way to turn the bonus off.
            CfgSkillBonus = Config.Bind("4 - Server", "Skill bonus percent", 10,
                new ConfigDescription("Extra skill gain while another group member is nearby. 0 turns it " +
                "off. Only the server's value counts.", new AcceptableValueRange<int>(0, 100)));
            CfgBonusRange = Config.Bind("4 - Server", "Skill bonus range", 30f,
                new ConfigDescription("How close, in meters, another member must be for the skill bonus. " +
                "Only the server's value counts.", new AcceptableValueRange<float>(5f, 200f)));
            CfgShareExploration = Config.Bind("4 - Server", "Share exploration", true,
                "Group members reveal the map for each other as they move. Only the server's value " +
                "counts.");
            // A float radius in meters, clamped to between 20 and 1000.
            CfgShareRadius = Config.Bind("4 - Server", "Shared exploration radius", 100f,
                new ConfigDescription("How far around a member the map is revealed for the group, in " +
                "meters. Only the server's value counts.", new AcceptableValueRange<float>(20f, 1000f)));

            // Bound after the server entries, but its section string places it under the keys
            // group.
            CfgMarkKey = Config.Bind("2 - Keys", "Mark target key", KeyCode.H,
                "Marks the creature you are looking at for your group. Press it on the marked target " +
                "again, or while looking at nothing, to clear the mark.");

            // The description promises a fallback to plain bars when the game's bar cannot be
            // used, so the drawing code must handle both cases.
            CfgVanillaBars = Config.Bind("3 - Display", "Use game bars", true,
                "Draws the health, stamina and eitr bars of group members with the game's own bar. If " +
                "off, or if the game's bar cannot be used, plain bars are drawn.");

            CfgMark = Config.Bind("3 - Display", "Show marked target", true,
                "Shows a pointer over the target your group marked, and an arrow when it is out of view.");
            CfgMarkPin = Config.Bind("3 - Display", "Show marked target on map", true,
                "Marks the group's target on the map and minimap.");

            CfgMeter = Config.Bind("3 - Display", "Show combat meter", true,
                "Shows the damage each group member dealt in the current fight.");
            // Its default X matches the member list's X but with a larger Y, so by default the two
            // stack in the same column. The description says this position can also be dragged,
            // which means the value can be changed while the game runs.
            CfgMeterX = Config.Bind("3 - Display", "Combat meter X", 24f,
                "Left edge of the combat meter, in pixels at 1080p. Can also be dragged while the group " +
                "menu is open.");
            CfgMeterY = Config.Bind("3 - Display", "Combat meter Y", 640f,
                "Top edge of the combat meter, in pixels at 1080p. Can also be dragged while the group " +
                "menu is open.");
            // Clamped to between 5 and 600 seconds after the last hit.
            CfgMeterLinger = Config.Bind("3 - Display", "Combat meter linger seconds", 30,
                new ConfigDescription("How long the combat meter stays on screen after the last hit.",
                new AcceptableValueRange<int>(5, 600)));

            CfgTeleport = Config.Bind("4 - Server", "Teleport to members", true,
                "Members can teleport to each other when the other side agrees, and the leader can call " +
                "a member over. Only the server's value counts.");
            // The range allows 0 seconds, which means no wait between teleports. Anything above
            // 3600 is clamped to 3600.
            CfgTeleportCooldown = Config.Bind("4 - Server", "Teleport cooldown seconds", 120,
                new ConfigDescription("How long a player must wait between group teleports. Only the " +
                "server's value counts.", new AcceptableValueRange<int>(0, 3600)));
            // Off by default, so teleports keep to the portal item rule unless a server opts out.
            CfgTeleportAnyItems = Config.Bind("4 - Server", "Teleport with any items", false,
                "If off, a group teleport follows the portal rule: no ores and other items that portals " +
                "refuse. Only the server's value counts.");

            CfgGroupWards = Config.Bind("4 - Server", "Group wards", true,
                "A ward lets its builder's group members through. Only the server's value counts.");
            CfgGroupChests = Config.Bind("4 - Server", "Group private chests", false,
                "A private chest opens for its builder's group members. Only the server's value counts.");


            CfgFinder = Config.Bind("4 - Server", "Group finder", true,
                "Leaders can list their group, and players without a group can ask to join one. Only " +
                "the server's value counts.");
            // Stored as free text, with no format check at binding. Parsing it as a colour is left
            // to the menu code.
            CfgMenuTint = Config.Bind("3 - Display", "Menu background tint", "#8F5C3D",
                "Colour laid over the wood panel of the group menu and of the prompt boxes, written " +
                "like #8F5C3D. #FFFFFF leaves the game's own light wood.");
            CfgNameTags = Config.Bind("3 - Display", "Show tags on names", true,
                "Shows a player's guild tag in front of their name, and group members' names in the " +
                "group's colour.");
            CfgDuelScore = Config.Bind("3 - Display", "Show duel score", true,
                "Shows the score and the time left at the top of the screen while your group is in a " +
                "duel.");

            // Works together with the amount entry below. The item is named by its prefab name, as
            // text.
            CfgTeleportCostItem = Config.Bind("4 - Server", "Teleport cost item", "",
                "Item a group teleport costs, by its prefab name, for example Coins. Empty means free. " +
                "Only the server's value counts.");
            // Clamped to between 0 and 9999 of the item named above.
            CfgTeleportCostAmount = Config.Bind("4 - Server", "Teleport cost amount", 0,
                new ConfigDescription("How many of that item one teleport costs. Whoever travels pays. " +
                "Only the server's value counts.", new AcceptableValueRange<int>(0, 9999)));

            CfgGuilds = Config.Bind("4 - Server", "Guilds", true,
                "Players can found guilds: lasting communities with ranks, their own chat and vault " +
                "chests. Only the server's value counts.");
            // Clamped to between 2 and 200 members.
            CfgMaxGuildSize = Config.Bind("4 - Server", "Maximum guild size", 30,
                new ConfigDescription("Largest allowed guild. Only the server's value counts.",
                new AcceptableValueRange<int>(2, 200)));
            // Separate from the group friendly-fire entry above, and the description makes a duel
            // between the groups an exception.
            CfgGuildFriendlyFire = Config.Bind("4 - Server", "Friendly fire in guilds", false,
                "If off, members of the same guild cannot damage each other, except in a duel between " +
                "their groups. Only the server's value counts.");
            CfgGuildWards = Config.Bind("4 - Server", "Guild wards", true,
                "A ward lets its builder's guild members through. Only the server's value counts.");

            CfgDuels = Config.Bind("4 - Server", "Group duels", true,
                "A group leader can challenge another group. While the duel lasts both sides have PvP " +
                "on and every death is a point for the other side. Only the server's value counts.");
            // Upper limit on a duel's length, clamped to between 60 and 7200 seconds. The point
            // target below can end a duel sooner.
            CfgDuelLength = Config.Bind("4 - Server", "Duel length seconds", 600,
                new ConfigDescription("How long a duel lasts at most. Only the server's value counts.",
                new AcceptableValueRange<int>(60, 7200)));
            // 0 is a valid value: no point target, so the clock alone ends the duel.
            CfgDuelTarget = Config.Bind("4 - Server", "Duel point target", 10,
                new ConfigDescription("The duel ends when one side reaches this many points. 0 means only " +
                "the clock ends it. Only the server's value counts.", new AcceptableValueRange<int>(0, 1000)));
            // By its description, this has an effect only once an arena has been set.
            CfgDuelArenaOnly = Config.Bind("4 - Server", "Duel points only in arena", true,
                "When an admin has set an arena, deaths outside it score nothing. Without an arena this has no " +
                "effect. Only the server's value counts.");

            // Off by default. The four entries after it tune this scaling and only matter when it
            // is on.
            CfgScaling = Config.Bind("4 - Server", "Group scaling", false,
                "Enemies get tougher and drop more for each extra member of a group standing around the fight. " +
                "This is on top of the game's own scaling by player count. Only the server's value counts.");
            // Each of the three scaling percents is an integer from 0 to 200, applied for each
            // extra group member near the fight.
            CfgScaleHealth = Config.Bind("4 - Server", "Scaling enemy health percent", 20,
                new ConfigDescription("Extra enemy health per extra group member nearby. Only the server's " +
                "value counts.", new AcceptableValueRange<int>(0, 200)));
            CfgScaleDamage = Config.Bind("4 - Server", "Scaling enemy damage percent", 5,
                new ConfigDescription("Extra enemy damage per extra group member nearby. Only the server's " +
                "value counts.", new AcceptableValueRange<int>(0, 200)));
            CfgScaleLoot = Config.Bind("4 - Server", "Scaling loot percent", 10,
                new ConfigDescription("Extra drops per extra group member nearby. Bosses are not affected. " +
                "Only the server's value counts.", new AcceptableValueRange<int>(0, 200)));
            // The distance within which a member counts toward scaling, clamped to between 10 and
            // 200 meters.
            CfgScaleRange = Config.Bind("4 - Server", "Scaling range", 50f,
                new ConfigDescription("How close to the fight, in meters, a member must be to count. Only " +
                "the server's value counts.", new AcceptableValueRange<float>(10f, 200f)));

            CfgProgression = Config.Bind("4 - Server", "Group boss list", true,
                "Each group and guild keeps its own list of the bosses it has beaten together. Only the " +
                "server's value counts.");
            // Clamped to between 0 and 20 percent for each boss. This is added on top of the base
            // skill bonus, according to its description.
            CfgBossBonus = Config.Bind("4 - Server", "Skill bonus percent per boss", 2,
                new ConfigDescription("Each boss on a group's list adds this much to the group's skill " +
                "bonus. 0 keeps the list without the reward. Only the server's value counts.",
                new AcceptableValueRange<int>(0, 20)));

            // Empty by default, which leaves announcements off until a server admin sets an
            // address.
            CfgDiscordUrl = Config.Bind("5 - Outside", "Discord webhook URL", "",
                "Server only. A Discord webhook address (https://discord.com/api/webhooks/...) to " +
                "announce news to. Empty turns announcements off.");
            // A comma-separated list stored as one string. Splitting it is left to the code that
            // sends the announcements.
            CfgDiscordEvents = Config.Bind("5 - Outside", "Discord announcements", "guilds,duels,bosses,finder",
                "Server only. Which news goes to Discord, separated by commas: guilds, duels, bosses, " +
                "finder.");
            // Off by default. When on, the status file is written on the server every 30 seconds,
            // according to the description.
            CfgStatusFile = Config.Bind("5 - Outside", "Write status file", false,
                "Server only. Writes all groups, guilds and duels to BepInEx/config/GardeRio/status.json " +
                "every 30 seconds, for other tools to read.");

            // Uses the plugin id as the Harmony owner id, so every patch applied below is
            // registered under the plugin's own identity.
            var harmony = new Harmony(Guid);
            // Only the classes named in this array are patched. A new patch class has no effect
            // until it is added here. They are applied in the order listed.
            foreach (var t in new[] { typeof(Patches.GameStart), typeof(Patches.FriendlyFire),
                                      typeof(Patches.MenuCursor), typeof(Patches.MenuInput),
                                      typeof(Patches.MenuAttack), typeof(Patches.MenuLook),
                                      typeof(Patches.ChatCommands), typeof(Patches.GroupPingKey), typeof(Patches.DeathNotice),
                                      typeof(Patches.SkillBonus), typeof(Patches.TombstoneEmptied),
                                      typeof(Patches.GroupWard), typeof(Patches.GroupChest), typeof(Patches.DamageMeter), typeof(Patches.ScaleEnemyDamage), typeof(Patches.ScaleEnemyHealth), typeof(Patches.ScaleLoot), typeof(Patches.BossDeath),
                                      typeof(Patches.NameTag), typeof(Patches.VaultHover), typeof(Patches.RealSender), typeof(Patches.ServerShutdown), typeof(Patches.VaultRemoval), typeof(Patches.PvpSwitch), typeof(Patches.MenuModal), typeof(Patches.MenuMovement) })
            {
                // CreateClassProcessor reads the Harmony attributes on one class and Patch applies
                // them. Wrapping each class in its own try means an exception from one class does
                // not stop the classes after it.
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception ex)
                {
                    // The warning gives the class name and the exception type, so the part of the
                    // mod that stays off can be identified from the log.
                    Log.LogWarning("Could not apply " + t.Name + "; that part of the mod is off. " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
            // Logged after every class has been tried, including when some of them failed.
            Log.LogInfo(DisplayName + " " + Version + " loaded.");
        }

        /// <summary>
        /// Runs once per frame. The order sets the data flow: incoming network traffic is pumped
        /// first, so the server and client ticks that follow act on it in the same frame.
        /// </summary>
        void Update()
        {
            // This branch runs on every frame while the mod is switched off. The menu is forced
            // closed each time, which keeps it shut even if something reopens it.
            if (!CfgEnabled.Value)
            {
                Ui.MenuOpen = false;
                // _wasEnabled turns the switch-off work into a one-time action per switch-off,
                // instead of one on every disabled frame.
                if (_wasEnabled)
                {
                    _wasEnabled = false;
                    // Both calls share one try, so if Suspend throws, HideAll is skipped. Because
                    // _wasEnabled is already false, neither call is retried until the mod is
                    // switched on and off again.
                    try { Client.Suspend(); VanillaBars.HideAll(); }
                    catch (Exception e) { Throttle.Warn("switching off", e); }
                }
                return;
            }
            // Set again on every enabled frame, so the next time the mod is switched off, the
            // one-time work runs again.
            _wasEnabled = true;

            Net.Pump();
            // Each tick has its own try and its own Throttle key. A failure in one is logged on
            // its own and does not skip the ticks after it.
            try { Server.Tick(); } catch (Exception e) { Throttle.Warn("server tick", e); }
            try { Client.Tick(); } catch (Exception e) { Throttle.Warn("client tick", e); }
            try { Meter.Tick(); } catch (Exception e) { Throttle.Warn("combat meter", e); }
        }

        /// <summary>
        /// Unity calls this after every Update of the frame, so the bars are refreshed once this
        /// frame's ticks are done.
        /// </summary>
        void LateUpdate()
        {
            if (!CfgEnabled.Value) return;
            try { VanillaBars.LateTick(); }
            catch (Exception e) { Throttle.Warn("bars", e); }
        }

        /// <summary>
        /// Unity can call OnGUI several times in one frame, once for each GUI event, so both calls
        /// here run once per event. WarmUp comes before Draw in the same try, so an exception in
        /// WarmUp skips Draw for that call.
        /// </summary>
        void OnGUI()
        {
            if (!CfgEnabled.Value) return;
            try { Ui.WarmUp(); Ui.Draw(); }
            catch (Exception e) { Throttle.Warn("interface", e); }
        }
    }

    /// <summary>Logs a failure of the same kind at most once every 30 seconds, so a failing
    /// part does not fill the log.</summary>
    internal static class Throttle
    {
        /// <summary>
        /// Maps each failure kind to the earliest real time, in seconds, at which it may be logged
        /// again. The entries are never removed, so there is one per distinct key.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, float> Next
            = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Failures are grouped by the caller's label, not by exception type, so different errors
        /// under one label share a single window. For example, a failure at 10 s is logged and the
        /// next log time is set to 40 s. Repeats at 12 s and 39 s are dropped, and one at 40 s is
        /// logged and moves the time to 70 s.
        /// </summary>
        internal static void Warn(string what, Exception e)
        {
            // realtimeSinceStartup keeps counting when Time.timeScale is 0, so the 30-second
            // window still runs while the game is paused.
            float now = UnityEngine.Time.realtimeSinceStartup;
            float n;
            // A label seen for the first time has no entry, so its first failure is always logged.
            if (Next.TryGetValue(what, out n) && now < n) return;
            Next[what] = now + 30f;
            // Concatenating the exception uses its ToString, which includes the message and the
            // stack trace.
            Plugin.Log.LogWarning(what + " failed: " + e);
        }
    }
}
