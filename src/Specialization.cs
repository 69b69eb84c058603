/*
 * Slows a skill's gain while it trails the highest level among the other skills in its configured
 * group. ReadWeapons turns the WeaponSkills string into a map from each skill to the other members
 * of its group, once in Bind and again whenever the setting changes. The RaiseSkill prefix then
 * multiplies the raise amount by GainMultiplier. GainMultiplier measures how far the skill trails
 * its best rival beyond the free gap and lowers the speed linearly down to a floor. Skills in no
 * group, or alone in one, always gain at full speed.
 */
using System.Linq;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>Weapon skills that fall far behind your best weapon skill level more slowly, so you can't master every weapon.</summary>
    internal static class Specialization
    {
        private const string Section = "11 - Skill Specialization";

        /// <summary>
        /// The default holds two groups, the melee and unarmed skills and the two magic skills, so
        /// magic never compares itself with melee.
        /// </summary>
        private const string DefaultWeaponSkills =
            "Swords,Knives,Clubs,Polearms,Spears,Axes,Unarmed; ElementalMagic,BloodMagic";
        private const char GroupSeparator = ';';
        private const char Separator = ',';

        /// <summary>
        /// With the default of 15, a skill can trail its best rival by 15 levels before any
        /// slowdown starts.
        /// </summary>
        private const float DefaultFreeGap = 15f;
        private const float MinFreeGap = 0f;
        private const float MaxFreeGap = 100f;

        /// <summary>
        /// Each level trailed beyond the free gap takes this much off the multiplier, so 0.02 per
        /// level reaches zero 50 levels past the gap, before the floor applies.
        /// </summary>
        private const float DefaultSlowdown = 0.02f;
        private const float MinSlowdown = 0f;
        private const float MaxSlowdown = 0.1f;

        private const float DefaultSlowest = 0.25f;
        private const float MinSlowest = 0f;
        private const float MaxSlowest = 1f;

        private const float FullSpeed = 1f;

        // Each skill and the skills it compares itself to, groups read off the config.
        private static Dictionary<Skills.SkillType, Skills.SkillType[]> rivals =
            new Dictionary<Skills.SkillType, Skills.SkillType[]>();

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> WeaponSkills;
        internal static ConfigEntry<float> FreeGap;
        internal static ConfigEntry<float> SlowdownPerLevel;
        internal static ConfigEntry<float> Slowest;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "Specialization", true,
                "Weapon skills that fall far behind your best weapon skill in the same group level more slowly, so you can't master every weapon.");
            WeaponSkills = plugin.BindShared(Section, "WeaponSkills", DefaultWeaponSkills,
                "Groups of skills that slow each other down, with skills separated by commas and groups by semicolons. A skill only compares itself to the others in its group, so magic, which you pick up late, isn't held back by your melee skills. Skills left out, like Bows and Crossbows, always level normally.");
            FreeGap = plugin.BindShared(Section, "FreeGap", DefaultFreeGap,
                new ConfigDescription(
                    "How many levels a weapon skill can trail your best weapon skill before it starts leveling slower.",
                    new AcceptableValueRange<float>(MinFreeGap, MaxFreeGap)));
            SlowdownPerLevel = plugin.BindShared(Section, "SlowdownPerLevel", DefaultSlowdown,
                new ConfigDescription(
                    "How much slower a weapon skill levels for each level it trails beyond the free gap. 0.02 is 2% slower per level.",
                    new AcceptableValueRange<float>(MinSlowdown, MaxSlowdown)));
            Slowest = plugin.BindShared(Section, "SlowestGain", DefaultSlowest,
                new ConfigDescription(
                    "The slowest a trailing weapon skill can level, as a fraction of normal. 0.25 is a quarter speed.",
                    new AcceptableValueRange<float>(MinSlowest, MaxSlowest)));
            // Read once here so the map is ready before the first skill is raised.
            ReadWeapons();
            WeaponSkills.SettingChanged += (sender, args) => ReadWeapons();
        }

        /// <summary>Reads the skill groups out of the config. Each skill compares itself to the rest of its group and to no skill outside it.</summary>
        private static void ReadWeapons()
        {
            // A new map is built and swapped in at the end, so GainMultiplier never reads a
            // half-built one.
            var groups = new Dictionary<Skills.SkillType, Skills.SkillType[]>();
            // Empty entries are dropped, so a trailing or doubled semicolon adds no empty group.
            foreach (string group in WeaponSkills.Value.Split(
                new[] { GroupSeparator }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Any skill name that doesn't parse is dropped.
                Skills.SkillType[] members = group.Split(
                    new[] { Separator }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => System.Enum.TryParse(name.Trim(), true, out Skills.SkillType skill)
                        ? skill : Skills.SkillType.None)
                    .Where(skill => skill != Skills.SkillType.None)
                    .Distinct()
                    .ToArray();
                // A skill listed in more than one group keeps only the rivals of the last group it
                // appears in, because each group overwrites its entry.
                foreach (Skills.SkillType member in members)
                {
                    // A skill alone in its group gets an empty array, which GainMultiplier treats
                    // as full speed.
                    groups[member] = members.Where(other => other != member).ToArray();
                }
            }
            rivals = groups;
        }

        /// <summary>Share of a skill's normal gain it still earns.</summary>
        internal static float GainMultiplier(Skills skills, Skills.SkillType skill)
        {
            if (!Enabled.Value || !rivals.TryGetValue(skill, out Skills.SkillType[] compared) ||
                compared.Length == 0)
            {
                return FullSpeed;
            }
            // For example, with a best rival at 40, this skill at 20 and a free gap of 15, behind
            // is 5.
            float behind = compared.Max(other => skills.GetSkillLevel(other)) -
                           skills.GetSkillLevel(skill) - FreeGap.Value;
            // A skill within the free gap of its best rival, or ahead of every rival, gains at
            // full speed.
            if (behind <= 0f)
            {
                return FullSpeed;
            }
            // Behind 5 at 0.02 gives 0.9. A skill at 0 with a rival at 100 is behind 85, which
            // gives 1 - 1.7 = -0.7, and the floor raises it to 0.25.
            return Mathf.Max(Slowest.Value, FullSpeed - behind * SlowdownPerLevel.Value);
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class SpecializationPatch
    {
        private static void Prefix(Skills __instance, Skills.SkillType __0, ref float __1)
        {
            // __0 is the skill being raised and __1 is the raise amount passed by reference, so
            // scaling it before the original runs scales the gain itself.
            __1 *= Specialization.GainMultiplier(__instance, __0);
        }
    }
}
