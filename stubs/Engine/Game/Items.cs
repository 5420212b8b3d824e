// Stand-in for the game's item types: item drops and their data, the slot inventory that
// stacks like the game, recipes, pieces, stations, drop tables and the object database.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    /// <summary>The dropped items lying in the world.</summary>
    public static IReadOnlyList<ItemDrop> Instances => s_instances;

    private void OnEnable() => s_instances.Add(this);

    private void OnDisable() => s_instances.Remove(this);

    // Puts a copy of the item's prefab in the world carrying the given stack.
    public static GameObject DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject dropped = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        return dropped;
    }

    [Serializable]
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public bool m_questItem;
            public string m_setName = "";
            public float m_food;
            public float m_foodBurnTime;
            public float m_foodEitr;
            public float m_maxDurability = 100f;
            public HitData.DamageTypes m_damages;

            public enum ItemType
            {
                None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
                Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
                Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, AttachAtgeir = 20, Fish = 21,
                TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
            }
        }
    }
}

public static class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }
}

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>A grid of slots. Items stack by name, quality and world level up to their stack size.</summary>
public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>
    /// Takes only the grid size here; the game's constructor also takes a name and a background
    /// sprite.
    /// </summary>
    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        // matchWorldLevel is ignored here; when it is true, the game counts only items whose world
        // level is at least Game.m_worldLevel.
        return m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)).Sum(item => item.m_stack);
    }

    /// <summary>
    /// No change callback runs after an add or a remove here; the game's Inventory updates its
    /// total weight and calls its change handler each time.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack > 0 && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
                && stack.m_worldLevel == item.m_worldLevel && stack.m_stack < item.m_shared.m_maxStackSize)
            {
                int moved = Math.Min(item.m_stack, item.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                item.m_stack -= moved;
            }
        }

        if (item.m_stack <= 0)
        {
            return true;
        }

        for (int i = 0; i < m_width * m_height; i++)
        {
            var slot = new Vector2i(i % m_width, i / m_width);
            if (!m_inventory.Any(stack => stack.m_gridPos.x == slot.x && stack.m_gridPos.y == slot.y))
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                return true;
            }
        }

        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

/// <summary>
/// Derives straight from UnityEngine.Object here; the game's Recipe is a ScriptableObject.
/// </summary>
public sealed class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade;
}

public sealed class Piece : MonoBehaviour
{
    public PieceUsage m_usage;

    [Flags]
    public enum PieceUsage
    {
        Misc = 1 << 0,
        Crafting = 1 << 1,
        Building = 1 << 2,
        Furniture = 1 << 7
    }

    [Serializable]
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public sealed class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public sealed class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public sealed class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public sealed class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
    }
}

[Serializable]
public sealed class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public float m_weight;
        public int m_stackMax;
    }
}

public sealed class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public sealed class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];

    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }
}

public sealed class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new DropTable();
}

public sealed class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public sealed class LootSpawner : MonoBehaviour
{
}

public sealed class Ragdoll : MonoBehaviour
{
}

public sealed class TerrainModifier : MonoBehaviour
{
}

public sealed class Projectile : MonoBehaviour
{
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
    {
        return m_items.FirstOrDefault(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);
    }
}

public static class Game
{
    public static int m_worldLevel;
}
