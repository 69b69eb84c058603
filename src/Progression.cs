/*
 * Scales creature toughness by world progress and by company. The max health postfix multiplies
 * every non-player's base max health by one step for each boss key found among the world's global
 * keys, recounted at most once a second. The enemy damage scale postfix divides the damage a
 * creature takes by one step for each other player the game counts near it. Both read shared
 * settings. Changing BossKeys rebuilds the lookup set and forces a recount on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Creatures grow tougher the further through the game the players are: more health for every boss
    /// defeated in the world, and less damage taken for every other player near them.
    /// </summary>
    internal static class Progression
    {
        private const string Section = "18 - World Progression";

        /// <summary>
        /// Matched against global keys without regard to case, since every entry is trimmed and
        /// lowered when read.
        /// </summary>
        private const string DefaultBossKeys = "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon," +
                                               "defeated_goblinking,defeated_queen,defeated_fader";
        private const char Separator = ',';

        private const float DefaultHealthPerBoss = 0.04f;
        private const float MinHealthPerBoss = 0f;
        private const float MaxHealthPerBoss = 1f;

        /// <summary>
        /// Per other player, added to how tough a creature is, on top of vanilla's own scaling for groups.
        /// </summary>
        private const float DefaultHealthPerPlayer = 0.04f;
        private const float MinHealthPerPlayer = 0f;
        private const float MaxHealthPerPlayer = 0.5f;

        private const float NormalHealth = 1f;

        /// <summary>
        /// Game.GetPlayerDifficulty counts the players near a point, so the others are that count minus one.
        /// </summary>
        private const int FirstPlayer = 1;

        /// <summary>
        /// Max health is asked for often, and counting the defeated bosses once a second is fresh enough.
        /// </summary>
        private const float RecountInterval = 1f;
        private const int NoBosses = 0;

        internal static ConfigEntry<bool> TougherPerBoss;
        internal static ConfigEntry<bool> TougherPerPlayer;
        internal static ConfigEntry<float> HealthPerBoss;
        internal static ConfigEntry<float> HealthPerPlayer;
        internal static ConfigEntry<string> BossKeys;

        /// <summary>
        /// Lowered and trimmed key set; each read replaces it whole instead of editing it.
        /// </summary>
        private static HashSet<string> bosses = new HashSet<string>();
        /// <summary>
        /// Cached count of defeated bosses; nextRecount is the Time.time at which it may be counted
        /// again.
        /// </summary>
        private static int defeatedBosses;
        private static float nextRecount;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            TougherPerBoss = plugin.BindShared(Section, "TougherPerBoss", true,
                "Creatures get more health for every boss defeated in the world, set by CreatureHealthPerBoss and BossKeys.");
            TougherPerPlayer = plugin.BindShared(Section, "TougherPerPlayer", true,
                "Creatures are tougher for every other player near them, on top of vanilla's own scaling for groups, set by CreatureHealthPerPlayer.");
            HealthPerBoss = plugin.BindShared(Section, "CreatureHealthPerBoss", DefaultHealthPerBoss,
                new ConfigDescription("Creatures get this much more health for every boss defeated in the world. 0.04 is 4% per boss, " +
                    "so 28% after all seven. 0 turns it off.",
                    new AcceptableValueRange<float>(MinHealthPerBoss, MaxHealthPerBoss)));
            HealthPerPlayer = plugin.BindShared(Section, "CreatureHealthPerPlayer", DefaultHealthPerPlayer,
                new ConfigDescription("Creatures are this much tougher for every other player near them, on top of vanilla's own scaling for groups. 0.04 is 4% per player, " +
                    "so playing alone is unchanged. It counts players the way vanilla does, within 100m and up to five, and takes it off the damage creatures receive, " +
                    "so it follows players as they come and go. 0 turns it off.",
                    new AcceptableValueRange<float>(MinHealthPerPlayer, MaxHealthPerPlayer)));
            BossKeys = plugin.BindShared(Section, "BossKeys", DefaultBossKeys,
                "Comma separated world keys that count as a defeated boss. Add modded bosses' keys here.");

            ReadBosses();
            BossKeys.SettingChanged += (_, _) =>
            {
                ReadBosses();
                // Negative infinity makes the next DefeatedBosses call recount at once with the
                // new keys.
                nextRecount = float.NegativeInfinity;
            };
        }

        /// <summary>
        /// Empty entries from doubled or trailing commas are dropped, and duplicate keys collapse
        /// into one in the set.
        /// </summary>
        private static void ReadBosses() => bosses =
            new HashSet<string>(BossKeys.Value.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(key => key.Trim().ToLowerInvariant()));

        internal static int DefeatedBosses()
        {
            // With no zone system, as before a world is loaded, the answer is zero and the cache
            // is left untouched.
            if (ZoneSystem.instance == null) return NoBosses;

            if (Time.time >= nextRecount)
            {
                nextRecount = Time.time + RecountInterval;
                // Each global key counts once if its lowered form is in the set.
                defeatedBosses = ZoneSystem.instance.GetGlobalKeys().Count(key => bosses.Contains(key.ToLowerInvariant()));
            }

            return defeatedBosses;
        }

        /// <summary>
        /// Every non-player character gets one step more health per defeated boss.
        /// </summary>
        internal static float HealthMultiplier(Character character)
        {
            // Players are never scaled, and with the setting off every creature stays at 1.
            if (!TougherPerBoss.Value || character.IsPlayer()) return NormalHealth;
            // Three bosses at 0.04 give 1.12, so a creature with 100 health gets 112.
            return NormalHealth + HealthPerBoss.Value * DefeatedBosses();
        }

        /// <summary>
        /// Every other player near the creature's position, on top of the group scaling vanilla already
        /// applies. Counted on the damage it takes rather than its health, so it follows players as they
        /// come and go.
        /// </summary>
        internal static float DamageShareWithPlayersNear(Game game, Vector3 position)
        {
            // With the setting off the damage share is 1, which leaves vanilla's result unchanged.
            if (!TougherPerPlayer.Value) return NormalHealth;

            // With three players near the point, others is 2.
            int others = game.GetPlayerDifficulty(position) - FirstPlayer;
            // Dividing keeps the share above zero: 2 others at 0.04 give 1 / 1.08, about 0.926 of
            // the damage.
            return NormalHealth / (NormalHealth + HealthPerPlayer.Value * others);
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.GetDifficultyDamageScaleEnemy))]
    internal static class NearbyPlayersToughnessPatch
    {
        /// <summary>
        /// pos is the point the players are counted around, and the result already holds vanilla's
        /// group scaling.
        /// </summary>
        private static void Postfix(Game __instance, Vector3 pos, ref float __result)
            => __result *= Progression.DamageShareWithPlayersNear(__instance, pos);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
    internal static class BossProgressHealthPatch
    {
        private static void Postfix(Character __instance, ref float __result)
            => __result *= Progression.HealthMultiplier(__instance);
    }
}
