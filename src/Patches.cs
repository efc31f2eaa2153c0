using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// Where the mod joins the game. Each class patches one method of the game; Plugin.Awake applies
    /// them one by one, so a class that no longer fits the game leaves the others working.
    /// </summary>
    internal static class Patches
    {
        /// <summary>The world's network is up: the two RPCs go on its new router, and the look is searched for again.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        internal static class GameStart
        {
            private static void Postfix()
            {
                Net.Register();
                Ui.NewScene();
                VanillaBars.NewScene();
            }
        }

        /// <summary>The terminal builds its command list once; /g, /p, /gu and /gvault go on it.</summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        internal static class ChatCommands
        {
            private static void Postfix()
            {
                GroupChat.RegisterCommands();
                Guilds.RegisterCommands();
            }
        }

        /// <summary>
        /// A player's hit on another player is dropped on the victim's machine when they share a group
        /// and friendly fire in groups is off, or share a guild, friendly fire in guilds is off and
        /// their groups are not in a duel with each other.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class FriendlyFire
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (!Plugin.CfgEnabled.Value || !Client.ServerPresent || hit == null) return true;
                Player victim = __instance as Player;
                Player attacker = hit.GetAttacker() as Player;
                if (victim == null || attacker == null || attacker == victim) return true;

                long a = attacker.GetPlayerID(), b = victim.GetPlayerID();
                if (Roster.Same(a, b) && !Client.FriendlyFire) return false;
                if (Roster.SameGuild(a, b) && !GuildsAndDuels.GuildFriendlyFire && !Duels.IsEnemy(a)) return false;
                return true;
            }
        }

        /// <summary>The local player fell: the group is told where.</summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        internal static class DeathNotice
        {
            // A prefix, so the place is read before the game moves the player on.
            private static void Prefix(Player __instance)
            {
                if (Plugin.CfgEnabled.Value && __instance == Player.m_localPlayer)
                    Client.SendDied(__instance.transform.position);
            }
        }

        /// <summary>Whoever empties a tombstone clears its owner's death marker.</summary>
        [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
        internal static class TombstoneEmptied
        {
            private static void Postfix(TombStone __instance)
            {
                if (Plugin.CfgEnabled.Value) Client.SendDeathCleared(__instance.GetOwner());
            }
        }

        /// <summary>Skill gains grow by the group's bonus while another member is near.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        internal static class SkillBonus
        {
            private static void Prefix(ref float value)
            {
                if (Plugin.CfgEnabled.Value && Client.BonusActive) value *= 1f + Client.SkillBonus / 100f;
            }
        }

        /// <summary>A map ping made while the group ping key is held goes to the group alone.</summary>
        [HarmonyPatch(typeof(Chat), nameof(Chat.SendPing))]
        internal static class GroupPingKey
        {
            private static bool Prefix(Vector3 position)
            {
                if (!Plugin.CfgEnabled.Value || !Client.InGroup || !Input.GetKey(Plugin.CfgGroupPingKey.Value)) return true;
                Client.SendPing(position);
                return false;
            }
        }

        /// <summary>The health a character loses to a hit is credited on the meter.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class DamageMeter
        {
            private static void Prefix(Character __instance, out float __state)
            {
                __state = __instance.GetHealth();
            }

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (Plugin.CfgEnabled.Value) Meter.Record(__instance, hit, __state - __instance.GetHealth());
            }
        }

        /// <summary>A creature's hit on a player grows with the extra members of his group around him.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class ScaleEnemyDamage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                Player player = __instance as Player;
                if (!Plugin.CfgEnabled.Value || player == null || hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker.IsPlayer()) return;
                int extra = Scaling.ExtraOf(Roster.GroupIdOf(player.GetPlayerID()), player.transform.position);
                if (extra > 0) hit.ApplyModifier(1f + Scaling.Damage / 100f * extra);
            }
        }

        /// <summary>
        /// A hit on a creature shrinks, so that killing it takes 1 + Health percent more for each extra
        /// member of the group behind the hit. The creature and its hit are kept for its drop list.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class ScaleEnemyHealth
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!Plugin.CfgEnabled.Value || hit == null || __instance.IsPlayer()) return;
                Scaling.Victim = __instance;
                Scaling.Hit = hit;
                int extra = Scaling.ExtraOf(Scaling.GroupBehind(__instance, hit), __instance.transform.position);
                if (extra > 0) hit.ApplyModifier(1f / (1f + Scaling.Health / 100f * extra));
            }
        }

        /// <summary>A dying creature drops more for each extra member of the group behind its last hit; bosses do not.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        internal static class ScaleLoot
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                Character victim = __instance.GetComponent<Character>();
                if (!Plugin.CfgEnabled.Value || __result == null || victim == null || victim.m_boss || victim != Scaling.Victim) return;
                int extra = Scaling.ExtraOf(Scaling.GroupBehind(victim, Scaling.Hit), victim.transform.position);
                if (extra <= 0) return;
                float factor = 1f + Scaling.Loot / 100f * extra;
                // Each stack is rounded to the nearest whole item: 5 at 1.2 gives 6, 2 at 1.2 stays 2.
                for (int i = 0; i < __result.Count; i++)
                    __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, Mathf.RoundToInt(__result[i].Value * factor));
            }
        }

        /// <summary>A boss's death is reported with the players around it.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class BossDeath
        {
            private static void Prefix(Character __instance)
            {
                if (Plugin.CfgEnabled.Value && __instance.m_boss) Progress.BossDied(__instance);
            }
        }

        /// <summary>A ward also lets its builder's group, and his guild, through.</summary>
        [HarmonyPatch(typeof(PrivateArea), "IsPermitted")]
        internal static class GroupWard
        {
            private static void Postfix(PrivateArea __instance, long playerID, ref bool __result)
            {
                if (__result || !Plugin.CfgEnabled.Value) return;
                Piece piece = __instance.GetComponent<Piece>();
                long builder = piece != null ? piece.GetCreator() : 0L;
                if ((Roster.Wards && Roster.Same(builder, playerID)) || (Roster.GuildWards && Roster.SameGuild(builder, playerID)))
                    __result = true;
            }
        }

        /// <summary>A guild vault opens by the vault's rule; a private chest also opens for its builder's group.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
        internal static class GroupChest
        {
            private static void Postfix(Container __instance, long playerID, ref bool __result)
            {
                if (!Plugin.CfgEnabled.Value) return;
                int vault = Vault.Of(__instance);
                if (vault != 0)
                {
                    __result = Vault.MayOpen(__instance, vault, playerID);
                    return;
                }
                if (__result || !Roster.Chests || __instance.m_privacy != Container.PrivacySetting.Private) return;
                Piece piece = __instance.GetComponent<Piece>();
                if (piece != null && Roster.Same(piece.GetCreator(), playerID)) __result = true;
            }
        }

        /// <summary>A vault says so first in its hover text.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        internal static class VaultHover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!Plugin.CfgEnabled.Value) return;
                int vault = Vault.Of(__instance);
                if (vault != 0) __result = Strings.T("vault_label", Roster.TagOfGuild(vault)) + "\n" + __result;
            }
        }

        /// <summary>A vault cannot be taken down by a player who may not open it.</summary>
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        internal static class VaultRemoval
        {
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                if (!__result || !Plugin.CfgEnabled.Value || piece == null) return;
                Container container = piece.GetComponent<Container>();
                int vault = Vault.Of(container);
                if (vault != 0 && !Vault.MayOpen(container, vault, __instance.GetPlayerID())) __result = false;
            }
        }

        /// <summary>The name over another player: the guild tag in the guild's colour, and a group member's name in the group's colour.</summary>
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        internal static class NameTag
        {
            // The huds and their fields are not public, so they are found by name.
            private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

            private static void Postfix(EnemyHud __instance)
            {
                if (!Plugin.CfgEnabled.Value || !Plugin.CfgNameTags.Value || Huds == null) return;
                IDictionary huds = Huds.GetValue(__instance) as IDictionary;
                if (huds == null) return;
                foreach (object hud in huds.Values)
                {
                    Traverse data = Traverse.Create(hud);
                    Player player = data.Field("m_character").GetValue() as Player;
                    TMP_Text label = data.Field("m_name").GetValue() as TMP_Text;
                    if (player == null || label == null || player == Player.m_localPlayer) continue;

                    long id = player.GetPlayerID();
                    string name = player.GetPlayerName();
                    if (Client.IsMember(id) && Client.GroupColor > 0)
                        name = "<color=" + Palette.Hex(Client.GroupColor) + ">" + name + "</color>";
                    // A guild without a colour shows its tag in the light blue of guild chat.
                    if (Roster.TagOf(id, out string tag, out int color))
                        name = "<color=" + (color > 0 ? Palette.Hex(color) : "#7DC8FF") + ">[" + tag + "]</color> " + name;
                    label.text = name;
                }
            }
        }

        /// <summary>While a duel or the arena holds PvP on, it cannot be switched off.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetPVP))]
        internal static class PvpSwitch
        {
            private static bool Prefix(bool enabled)
            {
                return enabled || !Plugin.CfgEnabled.Value || !Duels.PvpHeld;
            }
        }

        /// <summary>
        /// On the server a routed message's sender is the machine whose connection it came on, whatever
        /// the message claims, so no machine can speak for another or as the server.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        internal static class RealSender
        {
            private static void Prefix(ZRpc rpc, ZPackage pkg)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
                ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                if (peer == null) return;

                int start = pkg.GetPos();
                ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg);
                if (data.m_senderPeerID == peer.m_uid)
                {
                    pkg.SetPos(start);
                    return;
                }
                data.m_senderPeerID = peer.m_uid;
                pkg.Clear();
                data.Serialize(pkg);
                pkg.SetPos(0);
            }
        }

        /// <summary>What changed is written before the server shuts down.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        internal static class ServerShutdown
        {
            private static void Prefix()
            {
                try { Server.Flush(); }
                catch (System.Exception e) { Throttle.Warn("saving on shutdown", e); }
            }
        }

        /// <summary>
        /// The open menu counts as a text box, so the game holds its keys back. Ui.Typing raises Asking
        /// for its own call, to hear the game's real answer.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
        internal static class MenuModal
        {
            internal static bool Asking;

            private static void Postfix(ref bool __result)
            {
                if (!Asking && Ui.MenuOpen) __result = true;
            }
        }

        /// <summary>While the menu is open the cursor stays free and visible.</summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        internal static class MenuCursor
        {
            private static void Postfix()
            {
                if (!Ui.MenuOpen) return;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>While the menu is open the player reacts to no game key.</summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        internal static class MenuInput
        {
            private static void Postfix(ref bool __result)
            {
                if (Ui.MenuOpen) __result = false;
            }
        }

        /// <summary>While the menu is open the local player does not attack.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        internal static class MenuAttack
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (!Ui.MenuOpen || __instance != Player.m_localPlayer) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>While the menu is open the mouse does not turn the view.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        internal static class MenuLook
        {
            private static void Prefix(ref Vector2 mouseLook)
            {
                if (Ui.MenuOpen) mouseLook = Vector2.zero;
            }
        }

        /// <summary>While the menu is open the local player does not move.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        internal static class MenuMovement
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
            {
                if (!Ui.MenuOpen || __instance != Player.m_localPlayer) return;
                movedir = Vector3.zero;
                jump = crouch = run = autoRun = false;
            }
        }
    }
}
