// Stand-in for the game's characters: creatures, humanoids and the player, their drops, taming,
// traders and talkers, and the AI components that a picture disables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public bool m_boss;
    public string m_group = "";
    private int m_level = 1;
    private bool m_tamed;

    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        MistlandsMonsters, AshlandsMonsters
    }

    private void OnEnable() => s_characters.Add(this);

    private void OnDisable() => s_characters.Remove(this);

    /// <summary>The characters living in the world.</summary>
    public static Character[] GetAllCharacters() => s_characters.ToArray();

    public void SetLevel(int level) => m_level = level;

    public int GetLevel() => m_level;

    public void SetTamed(bool tamed) => m_tamed = tamed;

    public bool IsTamed() => m_tamed;

    public bool IsPlayer() => this is Player;

    public bool IsDead() => m_health <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return true;
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    protected Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    [Serializable]
    public sealed class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public sealed class RandomItem
    {
        public GameObject m_prefab;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public new bool TakeInput()
    {
        // Always true here; the game's Player.TakeInput returns false while chat, the console, a
        // menu, the inventory or a similar panel has focus.
        return true;
    }
}

public sealed class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public sealed class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public sealed class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public sealed class TradeItem
    {
        public ItemDrop m_prefab;
    }
}

public sealed class Tameable : MonoBehaviour
{
}

public sealed class Talker : MonoBehaviour
{
}

public sealed class NpcTalk : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
}

public sealed class MonsterAI : BaseAI
{
}
