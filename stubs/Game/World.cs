// Stand-in for the game's world: the Game object, global keys, input, helpers, zones, terrain, biomes and spawn tables.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static int m_worldLevel;
    public static bool m_noMap;
    private bool m_respawnAfterDeath;
    private PlayerProfile m_playerProfile = new PlayerProfile();
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Spawns the local player from m_playerPrefab at the point, with the profile's player ID, and tells it it has spawned.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.m_playerID = m_playerProfile.GetPlayerID();
        player.OnSpawned(false);
        return player;
    }

    // The number of players near the point (within 200 m, flat), at least 1.
    public int GetPlayerDifficulty(Vector3 pos)
    {
        int count = 0;
        foreach (Player player in FindObjectsByType<Player>(FindObjectsSortMode.None))
        {
            Vector3 d = player.transform.position - pos;
            if (d.x * d.x + d.z * d.z <= 200f * 200f) count++;
        }
        return Mathf.Max(1, count);
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f;
}

public enum GlobalKeys { NoWorkbench }

// Input: a button counts as held while its name is in m_held (tests add names there).
public static class ZInput
{
    public static readonly HashSet<string> m_held = new HashSet<string>();
    public static bool GetButton(string name) => m_held.Contains(name);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
    public static void ClampUIToScreen(RectTransform transform) { }
}

public static class StringExtensionMethods
{
    // A hash that stays the same on every run.
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        foreach (char c in str) hash = unchecked(hash * 33 ^ c);
        return hash;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<string> m_globalKeys = new List<string>();

    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Exists(k => string.Equals(k, key.ToString(), StringComparison.OrdinalIgnoreCase));
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
    // The world is flat: the ground is at the height asked about.
    public float GetSolidHeight(Vector3 p) => p.y;
}

// A terrain tile: a square of m_width x m_width cells of m_scale metres around its position, all of one biome.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    private Texture2D m_paintMask;

    private void Awake() => s_heightmaps.Add(this);

    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap == null) continue;
            float half = heightmap.m_width * heightmap.m_scale / 2f;
            Vector3 d = point - heightmap.transform.position;
            if (Mathf.Abs(d.x) <= half && Mathf.Abs(d.z) <= half) return heightmap.m_biome;
        }
        return Biome.None;
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + m_width / 2f);
        y = Mathf.FloorToInt(local.z / m_scale + m_width / 2f);
    }
}

// The world's biomes, as the terrain tiles give them.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.FindBiome(point);
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelRadius;
        public float m_raiseRadius;
        public float m_smoothRadius;
        public float m_paintRadius;
    }

    public Settings m_settings = new Settings();
    private void Awake() { }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_spawnChance = 100f;
    }

    public void Awake() { }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
