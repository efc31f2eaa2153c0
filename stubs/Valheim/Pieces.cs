// Stand-in for the game's built pieces: chests, wards and tombstones, with the game's own access checks.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public override string ToString() => m_userID ?? "";
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    internal ZNetView m_nview;

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
}

public class Container : MonoBehaviour, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "$piece_chest_wood";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    internal ZNetView m_nview;
    readonly Inventory m_inventory = new Inventory();

    internal void Setup(ZNetView view)
    {
        m_nview = view;
        view.Register<long>("RequestOpen", RPC_RequestOpen);
        view.Register<bool>("OpenRespons", RPC_OpenRespons);
        view.Register<bool>("SetInUse", (sender, inUse) => { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse); });
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName() + "\n[E] Open";

    public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        Piece piece = GetComponent<Piece>();
        return piece != null && piece.GetCreator() == playerID;
    }

    /// <summary>Opening a chest, as the game's use key does.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        long playerID = Player.m_localPlayer.GetPlayerID();
        if (!CheckAccess(playerID))
        {
            character.GetComponent<Player>().Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse();
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_inUse, true);
        ZRoutedRpc.instance.InvokeRoutedRPC(uid, m_nview.GetZDO().m_uid, "OpenRespons", granted);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        InventoryGui.instance.Show(this);
    }

    internal void Close() { if (m_nview.IsValid()) m_nview.InvokeRPC("SetInUse", false); }

    /// <summary>Moves everything into the player's inventory.</summary>
    public bool TakeAll(Humanoid character)
    {
        foreach (var item in m_inventory.TakeAll())
            character.GetInventory().Put(new[] { item });
        return true;
    }
}

/// <summary>A ward: in its radius only its builder and those it permits may open and take down.</summary>
public class PrivateArea : MonoBehaviour, Hoverable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    internal Piece m_piece;

    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Any ward whose view is valid counts as switched on in this stub, while the game's ward can
    /// be switched off by its builder and then blocks nobody.
    /// </summary>
    public bool IsEnabled() => m_piece != null && m_piece.m_nview != null && m_piece.m_nview.IsValid();
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName();

    /// <summary>
    /// Only the builder is permitted in this stub, while the game's ward also lets in every player
    /// on its permitted list.
    /// </summary>
    private bool IsPermitted(long playerID) => m_piece != null && m_piece.GetCreator() == playerID;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas.ToList())
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius) || area.IsPermitted(playerID)) continue;
            if (flash) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        return true;
    }
}

public class TombStone : MonoBehaviour, Hoverable
{
    internal ZNetView m_nview;
    internal Container m_container;

    public long GetOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner);
    public string GetOwnerName() => m_nview.GetZDO().GetString(ZDOVars.s_ownerName);
    public string GetHoverName() => GetOwnerName();
    public string GetHoverText() => GetOwnerName() + "\n[E] Take all";

    /// <summary>Empties the tombstone into the player's inventory; an emptied one goes.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (!m_container.TakeAll(character)) return false;
        OnTakeAllSuccess();
        m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    private void OnTakeAllSuccess()
    {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$piece_tombstone_recovered");
    }
}
