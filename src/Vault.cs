using UnityEngine;

namespace GardeRio
{
    /// <summary>
    /// A chest that belongs to the guild: who may open one, and setting one up or putting it back.
    /// </summary>
    internal static class Vault
    {
        internal static void Tell(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }


        /// <summary>
        /// A stable hash gives the same key on every client and the server, which
        /// string.GetHashCode does not promise.
        /// </summary>
        internal static readonly int Key = "HLG_guild_vault".GetStableHashCode();

        /// <summary>The guild a chest is set up for, or 0 if it is an ordinary one.</summary>
        internal static int Of(Container container)
        {
            ZNetView view = container != null ? container.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            int vault = zdo != null ? zdo.GetInt(Key, 0) : 0;
            // A stored id counts only once the roster is known and that guild still exists.
            // Otherwise the chest reads as ordinary.
            return vault != 0 && Roster.GuildsKnown && Roster.GuildExists(vault) ? vault : 0;
        }

        /// <summary>May this player open it. The roster from the last broadcast is all the client has.</summary>
        internal static bool MayOpen(Container container, int vault, long playerId)
        {
            // An id of 0 is never allowed to open a vault.
            if (playerId == 0) return false;
            // Members of the guild may open it, and so may whoever built the chest.
            if (Roster.GuildIdOf(playerId) == vault) return true;

            Piece piece = container != null ? container.GetComponent<Piece>() : null;
            return piece != null && piece.GetCreator() == playerId;
        }

        /// <summary>
        /// Set this chest as the guild's vault, or - on one that already is - put it back.
        /// </summary>
        internal static void Toggle()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Plugin.CfgEnabled.Value) return;

            if (!Client.ServerPresent || GuildsAndDuels.GuildId == 0)
            {
                Tell(Strings.T("guild_none"));
                return;
            }
            // Rank 0 members may not set or clear vaults. Any higher rank may.
            if (GuildsAndDuels.GuildRank == 0)
            {
                Tell(Strings.T("guild_no_rank"));
                return;
            }

            GameObject hover = player.GetHoverObject();
            Container container = hover != null ? hover.GetComponentInParent<Container>() : null;
            ZNetView view = container != null ? container.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { Tell(Strings.T("vault_look")); return; }
            // A chest someone has open is not changed.
            if (container.IsInUse()) { Tell(Localization.instance != null ? Localization.instance.Localize("$msg_inuse") : "In use"); return; }

            int current = Of(container);
            if (current == GuildsAndDuels.GuildId)
            {
                // Yours - so simply take it back off.
                view.ClaimOwnership();
                view.GetZDO().Set(Key, 0);
                Tell(Strings.T("vault_cleared"));
                return;
            }
            // Another guild's vault can be neither cleared nor taken over here.
            if (current != 0) { Tell(Strings.T("vault_other")); return; }

            // Yours in the sense that the game says so - you placed it.
            Piece piece = container.GetComponent<Piece>();
            if (piece == null || !piece.IsCreator()) { Tell(Strings.T("vault_not_yours")); return; }

            view.ClaimOwnership();
            view.GetZDO().Set(Key, GuildsAndDuels.GuildId);
            Tell(Strings.T("vault_set", GuildsAndDuels.GuildName));
        }
    }
}
