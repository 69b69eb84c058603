// Stand-in for the game's network and prefab scene, run as one local machine that owns everything: ZDO values stay in memory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    // The network time in seconds; tests set it.
    public double m_netTime;

    private void Awake() => instance = this;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);
}

// Every view owns its own ZDO once awake, so it is valid from then on.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public struct ZDOID { }

// Values keyed by the hash of their name; a name given as text is hashed the same way.
public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
}

public static class ZDOVars
{
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

// Knows every prefab by the hash of its name; Awake indexes m_prefabs.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}
