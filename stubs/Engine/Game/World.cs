// Stand-in for the game's world data: the prefab scene, translations with a language switch,
// network objects (ZNetView, ZDO, ZDOMan) and their zones.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab != null && prefab.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab != null && StableHash(prefab.name) == hash);

    /// <summary>A hash that is the same in every process, so prefab hashes can cross the network.</summary>
    public static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}

/// <summary>Translations of every language; "$key" tokens translate in the current one.</summary>
public sealed class Localization
{
    public static Localization instance { get; set; }

    public static event Action OnLanguageChange;

    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    private string m_language = "English";

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
        {
            words = new Dictionary<string, string>();
            m_languages[language] = words;
        }

        words[key] = text;
    }

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    // A token without a translation stays as it was written.
    public string Localize(string text)
    {
        // Only a text that begins with $ is looked up, as one whole key; the game's Localize also
        // finds and translates $ tokens inside longer text.
        if (string.IsNullOrEmpty(text) || text[0] != '$')
        {
            return text;
        }

        return m_languages.TryGetValue(m_language, out Dictionary<string, string> words) && words.TryGetValue(text.Substring(1), out string word) ? word : text;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public sealed class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly int m_prefab;
    private Vector3 m_position;

    internal ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    public ZDOID m_uid;

    public Vector3 GetPosition() => m_position;

    public int GetPrefab() => m_prefab;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_health = ZNetScene.StableHash("health");
}

public sealed class ZDOMan
{
    public static ZDOMan instance { get; set; }

    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        // Every record gets user ID 1 and a counter counting up from 1, unlike the game, where the
        // user part is the session's own ID.
        var zdo = new ZDO(new ZDOID(1, ++m_nextId), prefab, position);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // The objects in the zones within the area's radius of the given zone.
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // distantSectorObjects is never filled in this stub and SimulationDistance drops its
        // distant settings, unlike the game, which adds the objects of the wider distant area to
        // that list.
        foreach (ZDO zdo in m_objects.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= area.m_area && Math.Abs(zone.y - sector.y) <= area.m_area)
            {
                sectorObjects.Add(zdo);
            }
        }
    }
}

public readonly struct SimulationDistance
{
    public readonly int m_area;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
}

/// <summary>Gives an object in the world its network record, unless that is switched off.</summary>
public sealed class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }

        string prefab = gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal) ? gameObject.name.Substring(0, gameObject.name.Length - 7) : gameObject.name;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.StableHash(prefab));
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZDOMan.instance?.DestroyZDO(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;
}
