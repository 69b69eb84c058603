/*
 * Decides whether the local player counts as in combat from two sources: the time of the last hit
 * given or taken, set by two damage postfixes, and a throttled scan of nearby hostile creatures.
 * InCombat and EnemyNearby both check that time first and only fall back to the scan once the
 * linger window has run out. The scan writes two shared static flags, so within one check interval
 * every caller gets the same cached answer. Bind must run before either query, because both read
 * the config entries it creates.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Combat is any hostile creature within a range of you that is alerted to you or
    // targeting you, or a hit given or taken within the last few seconds.
    internal static class Combat
    {
        private const string Section = "12 - Stamina";
        /// <summary>
        /// A scan runs at most every 0.25 seconds, so up to four times a second. Calls in between
        /// reuse the last flags.
        /// </summary>
        private const float CheckInterval = 0.25f;
        private const float DefaultEnemyRange = 30f;
        private const float MinEnemyRange = 5f;
        private const float MaxEnemyRange = 100f;
        private const float DefaultLinger = 5f;
        private const float MinLinger = 0f;
        private const float MaxLinger = 60f;

        internal static ConfigEntry<float> EnemyRange;
        internal static ConfigEntry<float> Linger;

        /// <summary>
        /// Starting at negative infinity makes Time.time minus it infinite, so no linger applies
        /// before the first fight.
        /// </summary>
        private static float lastFight = float.NegativeInfinity;
        private static float nextCheck;
        private static bool enemyAware;
        private static bool enemyNearby;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            EnemyRange = plugin.BindShared(Section, "EnemyRange", DefaultEnemyRange,
                new ConfigDescription(
                    "You count as in combat while a hostile creature within this many meters is alerted or targeting you.",
                    new AcceptableValueRange<float>(MinEnemyRange, MaxEnemyRange)));
            Linger = plugin.BindShared(Section, "CombatLinger", DefaultLinger,
                new ConfigDescription(
                    "Seconds you stay in combat after you hit a creature or a creature hits you.",
                    new AcceptableValueRange<float>(MinLinger, MaxLinger)));
        }

        // Hitting a creature counts, so a lone creature you keep attacking keeps you in
        // combat even after it loses you. The range check runs at most a few times a second.
        internal static void Fought()
        {
            lastFight = Time.time;
        }

        internal static bool InCombat(Player player)
        {
            // Uses a strict less-than: with Linger 5 and a hit at t=10, t=14.9 still counts as
            // combat and t=15 does not. A Linger of 0 never matches, which leaves only the scan.
            if (Time.time - lastFight < Linger.Value)
            {
                return true;
            }
            Scan(player);
            return enemyAware;
        }

        /// <summary>
        /// A looser test than InCombat: any living, untamed hostile creature in range counts,
        /// whether or not it is alerted.
        /// </summary>
        internal static bool EnemyNearby(Player player)
        {
            if (Time.time - lastFight < Linger.Value)
            {
                return true;
            }
            Scan(player);
            return enemyNearby;
        }

        private static void Scan(Player player)
        {
            // Inside the interval this returns at once and keeps the flags from the last scan,
            // whichever player that scan was run for.
            if (Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + CheckInterval;
            enemyAware = false;
            enemyNearby = false;

            float range = EnemyRange.Value;
            // Compares squared distances so no square root is needed: a range of 30 gives a limit
            // of 900.
            float limit = range * range;
            Vector3 position = player.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Skips null entries, the player itself, every other player, tamed creatures and
                // dead ones.
                if (character == null || character == player || character.IsPlayer()
                    || character.IsTamed() || character.IsDead())
                {
                    continue;
                }
                if ((character.transform.position - position).sqrMagnitude > limit)
                {
                    continue;
                }
                // The as-cast yields null for any AI that is not a MonsterAI, so only hostile
                // MonsterAI creatures are counted.
                MonsterAI ai = character.GetBaseAI() as MonsterAI;
                if (ai == null || !BaseAI.IsEnemy(character, player))
                {
                    continue;
                }
                enemyNearby = true;
                if (ai.IsAlerted() || ai.GetTargetCreature() == player)
                {
                    enemyAware = true;
                    // Stopping at the first aware creature is enough, since enemyNearby is already
                    // true by then; creatures later in the list go unchecked.
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDamaged")]
    internal static class DamagedInCombatPatch
    {
        /// <summary>
        /// Fires after any character takes damage, but the linger only starts when the local player
        /// is hit by some other character that is not tamed.
        /// </summary>
        private static void Postfix(Character __instance, HitData __0)
        {
            if (__instance != Player.m_localPlayer || __0 == null)
            {
                return;
            }
            Character attacker = __0.GetAttacker();
            if (attacker != null && attacker != __instance && !attacker.IsTamed())
            {
                Combat.Fought();
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class HitInCombatPatch
    {
        /// <summary>
        /// Counts hits the local player lands on untamed non-player characters; hits on other
        /// players never count.
        /// </summary>
        private static void Postfix(Character __instance, HitData __0)
        {
            if (__0 == null || Player.m_localPlayer == null
                || __0.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            if (__instance != Player.m_localPlayer && !__instance.IsPlayer() && !__instance.IsTamed())
            {
                Combat.Fought();
            }
        }
    }
}
