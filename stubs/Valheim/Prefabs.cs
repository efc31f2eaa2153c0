// Stand-in for the game's prefabs: the creatures (bosses among them), players, pieces and tombstones it can make.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Prefabs
{
    sealed class Kind
    {
        public string Name, Token;
        public float Health;
        public bool Boss;
        public (string item, int amount)[] Drops = new (string, int)[0];
    }

    static readonly Kind[] Creatures =
    {
        new Kind { Name = "Boar", Token = "$enemy_boar", Health = 10f, Drops = new[] { ("RawMeat", 5), ("LeatherScraps", 2) } },
        new Kind { Name = "Neck", Token = "$enemy_neck", Health = 5f, Drops = new[] { ("RawMeat", 1) } },
        new Kind { Name = "Greyling", Token = "$enemy_greyling", Health = 20f, Drops = new[] { ("Wood", 2) } },
        new Kind { Name = "Deer", Token = "$enemy_deer", Health = 10f, Drops = new[] { ("RawMeat", 2), ("LeatherScraps", 3) } },
        new Kind { Name = "Wolf", Token = "$enemy_wolf", Health = 80f, Drops = new[] { ("RawMeat", 2) } },
        new Kind { Name = "Skeleton", Token = "$enemy_skeleton", Health = 40f, Drops = new[] { ("Flint", 2) } },
        new Kind { Name = "Troll", Token = "$enemy_troll", Health = 600f, Drops = new[] { ("Coins", 20) } },
        new Kind { Name = "Eikthyr", Token = "$enemy_eikthyr", Health = 500f, Boss = true, Drops = new[] { ("TrophyEikthyr", 1), ("HardAntler", 3) } },
        new Kind { Name = "gd_king", Token = "$enemy_gdking", Health = 2500f, Boss = true },
        new Kind { Name = "Bonemass", Token = "$enemy_bonemass", Health = 5000f, Boss = true },
        new Kind { Name = "Dragon", Token = "$enemy_dragon", Health = 7500f, Boss = true },
        new Kind { Name = "GoblinKing", Token = "$enemy_goblinking", Health = 10000f, Boss = true },
        new Kind { Name = "SeekerQueen", Token = "$enemy_seekerqueen", Health = 12500f, Boss = true },
        new Kind { Name = "Fader", Token = "$enemy_fader", Health = 15000f, Boss = true },
    };

    static readonly string[] Pieces = { "Player", "piece_chest_wood", "piece_chest_private", "guard_stone", "Player_tombstone" };

    internal static IEnumerable<GameObject> Templates()
    {
        foreach (string name in Pieces.Concat(Creatures.Select(c => c.Name)))
        {
            var go = new GameObject(name);
            Kind kind = Creatures.FirstOrDefault(c => c.Name == name);
            // Only creature templates get a component here: the Player and piece templates are
            // bare GameObjects, while the game's prefabs carry their Player, Piece, Container and
            // other components.
            if (kind != null)
            {
                var c = go.AddComponent<Character>();
                c.m_name = kind.Token;
                c.m_boss = kind.Boss;
                c.m_health = kind.Health;
            }
            go.SetActive(false);
            yield return go;
        }
    }

    /// <summary>A live instance of a prefab for its ZDO.</summary>
    internal static GameObject Build(string name, ZDO zdo)
    {
        var go = new GameObject(name);
        go.transform.position = zdo.GetPosition();
        var view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        var collider = go.AddComponent<Collider>();
        Kind kind = Creatures.FirstOrDefault(c => c.Name == name);
        if (name == "Player" || kind != null)
        {
            go.layer = 9;
            collider.center = Vector3.up;
            Character character;
            if (name == "Player") character = go.AddComponent<Player>();
            else
            {
                character = go.AddComponent<Humanoid>();
                character.m_name = kind.Token;
                character.m_boss = kind.Boss;
                character.m_health = kind.Health;
                var drop = go.AddComponent<CharacterDrop>();
                // Each drop here gives exactly its listed amount every time, while the game's
                // creature drops roll an amount within a range.
                foreach (var (item, amount) in kind.Drops)
                    drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(item), m_amountMin = amount, m_amountMax = amount });
            }
            character.Setup(view);
            return go;
        }

        go.layer = 10;
        collider.center = Vector3.up * 0.5f;
        if (name == "Player_tombstone")
        {
            var container = go.AddComponent<Container>();
            container.m_name = "$piece_tombstone";
            container.m_checkGuardStone = false;
            container.Setup(view);
            var stone = go.AddComponent<TombStone>();
            stone.m_nview = view;
            stone.m_container = container;
            return go;
        }
        var piece = go.AddComponent<Piece>();
        piece.m_nview = view;
        if (name == "guard_stone")
        {
            piece.m_name = "$piece_guardstone";
            go.AddComponent<PrivateArea>().m_piece = piece;
        }
        else
        {
            var container = go.AddComponent<Container>();
            bool personal = name == "piece_chest_private";
            piece.m_name = container.m_name = personal ? "$piece_chest_private" : "$piece_chest_wood";
            container.m_privacy = personal ? Container.PrivacySetting.Private : Container.PrivacySetting.Public;
            container.Setup(view);
        }
        return go;
    }
}
