/*
 * Weakens the Staff of Embers at low item levels and brings it back to vanilla strength at its top
 * level. Apply must run against the object database first. It caches the staff's shared item data
 * and its original eitr cost, and until then the staff check fails, so every hook leaves values
 * untouched. Harmony hooks on damage, eitr cost, tooltip, projectile setup and blast setup each
 * pass their values to a helper here. The helpers scale damage and blast size by a per-level
 * share, and swap the eitr cost for a fixed early cost at levels 1 and 2.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class EmberStaff
    {
        /// <summary>
        /// Prefab name that Apply looks up in the object database.
        /// </summary>
        internal const string Prefab = "StaffFireball";

        private const float DefaultDamage = 0.5f;
        private const float DefaultArea = 0.6f;
        private const float MinShare = 0.1f;
        private const float MaxShare = 1f;
        private const float Vanilla = 1f;

        private const int FirstLevel = 1;
        private const int SecondLevel = 2;
        private const float DefaultFirstLevelEitr = 10f;
        private const float DefaultSecondLevelEitr = 15f;
        private const float MinEitr = 0f;
        private const float MaxEitr = 100f;
        /// <summary>
        /// Fraction of the early eitr cost removed at a skill factor of 1; see ScaleEitrCost.
        /// </summary>
        private const float SkillDiscount = 0.33f;

        private const float DefaultEarlyAreaCut = 0.2f;
        private const float MinCut = 0f;
        private const float MaxCut = 0.9f;

        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> Area;
        internal static ConfigEntry<float> EarlyAreaCut;
        internal static ConfigEntry<float> FirstLevelEitr;
        internal static ConfigEntry<float> SecondLevelEitr;

        /// <summary>
        /// Cached shared data of the staff prefab, null until Apply finds it. IsStaff compares item
        /// names against it, and Share reads the top level from it.
        /// </summary>
        private static ItemDrop.ItemData.SharedData shared;
        /// <summary>
        /// Eitr cost read from the prefab before any change. It is used for levels above 2 and to
        /// undo the tooltip's temporary edit.
        /// </summary>
        private static float vanillaEitr;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Damage = plugin.BindShared(
                "10 - Early Magic", "StaffOfEmbersDamage", DefaultDamage,
                new ConfigDescription(
                    "Damage of a level 1 Staff of Embers, as a share of vanilla. " +
                    "It closes the gap evenly with each level and matches vanilla at the highest level.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
            Area = plugin.BindShared(
                "10 - Early Magic", "StaffOfEmbersArea", DefaultArea,
                new ConfigDescription(
                    "Blast radius of a level 1 Staff of Embers, as a share of vanilla. " +
                    "It closes the gap evenly with each level and matches vanilla at the highest level.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
            EarlyAreaCut = plugin.BindShared(
                "10 - Early Magic", "StaffOfEmbersEarlyAreaCut", DefaultEarlyAreaCut,
                new ConfigDescription(
                    "Level 1 and 2 Staffs of Embers have their blast radius cut by this much more, on top of " +
                    "StaffOfEmbersArea. 0.2 is 20% smaller.",
                    new AcceptableValueRange<float>(MinCut, MaxCut)));
            FirstLevelEitr = plugin.BindShared(
                "10 - Early Magic", "StaffOfEmbersLevel1EitrCost", DefaultFirstLevelEitr,
                new ConfigDescription(
                    "Eitr each fireball costs from a level 1 Staff of Embers, so it works with the 20 eitr from a " +
                    "lesser eitr mead. Higher levels cost the vanilla amount.",
                    new AcceptableValueRange<float>(MinEitr, MaxEitr)));
            SecondLevelEitr = plugin.BindShared(
                "10 - Early Magic", "StaffOfEmbersLevel2EitrCost", DefaultSecondLevelEitr,
                new ConfigDescription(
                    "Eitr each fireball costs from a level 2 Staff of Embers, so it works with the 20 eitr from a " +
                    "lesser eitr mead. Higher levels cost the vanilla amount.",
                    new AcceptableValueRange<float>(MinEitr, MaxEitr)));
        }

        internal static void Apply(ObjectDB db)
        {
            ItemDrop.ItemData.SharedData data = EarlyMagic.SharedOf(db, Prefab);
            // Skips when the prefab or its attack is missing, and when this same shared data is
            // already cached, so repeated calls keep the first captured cost.
            if (data?.m_attack == null || data == shared) return;
            shared = data;
            vanillaEitr = data.m_attack.m_attackEitr;
        }

        private static float EitrCost(int level)
        {
            // Levels 0 and below also get the level 1 cost.
            if (level <= FirstLevel) return FirstLevelEitr.Value;
            if (level == SecondLevel) return SecondLevelEitr.Value;
            return vanillaEitr;
        }

        internal static void ScaleEitrCost(Character character, ItemDrop.ItemData weapon, ref float cost)
        {
            if (!EarlyMagic.CheaperStaffs.Value || character == null || !IsStaff(weapon)) return;
            float cheap = EitrCost(weapon.m_quality);
            // Replaces the game's result rather than scaling it, and the early cost loses up to a
            // third as skill grows. A level 1 staff at 10 eitr with a skill factor of 0.5 costs 10
            // - 10 × 0.33 × 0.5 = 8.35.
            cost = cheap - cheap * SkillDiscount * character.GetSkillFactor(weapon.m_shared.m_skillType);
        }

        internal static void ShowLevelCost(ItemDrop.ItemData item, int level)
        {
            // Every copy of the staff uses this attack data, so the write is seen everywhere until
            // ResetCost puts the vanilla value back.
            if (EarlyMagic.CheaperStaffs.Value && IsStaff(item) && item.m_shared.m_attack != null)
                item.m_shared.m_attack.m_attackEitr = EitrCost(level);
        }

        internal static void ResetCost(ItemDrop.ItemData item)
        {
            if (IsStaff(item) && item.m_shared.m_attack != null)
                item.m_shared.m_attack.m_attackEitr = vanillaEitr;
        }

        private static bool IsStaff(ItemDrop.ItemData item)
        {
            // Matches by item name against the cached prefab. It is false for every item until
            // Apply has run, and any item with that name counts.
            return item?.m_shared != null && shared != null && item.m_shared.m_name == shared.m_name;
        }

        private static float Share(float levelOneShare, int level)
        {
            // Callers reach this only after IsStaff, so shared is set. Levels below 1 are raised
            // to 1 first, and Lerp clamps its factor to 0..1. With a 0.5 share, a progress of 0.5
            // gives 0.75 and a progress of 1 gives vanilla's 1.
            return Mathf.Lerp(levelOneShare, Vanilla,
                EarlyMagic.LevelProgress(Mathf.Max(FirstLevel, level), shared.m_maxQuality));
        }

        internal static void ScaleDamage(ItemDrop.ItemData item, int level, ref HitData.DamageTypes damage)
        {
            if (IsStaff(item))
                damage.Modify(Share(Damage.Value, level));
        }

        private static float AreaShare(int level)
        {
            float share = Share(Area.Value, level);
            // Levels 2 and below take the extra cut on top. At level 1 with the defaults and a
            // progress of 0, the radius is 0.6 × (1 − 0.2) = 0.48 of vanilla.
            return level > SecondLevel ? share : share * (1f - EarlyAreaCut.Value);
        }

        internal static void ScaleProjectile(Projectile projectile, ItemDrop.ItemData item)
        {
            if (projectile != null && IsStaff(item))
                projectile.m_aoe *= AreaShare(item.m_quality);
        }

        internal static void ScaleBlast(Aoe blast, ItemDrop.ItemData item)
        {
            if (blast != null && IsStaff(item))
                blast.m_radius *= AreaShare(item.m_quality);
        }
    }

    [HarmonyPatch]
    internal static class EmberStaffDamagePatch
    {
        private const int ParameterCount = 2;

        private static System.Reflection.MethodBase TargetMethod()
        {
            // Picks the two-parameter overload of GetDamage. First throws when none matches, so
            // patching this class fails instead of hooking another overload.
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .First(method => method.Name == nameof(ItemDrop.ItemData.GetDamage)
                    && method.GetParameters().Length == ParameterCount);
        }

        /// <summary>
        /// __0 is the level argument, and the postfix scales the returned damage for it.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, int __0, ref HitData.DamageTypes __result)
        {
            EmberStaff.ScaleDamage(__instance, __0, ref __result);
        }
    }

    [HarmonyPatch]
    internal static class EmberStaffEitrPatch
    {
        private const int ParameterCount = 2;

        private static System.Reflection.MethodBase TargetMethod()
        {
            // Picks the two-parameter overload of GetAttackEitr; First throws when none matches.
            return AccessTools.GetDeclaredMethods(typeof(Attack))
                .First(method => method.Name == nameof(Attack.GetAttackEitr)
                    && method.GetParameters().Length == ParameterCount);
        }

        /// <summary>
        /// __0 is the attacking character and __1 the weapon. The computed cost overrides vanilla's
        /// result.
        /// </summary>
        private static void Postfix(Character __0, ItemDrop.ItemData __1, ref float __result)
        {
            EmberStaff.ScaleEitrCost(__0, __1, ref __result);
        }
    }

    // The staff's tooltip shows the eitr that its level costs.
    [HarmonyPatch]
    internal static class EmberStaffTooltipPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Takes the static GetTooltip overload, whose first two arguments are the item and the
            // level being shown.
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .First(method => method.Name == nameof(ItemDrop.ItemData.GetTooltip) && method.IsStatic);
        }

        /// <summary>
        /// Runs before the tooltip text is built, so the text reads the chosen level's eitr cost.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData __0, int __1)
        {
            EmberStaff.ShowLevelCost(__0, __1);
        }

        // Back to vanilla once the tooltip is written.
        private static void Finalizer(ItemDrop.ItemData __0)
        {
            // A Harmony finalizer also runs when the tooltip method throws, so the shared cost is
            // restored then too.
            EmberStaff.ResetCost(__0);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class EmberStaffProjectilePatch
    {
        /// <summary>
        /// __4 is the item argument of Setup, and the area is scaled before Setup's body runs.
        /// </summary>
        private static void Prefix(Projectile __instance, ItemDrop.ItemData __4)
        {
            EmberStaff.ScaleProjectile(__instance, __4);
        }
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    internal static class EmberStaffBlastPatch
    {
        /// <summary>
        /// __4 is the item argument of Aoe.Setup, and the radius is scaled before Setup's body
        /// runs.
        /// </summary>
        private static void Prefix(Aoe __instance, ItemDrop.ItemData __4)
        {
            EmberStaff.ScaleBlast(__instance, __4);
        }
    }
}
