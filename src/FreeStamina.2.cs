/*
 * Makes the local player's stamina costs free outside combat while keeping costs where they
 * matter. A prefix on Player.UseStamina asks IsFree and skips the charge when allowed, and a
 * HaveStamina postfix reports enough stamina in the same cases. Patches around swimming, attacks,
 * bow drawing, blocking, stat updates and projectile bursts raise static flags and a nesting
 * counter that IsFree and the drain code read while those methods run. Stamina skipped during an
 * attack is tallied as owed and charged through UseStamina when the local player's hit lands on a
 * creature. Further patches scale Run and Jump skill gain and the regeneration share while
 * blocking.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class FreeStamina
    {
        private const string Section = "11 - Stamina";

        private const float DefaultBlockingRegen = 0.33f;
        private const float MinBlockingRegen = 0f;
        private const float MaxBlockingRegen = 1f;
        private const float DefaultOverweightDrain = 0.5f;
        private const float MinOverweightDrain = 0f;
        private const float MaxOverweightDrain = 1f;
        private const float FullDrain = 1f;
        private const float NothingOwed = 0f;
        private const float NotDrawn = 0f;

        private const float FullGain = 1f;
        private const float DefaultMovementSkillGainShare = 0.5f;
        private const float MinMovementSkillGainShare = 0f;
        private const float MaxMovementSkillGainShare = 1f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> OceanSwimmingCosts;
        internal static ConfigEntry<bool> FightingCosts;
        internal static ConfigEntry<bool> HitsCost;
        internal static ConfigEntry<float> BlockingRegen;
        internal static ConfigEntry<float> OverweightDrain;
        internal static ConfigEntry<float> MovementSkillGainShare;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(
                Section,
                "FreeOutOfCombat",
                true,
                "Nothing costs stamina while you're out of combat: running, jumping, swimming, chopping, mining, building and everything else.");
            OceanSwimmingCosts = plugin.BindShared(
                Section,
                "OceanSwimmingCosts",
                true,
                "Swimming in the ocean still costs stamina, even out of combat, so you can still drown at sea. Lakes and rivers are free.");
            FightingCosts = plugin.BindShared(
                Section,
                "AttacksCostNearEnemies",
                true,
                "Attacking, drawing a bow and blocking always cost stamina while a hostile creature is nearby, even one that hasn't noticed you yet, so opening shots on unaware enemies aren't free. With nobody hostile around, chopping and mining stay free.");
            HitsCost = plugin.BindShared(
                Section,
                "HitsOnCreaturesCost",
                true,
                "An attack that hits a creature always costs its stamina, even when the swing or shot was free because nothing hostile was near. Hitting trees, rocks and buildings stays free.");
            BlockingRegen = plugin.BindShared(
                Section,
                "RegenWhileBlocking",
                DefaultBlockingRegen,
                new ConfigDescription("Stamina regenerates at this share of its normal speed while your guard is up, so you can't turtle forever. Vanilla is 0.8.", new AcceptableValueRange<float>(MinBlockingRegen, MaxBlockingRegen)));
            OverweightDrain = plugin.BindShared(
                Section,
                "OverEncumberedDrainOutOfCombat",
                DefaultOverweightDrain,
                new ConfigDescription("Moving while over encumbered still drains stamina out of combat, at this share of the normal drain, as long as no hostile creature is nearby. With one nearby it drains at the full rate.", new AcceptableValueRange<float>(MinOverweightDrain, FullDrain)));
            MovementSkillGainShare = plugin.BindShared(
                Section,
                "RunAndJumpSkillGain",
                DefaultMovementSkillGainShare,
                new ConfigDescription("Run and Jump skill grow at this share of their normal speed, since running and jumping are free most of the time. 1 is vanilla.", new AcceptableValueRange<float>(MinMovementSkillGainShare, MaxMovementSkillGainShare)));
        }

        /// <summary>
        /// Factor for RaiseSkill: the configured share for Jump and Run, 1 for every other skill.
        /// Example: with 0.5, a Run gain of 1 becomes 0.5.
        /// </summary>
        internal static float MovementSkillGain(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Jump || skill == Skills.SkillType.Run ? MovementSkillGainShare.Value : FullGain;
        }

        /// <summary>
        /// Checks run in order: ocean swimming costs when that setting is on; an attack, draw or
        /// block costs when an enemy is nearby; otherwise the charge is free exactly when
        /// Combat.InCombat reports false.
        /// </summary>
        internal static bool IsFree(Player player)
        {
            // collecting lets HitLanded's own UseStamina call through instead of waiving it again.
            if (collecting || !Enabled.Value || player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            if (swimming && OceanSwimmingCosts.Value && InOcean(player))
            {
                return false;
            }

            if (fighting > 0 && FightingCosts.Value && Combat.EnemyNearby(player))
            {
                return false;
            }

            return !Combat.InCombat(player);
        }

        private static bool InOcean(Player player)
        {
            // Judged by the biome at the player's position, not by the water itself.
            return Heightmap.FindBiome(player.transform.position) == Heightmap.Biome.Ocean;
        }

        /// <summary>
        /// Flags raised by the patches below only while their target method runs; they belong to no
        /// instance, so IsFree and OverweightDrainCost pair them with the local-player check.
        /// </summary>
        private static bool swimming;
        /// <summary>
        /// A counter rather than a bool, so when one patched attack or block method runs inside
        /// another, the inner finalizer does not end the outer one's fighting state.
        /// </summary>
        private static int fighting;
        private static bool overweightDrain;
        private static bool drawing;
        private static bool startingAttack;
        private static bool collecting;
        /// <summary>
        /// Stamina waived during a swing, during a bow draw, and carried over to a fired
        /// projectile; HitLanded charges the melee or ranged amount when a hit lands.
        /// </summary>
        private static float swingOwed;
        private static float drawOwed;
        private static float shotOwed;

        internal static void StartSwimming()
        {
            swimming = true;
        }

        internal static void StopSwimming()
        {
            swimming = false;
        }

        internal static float BlockingRegenShare()
        {
            return BlockingRegen.Value;
        }

        internal static void StartStatsUpdate()
        {
            overweightDrain = true;
        }

        internal static void StopStatsUpdate()
        {
            overweightDrain = false;
        }

        /// <summary>
        /// Runs first in the UseStamina prefix. Every charge made while UpdateStats runs is treated
        /// as the over-encumbered drain: it is scaled and then always charged, bypassing the free
        /// check and the block multiplier. Example: a cost of 2 with no enemy nearby and a setting
        /// of 0.5 becomes 1; with an enemy nearby it stays 2.
        /// </summary>
        internal static bool OverweightDrainCost(Player player, ref float cost)
        {
            if (!overweightDrain || !Enabled.Value || player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            cost *= Combat.EnemyNearby(player) ? FullDrain : OverweightDrain.Value;
            return true;
        }

        internal static void StartFighting()
        {
            fighting++;
        }

        internal static void StopFighting()
        {
            fighting--;
        }

        /// <summary>
        /// Records a skipped charge as owed only inside an attack, draw or block method; waived
        /// costs elsewhere, such as running, are dropped. Draw costs go to drawOwed unless
        /// Attack.Start is running, in which case they join the swing.
        /// </summary>
        internal static void Waive(float stamina)
        {
            if (fighting <= 0)
            {
                return;
            }

            if (drawing && !startingAttack)
            {
                drawOwed += stamina;
            }
            else
            {
                swingOwed += stamina;
            }
        }

        /// <summary>
        /// The owed draw cost becomes the start of this attack's swing debt, replacing whatever was
        /// owed for the last swing. Example: 10 waived while drawing, then 5 waived by Start
        /// itself, leaves swingOwed at 15. The result tells the finalizer whether to clear
        /// startingAttack.
        /// </summary>
        internal static bool StartAttack(Humanoid attacker)
        {
            if (attacker == null || attacker != Player.m_localPlayer)
            {
                return false;
            }

            startingAttack = true;
            swingOwed = drawOwed;
            drawOwed = NothingOwed;
            return true;
        }

        internal static void AttackStarted(bool ours)
        {
            if (ours)
            {
                startingAttack = false;
            }
        }

        /// <summary>
        /// A draw that has not begun yet starts a new tally, so an earlier draw's waived cost is
        /// not added to it.
        /// </summary>
        internal static void StartDrawing(Player player)
        {
            drawing = true;
            if (player.GetAttackDrawPercentage() <= NotDrawn)
            {
                drawOwed = NothingOwed;
            }
        }

        internal static void StopDrawing()
        {
            drawing = false;
        }

        /// <summary>
        /// Runs after each projectile burst: anything owed for the swing moves to shotOwed so a
        /// ranged hit can charge it. When nothing was owed, the previous shotOwed is kept.
        /// </summary>
        internal static void ShotFired(Humanoid attacker)
        {
            if (attacker == null || attacker != Player.m_localPlayer)
            {
                return;
            }

            if (swingOwed > NothingOwed)
            {
                shotOwed = swingOwed;
            }

            swingOwed = NothingOwed;
        }

        /// <summary>
        /// Runs before Character.Damage, so only hits on characters reach it, and only hits by the
        /// local player on someone else. The matching debt is zeroed before charging, so each
        /// amount is charged at most once.
        /// </summary>
        internal static void HitLanded(Character target, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (!HitsCost.Value || player == null || target == null || target == player || hit == null || hit.GetAttacker() != player)
            {
                return;
            }

            float owed = hit.m_ranged ? shotOwed : swingOwed;
            if (hit.m_ranged)
            {
                shotOwed = NothingOwed;
            }
            else
            {
                swingOwed = NothingOwed;
            }

            if (owed <= NothingOwed)
            {
                return;
            }

            // Makes IsFree return false so the UseStamina prefix lets this charge through; the
            // finally block resets it even if UseStamina throws.
            collecting = true;
            try
            {
                player.UseStamina(owed);
            }
            finally
            {
                collecting = false;
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class FreeMovementSkillPatch
    {
        /// <summary>
        /// __0 is the skill and __1 the gain factor passed to RaiseSkill; scaling the factor in
        /// place changes what the original method applies.
        /// </summary>
        private static void Prefix(Skills.SkillType __0, ref float __1)
        {
            __1 *= FreeStamina.MovementSkillGain(__0);
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class UseStaminaPatch
    {
        /// <summary>
        /// Returning false skips the original UseStamina, so the cost is not charged. The
        /// overweight drain is handled first and escapes the block multiplier; for every other
        /// charge the multiplied cost is what gets charged or recorded as owed.
        /// </summary>
        private static bool Prefix(Player __instance, ref float __0)
        {
            if (FreeStamina.OverweightDrainCost(__instance, ref __0))
            {
                return true;
            }

            __0 *= Shields.BlockCostMultiplier(__instance);
            if (!FreeStamina.IsFree(__instance))
            {
                return true;
            }

            FreeStamina.Waive(__0);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "HaveStamina")]
    internal static class HaveStaminaPatch
    {
        /// <summary>
        /// Only turns a failed check into a pass, so an action is not refused on an empty bar while
        /// it would be free.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (!__result && FreeStamina.IsFree(__instance))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSwimming")]
    internal static class SwimmingPatch
    {
        private static void Prefix()
        {
            FreeStamina.StartSwimming();
        }

        /// <summary>
        /// A finalizer runs even when OnSwimming throws, so the flag is still cleared.
        /// </summary>
        private static void Finalizer()
        {
            FreeStamina.StopSwimming();
        }
    }

    [HarmonyPatch]
    internal static class FightingStaminaPatch
    {
        /// <summary>
        /// Each method listed here counts as fighting for IsFree and Waive while it runs.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "Start");
            yield return AccessTools.Method(typeof(Attack), "Update");
            yield return AccessTools.Method(typeof(Attack), "FireProjectileBurst");
            yield return AccessTools.Method(typeof(Player), "UpdateAttackBowDraw");
            yield return AccessTools.Method(typeof(Humanoid), "BlockAttack");
        }

        /// <summary>
        /// Highest priority raises the counter before other prefixes on these methods run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            FreeStamina.StartFighting();
        }

        private static void Finalizer()
        {
            FreeStamina.StopFighting();
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class SwingStaminaPatch
    {
        private static void Prefix(Humanoid __0, out bool __state)
        {
            __state = FreeStamina.StartAttack(__0);
        }

        private static void Finalizer(bool __state)
        {
            FreeStamina.AttackStarted(__state);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class DrawStaminaPatch
    {
        private static void Prefix(Player __instance)
        {
            FreeStamina.StartDrawing(__instance);
        }

        private static void Finalizer()
        {
            FreeStamina.StopDrawing();
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class ShotStaminaPatch
    {
        /// <summary>
        /// ___m_character reads the attack's private m_character field.
        /// </summary>
        private static void Finalizer(Humanoid ___m_character)
        {
            FreeStamina.ShotFired(___m_character);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class HitStaminaPatch
    {
        private static void Prefix(Character __instance, HitData __0)
        {
            FreeStamina.HitLanded(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
    internal static class BlockingRegenPatch
    {
        private const float VanillaBlockingRegen = 0.8f;

        // Replaces the first 0.8 float constant after the first Character.IsBlocking call with a
        // call to BlockingRegenShare; both push one float, so the IL stays balanced. Only one
        // constant is replaced, and without a match the method is left unchanged.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo isBlocking = AccessTools.Method(typeof(Character), "IsBlocking");
            MethodInfo regenShare = AccessTools.Method(typeof(FreeStamina), "BlockingRegenShare");
            bool afterBlockingCheck = false;
            bool replaced = false;

            foreach (CodeInstruction instruction in instructions)
            {
                if (!replaced && instruction.Calls(isBlocking))
                {
                    afterBlockingCheck = true;
                }

                if (afterBlockingCheck && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float regen && regen == VanillaBlockingRegen)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = regenShare;
                    afterBlockingCheck = false;
                    replaced = true;
                }

                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
    internal static class OverweightDrainPatch
    {
        // Opens the window in which OverweightDrainCost treats UseStamina charges as movement
        // drain; the finalizer closes it.
        private static void Prefix()
        {
            FreeStamina.StartStatsUpdate();
        }

        private static void Finalizer()
        {
            FreeStamina.StopStatsUpdate();
        }
    }
}
