/*
 * Tunes bows along three paths. Apply rewrites each bow's sneak attack multiplier and stagger in
 * ObjectDB, remembering the vanilla values per SharedData so that reruns start from them. It runs
 * after ObjectDB.Awake, after CopyOtherDB and when four of the settings change. A transpiler
 * changes draw time live by routing GetAttackDrawPercentage's Mathf.Lerp to DrawDuration, and a
 * postfix scales movement while drawing. Those two settings therefore need no reapply.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Slows down, and dulls, bows compared to vanilla, so a ranged character can't kite backwards at full speed with heavy hits.
    /// </summary>
    internal static class Bows
    {
        private const string Section = "08 - Bows";

        private const float DefaultSneakBonus = 1.5f;
        private const float MinSneakBonus = 1f;
        private const float MaxSneakBonus = 5f;

        private const float DefaultDrawMovement = 0.5f;
        private const float MinDrawMovement = 0.1f;
        private const float MaxDrawMovement = 1f;

        private const float DefaultStagger = 0.5f;
        private const float MinStagger = 0f;
        private const float MaxStagger = 2f;

        /// <summary>
        /// At the maximum of 0.04 per level, a level 100 bow draws five times as fast as level 0.
        /// </summary>
        private const float DefaultDrawSpeedPerLevel = 0.01f;
        private const float MinDrawSpeedPerLevel = 0f;
        private const float MaxDrawSpeedPerLevel = 0.04f;

        /// <summary>
        /// Turns the 0 to 1 skill factor back into levels, so DrawSpeedPerLevel reads as a per
        /// level rate.
        /// </summary>
        private const float MaxSkillLevel = 100f;

        private const float NormalSpeed = 1f;

        internal static ConfigEntry<bool> LowerSneakBonus;
        internal static ConfigEntry<bool> SlowerWhileDrawing;
        internal static ConfigEntry<bool> LessStagger;

        internal static ConfigEntry<float> SneakBonus;
        internal static ConfigEntry<float> DrawMovement;
        internal static ConfigEntry<float> Stagger;
        internal static ConfigEntry<bool> LinearDraw;
        internal static ConfigEntry<float> DrawSpeedPerLevel;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            LowerSneakBonus = plugin.BindShared(Section, "LowerSneakAttackBonus", true,
                "Bow sneak attacks on unaware enemies deal less than vanilla's 3x, set by SneakAttackBonus.");

            SlowerWhileDrawing = plugin.BindShared(Section, "SlowerWhileDrawing", true,
                "You move slower while drawing a bow, set by MovementWhileDrawing.");

            LessStagger = plugin.BindShared(Section, "LessArrowStagger", true,
                "Arrows stagger enemies less, set by StaggerMultiplier.");

            SneakBonus = plugin.BindShared(Section, "SneakAttackBonus", DefaultSneakBonus, new ConfigDescription(
                    "Damage multiplier for a bow's sneak attack on an unaware enemy. Vanilla is 3.",
                    new AcceptableValueRange<float>(MinSneakBonus, MaxSneakBonus)));

            DrawMovement = plugin.BindShared(Section, "MovementWhileDrawing", DefaultDrawMovement, new ConfigDescription(
                    "Your movement speed is multiplied by this while you draw a bow, so you can't kite backwards at full speed.",
                    new AcceptableValueRange<float>(MinDrawMovement, MaxDrawMovement)));

            Stagger = plugin.BindShared(Section, "StaggerMultiplier", DefaultStagger, new ConfigDescription(
                    "Multiplies how much arrows stagger enemies, compared to vanilla.",
                    new AcceptableValueRange<float>(MinStagger, MaxStagger)));

            LinearDraw = plugin.BindShared(Section, "LinearDrawSpeed", true,
                "Bow skill speeds up your draw evenly with each level. Vanilla cuts the draw time faster and faster as the skill rises, until a level 100 bow draws five times as fast, which is a big part of why high level bows outclass melee.");

            DrawSpeedPerLevel = plugin.BindShared(Section, "DrawSpeedPerLevel", DefaultDrawSpeedPerLevel, new ConfigDescription(
                    "How much faster you draw for each level of bow skill. 0.01 is 1% per level, so a level 100 bow draws twice as fast as level 0.",
                    new AcceptableValueRange<float>(MinDrawSpeedPerLevel, MaxDrawSpeedPerLevel)));

            // Only the values Apply writes into items need a rerun. The draw and movement settings
            // are read each time they're used.
            LowerSneakBonus.SettingChanged += (sender, args) => Apply();
            LessStagger.SettingChanged += (sender, args) => Apply();
            SneakBonus.SettingChanged += (sender, args) => Apply();
            Stagger.SettingChanged += (sender, args) => Apply();
        }
        /// <summary>
        /// Has the same signature as Mathf.Lerp, so it can stand in for it in the transpiled call.
        /// When off it returns vanilla's Lerp. When on it ignores fastest and returns slowest
        /// divided by 1 plus rate times level. Example: slowest 3, rate 0.01 and factor 0.5 (level
        /// 50) give 3 / 1.5 = 2, and factor 1 gives 1.5. With a rate of 0, every level draws at the
        /// slowest time.
        /// </summary>
        internal static float DrawDuration(float slowest, float fastest, float skillFactor)
        {
            if (!LinearDraw.Value)
            {
                return Mathf.Lerp(slowest, fastest, skillFactor);
            }

            return slowest / (NormalSpeed + (DrawSpeedPerLevel.Value * skillFactor * MaxSkillLevel));
        }
        /// <summary>
        /// Only items trained by the bow skill whose attack has a bow draw are rewritten. Anything
        /// else keeps its values.
        /// </summary>
        private static bool IsBow(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                   item.m_shared.m_skillType == Skills.SkillType.Bows &&
                   item.m_shared.m_attack != null && item.m_shared.m_attack.m_bowDraw;
        }

        /// <summary>
        /// Rewrites the per item values, keeping a copy of the vanilla ones so this can be changed and rerun later.
        /// </summary>
        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;

            if (db == null || db.m_items == null)
            {
                return;
            }

            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

                if (item == null || !IsBow(item.m_itemData))
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;

                // The first pass records the vanilla values, so later passes compute from them
                // instead of compounding. Example: a sneak bonus of 3 with the setting at 1.5
                // gives min(3, 1.5) = 1.5, and a bow already below 1.5 keeps its own. A stagger of
                // 1 with 0.5 gives 0.5. Turning an option off writes the stored value back.
                if (!originals.ContainsKey(shared))
                {
                    originals[shared] = new ValueTuple<float, float>(shared.m_backstabBonus, shared.m_attack.m_staggerMultiplier);
                }

                ValueTuple<float, float> original = originals[shared];

                shared.m_backstabBonus = LowerSneakBonus.Value ? Mathf.Min(original.Item1, SneakBonus.Value) : original.Item1;

                shared.m_attack.m_staggerMultiplier = LessStagger.Value ? original.Item2 * Stagger.Value : original.Item2;
            }
        }

        /// <summary>
        /// Keyed by the SharedData object, so each distinct SharedData gets its own recorded
        /// vanilla pair.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, ValueTuple<float, float>> originals =
            new Dictionary<ItemDrop.ItemData.SharedData, ValueTuple<float, float>>();
    }

    /// <summary>
    /// Swaps vanilla's Mathf.Lerp draw time curve, which ramps to a fifth of the slow time, for the linear one.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
    internal static class LinearDrawPatch
    {
        /// <summary>
        /// Every Lerp call in the method is replaced in place. DrawDuration takes the same three
        /// floats and returns one, so the stack stays balanced. Call fits because DrawDuration is
        /// static.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo lerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp));
            MethodInfo drawDuration = AccessTools.Method(typeof(Bows), nameof(Bows.DrawDuration));

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(lerp))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = drawDuration;
                }

                yield return instruction;
            }
        }
    }

    /// <summary>
    /// While a bow is drawn, multiplies the player's movement, so they can't kite backwards at full speed with heavy hits.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
    internal static class DrawingMovementPatch
    {
        /// <summary>
        /// Scales whatever vanilla computed, and only for players drawing a bow. Example: a vanilla
        /// factor of 1 with a setting of 0.5 gives half speed.
        /// </summary>
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (Bows.SlowerWhileDrawing.Value && __instance is Player && __instance.IsDrawingBow())
            {
                __result *= Bows.DrawMovement.Value;
            }
        }
    }

    /// <summary>
    /// Reapplies the ranged settings once the database exists, and again when it's copied.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class RangedAwakePatch
    {
        /// <summary>
        /// Bows first, then crossbows, each pass reading the database as it stands.
        /// </summary>
        private static void Postfix()
        {
            Bows.Apply();
            Crossbows.Apply();
        }
    }

    /// <summary>
    /// Runs the same pass after a database copy, so the bows present after the copy get the
    /// rewritten values too.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class RangedCopyPatch
    {
        private static void Postfix()
        {
            Bows.Apply();
            Crossbows.Apply();
        }
    }
}
