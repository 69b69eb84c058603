/*
 * Turns how much worn armor and shield slow the player into a heaviness between 0 and 1. That
 * heaviness blends light and heavy multipliers for body armor, dodge stamina cost, dodge distance,
 * stagger taken and dodge invincibility length. All of this applies only to the local player while
 * the feature is enabled, and other characters get a factor of 1. Heaviness is recomputed from
 * equipped items on each call, not cached. Three hooks share static state to set the invincibility
 * length: a postfix on UpdateDodge notices a dodge starting, OnDodgeMortal measures the vanilla
 * window and can be skipped to extend it, and a prefix on UpdateDodge ends a shortened or extended
 * window on time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class EquipLoad
    {
        private const string Section = "07 - Equip Load";

        private const float DefaultLightPenalty = 0f;
        private const float DefaultHeavyPenalty = 10f;
        private const float MinPenalty = 0f;
        private const float MaxPenalty = 50f;
        /// <summary>
        /// Converts the summed speed modifiers, which are fractions, into percent so they can be
        /// compared with the config thresholds.
        /// </summary>
        private const float PercentScale = 100f;
        private const float NoPenalty = 0f;

        private const float DefaultLightDodgeCost = 0.75f;
        private const float DefaultHeavyDodgeCost = 1.5f;
        private const float MinDodgeCost = 0.1f;
        private const float MaxDodgeCost = 3f;

        private const float DefaultLightDodgeWindow = 1.3f;
        private const float DefaultHeavyDodgeWindow = 0.75f;
        private const float MinDodgeWindow = 0.1f;
        private const float MaxDodgeWindow = 3f;

        private const float DefaultLightDodgeDistance = 1.15f;
        private const float DefaultHeavyDodgeDistance = 0.8f;
        private const float MinDodgeDistance = 0.5f;
        private const float MaxDodgeDistance = 2f;

        private const float DefaultHeavyPoise = 0.6f;

        private const float DefaultLightArmor = 0.9f;
        private const float DefaultHeavyArmor = 1.2f;
        private const float MinArmorScale = 0.5f;
        private const float MaxArmorScale = 2f;

        private const float MinPoise = 0.1f;
        private const float MaxPoise = 1f;
        /// <summary>
        /// Neutral factor returned when the feature doesn't apply. It is also the boundary between
        /// a shortened and an extended dodge window.
        /// </summary>
        private const float NoChange = 1f;
        /// <summary>
        /// Marks that no vanilla window has been measured yet.
        /// </summary>
        private const float Unmeasured = 0f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> LightPenalty;
        internal static ConfigEntry<float> HeavyPenalty;
        internal static ConfigEntry<float> LightDodgeCost;
        internal static ConfigEntry<float> HeavyDodgeCost;
        internal static ConfigEntry<float> LightDodgeWindow;
        internal static ConfigEntry<float> HeavyDodgeWindow;
        internal static ConfigEntry<float> LightDodgeDistance;
        internal static ConfigEntry<float> HeavyDodgeDistance;
        internal static ConfigEntry<float> HeavyPoise;
        internal static ConfigEntry<float> LightArmor;
        internal static ConfigEntry<float> HeavyArmor;

        /// <summary>
        /// Gives read and write access, by reference, to the player's private dodge invincibility
        /// flag.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> invincible =
            AccessTools.FieldRefAccess<Player, bool>("m_dodgeInvincible");

        // Worn gear whose movement speed penalty counts: helmets, chest and leg armor, capes,
        // utility items and shields.
        private static readonly HashSet<ItemDrop.ItemData.ItemType> countedTypes =
            new HashSet<ItemDrop.ItemData.ItemType>
            {
                ItemDrop.ItemData.ItemType.Chest,
                ItemDrop.ItemData.ItemType.Legs,
                ItemDrop.ItemData.ItemType.Helmet,
                ItemDrop.ItemData.ItemType.Shoulder,
                ItemDrop.ItemData.ItemType.Utility,
                ItemDrop.ItemData.ItemType.Shield,
            };

        /// <summary>
        /// True from the update where a local player's dodge turns invincibility on, until that
        /// invincibility ends.
        /// </summary>
        private static bool tracking;

        // When the extra invincibility ends by itself, and when the vanilla window would have.
        private static float invincibleUntil = float.PositiveInfinity;
        /// <summary>
        /// Time.time when tracking began; the vanilla window is measured from it.
        /// </summary>
        private static float dodgeStarted;
        /// <summary>
        /// Length of the vanilla invincibility window last measured, kept across dodges. It stays 0
        /// until a tracked dodge first reaches OnDodgeMortal.
        /// </summary>
        private static float vanillaWindow = Unmeasured;
        /// <summary>
        /// Window multiplier for the current dodge, fixed from heaviness when the dodge starts.
        /// </summary>
        private static float dodgeWindow;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "EquipLoad", true,
                "How heavy your equipped armor and shield are, going by the movement speed penalty the game " +
                "gives them, decides how you dodge and how easily you're staggered. Light gear dodges further " +
                "into safety for less stamina, heavy gear shrugs off hits but rolls clumsily.");
            LightPenalty = plugin.BindShared(Section, "LightSpeedPenalty", DefaultLightPenalty,
                new ConfigDescription(
                    "Total movement speed penalty of your equipped armor and shield, in percent, at or below " +
                    "which you count as fully light. Gear with no penalty, like leather, troll, Fenris or Ask, is light.",
                    new AcceptableValueRange<float>(MinPenalty, MaxPenalty)));
            HeavyPenalty = plugin.BindShared(Section, "HeavySpeedPenalty", DefaultHeavyPenalty,
                new ConfigDescription(
                    "Total armor and shield movement speed penalty, in percent, at or above which you count as " +
                    "fully heavy. A full bronze, iron, wolf, padded, carapace or flametal set is 10%. In between, " +
                    "like the -4% mage and root sets, the effects blend.",
                    new AcceptableValueRange<float>(MinPenalty, MaxPenalty)));
            LightDodgeCost = plugin.BindShared(Section, "LightDodgeStamina", DefaultLightDodgeCost,
                new ConfigDescription(
                    "Dodge stamina cost multiplier when light.",
                    new AcceptableValueRange<float>(MinDodgeCost, MaxDodgeCost)));
            HeavyDodgeCost = plugin.BindShared(Section, "HeavyDodgeStamina", DefaultHeavyDodgeCost,
                new ConfigDescription(
                    "Dodge stamina cost multiplier when heavy.",
                    new AcceptableValueRange<float>(MinDodgeCost, MaxDodgeCost)));
            LightDodgeWindow = plugin.BindShared(Section, "LightDodgeInvincibility", DefaultLightDodgeWindow,
                new ConfigDescription(
                    "How long a dodge keeps you from being hit when light, compared to vanilla. It can't outlast the dodge itself.",
                    new AcceptableValueRange<float>(MinDodgeWindow, MaxDodgeWindow)));
            HeavyDodgeWindow = plugin.BindShared(Section, "HeavyDodgeInvincibility", DefaultHeavyDodgeWindow,
                new ConfigDescription(
                    "How long a dodge keeps you from being hit when heavy, compared to vanilla.",
                    new AcceptableValueRange<float>(MinDodgeWindow, MaxDodgeWindow)));
            LightDodgeDistance = plugin.BindShared(Section, "LightDodgeDistance", DefaultLightDodgeDistance,
                new ConfigDescription(
                    "How far and fast a dodge carries you when light, compared to vanilla. The roll takes the same " +
                    "time, so a longer roll is a faster one.",
                    new AcceptableValueRange<float>(MinDodgeDistance, MaxDodgeDistance)));
            HeavyDodgeDistance = plugin.BindShared(Section, "HeavyDodgeDistance", DefaultHeavyDodgeDistance,
                new ConfigDescription(
                    "How far and fast a dodge carries you when heavy, compared to vanilla.",
                    new AcceptableValueRange<float>(MinDodgeDistance, MaxDodgeDistance)));
            HeavyPoise = plugin.BindShared(Section, "HeavyStaggerTaken", DefaultHeavyPoise,
                new ConfigDescription(
                    "How much stagger hits build up on you when heavy, compared to light. 0.6 means heavy gear takes 40% " +
                    "more punishment before you're staggered.",
                    new AcceptableValueRange<float>(MinPoise, MaxPoise)));
            LightArmor = plugin.BindShared(Section, "LightArmorMultiplier", DefaultLightArmor,
                new ConfigDescription(
                    "Your worn armor counts for this much when light. 0.9 is 10% less, the price of moving freely.",
                    new AcceptableValueRange<float>(MinArmorScale, MaxArmorScale)));
            HeavyArmor = plugin.BindShared(Section, "HeavyArmorMultiplier", DefaultHeavyArmor,
                new ConfigDescription(
                    "Your worn armor counts for this much when heavy. 1.2 is 20% more, the reward for carrying it. " +
                    "A raised shield's block armor isn't affected.",
                    new AcceptableValueRange<float>(MinArmorScale, MaxArmorScale)));
        }

        internal static float ArmorScale(Player player)
        {
            // With the defaults this blends from 0.9 to 1.2, so heaviness 0.4 gives 0.9 + 0.4 ×
            // 0.3 = 1.02.
            return Applies(player) ? Mathf.Lerp(LightArmor.Value, HeavyArmor.Value, Heaviness(player)) : NoChange;
        }

        private static bool Applies(Player player)
        {
            // Remote players and non-player characters get no change.
            return Enabled.Value && player != null && player == Player.m_localPlayer;
        }

        internal static float SpeedPenalty(Player player)
        {
            float penalty = NoPenalty;
            // Only equipped items of the counted types add up, so weapons and other slots are
            // ignored.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (countedTypes.Contains(item.m_shared.m_itemType))
                    penalty += item.m_shared.m_movementModifier;
            }
            // Slowing gear has negative modifiers, so the sum is negated: two pieces at −0.05 give
            // −0.1, which becomes 10 percent. Positive modifiers offset the rest, and a net speed
            // bonus floors at 0.
            return Mathf.Max(MinPenalty, -penalty * PercentScale);
        }

        internal static float Heaviness(Player player)
        {
            // InverseLerp clamps to 0..1. With thresholds 0 and 10, a 4 percent penalty gives 0.4,
            // and anything at or past 10 gives 1. Equal thresholds make Unity return 0.
            return Mathf.InverseLerp(LightPenalty.Value, HeavyPenalty.Value, SpeedPenalty(player));
        }

        internal static float DodgeCostAt(float heaviness)
        {
            // Heaviness 0.4 with the defaults gives 0.75 + 0.4 × 0.75 = 1.05 times vanilla
            // stamina.
            return Mathf.Lerp(LightDodgeCost.Value, HeavyDodgeCost.Value, heaviness);
        }

        internal static float DodgeWindowAt(float heaviness)
        {
            // Heaviness 0.4 with the defaults gives 1.3 + 0.4 × (0.75 − 1.3) = 1.08. Factors above
            // 1 extend the window and factors below 1 shorten it.
            return Mathf.Lerp(LightDodgeWindow.Value, HeavyDodgeWindow.Value, heaviness);
        }

        internal static float DodgeDistanceAt(float heaviness)
        {
            // Heaviness 0.4 with the defaults gives 1.15 − 0.4 × 0.35 = 1.01.
            return Mathf.Lerp(LightDodgeDistance.Value, HeavyDodgeDistance.Value, heaviness);
        }

        // Scaling the root motion while dodging moves you further over the same time;
        // root motion outside a dodge is left alone.
        internal static void ScaleDodgeMotion(Character character, ref Vector3 motion)
        {
            Player player = character as Player;
            // Also leaves the motion alone for remote players, when the feature is off, and
            // whenever InDodge is false.
            if (player == null || !Applies(player) || !player.InDodge()) return;
            motion = motion * DodgeDistanceAt(Heaviness(player));
        }

        internal static float StaggerTakenAt(float heaviness)
        {
            // Fully light gear takes stagger unchanged. Heaviness 0.4 with the default 0.6 gives 1
            // − 0.4 × 0.4 = 0.84.
            return Mathf.Lerp(NoChange, HeavyPoise.Value, heaviness);
        }

        internal static float DodgeCost(Player player)
        {
            return Applies(player) ? DodgeCostAt(Heaviness(player)) : NoChange;
        }

        internal static float StaggerTaken(Player player)
        {
            return Applies(player) ? StaggerTakenAt(Heaviness(player)) : NoChange;
        }

        // Ends the invincibility of a tracked dodge once its own window has run out.
        internal static void BeforeDodgeUpdate(Player player)
        {
            if (!tracking || player != Player.m_localPlayer) return;

            // The flag is already off, for example because vanilla ended the window, so nothing is
            // left to cut or extend.
            if (!invincible(player))
            {
                tracking = false;
                return;
            }

            // Reached both when a shortened window runs out before OnDodgeMortal fires, and when
            // an extended window held open by VanillaWindowEnds runs out.
            if (Time.time >= invincibleUntil)
            {
                invincible(player) = false;
                tracking = false;
            }
        }

        // A dodge that has just begun: note when, and when its invincibility should end.
        internal static void AfterDodgeUpdate(Player player)
        {
            // This runs after vanilla's UpdateDodge, so a set flag seen while not tracking means a
            // dodge has just begun.
            if (tracking || !Applies(player) || !invincible(player)) return;

            tracking = true;
            dodgeStarted = Time.time;
            dodgeWindow = DodgeWindowAt(Heaviness(player));
            // A shorter window needs a vanilla length measured on an earlier dodge. With 0.3 s
            // measured and a factor of 0.75, invincibility ends 0.225 s after the start. Until a
            // length is measured, or when the factor is 1 or more, no end time is set here and
            // OnDodgeMortal decides.
            invincibleUntil = dodgeWindow < NoChange && vanillaWindow > Unmeasured
                ? dodgeStarted + vanillaWindow * dodgeWindow
                : float.PositiveInfinity;
        }

        // OnDodgeMortal marks the end of the vanilla window: its length is measured, and a longer
        // window keeps the invincibility on until it ends.
        internal static bool VanillaWindowEnds(Player player)
        {
            // Returning true lets vanilla's OnDodgeMortal run. Untracked dodges and other players
            // are left to vanilla.
            if (!tracking || player != Player.m_localPlayer) return true;

            // Remeasured on each tracked dodge that gets here. A shortened dodge that was already
            // cut off has stopped tracking, so the previous measurement is kept.
            vanillaWindow = Time.time - dodgeStarted;
            // With a factor of 1 or less, vanilla ends the window now. A shortened window that
            // hasn't expired yet therefore ends here, no later than vanilla.
            if (dodgeWindow <= NoChange) return true;

            // Factor above 1: with 0.3 s measured and a factor of 1.3, invincibility lasts until
            // 0.39 s after the start. Returning false skips vanilla, so BeforeDodgeUpdate ends the
            // window at that time.
            invincibleUntil = dodgeStarted + vanillaWindow * dodgeWindow;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    internal static class EquipLoadArmorPatch
    {
        /// <summary>
        /// High priority makes this postfix run before lower-priority postfixes on the same method,
        /// so those see the scaled armor.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Player __instance, ref float __result)
        {
            __result *= EquipLoad.ArmorScale(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
    internal static class DodgeCostPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Multiplies vanilla's stamina cost by the blended factor, which is 1 when the feature
            // doesn't apply.
            __result *= EquipLoad.DodgeCost(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class DodgeWindowPatch
    {
        private static void Prefix(Player __instance)
        {
            // Checks the time limit before vanilla updates the dodge in this call.
            EquipLoad.BeforeDodgeUpdate(__instance);
        }

        private static void Postfix(Player __instance)
        {
            // After vanilla has updated the dodge, a newly set invincibility flag starts tracking.
            EquipLoad.AfterDodgeUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDodgeMortal")]
    internal static class DodgeMortalPatch
    {
        private static bool Prefix(Player __instance)
        {
            // The bool result decides whether vanilla's OnDodgeMortal runs.
            return EquipLoad.VanillaWindowEnds(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
    internal static class DodgeDistancePatch
    {
        private static void Prefix(Character __instance, ref Vector3 __0)
        {
            // __0 is the motion vector passed in, scaled before AddRootMotion's body uses it.
            EquipLoad.ScaleDodgeMotion(__instance, ref __0);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
    internal static class PoisePatch
    {
        private static void Prefix(Character __instance, ref float __0)
        {
            // Non-player characters are untouched. __0 is the incoming stagger amount, scaled
            // before AddStaggerDamage's body runs.
            if (__instance is Player player)
                __0 *= EquipLoad.StaggerTaken(player);
        }
    }
}
