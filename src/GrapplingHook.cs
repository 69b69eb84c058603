/*
 * Adds a Grappling Hook skill and wires it into the game through Harmony patches. The skill id is
 * a fixed hash of a text, so it is the same number on every run and every client. Register adds
 * the definition on Skills Awake, the IsSkillValid patch accepts the id, and AddSkillName supplies
 * the display name before the skill list is drawn. Hook items are detected once per item name and
 * cached. A successful attach raises the local player's skill; the reload postfix shortens the
 * hook's reload by skill, and the CanAttach postfix refuses surfaces immune to pierce.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // The Grappling Hook skill: higher levels reload the hook faster, and every hook
    // into something gains skill.
    internal static class GrapplingHook
    {
        private const string Section = "22 - Grappling Hook";
        private const string SkillName = "Grappling Hook";
        private const string SkillDescription = "Skill with the grappling hook. " +
            "You level it by hooking onto things, and the higher your level, the faster you reload it.";
        /// <summary>
        /// The skill id is derived from this text alone, so editing it changes the id.
        /// </summary>
        private const string SkillIdSource = "com.drabevex.grapplehookskill.GrappleHook";
        // The prefix of skill names in the localization.
        private const string SkillWordPrefix = "skill_";
        // Part of a grappling hook's item name, for hooks found by name.
        private const string HookNameHint = "grapp";

        private const float SkillIncreaseStep = 1f;
        /// <summary>
        /// Default reload multiplier at skill 100; 0.5 halves the reload.
        /// </summary>
        private const float DefaultFastestReload = 0.5f;
        private const float MinFastestReload = 0.1f;
        private const float MaxFastestReload = 1f;
        private const float DefaultSkillGain = 1f;
        private const float MinSkillGain = 0f;
        private const float MaxSkillGain = 10f;
        // A DJB2 hash's seed and multiplier, and the masks that keep the id positive
        // and above the vanilla skill ids.
        private const int HashSeed = 5381;
        private const int HashMultiplier = 33;
        private const int PositiveMask = 0x7FFFFFFF;
        /// <summary>
        /// ORed into the hash, setting bit 8, so every id is at least 256.
        /// </summary>
        private const int AboveVanillaSkills = 256;

        internal static ConfigEntry<bool> SkillEnabled;
        internal static ConfigEntry<float> FastestReload;
        internal static ConfigEntry<float> SkillGain;
        internal static ConfigEntry<bool> BlockPierceImmune;

        /// <summary>
        /// Computed once when the type loads, from SkillIdSource only.
        /// </summary>
        internal static readonly Skills.SkillType Skill = (Skills.SkillType)StableId(SkillIdSource);

        // Items checked by name, so the prefab search only runs once per item.
        private static readonly Dictionary<string, bool> hooks = new Dictionary<string, bool>();

        /// <summary>
        /// The last grappling point that paid out. The same point activating again gives nothing,
        /// while any different point pays.
        /// </summary>
        private static GrapplingPoint lastRewarded;
        /// <summary>
        /// Localization.AddWord is reached through reflection; if it isn't found, AddSkillName does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            SkillEnabled = plugin.BindShared(Section, "GrapplingHookSkill", true,
                "Adds a Grappling Hook skill. You level it by hooking onto something, and higher levels reload it faster.");
            // The accepted range is 0.1 to 1, so the skill can only shorten the reload, never
            // lengthen it.
            FastestReload = plugin.BindShared(Section, "ReloadAtMaxSkill", DefaultFastestReload,
                new ConfigDescription(
                    "Reload time multiplier at skill level 100. Level 0 is always the normal reload. " +
                    "0.5 matches the crossbow, 0.2 matches the bow's draw.",
                    new AcceptableValueRange<float>(MinFastestReload, MaxFastestReload)));
            SkillGain = plugin.BindShared(Section, "SkillGainPerShot", DefaultSkillGain,
                new ConfigDescription(
                    "Skill experience gained each time your grappling hook hooks onto something. Missed shots give nothing.",
                    new AcceptableValueRange<float>(MinSkillGain, MaxSkillGain)));
            // This setting is stored on KeepLoaded rather than in this class.
            KeepLoaded.Hook = plugin.BindShared(Section, "KeepLoaded", true,
                "A loaded grappling hook stays loaded when you put it away or drop it, until you fire it.");
            BlockPierceImmune = plugin.BindShared(Section, "BlockPierceImmune", true,
                "The grappling hook can't hook onto things that are fully immune to pierce damage, like " +
                "the Ashlands fortress walls and the Deep North dungeon walls.");
        }

        // Whether the hook can latch onto the object it struck. Objects without
        // damage modifiers always pass.
        internal static bool CanHookOnto(GameObject target)
        {
            // With the check off, or no target, the vanilla attach result stands.
            if (!BlockPierceImmune.Value || target == null)
            {
                return true;
            }

            // Searches the object and its parents, so a hit on a child collider still finds the
            // owning piece or rock.
            if (!(target.GetComponentInParent<IDestructible>() is IDestructible destructible))
            {
                return true;
            }

            HitData.DamageModifiers damages;

            // Each destructible kind keeps its modifiers in its own field; any other kind is
            // allowed.
            switch (destructible)
            {
                case WearNTear wnt: damages = wnt.m_damages; break;
                case Destructible piece: damages = piece.m_damages; break;
                case MineRock5 rock: damages = rock.m_damageModifiers; break;
                case MineRock oldRock: damages = oldRock.m_damageModifiers; break;
                default: return true;
            }

            HitData.DamageModifier modifier = damages.GetModifier(HitData.DamageType.Pierce);

            // Both Immune and Ignore block the hook; every other pierce modifier allows it.
            return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
        }

        /// <summary>
        /// DJB2-style hash: start at 5381, then for each character multiply by 33 and add its code.
        /// Int arithmetic wraps on overflow in the default unchecked context, so the same text
        /// always gives the same result.
        /// </summary>
        private static int StableId(string text)
        {
            int hash = HashSeed;

            foreach (char character in text)
            {
                hash = hash * HashMultiplier + character;
            }

            // Clearing the sign bit makes the hash non-negative, and setting bit 8 lifts it to at
            // least 256. A masked hash of 5 becomes 261; one of 300 already has bit 8 set and
            // stays 300.
            return (hash & PositiveMask) | AboveVanillaSkills;
        }

        // Adds the skill's name to the localization.
        internal static void AddSkillName()
        {
            if (Localization.instance == null || addWord == null)
            {
                return;
            }

            // The key is the prefix followed by the numeric id, matching how skill names are
            // looked up.
            addWord.Invoke(Localization.instance, new object[] { SkillWordPrefix + (int)Skill, SkillName });
        }

        internal static void Register(Skills skills)
        {
            if (skills == null || skills.m_skills == null)
            {
                return;
            }

            // On every Skills Awake, so a later localization rebuild still knows it.
            AddSkillName();

            // Awake can run more than once on the same list, and the definition is added only when
            // absent.
            if (skills.m_skills.Exists(definition => definition.m_skill == Skill))
            {
                return;
            }

            // Borrows the crossbow skill's icon; if no crossbow definition exists, the icon stays
            // null.
            Skills.SkillDef crossbows = skills.m_skills.Find(definition => definition.m_skill == Skills.SkillType.Crossbows);

            skills.m_skills.Add(new Skills.SkillDef
            {
                m_skill = Skill,
                m_icon = crossbows != null ? crossbows.m_icon : null,
                m_description = SkillDescription,
                m_increseStep = SkillIncreaseStep
            });
        }

        // True for items whose attack projectile spawns a grappling point, or whose
        // name contains the hint.
        internal static bool IsHook(ItemDrop.ItemData item)
        {
            // Null items and items without shared data are never hooks, and they are not cached.
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string name = item.m_shared.m_name ?? string.Empty;

            // The first item seen with a given name decides the cached answer for every item
            // sharing that name; a null name is cached under the empty string.
            if (!hooks.TryGetValue(name, out bool hook))
            {
                hooks[name] = hook = Detect(item.m_shared);
            }

            return hook;
        }

        private static bool Detect(ItemDrop.ItemData.SharedData shared)
        {
            // First test: the attack's projectile spawns, on hit, an object that carries a
            // GrapplingPoint.
            GameObject projectile = shared.m_attack?.m_attackProjectile;
            Projectile projectileComponent = projectile != null ? projectile.GetComponent<Projectile>() : null;

            if (projectileComponent != null &&
                projectileComponent.m_spawnOnHit != null &&
                projectileComponent.m_spawnOnHit.GetComponent<GrapplingPoint>() != null)
            {
                return true;
            }

            // Fallback: the item name contains the hint, ignoring case.
            return shared.m_name != null &&
                shared.m_name.IndexOf(HookNameHint, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Scales the hook's reload from the normal time at level 0 to the
        // configured multiplier at level 100.
        internal static float ReloadTime(ItemDrop.ItemData item, float vanilla)
        {
            // Only hook attacks that need a reload are changed; everything else returns the
            // incoming value unchanged.
            if (!SkillEnabled.Value ||
                item.m_shared?.m_attack == null ||
                !item.m_shared.m_attack.m_requiresReload ||
                !IsHook(item))
            {
                return vanilla;
            }

            Player player = Player.m_localPlayer;

            if (player == null)
            {
                return vanilla;
            }

            // The hook path starts from the item's own reload time, not from the incoming value.
            float normal = item.m_shared.m_attack.m_reloadTime;

            // GetSkillFactor runs from 0 to 1, and Lerp clamps it. With a 2 s reload and a 0.5
            // multiplier, level 50 gives a factor of 0.5 and 1.5 s; level 100 gives 1 s.
            return Mathf.Lerp(normal, normal * FastestReload.Value, player.GetSkillFactor(Skill));
        }

        // Each grappling point is credited once, to the local player.
        internal static void Hooked(GrapplingPoint point, Character character)
        {
            // Only the local player is credited, and only once per grappling point.
            if (!SkillEnabled.Value ||
                point == null ||
                character == null ||
                character != Player.m_localPlayer ||
                point == lastRewarded)
            {
                return;
            }

            lastRewarded = point;
            // Raises the skill by SkillGain; a setting of 0 stops gains while the reload bonus
            // stays.
            character.RaiseSkill(Skill, SkillGain.Value);
        }
    }

    // Adds the skill definition on every Skills Awake.
    [HarmonyPatch(typeof(Skills), "Awake")]
    internal static class GrapplingSkillRegisterPatch
    {
        private static void Postfix(Skills __instance)
        {
            GrapplingHook.Register(__instance);
        }
    }

    // The skill survives deserialization instead of being dropped as an unknown id.
    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    internal static class GrapplingSkillValidPatch
    {
        /// <summary>
        /// Forces true only for this skill's id; other ids keep the game's answer.
        /// </summary>
        private static void Postfix(Skills.SkillType __0, ref bool __result)
        {
            if (__0 == GrapplingHook.Skill)
            {
                __result = true;
            }
        }
    }

    // The skill list draws the name registered above.
    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class GrapplingSkillNamePatch
    {
        /// <summary>
        /// Runs before the dialog builds its rows, so the name is present even if the localization
        /// changed after Skills Awake.
        /// </summary>
        private static void Prefix()
        {
            GrapplingHook.AddSkillName();
        }
    }

    // Applies the skill to the hook's reload time.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
    internal static class GrapplingReloadPatch
    {
        /// <summary>
        /// First among postfixes, so postfixes that run later see the scaled time.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            __result = GrapplingHook.ReloadTime(__instance, __result);
        }
    }

    // The hook can't attach to objects that are immune to pierce damage.
    [HarmonyPatch(typeof(GrapplingPoint), "CanAttach")]
    internal static class GrapplingPierceImmunePatch
    {
        private static void Postfix(GameObject __0, ref bool __result)
        {
            // Can only turn an allowed attach into a refusal; it never allows one the game
            // refused.
            if (__result && !GrapplingHook.CanHookOnto(__0))
            {
                __result = false;
            }
        }
    }

    // The skill gains once each time the hook attaches.
    [HarmonyPatch(typeof(GrapplingPoint), "Activate")]
    internal static class GrapplingHookedPatch
    {
        /// <summary>
        /// __0 is the character the point is activated for; Hooked ignores everyone but the local
        /// player.
        /// </summary>
        private static void Postfix(GrapplingPoint __instance, Character __0)
        {
            GrapplingHook.Hooked(__instance, __0);
        }
    }
}
