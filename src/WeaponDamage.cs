using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Scales the local player's hits on creatures, rolls critical hits on top, and keeps item
    /// tooltips showing the scaled figures.
    /// </summary>
    internal static class WeaponDamage
    {
        private const string Section = "05 - Weapon Damage";

        private const float DefaultDamageMultiplier          = 0.75f;
        private const float DefaultHardDamageMultiplier      = 0.9f;
        private const float DefaultTwoHandedDamageMultiplier = 0.85f;
        private const float MinDamageMultiplier = 0.1f;
        private const float MaxDamageMultiplier = 2f;

        private const float DefaultCritChancePerLevel = 0.0015f;
        private const float MinCritChancePerLevel     = 0f;
        private const float MaxCritChancePerLevel     = 0.01f;

        private const float DefaultCritMultiplier = 2f;
        private const float MinCritMultiplier     = 1f;
        private const float MaxCritMultiplier     = 5f;

        private const float NormalDamage = 1f;
        private const float NoChance     = 0f;
        private const string CritText    = "Critical!";

        // Every skill a player attack hit can carry, melee, ranged, unarmed and cast alike.
        private static readonly HashSet<Skills.SkillType> combatSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords,
            Skills.SkillType.Knives,
            Skills.SkillType.Clubs,
            Skills.SkillType.Polearms,
            Skills.SkillType.Spears,
            Skills.SkillType.Axes,
            Skills.SkillType.Bows,
            Skills.SkillType.Crossbows,
            Skills.SkillType.BloodMagic,
            Skills.SkillType.ElementalMagic,
            Skills.SkillType.Unarmed
        };

        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> HardDamageMultiplier;
        internal static ConfigEntry<float> TwoHandedDamageMultiplier;
        internal static ConfigEntry<float> CritChancePerLevel;
        internal static ConfigEntry<float> CritMultiplier;

        // The item an item tooltip is being built for, so the damage lines show
        // the damage the weapon will actually deal. Null elsewhere.
        internal static ItemDrop.ItemData TooltipItem;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            DamageMultiplier = plugin.BindShared(Section, "DamageMultiplier", DefaultDamageMultiplier,
                new ConfigDescription(
                    "Multiplies the damage your weapon hits deal to creatures, so fights take more than a hit or two. 1 is vanilla. Weapon tooltips show the lowered damage.",
                    new AcceptableValueRange<float>(MinDamageMultiplier, MaxDamageMultiplier)));

            HardDamageMultiplier = plugin.BindShared(Section, "HardDifficultyDamageMultiplier", DefaultHardDamageMultiplier,
                new ConfigDescription(
                    "Used instead of DamageMultiplier on worlds where the combat difficulty already lowers your damage, like Hard and Very Hard, so fights don't drag on.",
                    new AcceptableValueRange<float>(MinDamageMultiplier, MaxDamageMultiplier)));

            TwoHandedDamageMultiplier = plugin.BindShared(Section, "TwoHandedDamageMultiplier", DefaultTwoHandedDamageMultiplier,
                new ConfigDescription(
                    "Used instead of DamageMultiplier for two-handed melee weapons (greatswords, battleaxes, sledges, atgeirs, dual axes and dual knives), since they give up a shield. On Hard and Very Hard worlds it rises by the same share HardDifficultyDamageMultiplier raises DamageMultiplier.",
                    new AcceptableValueRange<float>(MinDamageMultiplier, MaxDamageMultiplier)));

            CritChancePerLevel = plugin.BindShared(Section, "CritChancePerLevel", DefaultCritChancePerLevel,
                new ConfigDescription(
                    "Chance of a critical hit for each level of the weapon's skill. 0.0015 is 0.15% per level, so 15% at level 100. 0 turns critical hits off.",
                    new AcceptableValueRange<float>(MinCritChancePerLevel, MaxCritChancePerLevel)));

            CritMultiplier = plugin.BindShared(Section, "CritMultiplier", DefaultCritMultiplier,
                new ConfigDescription(
                    "Damage multiplier for a critical hit, on top of DamageMultiplier.",
                    new AcceptableValueRange<float>(MinCritMultiplier, MaxCritMultiplier)));
        }

        internal static bool IsCombatSkill(Skills.SkillType skill)
        {
            return combatSkills.Contains(skill);
        }

        /// <summary>
        /// The world's own player damage rate below 1 marks a world whose difficulty already lowers
        /// damage. At 1 or above, the normal share applies.
        /// </summary>
        private static bool HardDifficulty => Game.m_playerDamageRate < NormalDamage;

        // The player's damage share for weapon. DamageMultiplier everywhere, swapped
        // for HardDifficultyDamageMultiplier on worlds where the combat difficulty
        // already lowers the player's damage, and TwoHandedDamageMultiplier for the
        // two-handed melee weapons, which on a hard world moves by the same multiple
        // HardDifficultyDamageMultiplier moves the general share by, so the two still
        // line up.
        private static float CurrentMultiplier(ItemDrop.ItemData weapon)
        {
            if (!TwoHandedWeapons.IsTwoHandedMelee(weapon))
                return HardDifficulty ? HardDamageMultiplier.Value : DamageMultiplier.Value;

            // On such a world the two-handed share moves by Hard / Damage. With the defaults that
            // is 0.85 * 0.9 / 0.75 = 1.02.
            float share = TwoHandedDamageMultiplier.Value;
            // The positive check keeps the division off zero, although the setting's range already
            // starts at 0.1.
            return HardDifficulty && DamageMultiplier.Value > 0f
                ? share * HardDamageMultiplier.Value / DamageMultiplier.Value
                : share;
        }

        // What an item tooltip should show for skill: what the weapon will deal, so
        // the numbers don't look like they're being ignored.
        internal static float TooltipMultiplier(Skills.SkillType skill)
        {
            // Skills outside the combat set keep their tooltip figures untouched.
            return !IsCombatSkill(skill) ? NormalDamage : CurrentMultiplier(TooltipItem);
        }

        internal static void Scale(ref HitData.DamageTypes damage, float multiplier)
        {
            // At exactly 1 the damage isn't touched at all.
            if (multiplier != NormalDamage) damage.Modify(multiplier);
        }

        internal static void Unscale(ref HitData.DamageTypes damage, float multiplier)
        {
            // Undoes Scale with the same multiplier. Every multiplier reaching here is a product
            // of positive settings, so it is never zero.
            if (multiplier != NormalDamage) damage.Modify(NormalDamage / multiplier);
        }

        internal static void Apply(Character target, HitData hit)
        {
            // Only player hits on non-player targets. PvP hits and creature hits keep their
            // damage.
            if (hit == null || target == null || target.IsPlayer() || hit.m_hitType != HitData.HitType.PlayerHit) return;

            Player player = Player.m_localPlayer;
            // Only the local player's own attacks, so each client scales only the hits it makes.
            if (player == null || hit.GetAttacker() != player || !IsCombatSkill(hit.m_skill)) return;

            float multiplier = CurrentMultiplier(player.GetCurrentWeapon());

            // The chance grows with skill level. At 0.0015 per level, level 100 gives 0.15, a 15%
            // chance.
            float critChance = CritChancePerLevel.Value * player.GetSkillLevel(hit.m_skill);
            // A zero chance skips the random draw entirely.
            bool critical = critChance > NoChance && Random.value < critChance;
            // The crit multiplies the already lowered share, so the defaults give 0.75 * 2 = 1.5
            // of the vanilla damage.
            if (critical) multiplier *= CritMultiplier.Value;

            if (multiplier != NormalDamage) hit.m_damage.Modify(multiplier);

            if (critical && DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Bonus, hit.m_point, CritText, true);
        }
    }

    // Lowers the damage a weapon deals, and rolls for critical hits.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class WeaponDamagePatch
    {
        /// <summary>
        /// A prefix, so the rest of Character.Damage works from the changed numbers.
        /// </summary>
        private static void Prefix(Character __instance, HitData __0)
        {
            WeaponDamage.Apply(__instance, __0);
        }
    }

    // The tooltip is built from the same damage the weapon deals, so its numbers
    // have to move too, or the cut looks pointless. Scales the damage going in and
    // puts it back with the finalizer, so the weapon itself is left unchanged.
    [HarmonyPatch(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.GetTooltipString),
        new[] { typeof(Skills.SkillType) })]
    internal static class WeaponDamageTooltipPatch
    {
        // __state carries the multiplier to the finalizer, so the undo uses exactly the value
        // applied even if a setting changes in between.
        private static void Prefix(ref HitData.DamageTypes __instance, Skills.SkillType __0, out float __state)
        {
            __state = WeaponDamage.TooltipMultiplier(__0);
            WeaponDamage.Scale(ref __instance, __state);
        }

        // A finalizer runs even when building the tooltip throws, so the struct is always put
        // back.
        private static void Finalizer(ref HitData.DamageTypes __instance, float __state)
        {
            WeaponDamage.Unscale(ref __instance, __state);
        }
    }

    // Which item a tooltip is being built for, so the damage shown is the weapon's.
    [HarmonyPatch]
    internal static class WeaponDamageTooltipItemPatch
    {
        private static MethodBase TargetMethod()
        {
            // Matches by name, staticness and first parameter rather than a full signature. The
            // first match wins, and null comes back when nothing matches.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                if (!method.IsStatic || method.Name != nameof(ItemDrop.ItemData.GetTooltip)) continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 0 && parameters[0].ParameterType == typeof(ItemDrop.ItemData)) return method;
            }

            return null;
        }

        private static void Prefix(ItemDrop.ItemData __0)
        {
            WeaponDamage.TooltipItem = __0;
        }

        private static void Finalizer()
        {
            // Cleared even if the tooltip throws, so the item can't carry over into an unrelated
            // tooltip.
            WeaponDamage.TooltipItem = null;
        }
    }
}
