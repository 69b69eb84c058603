/*
 * Speeds up Rested and raises health regen while a player sits where the cozy comfort effect is
 * active. Both patches act only when SittingInComfort sees an SE_Cozy on a sitting Player. The
 * cozy update prefix adds extra seconds to the effect's private running time, and the regen
 * postfix adds to the multiplier the effect has already returned.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace CoreOverhaul
{
    /// <summary>
    /// Resting while sitting somewhere comfortable is faster and heals a bit more.
    /// </summary>
    internal static class Resting
    {
        private const string Section = "20 - Resting";

        /// <summary>The status effect's private running time.</summary>
        private static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        private const float DefaultSittingSpeed = 2f;
        private const float NormalSpeed = 1f;
        private const float MaxSittingSpeed = 10f;

        private const float DefaultSittingHealing = 1.5f;
        private const float MaxSittingHealing = 5f;

        internal static ConfigEntry<bool> FasterResting;
        internal static ConfigEntry<bool> FasterHealing;
        internal static ConfigEntry<float> SittingSpeed;
        internal static ConfigEntry<float> SittingHealing;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            FasterResting = plugin.BindShared(Section, "FasterRestWhileSitting", true,
                "Sitting somewhere that gives comfort makes you Rested faster, set by SittingRestSpeed.");
            FasterHealing = plugin.BindShared(Section, "FasterHealingWhileSitting", true,
                "Sitting somewhere that gives comfort regenerates your health faster, set by SittingHealthRegen.");
            SittingSpeed = plugin.BindShared(Section, "SittingRestSpeed", DefaultSittingSpeed,
                new ConfigDescription(
                    "How much faster you become Rested while sitting somewhere that gives comfort, like a chair or bench by the fire. " +
                    "2 is twice as fast, 1 is vanilla.",
                    new AcceptableValueRange<float>(NormalSpeed, MaxSittingSpeed)));
            SittingHealing = plugin.BindShared(Section, "SittingHealthRegen", DefaultSittingHealing,
                new ConfigDescription(
                    "How much faster your health regenerates while sitting somewhere that gives comfort. " +
                    "1.5 is 50% faster, 1 is vanilla. Adds to other regen bonuses the same way food and mead bonuses do.",
                    new AcceptableValueRange<float>(NormalSpeed, MaxSittingHealing)));
        }

        private static bool SittingInComfort(StatusEffect effect) =>
            effect is SE_Cozy && effect.m_character is Player player && player.IsSitting();

        internal static void Heal(StatusEffect effect, ref float regen)
        {
            // A value of exactly 1 would add nothing, so the method returns early.
            if (!FasterHealing.Value || SittingHealing.Value <= NormalSpeed || !SittingInComfort(effect)) return;
            // Adds the bonus minus one as a flat amount: with 1.5, the multiplier passed in gains
            // 0.5.
            regen += SittingHealing.Value - NormalSpeed;
        }

        internal static void Hurry(SE_Cozy resting, float dt)
        {
            if (!FasterResting.Value || SittingSpeed.Value <= NormalSpeed || !SittingInComfort(resting)) return;
            // Adds the extra time on top of what the effect counts for itself.
            TimeRef(resting) += dt * (SittingSpeed.Value - NormalSpeed);
        }
    }

    [HarmonyPatch(typeof(SE_Cozy), nameof(SE_Cozy.UpdateStatusEffect))]
    internal static class RestingSittingPatch
    {
        /// <summary>
        /// __0 is the update's delta time, and the prefix runs before the effect's own update reads
        /// its timer.
        /// </summary>
        private static void Prefix(SE_Cozy __instance, float __0) => Resting.Hurry(__instance, __0);
    }

    /// <summary>
    /// Adds the sitting bonus on top of the health regen the effect already gives.
    /// </summary>
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifyHealthRegen))]
    internal static class RestingHealingPatch
    {
        /// <summary>
        /// SE_Stats covers more effects than SE_Cozy; Heal filters out the rest.
        /// </summary>
        private static void Postfix(SE_Stats __instance, ref float __0) => Resting.Heal(__instance, ref __0);
    }
}
