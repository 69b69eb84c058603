/*
 * Decides, each time the local player spends stamina, whether the cost is paid or waived. Harmony
 * prefix and finalizer pairs raise flags and counters around swimming, attacks, bow draws,
 * blocking, harpoon drag and the stats update, and UseStaminaPatch reads them through IsFree and
 * OverweightDrainCost to let a cost through or skip the call. A cost waived inside an attack
 * method is held as debt: bow draws collect in drawOwed, Attack.Start moves that to swingOwed,
 * FireProjectileBurst moves it on to shotOwed, and a Character.Damage hit by the player charges
 * the matching debt once. Separately, a transpiler replaces the blocking regen factor in
 * UpdateStats, and a prefix scales Run and Jump skill gain. All state is static and only tracks
 * the local player.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Stamina:
    ///
    ///   Out of combat nothing costs the local player stamina, with these exceptions:
    ///
    ///     - Swimming out on the ocean, set by OceanSwimmingCosts
    ///     - Attacks, bow draws and blocking while a hostile creature is nearby, set by
    ///       AttacksCostNearEnemies
    ///     - Hits that land on a creature pay for the swing or shot that was waived, set by
    ///       HitsOnCreaturesCost, charged once when the hit lands
    ///     - Harpoon drag always costs
    ///     - Moving while over encumbered still drains, at OverEncumberedDrainOutOfCombat of the
    ///       normal drain while no hostile creature is nearby
    ///
    ///   Stamina regenerates at RegenWhileBlocking instead of vanilla's 0.8 while blocking, and
    ///   Run and Jump skill grow at RunAndJumpSkillGain of their normal speed.
    /// </summary>
    internal static class FreeStamina
    {
        private const string Section = "12 - Stamina";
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
        // Vanilla UpdateStats multiplies regen by 0.8 while blocking.
        internal const float VanillaBlockingRegen = 0.8f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> OceanSwimmingCosts;
        internal static ConfigEntry<bool> FightingCosts;
        internal static ConfigEntry<bool> HitsCost;
        internal static ConfigEntry<bool> SlowerBlockingRegen;
        internal static ConfigEntry<bool> SlowerMovementSkills;
        internal static ConfigEntry<float> BlockingRegen;
        internal static ConfigEntry<float> OverweightDrain;
        internal static ConfigEntry<float> MovementSkillGainShare;

        /// <summary>
        /// True only while Player.OnSwimming runs, so the ocean check in IsFree only applies to
        /// costs made during it.
        /// </summary>
        private static bool swimming;
        /// <summary>
        /// Counts nested entries into the methods patched by FightingStaminaPatch; it is a count
        /// rather than a flag so that one patched call inside another doesn't clear it early.
        /// </summary>
        private static int fighting;
        /// <summary>
        /// Above zero while SE_Harpooned.UpdateStatusEffect runs, and every cost made then is paid.
        /// </summary>
        private static int harpooning;

        /// <summary>
        /// True while Player.UpdateStats runs; a stamina use inside that window is sneaking's own
        /// drain while crouching (Sneak.DrainCosts), and otherwise the over encumbered drain.
        /// </summary>
        internal static bool overweightDrain;
        /// <summary>
        /// True while Player.UpdateAttackBowDraw runs, which sends waived costs to drawOwed.
        /// </summary>
        private static bool drawing;
        // Set while the local player's Attack.Start runs.
        private static bool startingAttack;
        // While HitLanded charges a hit's stamina.
        private static bool collecting;
        // Stamina waived for a swing, a bow draw and a fired shot, held until a hit claims it.
        private static float swingOwed;
        private static float drawOwed;
        private static float shotOwed;

        /// <summary>
        /// Creates the settings; none needs a change hook, because each one is read at the moment
        /// it is used.
        /// </summary>
        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "FreeOutOfCombat", true,
                "Nothing costs stamina while you're out of combat: running, jumping, swimming, "
                + "chopping, mining, building and everything else.");
            OceanSwimmingCosts = plugin.BindShared(Section, "OceanSwimmingCosts", true,
                "Swimming in the ocean still costs stamina, even out of combat, so you can still "
                + "drown at sea. Lakes and rivers are free.");
            FightingCosts = plugin.BindShared(Section, "AttacksCostNearEnemies", true,
                "Attacking, drawing a bow and blocking always cost stamina while a hostile creature "
                + "is nearby, even one that hasn't noticed you yet, so opening shots on unaware enemies "
                + "aren't free. With nobody hostile around, chopping and mining stay free.");
            HitsCost = plugin.BindShared(Section, "HitsOnCreaturesCost", true,
                "An attack that hits a creature always costs its stamina, even when the swing or "
                + "shot was free because nothing hostile was near. Hitting trees, rocks and "
                + "buildings stays free.");
            SlowerBlockingRegen = plugin.BindShared(Section, "SlowerRegenWhileBlocking", true,
                "Stamina regenerates slower than vanilla while your guard is up, set by RegenWhileBlocking.");
            SlowerMovementSkills = plugin.BindShared(Section, "SlowerRunAndJumpSkills", true,
                "Run and Jump skill grow slower, since running and jumping are free most of the time, "
                + "set by RunAndJumpSkillGain.");
            BlockingRegen = plugin.BindShared(Section, "RegenWhileBlocking", DefaultBlockingRegen,
                new ConfigDescription(
                    "Stamina regenerates at this share of its normal speed while your guard is up, "
                    + "so you can't turtle forever. Vanilla is 0.8.",
                    new AcceptableValueRange<float>(MinBlockingRegen, MaxBlockingRegen)));
            OverweightDrain = plugin.BindShared(Section, "OverEncumberedDrainOutOfCombat",
                DefaultOverweightDrain,
                new ConfigDescription(
                    "Moving while over encumbered still drains stamina out of combat, at this share of "
                    + "the normal drain, as long as no hostile creature is nearby. With one nearby it "
                    + "drains at the full rate.",
                    new AcceptableValueRange<float>(MinOverweightDrain, MaxOverweightDrain)));
            MovementSkillGainShare = plugin.BindShared(Section, "RunAndJumpSkillGain",
                DefaultMovementSkillGainShare,
                new ConfigDescription(
                    "Run and Jump skill grow at this share of their normal speed, since running and "
                    + "jumping are free most of the time. 1 is vanilla.",
                    new AcceptableValueRange<float>(MinMovementSkillGainShare, MaxMovementSkillGainShare)));
        }

        // Scales the skill gain of Run and Jump, leaving every other skill alone.
        internal static float MovementSkillGain(Skills.SkillType skill)
        {
            // Example: with the defaults, Run gets 0.5, halving the gain passed to RaiseSkill,
            // while any other skill gets 1 and keeps its gain.
            return SlowerMovementSkills.Value
                && (skill == Skills.SkillType.Jump || skill == Skills.SkillType.Run)
                ? MovementSkillGainShare.Value : FullGain;
        }

        // Whether the local player's stamina use right now costs nothing.
        internal static bool IsFree(Player player)
        {
            // Checks run in order. A hit being charged, harpoon drag, the feature being off, or
            // any player but the local one always pays. Then ocean swimming and fighting near an
            // enemy pay, and anything else is free only outside combat.
            if (collecting || harpooning > 0 || !Enabled.Value
                || player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // Both the swim flag and the biome are needed: the flag alone would also charge lakes
            // and rivers, and the biome alone would charge any other cost made in that biome.
            if (swimming && OceanSwimmingCosts.Value && InOcean(player))
            {
                return false;
            }

            // Needs an attack, draw or block in progress as well as a nearby enemy; either one
            // alone leaves the cost to the combat check below.
            if (fighting > 0 && FightingCosts.Value && Combat.EnemyNearby(player))
            {
                return false;
            }

            return !Combat.InCombat(player);
        }

        private static bool InOcean(Player player)
        {
            return Heightmap.FindBiome(player.transform.position) == Heightmap.Biome.Ocean;
        }

        internal static void StartSwimming() { swimming = true; }
        internal static void StopSwimming() { swimming = false; }

        // Called by the transpiled UpdateStats in place of vanilla's 0.8 blocking regen.
        internal static float BlockingRegenShare()
        {
            return SlowerBlockingRegen.Value ? BlockingRegen.Value : VanillaBlockingRegen;
        }

        internal static void StartStatsUpdate() { overweightDrain = true; }
        internal static void StopStatsUpdate() { overweightDrain = false; }

        // Stamina used during UpdateStats is the over encumbered drain: scale it unless a
        // hostile creature is nearby, and let it be paid.
        internal static bool OverweightDrainCost(Player player, ref float cost)
        {
            // Outside UpdateStats, or for anyone but the local player, this returns false so that
            // UseStaminaPatch goes on to its other checks.
            if (!overweightDrain || !Enabled.Value
                || player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // Example: a cost of 10 becomes 5 at the default 0.5 with no hostile creature nearby,
            // and stays 10 with one. Returning true then lets that cost be paid.
            cost *= Combat.EnemyNearby(player) ? FullDrain : OverweightDrain.Value;
            return true;
        }

        internal static void StartHarpooning() { harpooning += 1; }
        internal static void StopHarpooning() { harpooning -= 1; }

        internal static void StartFighting() { fighting += 1; }
        internal static void StopFighting() { fighting -= 1; }

        internal static void Waive(float stamina)
        {
            // Costs waived outside the attack, draw and block methods, such as running or jumping,
            // are dropped here and never charged later.
            if (fighting <= 0)
            {
                return;
            }

            // A charge made while drawing a bow is held for the attack that fires it.
            if (drawing && !startingAttack)
            {
                drawOwed += stamina;
            }
            else
            {
                // Everything else waived during fighting goes to the swing debt, including a draw
                // cost made while Attack.Start runs.
                swingOwed += stamina;
            }
        }

        /// <summary>
        /// Called from Attack.Start's prefix. It opens the start window and turns whatever the bow
        /// draw collected into the swing debt, dropping any swing debt no hit claimed. It returns
        /// whether the attacker is the local player, which the finalizer receives back as its
        /// state.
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

        /// <summary>
        /// Closes the start window only for the call that opened it, so another character's
        /// Attack.Start leaves the flag alone.
        /// </summary>
        internal static void AttackStarted(bool ours)
        {
            if (ours)
            {
                startingAttack = false;
            }
        }

        internal static void StartDrawing(Player player)
        {
            drawing = true;
            // A bow that's idle again starts the next press with nothing held over.
            if (player.GetAttackDrawPercentage() <= NotDrawn)
            {
                drawOwed = NothingOwed;
            }
        }
        internal static void StopDrawing() { drawing = false; }

        /// <summary>
        /// Moves the swing debt into the shot debt when projectiles go out, so that a ranged hit
        /// can claim it. A burst with nothing owed keeps any earlier unclaimed shot debt, and the
        /// swing debt is cleared either way so a later melee hit doesn't charge the shot again.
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

        /// Charges the waived stamina of the local player's attack when it lands on a creature.
        internal static void HitLanded(Character target, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (!HitsCost.Value || player == null
                || target == null || target == player || hit == null
                || hit.GetAttacker() != player)
            {
                return;
            }

            // Ranged hits claim the shot debt and melee hits the swing debt. The claimed debt is
            // zeroed before charging, so with several projectiles or targets only the first hit
            // pays. Trace: a draw waives 3, Attack.Start moves it to swingOwed, the fire moves 3
            // to shotOwed, and the arrow's hit charges 3.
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

            // collecting makes IsFree return false, so this charge passes through UseStaminaPatch
            // and is paid rather than waived again; the finally clears the flag even if UseStamina
            // throws.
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
        /// __0 and __1 are RaiseSkill's first two arguments by position, the skill and its float
        /// gain, which is scaled before the original runs.
        /// </summary>
        private static void Prefix(Skills.SkillType __0, ref float __1)
        {
            __1 = __1 * FreeStamina.MovementSkillGain(__0);
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class UseStaminaPatch
    {
        /// <summary>
        /// Calls accepted by Sneak.DrainCosts, and the over encumbered drain, pass straight through
        /// before the shield multiplier and the free check. Returning true runs the original with
        /// the possibly changed cost; returning false skips it, so nothing is spent and Waive
        /// records the scaled cost.
        /// </summary>
        private static bool Prefix(Player __instance, ref float __0)
        {
            if (Sneak.DrainCosts(__instance))
            {
                return true;
            }

            if (FreeStamina.OverweightDrainCost(__instance, ref __0))
            {
                return true;
            }

            // The multiplier is applied before the free check, so a waived cost is held at the
            // scaled amount and a later hit charges that amount.
            __0 = __0 * Shields.BlockCostMultiplier(__instance);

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
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Only turns a refusal into permission, never the reverse. It stays a refusal while
            // encumbered or when Sneak.NeedsStamina returns true, and otherwise follows the same
            // IsFree rule as the cost itself.
            if (!__result && !__instance.IsEncumbered()
                && !Sneak.NeedsStamina(__instance) && FreeStamina.IsFree(__instance))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(SE_Harpooned), "UpdateStatusEffect")]
    internal static class HarpoonStaminaPatch
    {
        private static void Prefix()
        {
            FreeStamina.StartHarpooning();
        }

        /// <summary>
        /// A finalizer also runs when the original throws, so the counter always comes back down
        /// and drag never leaves every later cost paid.
        /// </summary>
        private static void Finalizer()
        {
            FreeStamina.StopHarpooning();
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
        /// Lowers the flag even when OnSwimming throws, so later costs on land aren't treated as
        /// ocean swimming.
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
        /// The methods whose stamina costs count as fighting: attack start and update, the
        /// projectile burst, the bow draw and blocking.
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
        /// Runs ahead of other prefixes on these methods, so the counter is already raised when
        /// SwingStaminaPatch and DrawStaminaPatch run theirs.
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
        /// <summary>
        /// __0 is Attack.Start's first argument, the attacking Humanoid, and __state carries
        /// whether it was the local player to the finalizer.
        /// </summary>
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
        /// ___m_character is the Attack's m_character field, injected by Harmony, and ShotFired
        /// ignores anyone but the local player.
        /// </summary>
        private static void Finalizer(Humanoid ___m_character)
        {
            FreeStamina.ShotFired(___m_character);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class HitStaminaPatch
    {
        /// <summary>
        /// As a prefix, the charge happens when the hit reaches Character.Damage, before the
        /// original applies it, and only Character targets ever come through here.
        /// </summary>
        private static void Prefix(Character __instance, HitData __0)
        {
            FreeStamina.HitLanded(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    internal static class BlockingRegenPatch
    {
        // Replaces the 0.8 constant pushed after the first IsBlocking call with a call to
        // BlockingRegenShare, which takes nothing and pushes one float, so the stack stays the
        // same. Once the swap is made, later IsBlocking calls are ignored, and if no such constant
        // follows, the method is left unchanged.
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

                // Only the first 0.8 after the blocking check is the blocking regen.
                if (afterBlockingCheck && instruction.opcode == OpCodes.Ldc_R4
                    && instruction.operand is float share && share == FreeStamina.VanillaBlockingRegen)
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

    // Marks the stats update, where the over encumbered drain is paid.
    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    internal static class OverweightDrainPatch
    {
        // Paired with the finalizer so the flag comes down again even when UpdateStats throws,
        // keeping later stamina use out of the over encumbered rule.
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
