using UnityEngine;

namespace GardeRio
{
    /// <summary>Asking a teleport, summoning a player, and going where he said yes to.</summary>
    internal static class Teleports
    {
        /// <summary>Whether the local player may travel now: alive, carrying nothing the game
        /// forbids in a portal, and able to pay the price.</summary>
        internal static bool CanTravel()
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return false;

            // The host's TeleportAnyItems switch is passed straight to the game's item check.
            if (!me.IsTeleportable(Extra.TeleportAnyItems))
            {
                me.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }

            // The price is only checked here; it is taken after the teleport succeeded.
            return CanPay(me);
        }

        private static string CostName()
        {
            // No price is set, or the item is unknown to ObjectDB: travel is free.
            if (GuildsAndDuels.CostAmount <= 0 || string.IsNullOrEmpty(GuildsAndDuels.CostItem) || ObjectDB.instance == null) return null;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(GuildsAndDuels.CostItem);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_name : null;
        }

        /// <summary>The price as the window shows it ("10 x Flint"), or "" when there's nothing to pay.</summary>
        internal static string CostText()
        {
            string name = CostName();
            return name != null ? GuildsAndDuels.CostAmount + " x " + Words.Game(name) : "";
        }

        private static bool CanPay(Player me)
        {
            string name = CostName();
            if (name == null || me.GetInventory().CountItems(name) >= GuildsAndDuels.CostAmount) return true;

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Strings.T("teleport_cost_missing", CostText()));
            return false;
        }

        /// <summary>Charges the player - once, after the teleport happened.</summary>
        private static void Pay(Player me)
        {
            string name = CostName();
            if (name != null) me.GetInventory().RemoveItem(name, GuildsAndDuels.CostAmount);
        }

        internal static void Ask(long memberId, bool summon)
        {
            // A summon brings the other member here, so only a plain teleport checks the asker's
            // own travel.
            if (!summon && !CanTravel()) return;

            ZPackage pkg = new ZPackage();
            pkg.Write((byte)Net.C.TeleportAsk);
            pkg.Write(memberId);
            pkg.Write(summon);
            Net.ToServer(pkg);
        }

        /// <summary>Takes the player where he said yes to: stepping off whatever he is attached to
        /// first, paying on success and telling the server.</summary>
        internal static void Go(Vector3 position, string toName)
        {
            Player me = Player.m_localPlayer;
            // Checked again here because inventory and items may have changed since the question
            // was asked.
            if (me == null || me.IsDead() || !CanTravel()) return;

            // If the player is still attached or in bed after this, no teleport is tried and the
            // result counts as failed.
            if (me.IsAttached()) me.AttachStop();

            bool ok = false;
            if (!me.IsAttached() && !me.InBed())
            {
                // A target farther than 60 m counts as a distant teleport for TeleportTo.
                bool distant = Vector3.Distance(me.transform.position, position) > 60f;
                ok = me.TeleportTo(position + Vector3.up * 0.25f, me.transform.rotation, distant);
            }

            if (ok)
            {
                // Paid only on success, and then the host is told.
                Pay(me);
                ZPackage pkg = new ZPackage();
                pkg.Write((byte)Net.C.TeleportStarted);
                Net.ToServer(pkg);
            }

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    Strings.T(ok ? "teleport_going" : "teleport_failed", toName));
        }
    }
}
