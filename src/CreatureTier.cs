/*
 * Rates a creature for the parry stagger check. It works out which biome the creature counts as,
 * the Block level configured for that biome, how many levels its health adds or removes compared
 * with a typical creature of that biome, and the extra chance its wounds give. The biome comes
 * from the configured overrides first, then the toughest biome any enabled spawner places the
 * creature in, then the biome it stands in. Four lazily built static dictionaries hold parsed
 * settings and measured health. Clear drops three of them so the next call rebuilds them from the
 * current settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CoreOverhaul
{
  internal static class CreatureTier
  {
    /// <summary>
    /// Leaves spawnBiomes alone, since it is read from spawn lists rather than settings;
    /// ParryConfig calls this when StaggerSkill or CreatureBiomes changes.
    /// </summary>
    internal static void Clear()
    {
      overrides = null;
      levels = null;
      typicalHealth = null;
    }

    /// <summary>
    /// TryGetValue leaves level at 0 for a biome missing from StaggerSkill, so such creatures need
    /// no Block skill.
    /// </summary>
    internal static int BiomeLevel(Character attacker)
    {
      Levels().TryGetValue(BiomeOf(attacker), out int level);
      return level;
    }

    /// <summary>
    /// Returns log2(health / typical) times StaggerSizeLevels, clamped to plus or minus
    /// StaggerSizeLimit. Example: m_health 1000 at level 1 against a typical 100 gives log2(10) ≈
    /// 3.32, times 5 ≈ 16.6 levels; a creature at half the typical health gives -5. Returns 0 when
    /// size is off or no typical health is known yet.
    /// </summary>
    internal static float SizeLevels(Character attacker)
    {
      float per = ParryConfig.StaggerSizeLevels.Value;
      if (per <= NoLevels) return NoLevels;

      float typical = TypicalHealth(BiomeOf(attacker));
      // Health is scaled by GetLevel, floored at 1, so starred creatures count as bigger.
      float health = attacker.m_health * Mathf.Max(FirstStarLevel, attacker.GetLevel());
      if (typical <= NoHealth || health <= NoHealth) return NoLevels;

      float cap = ParryConfig.StaggerSizeLimit.Value;
      return Mathf.Clamp(Mathf.Log(health / typical, Doubling) * per, -cap, cap);
    }

    /// <summary>
    /// At full health this adds nothing; at half health with 0.15 it adds 0.15 × 0.5 = 0.075.
    /// Health percentage is clamped to 0..1 so the result stays between 0 and the setting.
    /// </summary>
    internal static float WoundedChance(Character attacker)
    {
      return ParryConfig.StaggerWoundedChance.Value * (FullHealth - Mathf.Clamp01(attacker.GetHealthPercentage()));
    }

    private static float TypicalHealth(Heightmap.Biome biome)
    {
      // Measuring waits until ZNetScene exists and the spawn table is non-empty; until then the
      // biome reads as 0 health and the next call tries again.
      if (typicalHealth == null && ZNetScene.instance != null && SpawnBiomes().Count > 0)
        typicalHealth = MeasureTypicalHealth();

      return typicalHealth != null && typicalHealth.TryGetValue(biome, out float health) ? health : NoHealth;
    }

    /// <summary>
    /// Collects spawn health per biome, with overrides replacing each creature's spawn biome, and
    /// keeps the median. Missing prefabs, bosses and creatures with no health are skipped. For an
    /// even count the upper middle is taken: sorted [50, 100, 200, 800] gives index 4 / 2 = 2, so
    /// 200.
    /// </summary>
    private static Dictionary<Heightmap.Biome, float> MeasureTypicalHealth()
    {
      var pool = new Dictionary<Heightmap.Biome, List<float>>();
      var biomes = new Dictionary<string, Heightmap.Biome>(SpawnBiomes(), StringComparer.OrdinalIgnoreCase);
      foreach (KeyValuePair<string, Heightmap.Biome> pinned in Overrides()) biomes[pinned.Key] = pinned.Value;

      foreach (KeyValuePair<string, Heightmap.Biome> creature in biomes)
      {
        GameObject prefab = ZNetScene.instance.GetPrefab(creature.Key);
        Character spawned = prefab != null ? prefab.GetComponent<Character>() : null;
        if (spawned == null || spawned.IsBoss() || spawned.m_health <= NoHealth) continue;

        if (!pool.TryGetValue(creature.Value, out List<float> healths)) pool[creature.Value] = healths = new List<float>();
        healths.Add(spawned.m_health);
      }

      var typical = new Dictionary<Heightmap.Biome, float>();
      foreach (KeyValuePair<Heightmap.Biome, List<float>> healths in pool)
      {
        healths.Value.Sort();
        typical[healths.Key] = healths.Value[healths.Value.Count / Middle];
      }

      return typical;
    }

    /// <summary>
    /// Parses "Biome=Level" pairs, ignoring case in biome names; malformed pairs or unknown biomes
    /// are skipped and a later pair for the same biome overwrites an earlier one.
    /// </summary>
    private static Dictionary<Heightmap.Biome, int> Levels()
    {
      if (levels != null) return levels;

      levels = new Dictionary<Heightmap.Biome, int>();
      foreach (string pair in ParryConfig.StaggerSkill.Value.Split(Separator))
      {
        string[] parts = pair.Split(PairMark);
        if (parts.Length == PairParts && Enum.TryParse(parts[0].Trim(), true, out Heightmap.Biome biome) &&
            int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
          levels[biome] = level;
      }

      return levels;
    }

    private static Heightmap.Biome BiomeOf(Character attacker)
    {
      string name = Utils.GetPrefabName(attacker.gameObject);
      if (Overrides().TryGetValue(name, out Heightmap.Biome pinned)) return pinned;
      if (SpawnBiomes().TryGetValue(name, out Heightmap.Biome natural)) return natural;

      // Without a world generator the creature counts as Meadows.
      return WorldGenerator.instance == null ? Heightmap.Biome.Meadows : WorldGenerator.instance.GetBiome(attacker.transform.position);
    }

    /// <summary>
    /// Parses "Prefab=Biome" pairs; prefab names match ignoring case, as in BiomeOf and
    /// MeasureTypicalHealth.
    /// </summary>
    private static Dictionary<string, Heightmap.Biome> Overrides()
    {
      if (overrides != null) return overrides;

      overrides = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase);
      foreach (string pair in ParryConfig.CreatureBiomes.Value.Split(Separator))
      {
        string[] parts = pair.Split(PairMark);
        if (parts.Length == PairParts && Enum.TryParse(parts[1].Trim(), true, out Heightmap.Biome biome))
          overrides[parts[0].Trim()] = biome;
      }

      return overrides;
    }

    private static Dictionary<string, Heightmap.Biome> SpawnBiomes()
    {
      // An empty table is never treated as built, so lookups made before spawn lists load are
      // retried on later calls.
      if (spawnBiomes != null && spawnBiomes.Count > 0) return spawnBiomes;

      spawnBiomes = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase);

      foreach (SpawnSystemList list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
      {
        if (list == null || list.m_spawners == null) continue;

        foreach (SpawnSystem.SpawnData spawner in list.m_spawners)
        {
          if (spawner == null || !spawner.m_enabled || spawner.m_prefab == null) continue;
          // A spawner's biome is a flag mask; only its toughest biome is kept.
          Heightmap.Biome biome = Highest(spawner.m_biome);

          if (biome == Heightmap.Biome.None) continue;

          string name = spawner.m_prefab.name;
          // When a creature appears in several spawners, the higher-ranked biome wins; on equal
          // rank the first one found stays.
          if (!spawnBiomes.TryGetValue(name, out Heightmap.Biome kept) || Rank(biome) > Rank(kept))
            spawnBiomes[name] = biome;
        }
      }

      return spawnBiomes;
    }

    /// <summary>
    /// Walks Order from toughest to easiest and returns the first set flag, so Swamp | Ocean yields
    /// Swamp. Ocean is used only when no biome in Order is set.
    /// </summary>
    private static Heightmap.Biome Highest(Heightmap.Biome flags)
    {
      for (int i = Order.Length - 1; i >= 0; i--)
      {
        if ((flags & Order[i]) != Heightmap.Biome.None) return Order[i];
      }

      return (flags & Heightmap.Biome.Ocean) != Heightmap.Biome.None ? Heightmap.Biome.Ocean : Heightmap.Biome.None;
    }

    private static int Rank(Heightmap.Biome biome)
    {
      int rank = Array.IndexOf(Order, biome);
      // Biomes outside Order, such as Ocean, rank as 2, level with Swamp.
      return rank >= 0 ? rank : UnknownBiomeRank;
    }

    /// <summary>
    /// Listed from easiest to toughest; a biome's index is its rank in Rank and Highest.
    /// </summary>
    private static readonly Heightmap.Biome[] Order =
    {
      Heightmap.Biome.Meadows,
      Heightmap.Biome.BlackForest,
      Heightmap.Biome.Swamp,
      Heightmap.Biome.Mountain,
      Heightmap.Biome.Plains,
      Heightmap.Biome.Mistlands,
      Heightmap.Biome.AshLands,
      Heightmap.Biome.DeepNorth
    };
    private static Dictionary<string, Heightmap.Biome> spawnBiomes;
    private static Dictionary<Heightmap.Biome, float> typicalHealth;
    private static Dictionary<string, Heightmap.Biome> overrides;
    private static Dictionary<Heightmap.Biome, int> levels;
    private const int UnknownBiomeRank = 2;
    private const char Separator = ',';
    private const char PairMark = '=';
    private const int PairParts = 2;
    private const float NoLevels = 0;
    private const float NoHealth = 0f;
    private const float Doubling = 2;
    private const float FullHealth = 1f;
    private const int FirstStarLevel = 1;
    private const int Middle = 2;
  }
}
