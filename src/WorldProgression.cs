/*
 * Raises non-player maximum health by a share for each defeated boss, counted from the world's
 * global keys, and lowers damage dealt to enemies as more players are near. Boss keys come from a
 * comma-separated setting, lowercased and trimmed into a set that is rebuilt on change, which also
 * forces an immediate recount. The count is cached for RecountInterval seconds between queries.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Creatures that stay relevant for the whole game.
internal static class Progression
{
    private const string Section = "17 - World Progression";
    private const string DefaultBossKeys = "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader";
    private const char Separator = ',';
    private const float DefaultHealthPerBoss = 0.04f;
    private const float MinHealthPerBoss = 0f;
    private const float MaxHealthPerBoss = 1f;

    // On top of vanilla's own scaling for groups, so playing alone is unchanged.
    private const float DefaultHealthPerPlayer = 0.04f;
    private const float MinHealthPerPlayer = 0f;
    private const float MaxHealthPerPlayer = 0.5f;

    private const float NormalHealth = 1f;
    private const int FirstPlayer = 1;

    // Recounted once a second rather than once a frame: the count is a linq query over every global key in the world.
    private const float RecountInterval = 1f;
    private const int NoBosses = 0;
    internal static ConfigEntry<float> HealthPerBoss;
    internal static ConfigEntry<float> HealthPerPlayer;
    internal static ConfigEntry<string> BossKeys;

    /// <summary>
    /// Replaced wholesale by ReadBosses rather than edited.
    /// </summary>
    private static HashSet<string> bosses = new HashSet<string>();
    private static int defeatedBosses;
    private static float nextRecount;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        HealthPerBoss = plugin.BindShared(Section, "CreatureHealthPerBoss", DefaultHealthPerBoss,
                                          new ConfigDescription("Creatures get this much more health for every boss defeated in the world. 0.04 is 4% per boss, so 28% after all seven. 0 turns it off.",
                                                                new AcceptableValueRange<float>(MinHealthPerBoss, MaxHealthPerBoss)));

        HealthPerPlayer = plugin.BindShared(Section, "CreatureHealthPerPlayer", DefaultHealthPerPlayer,
                                            new ConfigDescription("Creatures are this much tougher for every other player near them, on top of vanilla's own scaling for groups. 0.04 is 4% per player, so playing alone is unchanged. It counts players the way vanilla does, within 100m and up to five, and takes it off the damage creatures receive, so it follows players as they come and go. 0 turns it off.",
                                                                  new AcceptableValueRange<float>(MinHealthPerPlayer, MaxHealthPerPlayer)));

        BossKeys = plugin.BindShared(Section, "BossKeys", DefaultBossKeys, "Comma separated world keys that count as a defeated boss. Add modded bosses' keys here.");
        ReadBosses();

        // NegativeInfinity makes the next DefeatedBosses call recount at once.
        BossKeys.SettingChanged += (_, _) => { ReadBosses(); nextRecount = float.NegativeInfinity; };
    }

    /// <summary>
    /// For example, " Defeated_Eikthyr ,,x" gives {"defeated_eikthyr", "x"}. Empty entries are
    /// dropped and duplicates collapse.
    /// </summary>
    private static void ReadBosses() => bosses = new HashSet<string>(BossKeys.Value.Split(new[] { Separator }, System.StringSplitOptions.RemoveEmptyEntries)
                                                                             .Select(key => key.Trim().ToLowerInvariant()));

    internal static int DefeatedBosses()
    {
        // With no zone system, 0 is returned and the cache is left as it was.
        if (ZoneSystem.instance == null) return NoBosses;

        if (Time.time >= nextRecount)
        {
            nextRecount = Time.time + RecountInterval;
            // Both sides are lowercased, so key case never matters.
            defeatedBosses = ZoneSystem.instance.GetGlobalKeys().Count(key => bosses.Contains(key.ToLowerInvariant()));
        }

        return defeatedBosses;
    }

    // Players keep their own health.
    internal static float HealthMultiplier(Character character)
    {
        if (character.IsPlayer()) return NormalHealth;

        // For example, 3 bosses at 0.04 each give 1.12.
        return NormalHealth + HealthPerBoss.Value * DefeatedBosses();
    }

    // 1 alone, so the hit is unchanged rather than merely close to it.
    internal static float DamageShareWithPlayersNear(Game game, Vector3 position)
    {
        // With a count of 1, others is 0 and the share is exactly 1. With 3 players at 0.04, it is
        // 1 / 1.08 ≈ 0.926.
        int others = game.GetPlayerDifficulty(position) - FirstPlayer;

        return NormalHealth / (NormalHealth + HealthPerPlayer.Value * others);
    }
}

// Read every time a hit's damage is worked out, so it tracks the players around the creature as they come and go.
[HarmonyPatch(typeof(Game), nameof(Game.GetDifficultyDamageScaleEnemy))]
internal static class NearbyPlayersToughnessPatch
{
    /// <summary>
    /// Multiplies the game's own enemy damage scale at the hit position.
    /// </summary>
    private static void Postfix(Game __instance, Vector3 pos, ref float __result) =>
        __result *= Progression.DamageShareWithPlayersNear(__instance, pos);
}

[HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
internal static class BossProgressHealthPatch
{
    /// <summary>
    /// Applied to base maximum health, so players get 1 from HealthMultiplier.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result) =>
        __result *= Progression.HealthMultiplier(__instance);
}
