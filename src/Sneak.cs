using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>Sneak attack bonuses that grow with the Sneak skill instead of always being full strength.</summary>
    internal static class Sneak
    {
        private const string Section = "15 - Sneak";
        private const float DefaultMinimumShare = 0.5f;
        private const float MinShare = 0f;
        private const float MaxShare = 1f;
        private const float NoBonus = 1f;   // HitData.m_backstabBonus for a hit that wasn't a sneak attack.

        internal static ConfigEntry<bool> ScaleWithSkill;
        internal static ConfigEntry<float> MinimumShare;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            ScaleWithSkill = plugin.BindShared(Section, "ScaleWithSneakSkill", true,
                "Sneak attack bonuses grow with your Sneak skill instead of always being full strength. Skipped when Impactful Skills is installed, since it already grows sneak attacks with your Sneak skill.");
            MinimumShare = plugin.BindShared(Section, "BonusAtSkillZero", DefaultMinimumShare,
                new ConfigDescription(
                    "Share of a weapon's sneak attack bonus you get at Sneak 0. You get all of it at Sneak 100.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
        }

        /// <summary>
        /// While the player sneaks, the stamina paid in the stats update is sneaking's own drain,
        /// which is paid as the game asks rather than waived out of combat.
        /// </summary>
        internal static bool DrainCosts(Player player) => player.IsCrouching() && FreeStamina.overweightDrain;

        /// <summary>A sneaking player still stops sneaking when the stamina bar is empty.</summary>
        internal static bool NeedsStamina(Player player) => player.IsCrouching();

        /// <summary>Shrinks the bonus in place. Local hits only, since this is a skill check on your own skill.</summary>
        internal static void Scale(HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Only hits that carry a bonus above 1 and come from the local player are scaled.
            if (!ScaleWithSkill.Value || CoreOverhaulPlugin.ImpactfulSkillsAvailable ||
                player == null || hit == null || hit.m_backstabBonus <= NoBonus ||
                hit.GetAttacker() != player)
            {
                return;
            }
            // The skill factor runs 0 to 1. Example: MinimumShare 0.5 at Sneak 50 gives a share of
            // 0.75.
            float share = Mathf.Lerp(MinimumShare.Value, MaxShare, player.GetSkillFactor(Skills.SkillType.Sneak));
            // Only the part above 1 is scaled, so the bonus never drops below none. Example: 3
            // with share 0.75 becomes 2.5.
            hit.m_backstabBonus = NoBonus + (hit.m_backstabBonus - NoBonus) * share;
        }
    }

    /// <summary>Scales the bonus before the hit is applied.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SneakAttackPatch
    {
        private static void Prefix(HitData __0)
        {
            // Changes the hit in place before Damage reads it.
            Sneak.Scale(__0);
        }
    }
}
