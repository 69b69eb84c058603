/*
 * Lowers how often creatures spawn at random in the Ashlands biome and raises the damage they deal
 * there, with a list of prefab-name prefixes that both changes leave alone. Spawn rates are
 * rewritten directly on the loaded spawn tables whenever a spawn system wakes or a related setting
 * changes. Each entry's first seen chance is kept in originalChances, so repeated runs always
 * scale from it. Damage is scaled per hit in a prefix on Character.Damage, which checks the
 * attacker, the biome at its position and the exception list each time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
///     Creatures randomly spawn less often in the Ashlands and hit harder there. This takes both: how often creatures
///     randomly spawn there, and how much damage they do.
/// </summary>
/// <remarks>
///     The numbers are shared, so a dedicated server decides them and everyone plays by them. The damage is applied on
///     whoever the creature's attack lands on, so it holds wherever the simulation runs.
///     Location spawners are governed by a separate system that is never looked at here, so camps, fortresses and the
///     like keep their vanilla rates. The creatures in Exceptions keep theirs either way.
/// </remarks>
internal static class Ashlands
{
    private const string Section = "19 - Ashlands";
    private const float DefaultSpawnRate = 0.5f;
    private const float MinSpawnRate = 0f;
    private const float MaxSpawnRate = 2f;
    private const float DefaultDamage = 1.1f;
    private const float MinDamage = 0.1f;
    private const float MaxDamage = 3f;

    /// <summary>
    /// A damage multiplier this close to 1 changes nothing, so ScaleDamage returns without touching
    /// the hit.
    /// </summary>
    private const float Unchanged = 1f;
    private const char ListSeparator = ',';

    internal static ConfigEntry<bool> FewerSpawns;
    internal static ConfigEntry<bool> StrongerCreatures;
    internal static ConfigEntry<float> SpawnRate;
    internal static ConfigEntry<float> Damage;
    internal static ConfigEntry<string> Exceptions;

    /// <summary>
    /// Keyed by the SpawnData object itself, so entries with the same prefab keep separate
    /// originals; an entry is added the first time it is seen and never removed.
    /// </summary>
    private static readonly Dictionary<SpawnSystem.SpawnData, float> originalChances = [];

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        FewerSpawns = plugin.BindShared(Section, "FewerSpawns", true,
            "Creatures randomly spawn less often in the Ashlands, set by SpawnRate. Spawners at camps, fortresses and other locations are not changed.");
        StrongerCreatures = plugin.BindShared(Section, "StrongerCreatures", true,
            "Creatures deal more damage while they're in the Ashlands, set by Damage.");
        SpawnRate = plugin.BindShared(Section, "SpawnRate", DefaultSpawnRate, new ConfigDescription(
            "Multiplies how often creatures randomly spawn in the Ashlands, except the ones in Exceptions. 0.5 halves it, 1 is vanilla. "
            + "Spawners at camps, fortresses and other locations are not changed.",
            new AcceptableValueRange<float>(MinSpawnRate, MaxSpawnRate)));
        Damage = plugin.BindShared(Section, "Damage", DefaultDamage, new ConfigDescription(
            "Multiplies the damage creatures deal while they're in the Ashlands, except the ones in Exceptions. 1.1 is 10% more, 1 is vanilla.",
            new AcceptableValueRange<float>(MinDamage, MaxDamage)));
        Exceptions = plugin.BindShared(Section, "Exceptions", "Morgen,FallenValkyrie,BlobLava",
            "Creatures that keep their vanilla spawn rate and damage. "
            + "Comma separated; a creature whose prefab starts with one of these counts. BlobLava is the fire slime.");

        // Only the spawn settings rewrite the tables; Damage and StrongerCreatures are read on
        // each hit and need no hook.
        FewerSpawns.SettingChanged += (_, _) => ApplySpawnRates();
        SpawnRate.SettingChanged += (_, _) => ApplySpawnRates();
        Exceptions.SettingChanged += (_, _) => ApplySpawnRates();
    }

    /// <summary>
    ///     Whether a prefab name starts with an entry of the exception list. Compared case-insensitively.
    /// </summary>
    internal static bool IsException(string prefab)
    {
        // A null list is treated as empty, and entries are trimmed with blanks skipped, so spaces
        // after commas or a trailing comma do no harm. Only the start is compared, so with Morgen
        // listed a prefab named MorgenAlt counts too.
        foreach (string token in (Exceptions.Value ?? "").Split(ListSeparator))
        {
            string entry = token.Trim();
            if (entry.Length > 0 && prefab.StartsWith(entry, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches only entries whose biome is exactly the Ashlands value.
    /// </summary>
    private static bool OnlyAshlands(Heightmap.Biome biome) => biome == Heightmap.Biome.AshLands;

    /// <summary>
    ///     Sets each of the Ashlands spawn tables to its vanilla chance times the multiplier, or back to vanilla for the
    ///     creatures in Exceptions. Run when a spawn system starts and again when a setting changes, so the chance always
    ///     comes from the original, however many times this runs.
    /// </summary>
    internal static void ApplySpawnRates()
    {
        // FindObjectsOfTypeAll also returns loaded lists that are not in the open scene, so every
        // loaded table is reached, not only those on active objects.
        SpawnSystemList[] lists = Resources.FindObjectsOfTypeAll<SpawnSystemList>();
        foreach (SpawnSystemList list in lists)
        {
            if (list == null || list.m_spawners == null)
            {
                continue;
            }

            foreach (SpawnSystem.SpawnData data in list.m_spawners)
            {
                if (data == null || data.m_prefab == null || !OnlyAshlands(data.m_biome))
                {
                    continue;
                }

                // The chance is stored before anything here changes it, so the kept original is
                // never one that was already scaled.
                if (!originalChances.TryGetValue(data, out float original))
                {
                    original = data.m_spawnChance;
                    originalChances[data] = original;
                }

                // With an original of 0.3 and SpawnRate 0.5 the entry becomes 0.15, and running
                // again still gives 0.15 rather than 0.075; turning FewerSpawns off or listing the
                // creature puts 0.3 back.
                data.m_spawnChance = FewerSpawns.Value && !IsException(data.m_prefab.name) ? original * SpawnRate.Value : original;
            }
        }
    }

    /// <summary>
    ///     Scales the damage of a hit a non-player, non-tamed creature deals in the Ashlands, by Damage. This is the damage
    ///     in the hit itself, which is what the creature's attack sends; Exceptions are left as they are.
    /// </summary>
    internal static void ScaleDamage(HitData hit)
    {
        if (!StrongerCreatures.Value || hit == null || Mathf.Approximately(Damage.Value, Unchanged))
        {
            return;
        }

        // A hit with no attacker, or one from a player or a tamed creature, is left alone.
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker.IsPlayer() || attacker.IsTamed())
        {
            return;
        }

        // The biome is looked up at the attacker's position, not the target's, so a creature
        // standing outside the Ashlands hits normally even at a target inside it.
        if (WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(attacker.transform.position) != Heightmap.Biome.AshLands)
        {
            return;
        }

        // Compared by prefab name, so spawned creatures match the same exception entries as the
        // spawn tables.
        if (IsException(Utils.GetPrefabName(attacker.gameObject)))
        {
            return;
        }

        // The whole multiplier goes to ApplyModifier, 1.1 by default.
        hit.ApplyModifier(Damage.Value);
    }
}

/// <summary> Applies the spawn rates when a spawn system starts. </summary>
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Awake))]
internal static class AshlandsSpawnRatePatch
{
    /// <summary>
    /// Every spawn system that wakes runs the whole rewrite again; originalChances keeps this from
    /// compounding.
    /// </summary>
    private static void Postfix() => Ashlands.ApplySpawnRates();
}

/// <summary> Scales the damage of creatures in the Ashlands before it lands. </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class AshlandsDamagePatch
{
    /// <summary>
    /// A prefix, so the hit is scaled before the damaged character handles it; __0 is the hit
    /// passed to Damage.
    /// </summary>
    private static void Prefix(HitData __0) => Ashlands.ScaleDamage(__0);
}
