/*
 * Adds a Grappling Hook skill that speeds up reloading of items recognised as grappling hooks. The
 * skill id is a fixed hash of a constant string; the skill is registered after Skills.Awake with
 * the crossbow's icon, accepted by IsSkillValid through a postfix, and named in the localization
 * table before the skills dialog is set up. Items are recognised by their projectile or name, with
 * the answer cached per item name; firing such an item raises the skill, and ReloadTime shortens
 * the reload by skill level.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class GrapplingHook
    {
        private const string Section = "19 - Grappling Hook";

        private const string SkillName = "Grappling Hook";
        private const string SkillDescription = "Skill with the grappling hook. The higher your level, the faster you reload it.";
        private const string SkillIdSource = "com.example.grapplehookskill.GrappleHook";
        private const string SkillWordPrefix = "skill_";
        private const string HookNameHint = "grapp";
        private const float SkillIncreaseStep = 1f;

        private const float DefaultFastestReload = 0.5f;
        private const float MinFastestReload = 0.1f;
        private const float MaxFastestReload = 1f;
        private const float DefaultSkillGain = 1f;
        private const float MinSkillGain = 0f;
        private const float MaxSkillGain = 10f;

        private const int HashSeed = 5381;
        private const int HashMultiplier = 33;
        private const int PositiveMask = 0x7fffffff;
        private const int AboveVanillaSkills = 256;

        internal static ConfigEntry<bool> SkillEnabled;
        internal static ConfigEntry<float> FastestReload;
        internal static ConfigEntry<float> SkillGain;
        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            SkillEnabled = plugin.BindShared(Section, "GrapplingHookSkill", true, "Adds a Grappling Hook skill. You level it by firing the hook, and higher levels reload it faster.");
            FastestReload = plugin.BindShared(
                Section,
                "ReloadAtMaxSkill",
                DefaultFastestReload,
                new ConfigDescription("Reload time multiplier at skill level 100. Level 0 is always the normal reload. 0.5 matches the crossbow, 0.2 matches the bow's draw.", new AcceptableValueRange<float>(MinFastestReload, MaxFastestReload)));
            SkillGain = plugin.BindShared(
                Section,
                "SkillGainPerShot",
                DefaultSkillGain,
                new ConfigDescription("Skill experience gained each time you fire the grappling hook.", new AcceptableValueRange<float>(MinSkillGain, MaxSkillGain)));
            // This setting is stored on KeepLoaded.Hook.
            KeepLoaded.Hook = plugin.BindShared(Section, "KeepLoaded", true, "A loaded grappling hook stays loaded when you put it away or drop it, until you fire it.");
        }

        /// <summary>
        /// Folds each character in as hash * 33 + c from a start of 5381, with int overflow
        /// wrapping, then clears the sign bit and sets the 256 bit, so the id is never negative and
        /// is at least 256. It depends only on the text, so every run yields the same id.
        /// </summary>
        private static int StableId(string text)
        {
            int hash = HashSeed;
            foreach (char character in text)
            {
                hash = hash * HashMultiplier + character;
            }

            return (hash & PositiveMask) | AboveVanillaSkills;
        }

        internal static readonly Skills.SkillType Skill = (Skills.SkillType)StableId(SkillIdSource);
        /// <summary>
        /// IsHook answers keyed by the item's shared name; the first item seen under a name decides
        /// for every later item with that name.
        /// </summary>
        private static readonly Dictionary<string, bool> hooks = new Dictionary<string, bool>();

        /// <summary>
        /// Fetched by reflection; when it is not found, AddSkillName does nothing.
        /// </summary>
        private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });

        internal static void AddSkillName()
        {
            if (Localization.instance == null || addWord == null)
            {
                return;
            }

            // The key is skill_ followed by the numeric skill id.
            addWord.Invoke(Localization.instance, new object[] { SkillWordPrefix + ((int)Skill).ToString(), SkillName });
        }

        /// <summary>
        /// The Exists check keeps repeated Awake calls from adding a second definition. The icon is
        /// borrowed from the crossbow definition and stays null when there is none.
        /// </summary>
        internal static void Register(Skills skills)
        {
            if (skills == null || skills.m_skills == null)
            {
                return;
            }

            AddSkillName();

            if (skills.m_skills.Exists(definition => definition.m_skill == Skill))
            {
                return;
            }

            Skills.SkillDef crossbow = skills.m_skills.Find(definition => definition.m_skill == Skills.SkillType.Crossbows);
            skills.m_skills.Add(new Skills.SkillDef
            {
                m_skill = Skill,
                m_icon = crossbow != null ? crossbow.m_icon : null,
                m_description = SkillDescription,
                m_increseStep = SkillIncreaseStep
            });
        }

        internal static bool IsHook(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string name = item.m_shared.m_name ?? string.Empty;
            if (!hooks.TryGetValue(name, out bool known))
            {
                hooks[name] = known = Detect(item.m_shared);
            }

            return known;
        }

        /// <summary>
        /// A projectile that spawns a GrapplingPoint on hit marks a hook; failing that, a name
        /// containing grapp in any case counts.
        /// </summary>
        private static bool Detect(ItemDrop.ItemData.SharedData shared)
        {
            GameObject prefab = shared.m_attack?.m_attackProjectile;
            Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (projectile != null && projectile.m_spawnOnHit != null && projectile.m_spawnOnHit.GetComponent<GrapplingPoint>() != null)
            {
                return true;
            }

            return shared.m_name != null && shared.m_name.IndexOf(HookNameHint, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the given value unless the skill is on, the item is a reloading hook and a local
        /// player exists. Otherwise it interpolates from the item's own m_reloadTime toward that
        /// time multiplied by FastestReload, by the player's skill factor, which Mathf.Lerp clamps
        /// to 0..1. Example: a 2 second reload, a setting of 0.5 and a factor of 0.5 give 1.5.
        /// </summary>
        internal static float ReloadTime(ItemDrop.ItemData item, float vanilla)
        {
            if (!SkillEnabled.Value || item.m_shared?.m_attack == null || !item.m_shared.m_attack.m_requiresReload || !IsHook(item))
            {
                return vanilla;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return vanilla;
            }

            float normal = item.m_shared.m_attack.m_reloadTime;
            return Mathf.Lerp(normal, normal * FastestReload.Value, player.GetSkillFactor(Skill));
        }

        /// <summary>
        /// Only the local player's shots with a recognised hook raise the skill, by SkillGain each
        /// time.
        /// </summary>
        internal static void Fired(Character character, ItemDrop.ItemData weapon)
        {
            if (!SkillEnabled.Value || character == null || character != Player.m_localPlayer || !IsHook(weapon))
            {
                return;
            }

            character.RaiseSkill(Skill, SkillGain.Value);
        }
    }

    [HarmonyPatch(typeof(Skills), "Awake")]
    internal static class GrapplingSkillRegisterPatch
    {
        private static void Postfix(Skills __instance)
        {
            GrapplingHook.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    internal static class GrapplingSkillValidPatch
    {
        /// <summary>
        /// __0 is the skill being checked; the added id is reported valid whatever the original
        /// answer.
        /// </summary>
        private static void Postfix(Skills.SkillType __0, ref bool __result)
        {
            if (__0 == GrapplingHook.Skill)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class GrapplingSkillNamePatch
    {
        /// <summary>
        /// Adds the name again each time the dialog is set up, so it is present even if Register
        /// ran before Localization.instance existed.
        /// </summary>
        private static void Prefix()
        {
            GrapplingHook.AddSkillName();
        }
    }
}
