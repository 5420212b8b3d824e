// Part of the host stand-in: reads the world file, one prefab, recipe, station or translation a
// line, into the game's item database, prefab scene and translations.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Host
{
    public sealed class WorldFile
    {
        private readonly Dictionary<string, GameObject> m_items = new Dictionary<string, GameObject>();
        private readonly Transform m_prefabs;
        private readonly ObjectDB m_db;
        private readonly ZNetScene m_scene;

        private WorldFile(Transform prefabs, ObjectDB db, ZNetScene scene)
        {
            m_prefabs = prefabs;
            m_db = db;
            m_scene = scene;
        }

        public Vector3 PlayerPosition { get; private set; }

        public Vector3 PlayerFacing { get; private set; } = Vector3.forward;

        /// <summary>Items come first, so recipes, stations and creatures can name them wherever they stand.</summary>
        public static WorldFile Load(string path, Transform prefabs, ObjectDB db, ZNetScene scene, Localization localization)
        {
            var world = new WorldFile(prefabs, db, scene);
            List<(string Kind, Dictionary<string, string> Fields)> lines = File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                .Select(Parse)
                .ToList();
            foreach (var line in lines.OrderBy(line => line.Kind == "item" ? 0 : 1))
            {
                Dictionary<string, string> f = line.Fields;
                switch (line.Kind)
                {
                    case "item":
                        world.AddItem(f);
                        break;
                    case "recipe":
                        world.AddRecipe(f);
                        break;
                    case "station":
                        world.AddStation(f);
                        break;
                    case "creature":
                        world.AddCreature(f);
                        break;
                    case "word":
                        localization.AddWord(f["lang"], f["key"], f["text"]);
                        break;
                    case "player":
                        world.PlayerPosition = Vector(f["position"]);
                        world.PlayerFacing = Vector(f["facing"]);
                        break;
                    default:
                        throw new InvalidDataException("unknown world line kind: " + line.Kind);
                }
            }

            return world;
        }

        private static (string, Dictionary<string, string>) Parse(string line)
        {
            int space = line.IndexOf(' ');
            var fields = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(line.Substring(space + 1), "(\\w+)=(\"[^\"]*\"|\\S+)"))
            {
                fields[match.Groups[1].Value] = match.Groups[2].Value.Trim('"');
            }

            return (line.Substring(0, space), fields);
        }

        private void AddItem(Dictionary<string, string> f)
        {
            GameObject prefab = Prefab(f["id"], false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            prefab.AddComponent<ZNetView>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = f["name"];
            shared.m_description = Get(f, "desc", "");
            shared.m_itemType = Enum.Parse<ItemDrop.ItemData.SharedData.ItemType>(f["type"]);
            shared.m_maxStackSize = Int(f, "stack", 1);
            shared.m_maxQuality = Int(f, "quality", 1);
            shared.m_variants = Int(f, "variants", 0);
            shared.m_weight = Float(f, "weight", 1f);
            shared.m_questItem = Int(f, "quest", 0) == 1;
            shared.m_setName = Get(f, "set", "");
            shared.m_food = Float(f, "food", 0f);
            shared.m_foodBurnTime = Float(f, "burn", 0f);
            shared.m_foodEitr = Float(f, "eitr", 0f);
            // Icons are blank placeholders named after their item and variant.
            shared.m_icons = Enumerable.Range(0, Int(f, "icons", Math.Max(1, shared.m_variants)))
                .Select(variant => Blank(f["id"] + ".icon" + variant)).ToArray();
            object damages = shared.m_damages;
            foreach ((string kind, int amount) in Pairs(Get(f, "damage", "")))
            {
                typeof(HitData.DamageTypes).GetField("m_" + kind).SetValue(damages, (float)amount);
            }

            shared.m_damages = (HitData.DamageTypes)damages;

            if (f.TryGetValue("piece", out string usage))
            {
                prefab.AddComponent<Piece>().m_usage = Enum.Parse<Piece.PieceUsage>(usage);
            }

            foreach (string component in List(Get(f, "components", "")))
            {
                prefab.AddComponent(Type.GetType(component + ", Engine", true));
            }

            m_items[prefab.name] = prefab;
            m_db.m_items.Add(prefab);
            m_scene.m_prefabs.Add(prefab);
        }

        private void AddRecipe(Dictionary<string, string> f)
        {
            m_db.m_recipes.Add(new Recipe
            {
                name = "Recipe_" + f["item"],
                m_item = Item(f["item"]),
                m_amount = Int(f, "amount", 1),
                m_noCraftOnlyUpgrade = Int(f, "upgradeonly", 0) == 1,
                m_resources = Pairs(f["resources"]).Select(pair => new Piece.Requirement { m_resItem = Item(pair.Key), m_amount = pair.Value }).ToArray()
            });
        }

        private void AddStation(Dictionary<string, string> f)
        {
            GameObject prefab = Prefab(f["id"], false);
            foreach (string conversion in List(f["conversions"]))
            {
                string[] parts = conversion.Split('>', ':');
                if (f["kind"] == "cooking")
                {
                    CookingStation station = prefab.GetComponent<CookingStation>() ?? prefab.AddComponent<CookingStation>();
                    station.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(parts[0]), m_to = Item(parts[1]) });
                }
                else
                {
                    Fermenter fermenter = prefab.GetComponent<Fermenter>() ?? prefab.AddComponent<Fermenter>();
                    fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item(parts[0]), m_to = Item(parts[1]), m_producedItems = parts.Length > 2 ? int.Parse(parts[2]) : 1 });
                }
            }

            m_scene.m_prefabs.Add(prefab);
        }

        private void AddCreature(Dictionary<string, string> f)
        {
            GameObject prefab = Prefab(f["id"], Int(f, "disabled", 0) == 1);
            bool humanoid = f.ContainsKey("equipment");
            Character character = humanoid ? prefab.AddComponent<Humanoid>() : prefab.AddComponent<Character>();
            character.m_name = f["name"];
            character.m_faction = Enum.Parse<Character.Faction>(f["faction"]);
            character.m_health = Float(f, "health", 10f);
            character.m_boss = Int(f, "boss", 0) == 1;
            character.m_group = Get(f, "group", "");
            if (humanoid)
            {
                ((Humanoid)character).m_defaultItems = List(f["equipment"]).Select(id => m_items[id]).ToArray();
            }

            prefab.AddComponent<ZNetView>();
            prefab.AddComponent(character.m_faction == Character.Faction.AnimalsVeg ? typeof(BaseAI) : typeof(MonsterAI));
            if (Int(f, "tameable", 0) == 1)
            {
                prefab.AddComponent<Tameable>();
            }

            CharacterDrop drops = prefab.AddComponent<CharacterDrop>();
            foreach ((string id, int amount) in Pairs(Get(f, "drops", "")))
            {
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = m_items[id], m_amountMin = amount, m_amountMax = amount });
            }

            if (f.TryGetValue("trades", out string trades))
            {
                prefab.AddComponent<Trader>().m_items = List(trades).Select(id => new Trader.TradeItem { m_prefab = Item(id) }).ToList();
            }

            if (Int(f, "talker", 0) == 1)
            {
                prefab.AddComponent<Talker>();
            }

            // What the camera frames for the creature's picture.
            var visual = new GameObject("Visual");
            visual.transform.SetParent(prefab.transform, false);
            float size = Float(f, "size", 1f);
            visual.AddComponent<Renderer>().bounds = new Bounds(new Vector3(0f, size / 2f, 0f), Vector3.one * size);
            m_scene.m_prefabs.Add(prefab);
        }

        private GameObject Prefab(string id, bool disabled)
        {
            var prefab = new GameObject(id);
            prefab.transform.SetParent(m_prefabs, false);
            prefab.SetActive(!disabled);
            return prefab;
        }

        private ItemDrop Item(string id)
        {
            return m_items.TryGetValue(id, out GameObject item) ? item.GetComponent<ItemDrop>() : throw new InvalidDataException("no item " + id);
        }

        private static Sprite Blank(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            sprite.name = name;
            return sprite;
        }

        private static IEnumerable<string> List(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries);

        // "Wood:2,Bronze:8" gives each id with its amount.
        private static IEnumerable<KeyValuePair<string, int>> Pairs(string value)
        {
            return List(value).Select(pair => pair.Split(':')).Select(parts => new KeyValuePair<string, int>(parts[0], int.Parse(parts[1])));
        }

        private static string Get(Dictionary<string, string> f, string key, string fallback) => f.TryGetValue(key, out string value) ? value : fallback;

        private static int Int(Dictionary<string, string> f, string key, int fallback) => f.TryGetValue(key, out string value) ? int.Parse(value) : fallback;

        private static float Float(Dictionary<string, string> f, string key, float fallback)
        {
            return f.TryGetValue(key, out string value) ? float.Parse(value, CultureInfo.InvariantCulture) : fallback;
        }

        private static Vector3 Vector(string value)
        {
            float[] parts = value.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }
    }
}
