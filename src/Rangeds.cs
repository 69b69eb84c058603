using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

internal static class Bows
{
    private const string Section = "06 - Bows";
    private const float DefaultSneakBonus = 1.5f;
    private const float MinSneakBonus = 1f;
    private const float MaxSneakBonus = 5f;
    private const float DefaultDrawMovement = 0.5f;
    private const float MinDrawMovement = 0.10f;
    private const float MaxDrawMovement = 1f;
    private const float DefaultStagger = 0.5f;
    private const float MinStagger = 0f;
    private const float MaxStagger = 2f;
    private const float DefaultDrawSpeedPerLevel = 0.01f;
    private const float MinDrawSpeedPerLevel = 0f;
    private const float MaxDrawSpeedPerLevel = 0.04f;
    private const float MaxSkillLevel = 100f;
    private const float NormalSpeed = 1.0f;

    internal static BepInEx.Configuration.ConfigEntry<float> SneakBonus = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> DrawMovement = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> Stagger = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> LinearDraw = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> DrawSpeedPerLevel = null!;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        SneakBonus = plugin.BindShared(Section, "SneakAttackBonus", DefaultSneakBonus,
            new BepInEx.Configuration.ConfigDescription(
                "Damage multiplier for a bow's sneak attack on an unaware enemy. Vanilla is 3.",
                new BepInEx.Configuration.AcceptableValueRange<float>(MinSneakBonus, MaxSneakBonus)));
        DrawMovement = plugin.BindShared(Section, "MovementWhileDrawing", DefaultDrawMovement,
            new BepInEx.Configuration.ConfigDescription(
                "Your movement speed is multiplied by this while you draw a bow, so you can't kite " +
                "backwards at full speed.",
                new BepInEx.Configuration.AcceptableValueRange<float>(MinDrawMovement, MaxDrawMovement)));
        Stagger = plugin.BindShared(Section, "StaggerMultiplier", DefaultStagger,
            new BepInEx.Configuration.ConfigDescription(
                "Multiplies how much arrows stagger enemies, compared to vanilla.",
                new BepInEx.Configuration.AcceptableValueRange<float>(MinStagger, MaxStagger)));
        LinearDraw = plugin.BindShared(Section, "LinearDrawSpeed", true,
            "Bow skill speeds up your draw evenly with each level. Vanilla cuts the draw time faster " +
            "and faster as the skill rises, until a level 100 bow draws five times as fast, which is " +
            "a big part of why high level bows outclass melee.");
        DrawSpeedPerLevel = plugin.BindShared(Section, "DrawSpeedPerLevel", DefaultDrawSpeedPerLevel,
            new BepInEx.Configuration.ConfigDescription(
                "How much faster you draw for each level of bow skill. 0.01 is 1% per level, so a " +
                "level 100 bow draws twice as fast as level 0.",
                new BepInEx.Configuration.AcceptableValueRange<float>(MinDrawSpeedPerLevel, MaxDrawSpeedPerLevel)));

        // Only these two settings are written into item data, so only they need Apply again; the
        // other bow settings are read each time they're used.
        SneakBonus.SettingChanged += (_, _) => Apply();
        Stagger.SettingChanged += (_, _) => Apply();
    }

    // Takes the place of the game's interpolation of the draw time. With the linear setting the
    // draw speeds up by the same amount for each skill level.
    internal static float DrawDuration(float slowest, float fastest, float skillFactor)
    {
        // Linear draw divides the slowest time by 1 plus the per level speed times the skill
        // level. With 0.01 per level, a skill factor of 1 (level 100) gives slowest / 2, and 0.5
        // gives slowest / 1.5. At 0 per level the draw never speeds up.
        return LinearDraw.Value
            ? slowest / (1f + (DrawSpeedPerLevel.Value * skillFactor * MaxSkillLevel))
            : Mathf.Lerp(slowest, fastest, skillFactor);
    }

    private static bool IsBow(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Bows &&
               item.m_shared.m_attack != null && item.m_shared.m_attack.m_bowDraw;
    }

    /// <summary>
    /// Each bow's first seen values, so repeated Apply calls start from them instead of compounding
    /// on their own earlier changes.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, (float sneak, float stagger)> originals = new();

    internal static void Apply()
    {
        ObjectDB objectDb = ObjectDB.instance;
        // With no item database yet there's nothing to change; the ObjectDB Awake patch applies
        // the values once it exists.
        if (objectDb == null || objectDb.m_items == null)
        {
            return;
        }
        foreach (GameObject entry in objectDb.m_items)
        {
            ItemDrop item = entry != null ? entry.GetComponent<ItemDrop>() : null;
            if (item == null || !IsBow(item.m_itemData))
            {
                continue;
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (!originals.ContainsKey(shared))
            {
                originals[shared] = (shared.m_backstabBonus, shared.m_attack.m_staggerMultiplier);
            }
            (float sneak, float stagger) = originals[shared];
            // Only ever lowers the bonus. A vanilla 3 with a setting of 1.5 becomes 1.5, while a
            // bow whose own bonus is already below the setting keeps it.
            shared.m_backstabBonus = Mathf.Min(sneak, SneakBonus.Value);
            // Scales the first seen stagger, so a stagger of 1 with the 0.5 setting stays 0.5
            // however often this runs.
            shared.m_attack.m_staggerMultiplier = stagger * Stagger.Value;
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
internal static class LinearDrawPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo lerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp));
        MethodInfo drawDuration = AccessTools.Method(typeof(Bows), nameof(Bows.DrawDuration));

        foreach (CodeInstruction instruction in instructions)
        {
            // Every Lerp call in the method is swapped. DrawDuration takes three floats and
            // returns one, like Lerp, so the stack stays the same.
            if (instruction.Calls(lerp))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = drawDuration;
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
internal static class DrawingMovementPatch
{
    private static void Postfix(Humanoid __instance, ref float __result)
    {
        // Only players are slowed, so creatures drawing bows keep their speed.
        if (__instance is Player && __instance.IsDrawingBow())
        {
            __result *= Bows.DrawMovement.Value;
        }
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class RangedAwakePatch
{
    private static void Postfix()
    {
        Bows.Apply();
        Crossbows.Apply();
    }
}

/// <summary>
/// Runs again after items are copied into the database, so copied bows get the changed values too.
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
