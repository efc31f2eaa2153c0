/*
 * Draws the mod's overlay with IMGUI once per GUI event: the member list with health, stamina and
 * eitr bars, the damage meter, markers for distant members, a pointer to the shared mark, a duel
 * score line, stacked accept or decline prompts, and a draggable group menu with tabs. Draw is the
 * entry point. It installs a scale matrix so that every offset is written in 1080-line units, and
 * it measures how GUIUtility.GUIToScreenPoint reports under that matrix. It then draws the HUD
 * pieces, and finally either the layout editor and the menu, or the end of a drag. DrawMembers and
 * DrawMeter store their hit rects in shared statics, which EditLayout reads later in the same
 * pass. The menu defers tab switches and button actions to the next Layout event through
 * _pendingTab and _later. Fonts and sprites are searched for lazily, with throttled retries, and
 * styles and the skin are built only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GardeRio
{
    // Two panels the player can move with the left mouse button while the menu is open: the member
    // list and the damage meter. Drawn over the HUD, together with the group menu.
    internal static class Ui
    {
        /// <summary>
        /// Shrink factor for the menu window, from 0.25 to 1, set by DrawMenu when the window would
        /// not fit the screen; MenuOnScreen multiplies by it to bring the window's rect back into
        /// layout units.
        /// </summary>
        private static float _menuFit = 1f;
        /// <summary>
        /// Pixels per unit inside the menu window, equal to the outer draw scale times _menuFit;
        /// MenuWindow swaps it into _drawScale while the window's contents are drawn, so that Snap
        /// and Divider line up with the scaled window.
        /// </summary>
        private static float _menuDrawScale = 1f;
        /// <summary>
        /// Read by Draw to decide whether the layout editor and the menu are drawn, and by Typing;
        /// cleared by the close button and whenever there is no local player or HUD.
        /// </summary>
        internal static bool MenuOpen;
        /// <summary>
        /// Taken from GUIUtility.keyboardControl at the end of each Draw while the menu is open;
        /// Typing reads it between GUI passes, so a text box in the menu with focus keeps the mod's
        /// keys quiet.
        /// </summary>
        private static bool _menuHasKeyboard;
        /// <summary>
        /// The same capture taken while the menu is closed; Typing counts it only while the cursor
        /// is not locked.
        /// </summary>
        private static bool _otherHasKeyboard;
        /// <summary>
        /// MenuOpen as it stood on the previous pass, so that keyboard focus is released exactly
        /// once, on the pass where the menu closes.
        /// </summary>
        private static bool _menuWasOpen;
        /// <summary>
        /// False until the first DrawMenu call, which centres the window; after that the window
        /// keeps whatever position it was dragged to.
        /// </summary>
        private static bool _menuPlaced;

        // Pixels per layout unit of the pass being drawn.
        private static float _drawScale = 1f;

        // True while GUIUtility.GUIToScreenPoint already answers in scaled points; false when it
        // answers in layout units and the scale has to be multiplied back in.
        private static bool _screenPointScaled;

        /// <summary>
        /// Size of the screen in layout units, written by every Draw; OnScreen clamps panel
        /// positions against it, and until the first Draw it holds a 1920 by 1080 default.
        /// </summary>
        private static float _layoutWidth = 1920f;
        private static float _layoutHeight = 1080f;
        private static Texture2D _white;
        private static GUIStyle _name;
        private static GUIStyle _right;
        private static GUIStyle _bar;
        private static GUIStyle _prompt;
        private static GUIStyle _menuLabel;
        private static GUIStyle _tag;
        private static GUIStyle _bonus;
        private static GUIStyle _meterLeft;
        private static GUIStyle _meterRight;
        /// <summary>
        /// The menu window's rect in its own, unshrunk units. The -1 position is overwritten by the
        /// centring in DrawMenu, and the size of 660 by 850 also drives the fit calculation.
        /// </summary>
        private static Rect _menu = new Rect(-1f, -1f, 660f, 850f);
        /// <summary>
        /// Text being edited in the group name box; it survives from pass to pass so that typing is
        /// not overwritten by Client.GroupName on every frame.
        /// </summary>
        private static string _nameDraft = "";
        /// <summary>
        /// Group id that _nameDraft was loaded for; GroupTab reloads the draft whenever
        /// Client.GroupId differs from this value.
        /// </summary>
        private static int _nameDraftFor = -1;
        /// <summary>
        /// Scroll position of the online player list in the group tab.
        /// </summary>
        private static Vector2 _scroll;

        private static readonly Color Gold = new Color(1f, 0.82f, 0.32f);
        private static readonly Color Grey = new Color(0.62f, 0.62f, 0.62f);
        private static readonly Color Panel = new Color(0f, 0f, 0f, 0.62f);
        private static readonly Color StaminaColor = new Color(0.95f, 0.8f, 0.2f);
        private static readonly Color EitrColor = new Color(0.5f, 0.6f, 1f);
        private static readonly Color MarkColor = new Color(1f, 0.3f, 0.22f);

        // Whether the game font has every letter of a string; strings it cannot draw fall back to
        // the built-in font. Cached per string.
        private static readonly Dictionary<string, bool> Drawable = new Dictionary<string, bool>();

        /// <summary>
        /// Bold game font once it has been found; while it is null, GameFont keeps searching,
        /// within its limits.
        /// </summary>
        private static Font _gameFont;
        /// <summary>
        /// Fallback font used while the game font is missing; it can be null, in which case IMGUI
        /// uses its built-in font.
        /// </summary>
        private static Font _standInFont;
        /// <summary>
        /// Real time before which GameFont will not search again.
        /// </summary>
        private static float _nextFontSearch;
        /// <summary>
        /// Number of font searches done so far; the search stops after twenty.
        /// </summary>
        private static int _fontSearches;

        /// <summary>
        /// An icon's texture together with its UV rect inside that texture; a null Texture marks an
        /// effect without a usable icon, and that result is cached too.
        /// </summary>
        private struct Icon
        {
            public Texture Texture;
            public Rect Uv;
        }

        /// <summary>
        /// Icon lookups keyed by status effect hash, misses included; TryIcon empties the cache
        /// whenever ObjectDB.instance changes.
        /// </summary>
        private static readonly Dictionary<int, Icon> Icons = new Dictionary<int, Icon>();
        private static ObjectDB _iconsFrom;
        /// <summary>
        /// Triangle texture built on first use by Arrow and shared by the member markers and the
        /// mark pointer.
        /// </summary>
        private static Texture2D _arrow;

        /// <summary>
        /// Values of _dragging, where 0 means no panel is being dragged.
        /// </summary>
        private const int PanelMembers = 1;
        private const int PanelMeter = 2;
        /// <summary>
        /// Which panel the left button is dragging: 0, PanelMembers or PanelMeter.
        /// </summary>
        private static int _dragging;
        /// <summary>
        /// Mouse position minus the panel's top-left corner at the moment of the grab, so the panel
        /// does not jump to the cursor.
        /// </summary>
        private static Vector2 _dragOffset;
        /// <summary>
        /// Live top-left corner of the panel being dragged; MembersAt and MeterAt return it in
        /// place of the configured position until EndDrag writes it to the config.
        /// </summary>
        private static Vector2 _dragAt;
        /// <summary>
        /// Mouse button state from the previous repaint, so that only a fresh press starts a drag.
        /// </summary>
        private static bool _mouseWasDown;
        /// <summary>
        /// Hit rects of the two panels as drawn in this pass, margin included; Draw zeroes them
        /// first, so a zero width means the panel was not drawn and cannot be grabbed.
        /// </summary>
        private static Rect _membersRect;
        private static Rect _meterRect;

        /// <summary>
        /// Finder note being edited, kept per group like _nameDraft.
        /// </summary>
        private static string _noteDraft = "";
        private static int _noteDraftFor = -1;
        /// <summary>
        /// Index into the list from Tabs that is drawn in this pass; it changes only at a Layout
        /// event, to _pendingTab.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Tab picked in the tab bar, applied by MenuContents at the next Layout event.
        /// </summary>
        private static int _pendingTab;
        /// <summary>
        /// One action from a menu button, run at the next Layout event; a second click in the same
        /// pass replaces the first.
        /// </summary>
        private static Action _later;
        private static Vector2 _finderScroll;
        private static Vector2 _tabScroll;
        private static string _guildName = "";
        private static string _guildTag = "";
        private static Vector2 _guildScroll;
        private static Vector2 _guildInviteScroll;
        private static Vector2 _duelScroll;
        private static Vector2 _adminScroll;
        /// <summary>
        /// Text of the arena radius box, parsed only when the set button is pressed.
        /// </summary>
        private static string _arenaRadius = "40";
        /// <summary>
        /// Key of the ConfirmButton that is armed, and the real time until which a second press
        /// counts.
        /// </summary>
        private static string _confirmWhat = "";
        private static float _confirmUntil;

        // The menu's look comes from the game's own sprites, found by name; without them it is
        // drawn in flat colours.
        private static Sprite _panelSprite;
        /// <summary>
        /// Tint text that was last parsed. It starts as null, so the first ReadTint call always
        /// parses, even when the option is empty.
        /// </summary>
        private static string _tintText;
        private static Sprite _buttonSprite;
        private static Sprite _fieldSprite;
        private static Font _titleFont;
        /// <summary>
        /// Throttle for FindSprites: the next allowed search time and the number of searches done,
        /// at most six.
        /// </summary>
        private static float _nextSpriteSearch;
        private static int _spriteSearches;
        /// <summary>
        /// Brown used for the panel sprite when the tint option is empty or cannot be parsed.
        /// </summary>
        private static readonly Color DefaultTint = new Color(0.56f, 0.36f, 0.24f);
        private static Color _panelTint = DefaultTint;
        /// <summary>
        /// Copy of the current skin with restyled scrollbars, used only while the menu window is
        /// drawn; EnsureSkin builds it once.
        /// </summary>
        private static GUISkin _skin;
        private static readonly Color Orange = new Color(1f, 0.631f, 0.235f);
        private static readonly Color Body = new Color(0.95f, 0.92f, 0.86f);
        /// <summary>
        /// Last look report written to the log, so that repeated searches with the same result stay
        /// quiet.
        /// </summary>
        private static string _lookLogged = "";
        /// <summary>
        /// Menu styles built by EnsureSkin; _btn carries only text, because Pressable draws the
        /// background itself.
        /// </summary>
        private static GUIStyle _btn;
        private static GUIStyle _tabOn;
        private static GUIStyle _field;
        private static GUIStyle _title;
        private static GUIStyle _menuHead;
        /// <summary>
        /// Whether the menu window is handling a MouseDown event; set at the start of every
        /// MenuWindow call.
        /// </summary>
        private static bool _menuMouseDown;
        /// <summary>
        /// Set by Field when that MouseDown lands inside a text box; if no box claims the click,
        /// MenuWindow drops keyboard focus.
        /// </summary>
        private static bool _clickInField;
        /// <summary>
        /// Transparent texture for hover and active backgrounds, plus the rounded track and thumb
        /// textures for the scrollbars.
        /// </summary>
        private static Texture2D _clear;
        private static Texture2D _track;
        private static Texture2D _thumb;

        /// <summary>
        /// Two placeholder members with negative ids, shown when the menu is open outside a group;
        /// DrawMembers rewrites their names and positions on every pass.
        /// </summary>
        private static readonly List<Client.Member> Samples = new List<Client.Member>
        {
            new Client.Member { Id = -1L, Online = true, Hp = 82f, MaxHp = 110f, Stamina = 60f, MaxStamina = 100f, Eitr = 35f, MaxEitr = 50f },
            new Client.Member { Id = -2L, Online = true, Hp = 18f, MaxHp = 100f, Stamina = 85f, MaxStamina = 100f },
        };

        // GUIUtility.GUIToScreenPoint shows what IMGUI did with the matrix Draw installed, so the
        // factor is measured rather than assumed.
        private static void MeasureScreenSpace(float scale)
        {
            // Stored first, so Snap and Divider use this pass's factor even when the outer pass is
            // not the menu.
            _drawScale = scale;
            // How far apart GUIToScreenPoint puts two points that are 100 layout units apart:
            // about 100 * scale if it answers in scaled points, about 100 if it answers in layout
            // units.
            var span = GUIUtility.GUIToScreenPoint(new Vector2(100f, 0f)).x - GUIUtility.GUIToScreenPoint(Vector2.zero).x;
            // For example, with scale 1.5 a span of 150 is closer to 150 than to 100, so the flag
            // is true; a span of 100 makes it false. A scale within 0.01 of 1 cannot tell the two
            // cases apart, so the flag is false and Snap multiplies by roughly 1 either way.
            _screenPointScaled = Mathf.Abs(scale - 1f) > 0.01f
                && Mathf.Abs(span - 100f * scale) < Mathf.Abs(span - 100f);
        }

        private static Font GameFont()
        {
            // With the option off, null is returned, and every caller then draws in IMGUI's
            // built-in font.
            if (!Plugin.CfgGameFont.Value) return null;
            // Once the bold font has been found it is returned without any further search.
            if (_gameFont != null) return _gameFont;
            // FindObjectsOfTypeAll allocates the whole font list, so the search runs at most every
            // three seconds and twenty times; the stand-in is used meanwhile.
            if (_fontSearches >= 20 || Time.realtimeSinceStartup < _nextFontSearch) return _standInFont;
            // Both the time and the counter advance before the search, so a search that finds
            // nothing still uses up one of the twenty tries.
            _nextFontSearch = Time.realtimeSinceStartup + 3f;
            _fontSearches++;

            var fonts = Resources.FindObjectsOfTypeAll<Font>();
            var game = Named(fonts, "AveriaSerifLibre-Bold");
            if (game != null)
            {
                _gameFont = game;
                Drawable.Clear();
                Plugin.Log.LogInfo($"Using the game font '{game.name}' (dynamic: {game.dynamic}).");
                return _gameFont;
            }

            var standIn = Named(fonts, "AveriaSerifLibre-Regular") ?? Named(fonts, "Norsebold");
            if (standIn != _standInFont)
            {
                _standInFont = standIn;
                Drawable.Clear();
            }

            // Logged only on the first search, with up to 24 distinct loaded font names, so the
            // log is not flooded every three seconds.
            if (_fontSearches == 1)
                Plugin.Log.LogInfo($"Game font 'AveriaSerifLibre-Bold' is not loaded yet, using " +
                    $"{(standIn != null ? "'" + standIn.name + "'" : "the built-in font")} for now. Loaded fonts: " +
                    string.Join(", ", fonts.Where(f => f != null).Select(f => f.name).Distinct().Take(24)));
            return _standInFont;
        }

        // Resolved up front, so the first frame the mod draws already uses the right font and sprites.
        internal static void WarmUp()
        {
            // Both calls are throttled internally, so an early WarmUp just uses up one of their
            // tries ahead of time.
            GameFont();
            FindSprites();
        }

        private static Font Named(Font[] fonts, string name)
        {
            // Case-insensitive exact name match; null entries in the array are skipped, and null
            // is returned when nothing matches.
            return fonts.FirstOrDefault(f => f != null &&
                string.Equals(f.name, name, StringComparison.OrdinalIgnoreCase));
        }

        // The game's font where it has every letter of the text, the built-in one otherwise.
        private static Font FontFor(string text)
        {
            // A null game font is passed straight through, so the built-in font is used; empty
            // text takes the current font, since there is nothing to check.
            var game = GameFont();
            if (game == null || string.IsNullOrEmpty(text)) return game;

            bool fits;
            // Answers are cached per exact string, so each distinct text is scanned only once.
            if (Drawable.TryGetValue(text, out fits))
            {
                return fits ? game : null;
            }

            fits = true;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Spaces and control characters are not checked; only visible characters decide
                // whether the font fits.
                if (c <= ' ') continue;
                if (!game.HasCharacter(c)) { fits = false; break; }
            }

            // Distance and health strings change constantly, so once the cache passes 500 entries
            // it is emptied wholesale instead of growing without bound.
            if (Drawable.Count > 500) Drawable.Clear();
            Drawable[text] = fits;
            return fits ? game : null;
        }

        // True while the player is typing somewhere, so the mod's keys stay quiet.
        internal static bool Typing()
        {
            // The flag is raised only for the duration of TextInput.IsVisible, and the finally
            // block lowers it again even if that call throws.
            Patches.MenuModal.Asking = true;
            bool textInput;
            try
            {
                textInput = TextInput.IsVisible();
            }
            finally
            {
                Patches.MenuModal.Asking = false;
            }
            // The game's own text states: console, text input dialog, menu, map pin editing, then
            // chat focus.
            if (Console.IsVisible() || textInput || Menu.IsVisible() || Minimap.InTextInput()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // The keyboard captures come from the previous Draw, because this method can run
            // outside the GUI pass.
            if (MenuOpen && _menuHasKeyboard) return true;
            // With the menu closed, IMGUI focus counts only while the cursor is free; a locked
            // cursor means the player is back in control of the character.
            if (!MenuOpen && _otherHasKeyboard && Cursor.lockState != CursorLockMode.Locked) return true;

            // Last, a selected uGUI object counts when it carries a focused TextMeshPro or legacy
            // input field.
            var events = EventSystem.current;
            var selected = events != null ? events.currentSelectedGameObject : null;
            if (selected == null) return false;
            var input = selected.GetComponent<TMP_InputField>();
            if (input != null && input.isFocused) return true;
            var legacyInput = selected.GetComponent<InputField>();
            return legacyInput != null && legacyInput.isFocused;
        }

        private static bool InventoryInTheWay()
        {
            return InventoryGui.IsVisible();
        }

        internal static void Draw()
        {
            var player = Player.m_localPlayer;
            // Without a local player or HUD nothing is drawn, and the menu is marked closed, so it
            // does not reopen by itself when a player appears.
            if (player == null || Hud.instance == null) { MenuOpen = false; return; }

            // Styles are built here, before DrawMenu runs, because EnsureSkin derives _menuHead
            // from _menuLabel.
            EnsureStyles();
            // Offsets and widths are laid out for 1080 lines: the pass is scaled by the screen's
            // height and the HUD scale option.
            var scale = Screen.height / 1080f * Mathf.Clamp(Plugin.CfgHudScale.Value, 0.5f, 2f);
            // The previous matrix is restored in the finally block, so an exception in any draw
            // call cannot leave the scale applied to other GUI code.
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            var width = Screen.width / scale;
            var height = Screen.height / scale;
            _layoutWidth = width;
            _layoutHeight = height;
            // VanillaBars is handed the same factor, so that VanillaBars.Place receives rects in
            // the units of this pass.
            VanillaBars.Scale = scale;
            MeasureScreenSpace(scale);
            ReadTint();
            try
            {
                // Zeroed before drawing, so a panel that is hidden in this pass leaves no rect to
                // grab or frame.
                _membersRect = _meterRect = default;
                if (!Hud.IsUserHidden())
                {
                    DrawMarkers(player, scale, width, height);
                    DrawMark(player, scale, width, height);
                    DrawMembers(player);
                    DrawMeter();
                    DrawDuel(width);
                    DrawHoverPrompt(width, height);
                    // The invitation, ask and ready check boxes stack downward from y = 150; each
                    // Prompt call moves top down by 82.
                    var top = 150f;
                    DrawInvitation(width, ref top);
                    DrawAsk(width, ref top);
                    DrawReadyCheck(width, ref top);
                }
                // Focus is released on the one pass where the menu closes, so a menu text box does
                // not keep the keyboard.
                if (_menuWasOpen && !MenuOpen) GUIUtility.keyboardControl = 0;
                _menuWasOpen = MenuOpen;
                // The two captures are mutually exclusive, and Typing reads them until the next
                // pass.
                _menuHasKeyboard = MenuOpen && GUIUtility.keyboardControl != 0;
                _otherHasKeyboard = !MenuOpen && GUIUtility.keyboardControl != 0;
                // EditLayout draws the panel frames before DrawMenu, so the window is painted over
                // them.
                if (MenuOpen) { EditLayout(scale, width, height); DrawMenu(width, height); }
                else
                {
                    // Closing the menu in the middle of a drag commits the position reached so
                    // far.
                    if (_dragging != 0) EndDrag();
                    // The button is still tracked while the menu is closed, so a button held when
                    // the menu opens is not taken as a fresh press.
                    _mouseWasDown = Input.GetMouseButton(0);
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
            }
        }

        // ---- members ---------------------------------------------------------------

        private static void DrawMembers(Player me)
        {
            // Hidden while the map or the inventory is open, or when the option is off.
            if (!Plugin.CfgHud.Value || Minimap.IsOpen() || InventoryInTheWay()) return;
            // The configured position, or the live drag position while this panel is being
            // dragged.
            var at = MembersAt;
            var x = at.x;
            var y = at.y;
            var center = me.transform.position;
            var stamina = Plugin.CfgStamina.Value;

            var members = Client.Members;
            // Outside a group the panel is drawn only with the menu open, and then with the
            // placeholder members.
            var sample = !Client.InGroup;
            if (sample)
            {
                // Menu open with nothing grouped: two invented members, so the panel can be
                // placed against something that looks like a group.
                if (!MenuOpen) return;
                members = Samples;
                for (int i = 0; i < Samples.Count; i++)
                {
                    // The placeholders stand 12 and 42 metres east of the player, so their
                    // distance column reads 12 m and 42 m.
                    Samples[i].Name = Strings.T("sample_member", i + 1);
                    Samples[i].Pos = center + new Vector3(12f + 30f * i, 0f, 0f);
                }
            }

            // The title takes 26 units above the first member row.
            if (!sample && !string.IsNullOrEmpty(Client.GroupName))
            {
                // The group's own title, in its colour.
                Outlined(new Rect(x, y, 250f, 24f), Client.GroupName, _name, Palette.Of(Client.GroupColor));
                y += 26f;
            }

            foreach (var m in members)
            {
                // The local player is left out of the list.
                if (!sample && m.Id == Client.MyId) continue;

                // Offline members are grey and the leader gold; placeholders are always white.
                var tint = !m.Online ? Grey : (!sample && m.Id == Client.Leader) ? Gold : Color.white;

                var nameX = x;
                // During a ready check, online members get an 18-unit-wide square whose colour
                // shows their answer, and the name moves right to make room for it.
                if (!sample && Client.ReadyActive && m.Online)
                {
                    var accepted = m.Ready == (byte)Client.Answer.Ready;
                    var declined = m.Ready == (byte)Client.Answer.Declined;
                    var readyColor = accepted ? new Color(0.3f, 0.85f, 0.3f)
                            : declined ? new Color(0.9f, 0.2f, 0.2f)
                            : Grey;
                    Fill(new Rect(x - 1f, y + 5f, 14f, 14f), Panel);
                    Fill(new Rect(x + 1f, y + 7f, 10f, 10f), readyColor);
                    nameX = x + 18f;
                }
                // The name's width shrinks by the indent, so it still ends 180 units from x.
                Outlined(new Rect(nameX, y, 180f - (nameX - x), 24f), m.Name, _name, tint);

                // Distance in whole metres to the member's last reported position, or the offline
                // word.
                var dist = m.Online ? Mathf.RoundToInt(Vector3.Distance(center, m.Pos)) + " m" : Strings.T("offline");
                // Right-aligned in the last 110 of the row's 250 units, so it shares the line with
                // the name.
                Outlined(new Rect(x + 250f - 110f, y, 110f, 24f), dist, _right, m.Online ? Color.white : Grey);

                var bar = new Rect(x, y + 25f, 250f, 14f);
                var hasHealth = m.Online && m.MaxHp > 0f;
                // Health fraction from 0 to 1; zero when the member is offline or the maximum is
                // unknown, which also leaves the bar empty.
                var part = hasHealth ? Mathf.Clamp01(m.Hp / m.MaxHp) : 0f;
                var low = Alerts.IsLow(m);
                // Goes from 0 to 1 and back every 0.8 seconds of unscaled time, driving the red
                // pulse when health is low.
                var pulse = Mathf.PingPong(Time.unscaledTime * 2.5f, 1f);

                // The game's own bar when it can be placed, with a pulsing red over it when low;
                // otherwise a plain bar of our own.
                if (VanillaBars.Place(m.Id, VanillaBars.Kind.Health, bar, part))
                {
                    // The game bar was placed over this rect, so low health only lays a pulsing
                    // red wash over it, with alpha from 0.1 to 0.42.
                    if (low) Fill(bar, new Color(0.95f, 0.1f, 0.1f, 0.1f + 0.32f * pulse));
                }
                else
                {
                    // Fallback: a dark background that pulses red, with alpha from 0.35 to 0.9,
                    // when health is low, then a 1-unit inset fill.
                    Fill(bar, low ? new Color(0.9f, 0.1f, 0.1f, 0.35f + 0.55f * pulse) : Panel);
                    if (hasHealth)
                    {
                        // Fill colour blends from red at 0 to green at 1; half health gives the
                        // colour midway between them.
                        var color = Color.Lerp(new Color(0.85f, 0.18f, 0.15f), new Color(0.25f, 0.75f, 0.25f), part);
                        Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * part, bar.height - 2f), color);
                    }
                }
                // Rounded up, so a member at 0.4 HP still shows 1 rather than 0.
                if (hasHealth) Outlined(bar, Mathf.CeilToInt(m.Hp) + " / " + Mathf.CeilToInt(m.MaxHp),
                    _bar, Color.white);

                // Effects the member currently carries, to the bar's right at its own height.
                if (Plugin.CfgStatusIcons.Value && m.Online)
                    DrawEffects(m, bar.xMax + 6f, bar.y - 3f);

                // Thin bars follow 41 units below the row top, each taking 8 units when shown.
                var lane = y + 41f;
                if (stamina && m.Online && m.MaxStamina > 0f)
                {
                    ThinBar(m.Id, VanillaBars.Kind.Stamina, x, lane, 250f, m.Stamina / m.MaxStamina, StaminaColor);
                    lane += 8f;
                }
                if (Plugin.CfgEitr.Value && m.Online && m.MaxEitr > 0f)
                {
                    ThinBar(m.Id, VanillaBars.Kind.Eitr, x, lane, 250f, m.Eitr / m.MaxEitr, EitrColor);
                    lane += 8f;
                }
                // A member row with both thin bars is 66 units tall, and 50 tall with none.
                y = lane + 9f;
            }

            // A skill bonus line under the list when a group bonus is active.
            if (!sample && Client.BonusActive)
            {
                Outlined(new Rect(x, y, 330f, 22f), Strings.T("bonus_active", Client.SkillBonus), _bonus, Gold);
                y += 24f;
            }
            // The hit rect has a 6-unit margin around the content, a fixed width of 262, and a
            // height of at least 40, even when nothing but the title was drawn.
            _membersRect = new Rect(x - 6f, at.y - 6f, 262f, Mathf.Max(40f, y - at.y + 8f));
        }

        private static void DrawReadyCheck(float width, ref float top)
        {
            // Shown only while this player still owes an answer; the seconds left are rounded up.
            if (!Client.ReadyPending) return;
            Prompt(width, ref top,
                Strings.T("ready_question", Client.ReadyBy),
                Strings.T("ready_keys", Plugin.CfgAcceptKey.Value, Plugin.CfgDeclineKey.Value,
                    Mathf.CeilToInt(Client.ReadySecondsLeft)));
        }

        private static void ThinBar(long memberId, VanillaBars.Kind kind, float x, float y, float width, float part, Color color)
        {
            // The 7-unit-high bar is placed as a game bar first; the flat fill is drawn only when
            // VanillaBars.Place returns false.
            var rect = new Rect(x, y, width, 7f);
            if (VanillaBars.Place(memberId, kind, rect, part)) return;
            Fill(rect, Panel);
            Fill(new Rect(rect.x + 1f, rect.y + 1f, (rect.width - 2f) * Mathf.Clamp01(part), rect.height - 2f), color);
        }

        private static bool TryIcon(int hash, out Icon icon)
        {
            // One cache per ObjectDB, holding each icon's place in its sheet.
            if (_iconsFrom != ObjectDB.instance) { Icons.Clear(); _iconsFrom = ObjectDB.instance; }
            if (!Icons.TryGetValue(hash, out icon))
            {
                // A default Icon, with a null texture, is stored whenever the lookup fails or
                // throws, so that a missing icon is not looked up again on every frame.
                icon = new Icon();
                try
                {
                    var db = ObjectDB.instance;
                    var effect = db != null ? db.GetStatusEffect(hash) : null;
                    var sprite = effect != null ? effect.m_icon : null;
                    if (sprite != null && sprite.texture != null)
                    {
                        // Only the sprite's own part of its sheet, not the whole texture.
                        Rect place;
                        // Throwing here sends the case to the catch block, so a sprite that cannot
                        // be cut out is cached as a miss.
                        if (!Placed(sprite, out place)) throw new InvalidOperationException("no place in its sheet");
                        var texture = sprite.texture;
                        // The UV rect is the sprite's place divided by the sheet size; for
                        // example, a 32 by 32 sprite at 64,128 in a 512 by 512 sheet gives (0.125,
                        // 0.25, 0.0625, 0.0625).
                        icon = new Icon
                        {
                            Texture = texture,
                            Uv = new Rect(place.x / texture.width, place.y / texture.height,
                                          place.width / texture.width, place.height / texture.height)
                        };
                    }
                }
                catch { /* no usable icon: the effect is skipped */ }
                Icons[hash] = icon;
            }
            return icon.Texture != null;
        }

        // A rounded square used for the scrollbar track and thumb.
        private static Texture2D Rounded(Color color)
        {
            // A 12 by 12 texture with a 2-pixel solid core; each pixel's alpha falls with its
            // distance from the core, which rounds the corners to a radius of about 5.5 pixels.
            var texture = new Texture2D(12, 12, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 12; x++)
                {
                    // dx and dy are each pixel centre's distance outside the core, pixels 5 to 6
                    // on each axis, and 0 inside it. A corner pixel at (0,0) is about 6.4 away, so
                    // its alpha is 0; a pixel at (0,5) is 4.5 away, so its alpha is full.
                    var dx = Mathf.Max(0f, Mathf.Max(5f - (x + 0.5f), x + 0.5f - 7f));
                    var dy = Mathf.Max(0f, Mathf.Max(5f - (y + 0.5f), y + 0.5f - 7f));
                    var strength = Mathf.Clamp01(5.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    texture.SetPixel(x, y, new Color(color.r, color.g, color.b, color.a * strength));
                }
            // Apply uploads the pixels; until then the texture would draw blank.
            texture.Apply();
            return texture;
        }

        private static void DrawEffects(Client.Member member, float x, float y)
        {
            const float size = 20f;
            var drawn = 0;
            // At most six icons, 22 units apart; effects without a usable icon are skipped and
            // take no slot.
            foreach (var hash in member.Effects)
            {
                if (!TryIcon(hash, out var icon)) continue;
                var rect = new Rect(x + drawn * 22f, y, size, size);
                // A dark square one unit larger on every side sits behind each icon.
                Fill(new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f), Panel);
                GUI.DrawTextureWithTexCoords(rect, icon.Texture, icon.Uv);
                if (++drawn >= 6) break;
            }
        }

        private static Texture2D Arrow()
        {
            // Built once and marked HideAndDontSave, so it is not saved with the scene or shown in
            // the hierarchy.
            if (_arrow != null) return _arrow;
            _arrow = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            _arrow.hideFlags = HideFlags.HideAndDontSave;
            var clear = new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < 32; y++)
            {
                // Half-width shrinks linearly from 16 pixels on row 0 to 0 on row 31, so every row
                // is a centred span and the texture is a triangle.
                var half = (31 - y) / 31f * 16f;
                for (int x = 0; x < 32; x++)
                {
                    // one downward triangle, point at the target
                    _arrow.SetPixel(x, y, Mathf.Abs(x + 0.5f - 16f) <= half ? Color.white : clear);
                }
            }
            // The white pixels are tinted through GUI.color when drawn, so the one texture serves
            // both the dark shadow and the coloured arrow.
            _arrow.Apply();
            return _arrow;
        }

        private static void DrawMarkers(Player me, float scale, float width, float height)
        {
            // Needs a group and the option on; hidden while the map or the inventory is open.
            if (!Plugin.CfgMarkers.Value || !Client.InGroup || Minimap.IsOpen() || InventoryGui.IsVisible()) return;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            var mine = me.transform.position;
            // Members nearer than this distance, clamped to between 5 and 200 metres, get no
            // marker at all.
            var limit = Mathf.Clamp(Plugin.CfgMarkerDistance.Value, 5f, 200f);
            var middle = new Vector2(width / 2f, height / 2f);

            foreach (var m in Client.Members)
            {
                if (m.Id == Client.MyId || !m.Online) continue;
                var distance = Vector3.Distance(mine, m.Pos);
                if (distance < limit) continue;

                var tint = m.Id == Client.Leader ? Gold : Color.white;
                var caption = m.Name + "  " + Mathf.RoundToInt(distance) + " m";

                // Above the head, not at the feet.
                var screen = cam.WorldToScreenPoint(m.Pos + Vector3.up * 2.2f);
                // Screen pixels have their origin at the bottom left; flipping y and dividing by
                // scale turns them into this pass's layout units, which are top-left based.
                var sx = screen.x / scale;
                var sy = (Screen.height - screen.y) / scale;
                // Counts as visible only when in front of the camera and at least 60 units inside
                // every screen edge.
                var visible = screen.z > 0f && sx > 60f && sx < width - 60f && sy > 60f && sy < height - 60f;

                if (visible)
                {
                    // On screen: only the caption.
                    Outlined(new Rect(sx - 150f, sy - 24f, 300f, 22f), caption, _tag, tint);
                    continue;
                }

                var direction = new Vector2(sx - middle.x, sy - middle.y);
                // A point behind the camera projects mirrored, so the direction is flipped to
                // point toward where the member really is.
                if (screen.z <= 0f) direction = -direction;       // behind the camera
                // A point exactly in the middle has no direction, so it is treated as straight up.
                if (direction.sqrMagnitude < 0.0001f) direction = Vector2.up;
                direction.Normalize();

                // The arrow sits on an ellipse 110 units inside the screen edges; for example,
                // direction (1,0) on a 1920 by 1080 layout puts it at 1810, 540.
                var at = middle + new Vector2(direction.x * (width / 2f - 110f), direction.y * (height / 2f - 110f));
                // Adding 90 degrees to the direction's angle turns the arrow toward the member;
                // direction (1,0) gives a 90-degree turn.
                var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f;

                var matrix = GUI.matrix;
                // The pivot is passed multiplied by scale to match the scaled GUI.matrix this pass
                // draws under; the saved matrix is put back after both draws.
                GUIUtility.RotateAroundPivot(angle, at * scale);
                var oldColor = GUI.color;
                // A dark copy three units larger on each side goes down first, then the tinted
                // arrow on top of it.
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(new Rect(at.x - 13f, at.y - 13f, 26f, 26f), Arrow());
                GUI.color = tint;
                GUI.DrawTexture(new Rect(at.x - 10f, at.y - 10f, 20f, 20f), Arrow());
                GUI.color = oldColor;
                GUI.matrix = matrix;

                // the caption sits behind the arrow, toward the screen's middle
                var label = at - direction * 34f;
                Outlined(new Rect(label.x - 150f, label.y - 11f, 300f, 22f), caption, _tag, tint);
            }
        }

        private static void DrawHoverPrompt(float width, float height)
        {
            var target = Client.HoverTarget;
            // Nothing is shown while the menu is open.
            if (target == null || MenuOpen) return;

            // Saying nothing would read as the prompt having broken.
            var line = Client.HoverHasMod
                ? Strings.T("invite_prompt", Plugin.CfgInviteKey.Value, target.GetPlayerName())
                : Strings.T("no_mod_prompt", target.GetPlayerName());

            // Measured with the same font Outlined will pick, so the box fits the text.
            var measure = Measure(line, _prompt);
            // Centred horizontally and 70 units below the screen's middle, with 14 units of
            // padding on each side.
            var box = new Rect((width - measure.x) / 2f - 14f, height / 2f + 70f, measure.x + 28f, 34f);
            Box(box);
            Outlined(box, line, _prompt, Client.HoverHasMod ? Color.white : Grey);
        }

        private static void DrawInvitation(float width, ref float top)
        {
            // Only while an invitation is waiting.
            if (Client.InviteFrom == null) return;
            Prompt(width, ref top,
                Strings.T("invite_received", Client.InviteFrom),
                Strings.T("invite_keys", Plugin.CfgAcceptKey.Value, Plugin.CfgDeclineKey.Value));
        }

        private static void DrawMenu(float width, float height)
        {
            // A window taller or wider than the screen is drawn smaller instead of running off it.
            _menuFit = Mathf.Clamp(Mathf.Min((height - 10f) / _menu.height, (width - 10f) / _menu.width), 0.25f, 1f);
            // The visible area measured in the window's own, unshrunk units.
            var viewX = width / _menuFit;
            var viewY = height / _menuFit;
            if (!_menuPlaced)
            {
                _menuPlaced = true;
                // Centred on the first draw only.
                _menu.x = (viewX - _menu.width) / 2f;
                _menu.y = (viewY - _menu.height) / 2f;
            }
            // keep it reachable after the screen or the fit changed
            _menu.x = Mathf.Clamp(_menu.x, 120f - _menu.width, viewX - 120f);
            _menu.y = Mathf.Clamp(_menu.y, 0f, Mathf.Max(0f, viewY - 60f));

            EnsureSkin();

            var oldSkin = GUI.skin;
            var oldMatrix = GUI.matrix;
            GUI.skin = _skin;
            // Pixels per window unit, which MenuWindow uses while drawing the contents.
            _menuDrawScale = _drawScale * _menuFit;
            if (_menuFit < 1f)
                GUI.matrix = oldMatrix * Matrix4x4.Scale(new Vector3(_menuFit, _menuFit, 1f));
            // GUIStyle.none gives a window without its own background, because MenuFrame paints
            // it; the returned rect carries any drag made through GUI.DragWindow.
            try { _menu = GUI.Window(4738119, _menu, MenuWindow, GUIContent.none, GUIStyle.none); }
            finally { GUI.skin = oldSkin; GUI.matrix = oldMatrix; }
        }

        private static Rect MenuOnScreen()
        {
            // The window's rect in layout units, so EditLayout can ignore presses that land on the
            // menu.
            return new Rect(_menu.x * _menuFit, _menu.y * _menuFit,
                            _menu.width * _menuFit, _menu.height * _menuFit);
        }

        private static void EnsureStyles()
        {
            // The 1 by 1 white texture behind every Fill is created on the first call.
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.hideFlags = HideFlags.HideAndDontSave;
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            // Built once, from GUI.skin.label as it is at that first call; later changes to the
            // skin do not reach these styles.
            if (_name != null) return;
            // Each HUD style is derived from _name, inheriting bold, no wrapping and clipping
            // unless it overrides them; prompts and captions overflow instead of clipping.
            _name = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            _right = new GUIStyle(_name) { fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight };
            _bar = new GUIStyle(_name) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            _prompt = new GUIStyle(_name) { fontSize = 18, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            _menuLabel = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 14, richText = false };
            _tag = new GUIStyle(_name) { fontSize = 15, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            _bonus = new GUIStyle(_name) { fontSize = 14, clipping = TextClipping.Overflow };
            _meterLeft = new GUIStyle(_name) { fontSize = 13 };
            _meterRight = new GUIStyle(_name) { fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Overflow };
        }

        private static Vector2 Measure(string text, GUIStyle style)
        {
            // Measured with the same font the text will be drawn in.
            style.font = FontFor(text);
            return style.CalcSize(new GUIContent(text));
        }

        private static void Fill(Rect rect, Color color)
        {
            // The colour comes from tinting the white texture through GUI.color, which is then put
            // back.
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, _white);
            GUI.color = old;
        }

        // black shadow first so the numbers read over any terrain
        private static void Outlined(Rect rect, string text, GUIStyle style, Color color)
        {
            var old = GUI.color;
            // The text colour is white and the real colour goes through GUI.color, so one style
            // serves for both the shadow and the text.
            style.font = FontFor(text);
            style.normal.textColor = Color.white;
            // Four copies at 80% black, offset one unit left, right, up and down, form the
            // outline; the coloured text goes on top.
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(rect.x - 1f, rect.y, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x + 1f, rect.y, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x, rect.y - 1f, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.color = color;
            GUI.Label(rect, text, style);
            GUI.color = old;
        }

        // ---- prompts ---------------------------------------------------------------

        private static void Prompt(float width, ref float top, string line1, string line2)
        {
            var measure = Mathf.Max(Measure(line1, _prompt).x, Measure(line2, _prompt).x) + 60f;
            var box = new Rect((width - measure) / 2f, top, measure, 72f);
            Box(box);
            Outlined(new Rect(box.x, box.y + 6f, box.width, 30f), line1, _prompt, Gold);
            Outlined(new Rect(box.x, box.y + 36f, box.width, 30f), line2, _prompt, Color.white);
            // 72 units of box plus a 10-unit gap before the next prompt.
            top += 82f;
        }

        private static void DrawAsk(float width, ref float top)
        {
            // Only while an ask is pending; the seconds left are rounded up.
            if (!Asks.Pending) return;
            Prompt(width, ref top, Asks.Question(),
                Strings.T("ask_keys", Plugin.CfgAcceptKey.Value, Plugin.CfgDeclineKey.Value,
                    Mathf.CeilToInt(Extra.AskSecondsLeft)));
        }

        // ---- mark ------------------------------------------------------------------

        private static void Pointer(Vector2 at, float degrees, float scale, Color color, float size)
        {
            // Same drawing as the member markers, with a configurable size; the shadow is 3 units
            // larger on every side.
            var matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(degrees, at * scale);
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(at.x - size / 2f - 3f, at.y - size / 2f - 3f, size + 6f, size + 6f), Arrow());
            GUI.color = color;
            GUI.DrawTexture(new Rect(at.x - size / 2f, at.y - size / 2f, size, size), Arrow());
            GUI.color = oldColor;
            GUI.matrix = matrix;
        }

        private static void DrawMark(Player me, float scale, float width, float height)
        {
            // Needs the option on, a group and an active mark; hidden while the map or the
            // inventory is open.
            if (!Plugin.CfgMark.Value || !Client.InGroup || !Extra.Marked || Minimap.IsOpen() || InventoryGui.IsVisible()) return;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;

            var target = Marks.Target();
            // With a target, the point above it comes from Marks.Above; without one, it is the
            // stored mark position raised 2.5 metres.
            var above = target != null ? Marks.Above(target) : Extra.MarkPos + Vector3.up * 2.5f;
            var ground = target != null ? target.transform.position : Extra.MarkPos;
            // Distance is measured to the target's feet or to the stored position, rounded to
            // whole metres.
            var caption = Marks.Label() + "  " + Mathf.RoundToInt(Vector3.Distance(me.transform.position, ground)) + " m";
            if (target != null)
                caption += "  " + Mathf.CeilToInt(Mathf.Clamp01(target.GetHealthPercentage()) * 100f) + "%";

            var screen = cam.WorldToScreenPoint(above);
            var sx = screen.x / scale;
            var sy = (Screen.height - screen.y) / scale;
            // The top margin is 90 rather than 60, leaving room for the caption drawn 52 units
            // above the point.
            if (screen.z > 0f && sx > 60f && sx < width - 60f && sy > 90f && sy < height - 60f)
            {
                // On screen: an arrow pointing down at it, the caption above.
                Pointer(new Vector2(sx, sy - 14f), 180f, scale, MarkColor, 22f);
                Outlined(new Rect(sx - 200f, sy - 52f, 400f, 22f), caption, _tag, MarkColor);
                return;
            }

            var middle = new Vector2(width / 2f, height / 2f);
            var direction = new Vector2(sx - middle.x, sy - middle.y);
            if (screen.z <= 0f) direction = -direction;       // behind the camera
            if (direction.sqrMagnitude < 0.0001f) direction = Vector2.up;
            direction.Normalize();

            // Off screen, the arrow sits on an ellipse 160 units inside the edges, further in than
            // the member markers at 110.
            var at = middle + new Vector2(direction.x * (width / 2f - 160f), direction.y * (height / 2f - 160f));
            Pointer(at, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f, scale, MarkColor, 24f);
            var label = at - direction * 38f;
            Outlined(new Rect(label.x - 200f, label.y - 11f, 400f, 22f), caption, _tag, MarkColor);
        }

        // ---- meter -----------------------------------------------------------------

        private static string Clock(float seconds)
        {
            // Minutes and zero-padded seconds; for example, 125.7 seconds becomes 125, shown as
            // "2:05".
            var whole = Mathf.FloorToInt(seconds);
            return (whole / 60) + ":" + (whole % 60).ToString("00");
        }

        private static void DrawMeter()
        {
            // Cleared again here, so every early return leaves no hit rect unless the menu sets
            // one.
            _meterRect = default;
            if (!Plugin.CfgMeter.Value || Minimap.IsOpen() || InventoryInTheWay()) return;
            var at = MeterAt;
            // Only members who have dealt damage in the current fight, highest first.
            var rows = Client.InGroup && Extra.Fight
                ? Client.Members.Where(m => m.Dealt > 0f).OrderByDescending(m => m.Dealt).ToList()
                : new List<Client.Member>();
            // Hidden once the fight has been idle longer than the linger option, which is clamped
            // to between 5 and 600 seconds.
            if (rows.Count == 0 || Extra.FightIdle > Mathf.Clamp(Plugin.CfgMeterLinger.Value, 5, 600))
            {
                // Nothing to show: with the menu open the panel still gets a frame to move it by.
                if (MenuOpen) _meterRect = new Rect(at.x - 6f, at.y - 6f, 262f, 76f);
                return;
            }

            var total = rows.Sum(m => m.Dealt);
            // Bars are scaled against the top row, which is the largest; the floor of 1 avoids
            // dividing by zero.
            var most = Mathf.Max(1f, rows[0].Dealt);
            // At least one second, so damage per second stays finite at the start of a fight.
            var seconds = Mathf.Max(1f, Extra.FightSeconds);
            var y = at.y;
            Outlined(new Rect(at.x, y, 310f, 22f), Strings.T("meter_title", Clock(seconds), Mathf.RoundToInt(total)), _bonus, Gold);
            y += 24f;
            foreach (var m in rows)
            {
                var bar = new Rect(at.x, y, 250f, 19f);
                Fill(bar, Panel);
                // For example, 150 dealt against a top of 300 fills half of the inner 248 units,
                // that is 124. The local player's bar is orange and the others blue.
                Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * Mathf.Clamp01(m.Dealt / most), bar.height - 2f),
                    m.Id == Client.MyId ? new Color(0.85f, 0.58f, 0.12f, 0.85f) : new Color(0.22f, 0.48f, 0.8f, 0.85f));
                Outlined(new Rect(bar.x + 5f, bar.y, 120f, bar.height), m.Name, _meterLeft, Color.white);
                // Total dealt and the per-second rate; 300 over 60 seconds reads "300   5.0".
                Outlined(new Rect(bar.x, bar.y, bar.width - 5f, bar.height),
                    Mathf.RoundToInt(m.Dealt) + "   " + (m.Dealt / seconds).ToString("0.0") + Strings.T("meter_per_second"),
                    _meterRight, Color.white);
                y += 21f;
            }
            // Frame height runs from the title down to the last row, plus margins.
            _meterRect = new Rect(at.x - 6f, at.y - 6f, 262f, y - at.y + 10f);
        }

        // ---- layout ----------------------------------------------------------------

        private static Vector2 MembersAt
        {
            get
            {
                // The live drag position takes precedence over the config value.
                if (_dragging == PanelMembers) return _dragAt;
                return OnScreen(new Vector2(Plugin.CfgHudX.Value, Plugin.CfgHudY.Value));
            }
        }

        private static Vector2 MeterAt
        {
            get
            {
                if (_dragging == PanelMeter) return _dragAt;
                return OnScreen(new Vector2(Plugin.CfgMeterX.Value, Plugin.CfgMeterY.Value));
            }
        }

        private static Vector2 OnScreen(Vector2 at)
        {
            // Keeps at least 140 by 80 units of the panel on screen; Max(0) stops the clamp from
            // inverting on very small screens.
            return new Vector2(Mathf.Clamp(at.x, 0f, Mathf.Max(0f, _layoutWidth - 140f)),
                               Mathf.Clamp(at.y, 0f, Mathf.Max(0f, _layoutHeight - 80f)));
        }

        private static void Frame(Rect rect, string caption)
        {
            // A zero width means the panel was not drawn in this pass, so it gets no frame.
            if (rect.width <= 0f) return;
            var edge = new Color(1f, 0.82f, 0.32f, 0.9f);
            Fill(rect, new Color(1f, 0.82f, 0.32f, 0.1f));
            Fill(new Rect(rect.x, rect.y, rect.width, 2f), edge);
            Fill(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), edge);
            Fill(new Rect(rect.x, rect.y, 2f, rect.height), edge);
            Fill(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height), edge);
            // caption above the frame, or below it when there is no room above
            var captionY = rect.y >= 24f ? rect.y - 22f : rect.yMax + 2f;
            Outlined(new Rect(rect.x, captionY, 360f, 20f), caption + "  -  " + Strings.T("drag_hint"), _bonus, Gold);
        }

        private static void EditLayout(float scale, float width, float height)
        {
            // The frames are drawn on every event, but the mouse logic below runs only on Repaint,
            // so it happens once per pass.
            Frame(_membersRect, Strings.T("panel_members"));
            Frame(_meterRect, Strings.T("panel_meter"));
            if (Event.current.type != EventType.Repaint) return;

            // Mouse position from Input, converted into layout units with a top-left origin to
            // match the panel rects.
            var mouse = new Vector2(Input.mousePosition.x / scale, (Screen.height - Input.mousePosition.y) / scale);
            var down = Input.GetMouseButton(0);
            if (_dragging == 0)
            {
                // Only a fresh press that lands outside the menu window can start a drag.
                if (down && !_mouseWasDown && !MenuOnScreen().Contains(mouse))
                {
                    // The members panel wins when the two rects overlap.
                    if (_membersRect.width > 0f && _membersRect.Contains(mouse))
                    {
                        _dragAt = MembersAt;
                        _dragging = PanelMembers;
                    }
                    else if (_meterRect.width > 0f && _meterRect.Contains(mouse))
                    {
                        _dragAt = MeterAt;
                        _dragging = PanelMeter;
                    }
                    _dragOffset = mouse - _dragAt;
                }
            }
            else if (down)
            {
                // Size from this pass's rect, used to keep the whole panel inside the screen.
                var size = _dragging == PanelMembers ? _membersRect.size : _meterRect.size;
                // The panel follows the mouse, keeping the grab offset, and is clamped at least 6
                // units from the top and left edges and within the right and bottom edges.
                _dragAt = new Vector2(Mathf.Clamp(mouse.x - _dragOffset.x, 6f, Mathf.Max(6f, width - size.x)),
                                      Mathf.Clamp(mouse.y - _dragOffset.y, 6f, Mathf.Max(6f, height - size.y)));
            }
            else
            {
                // Releasing the button commits the position.
                EndDrag();
            }
            _mouseWasDown = down;
        }

        private static void EndDrag()
        {
            if (_dragging == PanelMembers)
            {
                // Rounded to whole units and written to the config, which MembersAt and MeterAt
                // read from then on.
                Plugin.CfgHudX.Value = Mathf.Round(_dragAt.x);
                Plugin.CfgHudY.Value = Mathf.Round(_dragAt.y);
            }
            else if (_dragging == PanelMeter)
            {
                Plugin.CfgMeterX.Value = Mathf.Round(_dragAt.x);
                Plugin.CfgMeterY.Value = Mathf.Round(_dragAt.y);
            }
            _dragging = 0;
        }

        private static void ResetLayout()
        {
            // Any drag in progress is dropped without committing, so the defaults are not
            // overwritten by EndDrag.
            _dragging = 0;
            Plugin.CfgHudX.Value = (float)Plugin.CfgHudX.DefaultValue;
            Plugin.CfgHudY.Value = (float)Plugin.CfgHudY.DefaultValue;
            Plugin.CfgMeterX.Value = (float)Plugin.CfgMeterX.DefaultValue;
            Plugin.CfgMeterY.Value = (float)Plugin.CfgMeterY.DefaultValue;
        }

        // ---- menu ------------------------------------------------------------------

        private static void MenuWindow(int id)
        {
            // Recorded per event, so Field can mark a click as its own.
            _menuMouseDown = Event.current.type == EventType.MouseDown;
            _clickInField = false;
            // Swapped for the window's factor during the contents and restored in the finally
            // block.
            var outerScale = _drawScale;
            _drawScale = _menuDrawScale;
            try
            {
                MenuContents();
            }
            catch (ExitGUIException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any other error is logged through Throttle.Warn, and the window stays up.
                Throttle.Warn("group menu", e);
            }
            finally
            {
                _drawScale = outerScale;
            }
            // a click anywhere but a text box takes the keyboard back from it
            if (_menuMouseDown && !_clickInField) GUIUtility.keyboardControl = 0;
        }

        private static void MenuContents()
        {
            // Tab changes and button actions wait for the next layout pass, so the controls of one
            // pass stay the same between its layout and its repaint.
            if (Event.current.type == EventType.Layout)
            {
                _tab = _pendingTab;
                if (_later != null)
                {
                    // Cleared before the call, so an action that sets _later again runs at the
                    // following Layout event.
                    var later = _later;
                    _later = null;
                    later();
                }
            }

            MenuFrame();
            GUILayout.BeginVertical();
            if (!Client.ServerPresent)
            {
                Label(Strings.T("no_server"));
            }
            else
            {
                var tabs = Tabs();
                // _tab is clamped, because the tab list can shrink between passes, for example
                // when the admin tab goes away.
                var current = Mathf.Clamp(_tab, 0, tabs.Count - 1);
                if (tabs.Count > 1)
                {
                    var picked = TabBar(current, tabs.Select(tab => Strings.T(tab)).ToArray());
                    // A pick is only recorded; it takes effect at the next Layout event.
                    if (picked != current) _pendingTab = picked;
                    Divider();
                }
                // The tab's contents scroll inside this view, and the matching EndScrollView
                // follows DrawTab.
                _tabScroll = Scroll(_tabScroll);
                DrawTab(tabs[current]);
                GUILayout.EndScrollView();
            }
            Divider();
            Label(Strings.T("layout_hint"));
            GUILayout.BeginHorizontal();
            // Restores the default positions of both panels.
            if (Btn(Strings.T("layout_reset"), GUILayout.Width(250f))) ResetLayout();
            if (Btn(Strings.T("close") + "  [" + Plugin.CfgMenuKey.Value + "]")) MenuOpen = false;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Closes the area that MenuFrame opened.
            GUILayout.EndArea();
            // Called after the contents, so buttons in the top 60 units still get their clicks
            // before the strip is used to drag the window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 60f));
        }

        private static void GroupTab()
        {
            if (Client.InviteFrom != null)
            {
                Label(Strings.T("invite_received", Client.InviteFrom));
                GUILayout.BeginHorizontal();
                // Deferred through _later, so the invitation section does not vanish between this
                // pass's Layout and Repaint events.
                if (Btn(Strings.T("accept"))) _later = () => Client.Respond(true);
                if (Btn(Strings.T("decline"))) _later = () => Client.Respond(false);
                GUILayout.EndHorizontal();
                Divider();
            }

            if (Asks.Pending)
            {
                Label(Asks.Question());
                GUILayout.BeginHorizontal();
                // The id is captured now, so the answer goes to the ask that was on screen even if
                // a new one arrives before the next Layout event.
                var asked = Extra.AskId;
                if (Btn(Strings.T("accept"))) _later = () => Asks.Answer(true, asked);
                if (Btn(Strings.T("decline"))) _later = () => Asks.Answer(false, asked);
                GUILayout.EndHorizontal();
                Divider();
            }

            if (!Client.InGroup)
            {
                Label(Strings.T("no_group"));
            }
            else
            {
                Head(Strings.T("members", Client.Members.Count, Client.MaxSize));
                // Teleport buttons appear only when the server supports the extras and teleports
                // are enabled.
                var teleport = Extra.Known && Extra.Teleport;
                // Loops over a copy, so calls that change Members during the loop cannot break the
                // enumeration.
                foreach (var member in Client.Members.ToList())
                {
                    GUILayout.BeginHorizontal();
                    var line = member.Name;
                    if (member.Id == Client.Leader) line += "  (" + Strings.T("leader") + ")";
                    if (!member.Online) line += "  - " + Strings.T("offline");
                    Label(line, GUILayout.Width(180f));
                    if (member.Id != Client.MyId)
                    {
                        if (teleport)
                        {
                            // Disabled for offline members; summon is offered only to the leader.
                            GUI.enabled = member.Online;
                            if (Btn(Strings.T("teleport_to"), GUILayout.Width(105f))) Teleports.Ask(member.Id, false);
                            if (Client.IsLeader && Btn(Strings.T("summon"), GUILayout.Width(85f))) Teleports.Ask(member.Id, true);
                            GUI.enabled = true;
                        }
                        if (Client.IsLeader)
                        {
                            if (Btn(Strings.T("promote"), GUILayout.Width(100f))) Client.Promote(member.Id);
                            if (Btn(Strings.T("kick"), GUILayout.Width(75f))) Client.Kick(member.Id);
                        }
                    }
                    GUILayout.EndHorizontal();
                }

                // anyone may take the lead while the leader is offline
                if (!Client.IsLeader
                    && Client.Members.Any(m => m.Id == Client.Leader && !m.Online)
                    && Btn(Strings.T("take_lead"), GUILayout.Width(250f)))
                    Client.Promote(Client.MyId);

                if (teleport && Extra.TeleportWait > 0f)
                    Label(Strings.T("teleport_wait", Mathf.CeilToInt(Extra.TeleportWait)));
                if (teleport && Teleports.CostText().Length > 0)
                    Label(Strings.T("teleport_cost", Teleports.CostText()));

                if (GuildsAndDuels.Bosses.Count > 0)
                {
                    // Bosses the group has beaten, plus the total bonus of count times BossBonus
                    // when that is positive.
                    var bosses = Strings.T("bosses_beaten", GuildsAndDuels.Bosses.Count, Words.Bosses(GuildsAndDuels.Bosses));
                    if (GuildsAndDuels.BossBonus > 0)
                        bosses += "  " + Strings.T("boss_bonus", GuildsAndDuels.Bosses.Count * GuildsAndDuels.BossBonus);
                    Label(bosses);
                }

                if (Client.IsLeader)
                {
                    Divider();
                    if (Btn(Strings.T("ready_button"))) Client.StartReadyCheck();

                    // The draft is loaded from the group's name only when the group id changes, so
                    // an edit in progress survives later passes.
                    if (_nameDraftFor != Client.GroupId)
                    {
                        _nameDraftFor = Client.GroupId;
                        _nameDraft = Client.GroupName ?? "";
                    }
                    GUILayout.BeginHorizontal();
                    Label(Strings.T("group_name"), GUILayout.Width(110f));
                    // The text box accepts at most 24 characters.
                    _nameDraft = Field(_nameDraft ?? "", 24, GUILayout.Width(260f));
                    if (Btn(Strings.T("save"), GUILayout.Width(110f)))
                    {
                        Client.SetGroupName(_nameDraft);
                        // Focus is dropped after saving, so Typing stops reporting that the player
                        // is typing.
                        GUIUtility.keyboardControl = 0;
                    }
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    Label(Strings.T("group_color"), GUILayout.Width(110f));
                    for (int i = 0; i < Palette.Colors.Length; i++)
                    {
                        // One swatch per palette colour; the current one has a white border.
                        if (Swatch(Palette.Colors[i], i == Client.GroupColor)) Client.SetGroupColor(i);
                    }
                    GUILayout.EndHorizontal();
                }

                Divider();
                GUILayout.BeginHorizontal();
                if (Btn(Strings.T("leave"))) Client.Leave();
                if (Extra.Known && Btn(Strings.T("meter_reset"), GUILayout.Width(200f))) Meter.AskReset();
                GUILayout.EndHorizontal();
            }

            Divider();
            Head(Strings.T("online_players"));
            // Not in a group, or the player is the leader or any member may invite, and the group
            // has room; && binds tighter than ||.
            var canInvite = !Client.InGroup
                || (Client.IsLeader || Client.AnyMemberCanInvite) && Client.Members.Count < Client.MaxSize;
            var listed = 0;
            _scroll = Scroll(_scroll, GUILayout.Height(140f));
            if (ZNet.instance != null)
            {
                foreach (var player in ZNet.instance.GetPlayerList())
                {
                    var uid = player.m_characterID.UserID;
                    // Skips entries without an id, the player themselves, and anyone who is
                    // already an online member.
                    if (uid == 0L || uid == ZNet.GetUID() || Client.Members.Any(m => m.Online && m.Uid == uid)) continue;
                    listed++;
                    GUILayout.BeginHorizontal();
                    var hasMod = Client.HasMod(uid);
                    Label(hasMod ? player.m_name : player.m_name + "  (" + Strings.T("no_mod") + ")", GUILayout.Width(330f));
                    // The invite button is disabled for players without the mod, and when this
                    // player cannot invite.
                    GUI.enabled = canInvite && hasMod;
                    if (Btn(Strings.T("invite"), GUILayout.Width(140f))) Client.Invite(uid);
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
            }
            if (listed == 0) Label(Strings.T("nobody_online"));
            GUILayout.EndScrollView();
        }

        private static void FinderTab()
        {
            if (!Extra.FinderOn)
            {
                Label(Strings.T("finder_off"));
                return;
            }
            // The list is requested every time this tab is drawn.
            Finder.RequestList();

            if (Client.IsLeader)
            {
                // Loaded from Extra.Note only when the group id changes, like the name draft.
                if (_noteDraftFor != Client.GroupId)
                {
                    _noteDraftFor = Client.GroupId;
                    _noteDraft = Extra.Note ?? "";
                }
                Label(Strings.T(Extra.Listed ? "finder_is_listed" : "finder_not_listed"));
                GUILayout.BeginHorizontal();
                Label(Strings.T("finder_note"), GUILayout.Width(110f));
                // The note box accepts at most 60 characters.
                _noteDraft = Field(_noteDraft ?? "", 60, GUILayout.Width(400f));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (Btn(Strings.T(Extra.Listed ? "finder_update" : "finder_list"), GUILayout.Width(250f)))
                {
                    Finder.Set(true, _noteDraft);
                    GUIUtility.keyboardControl = 0;
                }
                // Unlisting is available only while the group is listed.
                GUI.enabled = Extra.Listed;
                if (Btn(Strings.T("finder_unlist"), GUILayout.Width(250f)))
                {
                    Finder.Set(false, _noteDraft);
                    GUIUtility.keyboardControl = 0;
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                Divider();
            }
            else if (Client.InGroup)
            {
                Label(Strings.T("finder_leader_only"));
                Divider();
            }

            Head(Strings.T("finder_groups"));
            _finderScroll = Scroll(_finderScroll, GUILayout.Height(320f));
            var listed = 0;
            foreach (var entry in Finder.Groups.ToList())
            {
                // The player's own group is left out of the list.
                if (Client.InGroup && entry.Id == Client.GroupId) continue;
                listed++;
                var line = string.IsNullOrEmpty(entry.Name)
                    ? Strings.T("finder_group_of", entry.Leader)
                    : entry.Name + "  (" + entry.Leader + ")";
                line += "   " + entry.Count + "/" + entry.Max;
                if (!entry.LeaderOnline) line += "  - " + Strings.T("offline");
                // The note goes on a second line of the same label.
                if (!string.IsNullOrEmpty(entry.Note)) line += "\n" + entry.Note;

                GUILayout.BeginHorizontal();
                Label(line, GUILayout.Width(380f));
                // Joining needs no current group, an online leader and a free place.
                GUI.enabled = !Client.InGroup && entry.LeaderOnline && entry.Count < entry.Max;
                if (Btn(Strings.T("finder_join"), GUILayout.Width(140f))) Finder.Join(entry.Id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (listed == 0) Label(Strings.T("finder_none"));
            GUILayout.EndScrollView();
        }

        private static List<string> Tabs()
        {
            // The group tab always comes first; _tab is an index into this list, not a tab key.
            var tabs = new List<string> { "tab_group" };
            if (Extra.Known) tabs.Add("tab_finder");
            if (GuildsAndDuels.Known)
            {
                tabs.Add("tab_guild");
                tabs.Add("tab_duel");
                if (GuildsAndDuels.IsAdmin) tabs.Add("tab_admin");
            }
            return tabs;
        }

        private static void DrawTab(string tab)
        {
            // Any key that is not matched, including tab_group, draws the group tab.
            switch (tab)
            {
                case "tab_finder": FinderTab(); return;
                case "tab_guild": GuildTab(); return;
                case "tab_duel": DuelTab(); return;
                case "tab_admin": AdminTab(); return;
                default: GroupTab(); return;
            }
        }

        // A button that has to be pressed twice within four seconds.
        private static bool ConfirmButton(string what, string label, params GUILayoutOption[] options)
        {
            // The first press arms the key for four seconds and relabels the button; a second
            // press within that time returns true and disarms it. Arming another key replaces the
            // first, because only one key is held.
            var armed = _confirmWhat == what && Time.realtimeSinceStartup < _confirmUntil;
            if (!Btn(armed ? Strings.T("confirm_again") : label, options)) return false;
            if (armed)
            {
                _confirmWhat = "";
                return true;
            }
            _confirmWhat = what;
            _confirmUntil = Time.realtimeSinceStartup + 4f;
            return false;
        }

        // ---- guilds and duels -------------------------------------------------------

        private static void DrawDuel(float width)
        {
            // Shown only during a duel, in a group, with the option on.
            if (!Plugin.CfgDuelScore.Value || !Client.InGroup || !GuildsAndDuels.InDuel) return;
            var line = Strings.T("duel_hud", GuildsAndDuels.MyScore, GuildsAndDuels.TheirScore, Words.Title(GuildsAndDuels.EnemyName),
                Clock(GuildsAndDuels.DuelSecondsLeft));
            var measure = Measure(line, _prompt).x + 60f;
            // A 44-unit-high box centred at y = 92, above the stacked prompts.
            var box = new Rect((width - measure) / 2f, 92f, measure, 44f);
            Box(box);
            Outlined(box, line, _prompt, MarkColor);
        }

        private static string RankWord(byte rank)
        {
            // Rank 2 or higher reads as leader, 1 as officer, and anything else as member.
            if (rank >= 2) return Strings.T("leader");
            return rank == 1 ? Strings.T("guild_officer") : Strings.T("guild_member");
        }

        private static void GuildTab()
        {
            if (!GuildsAndDuels.GuildsOn)
            {
                Label(Strings.T("guild_off"));
                return;
            }
            // Guild info is requested every time this tab is drawn.
            Guilds.RequestInfo();

            // A guild id of 0 means no guild, so the form for creating one is shown.
            if (GuildsAndDuels.GuildId == 0)
            {
                Label(Strings.T("guild_none"));
                Divider();
                GUILayout.BeginHorizontal();
                Label(Strings.T("guild_name"), GUILayout.Width(150f));
                _guildName = Field(_guildName ?? "", 24, GUILayout.Width(260f));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                Label(Strings.T("guild_tag"), GUILayout.Width(150f));
                // The tag box accepts at most four characters.
                _guildTag = Field(_guildTag ?? "", 4, GUILayout.Width(80f));
                GUILayout.EndHorizontal();
                if (Btn(Strings.T("guild_create"), GUILayout.Width(250f)))
                {
                    Guilds.Create(_guildName, _guildTag);
                    GUIUtility.keyboardControl = 0;
                }
                return;
            }

            var rank = GuildsAndDuels.GuildRank;
            Head(GuildsAndDuels.GuildName + "  [" + GuildsAndDuels.GuildTag + "]   " + Strings.T("members", Guilds.Members.Count, Guilds.Max));
            if (Guilds.Bosses.Count > 0)
                Label(Strings.T("bosses_beaten", Guilds.Bosses.Count, Words.Bosses(Guilds.Bosses)));

            _guildScroll = Scroll(_guildScroll, GUILayout.Height(170f));
            foreach (var member in Guilds.Members.ToList())
            {
                GUILayout.BeginHorizontal();
                var line = member.Name + "  (" + RankWord(member.Rank) + ")";
                if (!member.Online) line += "  - " + Strings.T("offline");
                Label(line, GUILayout.Width(235f));
                if (member.Id != Client.MyId)
                {
                    // Rank 2 and up may promote members to officer, demote officers, and hand over
                    // the lead.
                    if (rank >= 2)
                    {
                        if (member.Rank == 0)
                        {
                            if (Btn(Strings.T("guild_promote"), GUILayout.Width(115f))) Guilds.SetRank(member.Id, 1);
                        }
                        else if (Btn(Strings.T("guild_demote"), GUILayout.Width(115f)))
                        {
                            Guilds.SetRank(member.Id, 0);
                        }
                        // Handing over the lead needs two presses; the key includes the member's
                        // id, so each row arms on its own.
                        if (ConfirmButton("lead" + member.Id, Strings.T("promote"), GUILayout.Width(100f)))
                            Guilds.SetRank(member.Id, 2);
                    }
                    // Kicking is offered only for members of a lower rank than the player.
                    if (rank > member.Rank && Btn(Strings.T("kick"), GUILayout.Width(75f))) Guilds.Kick(member.Id);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            if (rank >= 2)
            {
                Divider();
                GUILayout.BeginHorizontal();
                Label(Strings.T("guild_color"), GUILayout.Width(110f));
                for (int i = 0; i < Palette.Colors.Length; i++)
                {
                    if (Swatch(Palette.Colors[i], i == GuildsAndDuels.GuildColor)) Guilds.SetColor(i);
                }
                GUILayout.EndHorizontal();
            }

            // Officers and above may invite online players who have the mod, and may open the
            // vault.
            if (rank >= 1)
            {
                Divider();
                Head(Strings.T("guild_invite_title"));
                var listed = 0;
                _guildInviteScroll = Scroll(_guildInviteScroll, GUILayout.Height(80f));
                if (ZNet.instance != null)
                {
                    foreach (var player in ZNet.instance.GetPlayerList())
                    {
                        var uid = player.m_characterID.UserID;
                        if (uid == 0L || uid == ZNet.GetUID() || !Client.HasMod(uid)) continue;
                        listed++;
                        GUILayout.BeginHorizontal();
                        Label(player.m_name, GUILayout.Width(330f));
                        if (Btn(Strings.T("invite"), GUILayout.Width(140f))) Guilds.Invite(uid);
                        GUILayout.EndHorizontal();
                    }
                }
                if (listed == 0) Label(Strings.T("nobody_online"));
                GUILayout.EndScrollView();

                Divider();
                Label(Strings.T("vault_hint"));
                if (Btn(Strings.T("vault_button"), GUILayout.Width(450f))) Vault.Toggle();
            }

            Divider();
            Label(Strings.T("guild_chat_hint"));
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Leaving needs two presses, and so does disbanding, which only rank 2 and up may do.
            if (ConfirmButton("leave", Strings.T("guild_leave"), GUILayout.Width(250f))) Guilds.Leave();
            if (rank >= 2 && ConfirmButton("disband", Strings.T("guild_disband"), GUILayout.Width(250f))) Guilds.Disband();
            GUILayout.EndHorizontal();
        }

        private static void DuelTab()
        {
            if (!GuildsAndDuels.DuelsOn)
            {
                Label(Strings.T("duel_off"));
                return;
            }

            var me = Player.m_localPlayer;
            if (GuildsAndDuels.Arena && me != null)
            {
                // Horizontal distance only; height is ignored.
                var dx = me.transform.position.x - GuildsAndDuels.ArenaCentre.x;
                var dz = me.transform.position.z - GuildsAndDuels.ArenaCentre.z;
                // Metres outside the arena circle, 0 when inside; for example, 50 metres from the
                // centre of a 40-metre arena gives 10.
                var outside = Mathf.Max(0f, Mathf.Sqrt(dx * dx + dz * dz) - GuildsAndDuels.ArenaRadius);
                Label(outside <= 0f ? Strings.T("arena_inside") : Strings.T("arena_info", Mathf.RoundToInt(outside)));
            }
            else
            {
                Label(Strings.T("arena_none"));
            }
            Divider();

            // During a duel, the tab shows only the score, the target, the rules and the give-up
            // button, which is for the leader only.
            if (GuildsAndDuels.InDuel)
            {
                Label(Strings.T("duel_hud", GuildsAndDuels.MyScore, GuildsAndDuels.TheirScore, Words.Title(GuildsAndDuels.EnemyName),
                    Clock(GuildsAndDuels.DuelSecondsLeft)));
                if (GuildsAndDuels.DuelTarget > 0) Label(Strings.T("duel_target", GuildsAndDuels.DuelTarget));
                Label(Strings.T("duel_rules"));
                if (Client.IsLeader && ConfirmButton("giveup", Strings.T("duel_give_up"), GUILayout.Width(250f)))
                    Duels.GiveUp();
                return;
            }

            if (!Client.InGroup)
            {
                Label(Strings.T("duel_need_group"));
                return;
            }

            // The list of challengeable groups is requested every time this part is drawn.
            Duels.RequestList();
            if (Client.IsLeader) Head(Strings.T("duel_groups"));
            else Label(Strings.T("duel_leader_only"));

            var listed = 0;
            _duelScroll = Scroll(_duelScroll, GUILayout.Height(320f));
            foreach (var entry in Duels.Groups.ToList())
            {
                listed++;
                var line = Words.Title(entry.Title) + "   (" + entry.Count + ")";
                if (entry.Busy) line += "  - " + Strings.T("duel_in_progress");
                else if (!entry.LeaderOnline) line += "  - " + Strings.T("offline");
                GUILayout.BeginHorizontal();
                Label(line, GUILayout.Width(380f));
                // A challenge needs the player to lead, and the other group's leader to be online
                // and not already in a duel.
                GUI.enabled = Client.IsLeader && entry.LeaderOnline && !entry.Busy;
                if (Btn(Strings.T("duel_challenge"), GUILayout.Width(140f))) Duels.Challenge(entry.Id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (listed == 0) Label(Strings.T("duel_none"));
            GUILayout.EndScrollView();
        }

        // ---- admin -----------------------------------------------------------------

        private static void AdminEntries(List<Admin.Entry> entries, byte disband, byte remove)
        {
            // Loops over a copy of the list; disband and remove are action codes passed straight
            // to Admin.Act, and the confirm key pairs the disband code with the entry's id.
            foreach (var entry in entries.ToList())
            {
                GUILayout.BeginHorizontal();
                Label(Words.Title(entry.Title) + "   (" + entry.People.Count + ")", GUILayout.Width(380f));
                if (ConfirmButton("adm" + disband + "_" + entry.Id, Strings.T("admin_disband"), GUILayout.Width(140f)))
                    Admin.Act(disband, entry.Id, 0L);
                GUILayout.EndHorizontal();

                foreach (var person in entry.People)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(24f);
                    Label(person.Online ? person.Name : person.Name + "  - " + Strings.T("offline"), GUILayout.Width(356f));
                    // Removing a person happens on one press, with the entry's id and the person's
                    // id.
                    if (Btn(Strings.T("kick"), GUILayout.Width(140f))) Admin.Act(remove, entry.Id, person.Id);
                    GUILayout.EndHorizontal();
                }
            }
        }

        private static void AdminTab()
        {
            Admin.RequestList();
            _adminScroll = Scroll(_adminScroll, GUILayout.Height(400f));
            Head(Strings.T("admin_groups", Admin.Groups.Count));
            // Codes 1 and 2 act on groups, 3 and 4 on guilds.
            AdminEntries(Admin.Groups, 1, 2);
            Divider();
            Head(Strings.T("admin_guilds", Admin.GuildList.Count));
            AdminEntries(Admin.GuildList, 3, 4);
            GUILayout.EndScrollView();

            Divider();
            Label(Strings.T(GuildsAndDuels.Arena ? "admin_arena_set" : "admin_arena_none", Mathf.RoundToInt(GuildsAndDuels.ArenaRadius)));
            GUILayout.BeginHorizontal();
            Label(Strings.T("arena_radius"), GUILayout.Width(150f));
            _arenaRadius = Field(_arenaRadius ?? "", 4, GUILayout.Width(60f));
            if (Btn(Strings.T("arena_set_here"), GUILayout.Width(200f)))
            {
                GUIUtility.keyboardControl = 0;
                float radius;
                // Parsed with the invariant culture, so "12.5" works whatever the system locale;
                // text that does not parse, and values of zero or below, are ignored.
                if (float.TryParse(_arenaRadius, NumberStyles.Float, CultureInfo.InvariantCulture, out radius) && radius > 0f)
                    Admin.SetArena(radius);
            }
            GUI.enabled = GuildsAndDuels.Arena;
            // Clearing sends a radius of 0, and the button is disabled when no arena is set.
            if (ConfirmButton("arena", Strings.T("arena_clear"), GUILayout.Width(150f))) Admin.SetArena(0f);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ---- look ------------------------------------------------------------------

        internal static void NewScene()
        {
            // the sprites are looked for again in the new scene
            _panelSprite = null;
            // The title font is not reset, and the search counter and timer restart, so
            // FindSprites may search six more times.
            _buttonSprite = null;
            _fieldSprite = null;
            _spriteSearches = 0;
            _nextSpriteSearch = 0f;
        }

        private static void ReadTint()
        {
            var text = (Plugin.CfgMenuTint.Value ?? "").Trim();
            // Parsed again only when the option text changes.
            if (text == _tintText) return;
            _tintText = text;
            // A leading '#' is added when missing, so both "8F5C3D" and "#8F5C3D" parse.
            if (text.Length > 0 && text[0] != '#') text = "#" + text;
            // Alpha is ignored.
            _panelTint = UnityEngine.ColorUtility.TryParseHtmlString(text, out var color)
                ? new Color(color.r, color.g, color.b, 1f) : DefaultTint;
        }

        /// <summary>
        /// The first name, in the order given, whose sprite can be cut out wins, so the order sets
        /// the preference.
        /// </summary>
        private static Sprite SpriteNamed(Sprite[] sprites, params string[] names)
        {
            foreach (var name in names)
            {
                var sprite = sprites.FirstOrDefault(s => s != null && s.name == name && s.texture != null);
                if (sprite != null && Placed(sprite, out _)) return sprite;
            }
            return null;
        }

        // Where the sprite sits in its texture, if it can be cut out as a plain rectangle: packed
        // sprites count only when rectangle-packed and not rotated.
        private static bool Placed(Sprite sprite, out Rect place)
        {
            place = default;
            try
            {
                // Tightly packed or rotated sprites have no plain rectangle in their sheet, so
                // they are rejected.
                if (sprite.packed && (sprite.packingMode != SpritePackingMode.Rectangle
                                      || sprite.packingRotation != SpritePackingRotation.None))
                    return false;
                // The sprite's textureRect has to match its rect within half a pixel, which
                // rejects sprites whose transparent edges were trimmed.
                place = sprite.textureRect;
                var crop = sprite.rect;
                return place.width > 0 && place.height > 0
                    && Mathf.Abs(place.width - crop.width) < 0.5f
                    && Mathf.Abs(place.height - crop.height) < 0.5f;
            }
            catch { return false; }
        }

        // Looked for at most six times, ten seconds apart, until all three are found.
        private static void FindSprites()
        {
            // Stops once all three sprites are found, and otherwise after six tries ten seconds
            // apart.
            if (_panelSprite != null && _buttonSprite != null && _fieldSprite != null) return;
            if (_spriteSearches >= 6 || Time.realtimeSinceStartup < _nextSpriteSearch) return;
            _nextSpriteSearch = Time.realtimeSinceStartup + 10f;
            _spriteSearches++;

            var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            if (_panelSprite == null)
                _panelSprite = SpriteNamed(sprites, "woodpanel_trophys", "woodpanel_settings");
            if (_buttonSprite == null)
                _buttonSprite = SpriteNamed(sprites, "button");
            if (_fieldSprite == null)
                _fieldSprite = SpriteNamed(sprites, "text_field");
            // The title font is looked for on every try until one is found, Norsebold before
            // Norse.
            if (_titleFont == null)
            {
                var fonts = Resources.FindObjectsOfTypeAll<Font>();
                _titleFont = Named(fonts, "Norsebold") ?? Named(fonts, "Norse");
            }

            var report = "panel " + Describe(_panelSprite) + ", button " + Describe(_buttonSprite)
                         + ", text box " + Describe(_fieldSprite)
                         + ", title font " + (_titleFont != null ? "'" + _titleFont.name + "'" : "the body font");
            // Written to the log only when the outcome differs from the last report.
            if (report == _lookLogged) return;
            _lookLogged = report;
            Plugin.Log.LogInfo($"Menu look: {report}.");
        }

        private static string Describe(Sprite sprite)
        {
            if (sprite == null) return "plain";
            var edges = sprite.border;
            // The borders are printed in left, top, right, bottom order, taken from border x, w, z
            // and y.
            return "'" + sprite.name + "' " + Mathf.RoundToInt(sprite.rect.width) + "x" + Mathf.RoundToInt(sprite.rect.height)
                 + " (edges " + edges.x + "/" + edges.w + "/" + edges.z + "/" + edges.y
                 + ", at " + (Placed(sprite, out var at) ? at.x + "," + at.y + " " + at.width + "x" + at.height : "no place")
                 + " in a " + sprite.texture.width + "x" + sprite.texture.height + " sheet)";
        }

        // Moves a coordinate onto a whole device pixel, so the pieces of a sliced sprite meet
        // without seams.
        private static float Snap(float value, bool vertical)
        {
            // A coordinate is moved onto a whole device pixel. For example, with a factor of 1.5
            // and _screenPointScaled false, 10.3 maps to 15.45 pixels, rounds to 15, and comes
            // back as 10.0.
            var factor = _drawScale > 0f ? _drawScale : 1f;
            var point = GUIUtility.GUIToScreenPoint(vertical ? new Vector2(0f, value) : new Vector2(value, 0f));
            var screen = (vertical ? point.y : point.x) * (_screenPointScaled ? 1f : factor);
            return value + (Mathf.Round(screen) - screen) / factor;
        }

        // Nine-slice drawing of a sprite over a rect, using the sprite's borders.
        private static void Sliced(Rect rect, Sprite sprite, Color tint)
        {
            // Drawn only on Repaint, for sprites that still have a texture.
            if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
            var atlas = sprite.texture;

            if (!Placed(sprite, out var place)) return;
            // Border components are x = left, y = bottom, z = right and w = top, in sprite pixels.
            Vector4 borders = sprite.border;
            var left = borders.x;
            var bottom = borders.y;
            var right = borders.z;
            var top = borders.w;

            // When the rect is smaller than its borders, they shrink proportionally; for example,
            // 20 + 20 borders in a 30-unit width give a fit of 0.75, so each edge is 15.
            var fit = 1f;
            if (left + right > rect.width && left + right > 0f) fit = Mathf.Min(fit, rect.width / (left + right));
            if (top + bottom > rect.height && top + bottom > 0f) fit = Mathf.Min(fit, rect.height / (top + bottom));

            // Column and row edges of the nine pieces, each snapped to device pixels.
            var xs = new[] { rect.x, rect.x + left * fit, rect.xMax - right * fit, rect.xMax };
            var ys = new[] { rect.y, rect.y + top * fit, rect.yMax - bottom * fit, rect.yMax };
            for (int i = 0; i < 4; i++) { xs[i] = Snap(xs[i], false); ys[i] = Snap(ys[i], true); }

            // source borders measured inward from the drawn place, and the V flipped over that place
            var src = new[] { place.x, place.x + left, place.xMax - right, place.xMax };
            var sv = new[] { place.yMax, place.yMax - top, place.y + bottom, place.y };

            var oldColor = GUI.color;
            // The tint is multiplied by the current GUI.color, so a faded disabled state carries
            // through.
            GUI.color = new Color(tint.r * oldColor.r, tint.g * oldColor.g, tint.b * oldColor.b, tint.a * oldColor.a);
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    var draw = Rect.MinMaxRect(xs[col], ys[row], xs[col + 1], ys[row + 1]);
                    if (draw.width <= 0f || draw.height <= 0f) continue;

                    var u1 = src[col] / atlas.width;
                    var u2 = src[col + 1] / atlas.width;
                    var v2 = sv[row + 1] / atlas.height;
                    var v1 = sv[row] / atlas.height;
                    // Pieces with a zero border are skipped, along with empty draw rects.
                    if (u2 <= u1 || v1 <= v2) continue;
                    GUI.DrawTextureWithTexCoords(draw, atlas, new Rect(u1, v2, u2 - u1, v1 - v2), true);
                }
            GUI.color = oldColor;
        }

        private static void EnsureSkin()
        {
            // Both calls run every time the menu is drawn; FindSprites limits itself.
            FindSprites();
            Languages.WriteTemplate();
            // Everything below is built once.
            if (_skin != null && _btn != null) return;

            _clear = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _clear.hideFlags = HideFlags.HideAndDontSave;
            _clear.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
            _clear.Apply();

            _track = Rounded(new Color(0f, 0f, 0f, 0.5f));
            _thumb = Rounded(new Color(0.82f, 0.6f, 0.3f, 1f));

            // A copy, so the skin that other GUI code uses is left untouched.
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;

            // Scrollbars: a rounded track and thumb, no arrow buttons.
            foreach (var bar in new[] { _skin.verticalScrollbar, _skin.horizontalScrollbar })
            {
                bar.normal.background = _track;
                // A 5-pixel border matches the rounded corners of the 12-pixel textures, so they
                // stretch without distortion.
                bar.border = new RectOffset(5, 5, 5, 5);
                bar.padding = new RectOffset(0, 0, 0, 0);
            }
            _skin.verticalScrollbar.fixedWidth = 12f;
            _skin.verticalScrollbar.margin = new RectOffset(4, 0, 0, 0);
            _skin.horizontalScrollbar.fixedHeight = 12f;
            _skin.horizontalScrollbar.margin = new RectOffset(0, 0, 4, 0);

            foreach (var thumb in new[] { _skin.verticalScrollbarThumb, _skin.horizontalScrollbarThumb })
            {
                thumb.normal.background = _thumb;
                thumb.hover.background = _thumb;
                thumb.active.background = _thumb;
                thumb.border = new RectOffset(5, 5, 5, 5);
                thumb.padding = new RectOffset(0, 0, 0, 0);
            }
            _skin.verticalScrollbarThumb.fixedWidth = 12f;
            _skin.horizontalScrollbarThumb.fixedHeight = 12f;

            foreach (var arrow in new[] { _skin.verticalScrollbarUpButton, _skin.verticalScrollbarDownButton,
                                          _skin.horizontalScrollbarLeftButton, _skin.horizontalScrollbarRightButton })
            {
                arrow.normal.background = null;
                arrow.hover.background = null;
                arrow.active.background = null;
                // Arrow buttons get zero size and no background, so the thumb uses the whole
                // track.
                arrow.fixedWidth = 0f;
                arrow.fixedHeight = 0f;
            }
            _skin.scrollView.normal.background = null;
            _skin.settings.cursorColor = Color.white;
            // Text selection uses the menu's orange at 45% alpha.
            _skin.settings.selectionColor = new Color(1f, 0.631f, 0.235f, 0.45f);

            // Buttons draw their own background (Pressable); the style only carries the text.
            _btn = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(8, 8, 7, 7),
                margin = new RectOffset(3, 3, 3, 3),
            };
            _btn.normal.textColor = Orange;
            _btn.hover.textColor = new Color(1f, 0.8f, 0.5f);
            _btn.hover.background = _clear;
            _btn.active.textColor = Color.white;
            _btn.active.background = _clear;
            // The selected tab uses the button style with white text.
            _tabOn = new GUIStyle(_btn);
            _tabOn.normal.textColor = Color.white;
            _tabOn.hover.textColor = Color.white;

            // The text box's background is drawn by Field before the text.
            _field = new GUIStyle
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = 14,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(9, 9, 5, 5),
                margin = new RectOffset(3, 3, 3, 3),
                fixedHeight = 28f,
            };
            _field.normal.textColor = Color.white;
            _field.focused.textColor = Color.white;
            // With the same transparent background when focused, the box's look does not change
            // while typing.
            _field.focused.background = _clear;

            _title = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 30,
                wordWrap = false,
                clipping = TextClipping.Overflow,
            };
            _title.normal.textColor = Color.white;

            // Derived from _menuLabel, which EnsureStyles has already built by the time Draw
            // reaches DrawMenu.
            _menuHead = new GUIStyle(_menuLabel)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
            };
        }

        private static void Box(Rect rect)
        {
            // Prompt boxes use the panel sprite at 95% alpha with the menu tint, or a flat dark
            // fill.
            if (_panelSprite != null) Sliced(rect, _panelSprite, new Color(_panelTint.r, _panelTint.g, _panelTint.b, 0.95f));
            else Fill(rect, Panel);
        }

        private static void MenuFrame()
        {
            var area = new Rect(0f, 0f, _menu.width, _menu.height);
            // Background and title are painted on Repaint only; the area at the end is opened on
            // every event, so layout stays consistent.
            if (Event.current.type == EventType.Repaint)
            {
                // The game's panel sprite when found, a flat fill otherwise.
                if (_panelSprite != null) Sliced(area, _panelSprite, _panelTint);
                else
                {
                    Fill(area, new Color(0.10f, 0.08f, 0.06f, 0.94f));
                    Fill(new Rect(0f, 0f, area.width, 2f), Orange);
                }
                // The heading font only when it has every letter of the title.
                var title = Strings.T("menu_title");
                // The heading font is used only when it has every visible character of the title;
                // otherwise the title falls back to FontFor.
                var heading = _titleFont != null && title.All(c => c <= ' ' || _titleFont.HasCharacter(c))
                    ? _titleFont : FontFor(title);
                var titleRect = new Rect(0f, 16f, area.width, 40f);
                var old = GUI.color;
                _title.font = heading;
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                // A dark copy offset by 2 units goes under the orange title.
                GUI.Label(new Rect(titleRect.x + 2f, titleRect.y + 2f, titleRect.width, titleRect.height), title, _title);
                GUI.color = Orange;
                GUI.Label(titleRect, title, _title);
                GUI.color = old;
            }
            // Contents sit 32 units in from the sides, 66 from the top and 30 from the bottom;
            // MenuContents closes the area with EndArea.
            GUILayout.BeginArea(new Rect(32f, 66f, _menu.width - 64f, _menu.height - 66f - 30f));
        }

        private static bool Btn(string text, params GUILayoutOption[] options)
        {
            // A plain, unlit button in the menu style.
            return Pressable(text, _btn, false, options);
        }

        private static bool Pressable(string text, GUIStyle style, bool lit, GUILayoutOption[] options)
        {
            style.font = FontFor(text);
            var content = new GUIContent(text);
            // The rect is reserved on every event, so that the Layout and Repaint events see the
            // same controls.
            var rect = GUILayoutUtility.GetRect(content, style, options);
            if (Event.current.type == EventType.Repaint)
            {
                // Darker when disabled or pressed, brighter under the pointer or when lit.
                var hot = GUI.enabled && rect.Contains(Event.current.mousePosition);
                // Disabled buttons are faded grey, pressed ones darker, hovered or lit ones full
                // white, and the rest slightly dimmed.
                var shade = !GUI.enabled ? new Color(0.55f, 0.55f, 0.55f, 0.6f)
                                  : hot && Input.GetMouseButton(0) ? new Color(0.6f, 0.6f, 0.6f)
                                  : hot || lit ? Color.white : new Color(0.8f, 0.8f, 0.8f);
                if (_buttonSprite != null) Sliced(rect, _buttonSprite, shade);
                else
                {
                    // Without the button sprite: a brown fill shaded the same way, with a dark
                    // 2-unit line along the bottom.
                    Fill(rect, new Color(0.22f * shade.r, 0.16f * shade.g, 0.10f * shade.b, 0.95f * shade.a));
                    Fill(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), new Color(0f, 0f, 0f, 0.5f));
                }
            }
            // A label wider than its button is drawn in a smaller font rather than clipped.
            var size = style.fontSize;
            if (Event.current.type == EventType.Repaint)
            {
                var width = style.CalcSize(content).x;
                if (width > rect.width + 0.5f)
                    style.fontSize = Mathf.Max(9, Mathf.FloorToInt(size * rect.width / width));
            }

            // GUI.Button handles the click; the style draws no background of its own, only the
            // text.
            var clicked = GUI.Button(rect, content, style);
            style.fontSize = size;
            return clicked;
        }

        private static int TabBar(int selected, string[] labels)
        {
            GUILayout.BeginHorizontal();
            for (var i = 0; i < labels.Length; i++)
            {
                // The selected tab uses the white-text style and is lit.
                if (Pressable(labels[i], i == selected ? _tabOn : _btn, i == selected, new GUILayoutOption[0])) selected = i;
            }
            GUILayout.EndHorizontal();
            return selected;
        }

        private static string Field(string text, int maxLength, params GUILayoutOption[] options)
        {
            text = text ?? "";
            _field.font = FontFor(text);
            var rect = GUILayoutUtility.GetRect(new GUIContent(text), _field, options);
            // A MouseDown inside the box is recorded, so MenuWindow does not take focus away from
            // it.
            if (_menuMouseDown && rect.Contains(Event.current.mousePosition)) _clickInField = true;
            if (Event.current.type == EventType.Repaint)
            {
                if (_fieldSprite != null) Sliced(rect, _fieldSprite, Color.white);
                else Fill(rect, new Color(0f, 0f, 0f, 0.6f));
            }
            // The maxLength argument caps how many characters the box accepts.
            return GUI.TextField(rect, text, maxLength, _field);
        }

        private static Vector2 Scroll(Vector2 position, params GUILayoutOption[] options)
        {
            // No forced scrollbars and no background; every caller pairs this with
            // GUILayout.EndScrollView.
            return GUILayout.BeginScrollView(position, false, false,
                GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, GUIStyle.none, options);
        }

        private static bool Swatch(Color color, bool picked)
        {
            // A fixed 30 by 24 swatch with a 2-unit border, white when picked.
            var rect = GUILayoutUtility.GetRect(30f, 24f, GUILayout.Width(30f), GUILayout.Height(24f));
            if (Event.current.type == EventType.Repaint)
            {
                Fill(rect, picked ? Color.white : new Color(0f, 0f, 0f, 0.7f));
                Fill(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), color);
            }
            // An invisible button over the swatch reports the click.
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        // A thin black and orange line between sections, fading out toward both ends.
        private static void Divider()
        {
            GUILayout.Space(8f);
            var rect = GUILayoutUtility.GetRect(10f, 3f, GUILayout.ExpandWidth(true), GUILayout.Height(3f));
            if (Event.current.type == EventType.Repaint && rect.width > 40f)
            {
                // Falls back to a factor of 1 if _drawScale is not positive.
                var factor = _drawScale > 0f ? _drawScale : 1f;
                var line = Snap(rect.y, true);
                // One device pixel when the factor is a whole one, and still visible otherwise
                var thin = Mathf.Max(1f, Mathf.Round(factor)) / factor;
                // six pieces at each end, fainter toward the edge
                const float piece = 26f / 6f;
                // Each end fades over 26 units in six pieces about 4.33 units wide, with strength
                // rising from 1/7 at the edge to 6/7.
                for (int n = 0; n < 6; n++)
                {
                    var strength = (n + 1f) / 7f;
                    foreach (var x in new[] { rect.x + n * piece, rect.xMax - (n + 1) * piece })
                    {
                        Fill(new Rect(x, line, piece, thin), new Color(0f, 0f, 0f, 0.75f * strength));
                        Fill(new Rect(x, line + thin, piece, thin), new Color(1f, 0.72f, 0.42f, 0.42f * strength));
                    }
                }
                // The middle section between the faded ends is drawn at full strength.
                Fill(new Rect(rect.x + 26f, line, rect.width - 52f, thin), new Color(0f, 0f, 0f, 0.75f));
                Fill(new Rect(rect.x + 26f, line + thin, rect.width - 52f, thin), new Color(1f, 0.72f, 0.42f, 0.42f));
            }
            GUILayout.Space(8f);
        }

        private static void Label(string text, params GUILayoutOption[] options)
        {
            Written(text, _menuLabel, Body, options);
        }

        // Text with a one-pixel black shadow, in the font that can draw it.
        private static void Written(string text, GUIStyle style, Color color, GUILayoutOption[] options)
        {
            style.font = FontFor(text);
            var content = new GUIContent(text);
            var rect = GUILayoutUtility.GetRect(content, style, options);
            // The rect is reserved on every event, but the text is painted only on Repaint.
            if (Event.current.type != EventType.Repaint) return;

            var old = GUI.color;
            // White text, tinted through GUI.color for both the shadow and the line.
            style.normal.textColor = Color.white;
            // The shadow and the text both take their alpha from the current GUI.color, so
            // disabled sections dim as a whole.
            GUI.color = new Color(0f, 0f, 0f, 0.8f * old.a);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), content, style);
            GUI.color = new Color(color.r, color.g, color.b, color.a * old.a);
            GUI.Label(rect, content, style);
            GUI.color = old;
        }

        private static void Head(string text, params GUILayoutOption[] options)
        {
            // Falls back to the label style if the heading style has not been built.
            Written(text, _menuHead ?? _menuLabel, Orange, options);
        }
    }
}
