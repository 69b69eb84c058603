/*
 * Turns a player's block that lands inside the configured parry window into a parry that cancels
 * the hit, and otherwise hands the block to the game's own BlockAttack. The prefix records the
 * blocking player and whether the hit is ranged in static fields. BlockStaggerGuard reads those
 * fields during any Character.Stagger call made while the block resolves, and uses them to decide
 * whether the attacker is staggered with a roll of Block skill against the creature's tier. When a
 * block must not count as timed, SuppressParry sets the item's shared timed-block bonus to 1 so
 * the game's block gives no bonus. The Finalizer clears the fields and restores that bonus after
 * every BlockAttack call.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
internal static class ParryPatch
{
    /// <summary>
    /// Custom-data key on the current weapon that HasStaggerTrait compares with StaggerTrait.
    /// </summary>
    private const string ChampionTraitKey = "TreasureMaps_ChampionTrait";
    private const string StaggerTrait = "ParryStagger";
    private const float BlockedTextLift = 0.5f;
    private const float NoTimedBlockBonus = 1f;
    private const float NoBlockTimer = -1f;
    private const float VanillaParryWindow = 0.25f;
    private const float ParrySkillGain = 2f;
    private const float MinBlockPower = 1f;
    private const float EffectScale = 1f;
    private const int AnyVariant = -1;
    private const float ParryPushShare = 0.5f;
    private const float NoStagger = 0f;

    private const float Certain = 1f;
    private const float Never = 0f;
    private const float MostRolledChance = 0.95f;
    private const float Percent = 100f;
    private const int NoLevels = 0;

    private const float NoPush = 0f;
    private const float NoStamina = 0f;
    private const int NoStatusEffect = 0;
    private const float NoDraw = 0f;
    private const float Behind = 0f;
    private const float Level = 0f;
    private const float ChargeTimerReset = 0f;

    /// <summary>
    /// These field refs read and write the named private fields directly, and Parry and BlockCharge
    /// change the player's charge count and charge timer through them.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    private static readonly AccessTools.FieldRef<Humanoid, int> BlockCharges = AccessTools.FieldRefAccess<Humanoid, int>("m_blockCharges");
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockChargeTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockChargeRemoveTimer");
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Visual = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly MethodInfo CurrentBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

    /// <summary>
    /// Shared item data whose timed-block bonus is overwritten for the current call, with its
    /// earlier value kept in suppressedBonus. Each prefix path calls SuppressParry at most once, so
    /// a single slot is enough.
    /// </summary>
    private static ItemDrop.ItemData.SharedData suppressed;
    private static float suppressedBonus;

    // The block that is resolving right now. BlockStaggerGuard reads these from the attacker's own Stagger call.
    internal static Player Blocking;
    internal static bool BlockingRanged;

    /// <summary>
    /// LowerThanNormal makes this prefix run after prefixes of normal priority on the same method.
    /// </summary>
    [HarmonyPriority(Priority.LowerThanNormal)]
    private static bool Prefix(Humanoid __instance, HitData hit, Character attacker, ref bool __result)
    {
        try
        {
            // Non-players never set Blocking, so BlockStaggerGuard leaves their blocks alone.
            if (__instance is not Player player) return true;

            // Set before any early return, so the stagger guard also applies when the game's own
            // block handles the hit.
            Blocking = player;
            BlockingRanged = hit.m_ranged;

            if (!ParryConfig.ParryNegatesDamage.Value) return true;

            // A hit from behind is never parried.
            if (Vector3.Dot(hit.m_dir, __instance.transform.forward) > Behind) return true;

            // Anything that is not an ItemData, including null, leaves the block to the game.
            if (CurrentBlocker.Invoke(__instance, null) is not ItemDrop.ItemData blocker) return true;

            // Disallowed fists still get their timed bonus removed, so a well-timed unarmed block
            // is only a plain block.
            if (IsFists(player, blocker) && !ParryConfig.FistsCanParry.Value)
            {
                SuppressParry(blocker);
                return true;
            }

            // With AnyBlockerCanParry off, only shields and items whose timed bonus is above 1 can
            // parry. Other items pass through without suppression.
            if (!ParryConfig.AnyBlockerCanParry.Value && blocker.m_shared.m_timedBlockBonus <= NoTimedBlockBonus && !Shields.IsShield(blocker)) return true;

            float timer = BlockTimer.Invoke(__instance);

            // A timer of exactly -1 is handed to the game untouched.
            if (timer == NoBlockTimer) return true;

            // The timer is past the configured window. Between that window and 0.25 the bonus is
            // suppressed, so with a window of 0.15 a timer of 0.2 gets a plain block. If the
            // window is 0.25 or more, the inner branch never fires.
            if (timer >= ParryConfig.ParryWindow.Value)
            {
                if (timer < VanillaParryWindow) SuppressParry(blocker);
                return true;
            }

            // If stamina runs short, the hit still gets a block, but not a parry and without the
            // timed bonus.
            float stamina = ParryStamina(player, blocker, hit);

            if (stamina > NoStamina && !__instance.HaveStamina(stamina))
            {
                SuppressParry(blocker);
                return true;
            }

            // A positive cost is spent. A zero or negative cost, which modifiers can cause, is
            // given back through AddStamina of its negation.
            if (stamina > NoStamina) __instance.UseStamina(stamina);
            else __instance.AddStamina(-stamina);

            // Setting __result and returning false skip the game's BlockAttack, so the hit is
            // reported as blocked.
            Parry(player, blocker, hit, attacker);
            __result = true;
            return false;
        }
        catch (Exception error)
        {
            // The Finalizer still runs after this fallback, so any suppressed bonus is restored.
            CoreOverhaulPlugin.Log.LogWarning($"Parry failed, falling back to the normal block: {error.Message}");
            return true;
        }
    }

    /// <summary>
    /// Cost scales with the share of blockable damage that block power covers. For example, 30
    /// damage against power 60 gives 0.5, capped at 1. The flat perfect-block drain is added on
    /// top, then the equipment modifier adds cost × modifier, and finally status effects adjust it.
    /// Block power is floored at 1 so the division stays finite.
    /// </summary>
    private static float ParryStamina(Player player, ItemDrop.ItemData blocker, HitData hit)
    {
        float shieldMastery = Mathf.Max(MinBlockPower, blocker.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking)));
        float shieldDamageFraction = Mathf.Clamp01(hit.GetTotalBlockableDamage() / shieldMastery);
        float cost = player.m_blockStaminaDrain * shieldDamageFraction * Shields.ShieldCost(blocker) * ParryConfig.ParryStaminaCost.Value
            + player.m_perfectBlockStaminaDrain;

        cost += cost * player.GetEquipmentBlockStaminaModifier();
        player.GetSEMan().ModifyBlockStaminaUsage(cost, ref cost, false);
        return cost;
    }

    internal static bool IsFists(Player player, ItemDrop.ItemData blocker)
    {
        ItemDrop unarmed = player.m_unarmedWeapon;

        // Compared by shared-data reference with the player's unarmed weapon, so a missing unarmed
        // weapon never counts as fists.
        return unarmed != null && unarmed.m_itemData != null && blocker.m_shared == unarmed.m_itemData.m_shared;
    }

    private static void SuppressParry(ItemDrop.ItemData blocker)
    {
        suppressed = blocker.m_shared;
        suppressedBonus = suppressed.m_timedBlockBonus;
        // The change is made on shared data, so it reaches every item of that type until the
        // Finalizer restores it.
        suppressed.m_timedBlockBonus = 1f;
    }

    internal static bool HasStaggerTrait(Player player)
    {
        if (!CoreOverhaulPlugin.TreasureMapsAvailable) return false;

        ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;

        return weapon != null
            && weapon.m_customData is { Count: > 0 }
            && weapon.m_customData.TryGetValue(ChampionTraitKey, out string trait)
            && trait == StaggerTrait;
    }

    internal static bool CanStagger(Player player, Character attacker)
    {
        // The stagger trait always staggers, skipping the roll.
        if (HasStaggerTrait(player))
        {
            if (ParryConfig.LogStagger.Value) CoreOverhaulPlugin.Log.LogInfo($"Parry against {attacker.m_name}: Staggering Parry weapon, staggered");
            return true;
        }

        float skill = player.GetSkillLevel(Skills.SkillType.Blocking);
        int biome = CreatureTier.BiomeLevel(attacker);
        float size = CreatureTier.SizeLevels(attacker);
        float woundedness = CreatureTier.WoundedChance(attacker);
        float required = biome + size;
        float chance = StaggerChance(skill, required, woundedness);

        // Because StaggerChance caps rolled chances at 0.95, only skill at or above the
        // requirement makes a stagger certain.
        bool staggered = chance >= Certain || UnityEngine.Random.value < chance;

        if (ParryConfig.LogStagger.Value)
            CoreOverhaulPlugin.Log.LogInfo($"Parry against {attacker.m_name}: Block {Mathf.FloorToInt(skill)}, needs {Mathf.RoundToInt(required)} (biome {biome}, size {Signed(size)}), wounds +{Mathf.RoundToInt(woundedness * Percent)}%, chance {Mathf.RoundToInt(chance * Percent)}%"
                                                         + (staggered ? ", staggered" : ", no stagger"));

        return staggered;
    }

    private static string Signed(float levels)
    {
        int whole = Mathf.RoundToInt(levels);

        // Rounds first. For example, -1.4 gives "-1", 0.6 gives "+1" and 0 gives "+0".
        return whole < NoLevels ? whole.ToString() : $"+{whole}";
    }

    private static float StaggerChance(float skill, float required, float wounds)
    {
        if (skill >= required) return Certain;

        // Worked example: skill 20, required 25, StaggerChanceLevels 10. The window starts at 15,
        // closeness is (20-15)/10 = 0.5, and half of StaggerNearChance is added to skill ×
        // per-level chance + wounds. With near at 0 or below, no window bonus applies.
        float chance = skill * ParryConfig.StaggerChancePerBlockLevel.Value + wounds;
        int near = ParryConfig.StaggerChanceLevels.Value;

        if (near > NoLevels)
        {
            float windowStart = required - near;
            float closeness = Mathf.Clamp01((skill - windowStart) / near);

            chance += closeness * ParryConfig.StaggerNearChance.Value;
        }

        return Mathf.Clamp(chance, Never, MostRolledChance);
    }

    /// <summary>
    /// Harmony runs this after BlockAttack even when it throws, so Blocking stays set for the whole
    /// original call and is then cleared.
    /// </summary>
    private static void Finalizer()
    {
        Blocking = null;
        BlockingRanged = false;

        if (suppressed == null) return;

        suppressed.m_timedBlockBonus = suppressedBonus;
        suppressed = null;
    }

    private static void Parry(Player player, ItemDrop.ItemData blocker, HitData hit, Character attacker)
    {
        float shieldMastery = Mathf.Max(MinBlockPower, blocker.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking)));

        // Read before the damage is cleared.
        float attackDamage = hit.GetTotalDamage();

        hit.m_statusEffectHash = NoStatusEffect;
        hit.m_damage = default;
        hit.m_pushForce = NoPush;

        DamageText.instance?.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * BlockedTextLift, attackDamage);

        // Wear grows with damage relative to block power. For example, drain 1, damage 30 and
        // power 60 at a durability rate of 1 take off 0.5.
        if (blocker.m_shared.m_useDurability) blocker.m_durability -= blocker.m_shared.m_useDurabilityDrain * (attackDamage / shieldMastery) * Game.m_durabilityRate;

        player.RaiseSkill(Skills.SkillType.Blocking, ParrySkillGain);
        blocker.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, EffectScale, AnyVariant);

        // Runs before the stagger below, so a full charge's attack fires first.
        BlockCharge(player, blocker);

        player.m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity, null, EffectScale, AnyVariant);
        player.AddAdrenaline(ParryAdrenaline.For(blocker));

        // This Stagger call passes through BlockStaggerGuard, which still rolls unless the weapon
        // has the trait.
        if (attacker != null && !hit.m_ranged && (attacker.m_staggerWhenBlocked || HasStaggerTrait(player)))
            attacker.Stagger(-hit.m_dir);

        float staminaRegen = blocker.m_shared.m_perfectBlockStaminaRegen;

        if (staminaRegen > NoStamina) player.AddStamina(staminaRegen);

        // Unity's object truthiness is used, so an item without its own effect falls back to the
        // player's.
        StatusEffect status = blocker.m_shared.m_perfectBlockStatusEffect ? blocker.m_shared.m_perfectBlockStatusEffect : player.m_perfectBlockStatusEffect;

        if (status != null) player.GetSEMan().AddStatusEffect(status, true, blocker.m_worldLevel, player.GetSkillLevel(Skills.SkillType.Blocking));

        // Half of the blocker's deflection force pushes the attacker away from the player.
        if (attacker != null && !hit.m_ranged)
        {
            // A separate hit carrying only push, with no damage and a zero stagger multiplier,
            // half the blocker's deflection force.
            HitData reflect = new HitData { m_pushForce = blocker.GetDeflectionForce() * ParryPushShare, m_staggerMultiplier = NoStagger };
            Vector3 toward = attacker.transform.position - player.transform.position;

            // Zeroing y keeps the push horizontal, so a height difference does not lift the
            // attacker.
            toward.y = Behind;
            reflect.m_dir = toward.normalized;

            attacker.Damage(reflect);
        }
    }

    /// <summary>
    /// Counts successful parries on items that build block charges. Each parry adds one and resets
    /// the removal timer. Reaching m_maxBlockCharges fires the item's attack without an animation
    /// and sets the count back to 0, so with a maximum of 3 the third parry triggers it.
    /// </summary>
    private static void BlockCharge(Player player, ItemDrop.ItemData blocker)
    {
        if (!blocker.m_shared.m_buildBlockCharges) return;

        ref int charges = ref BlockCharges.Invoke(player);
        ++charges;
        BlockChargeTimer.Invoke(player) = ChargeTimerReset;

        VisEquipment visual = Visual.Invoke(player);
        // Without visual equipment or a left hand, the effect plays at the player's position.
        Vector3 hand = visual != null && visual.m_leftHand != null ? visual.m_leftHand.position : player.transform.position;

        // The current charge count is passed as the effect variant.
        blocker.m_shared.m_blockChargeEffects.Create(hand, player.transform.rotation, null, EffectScale, BlockCharges.Invoke(player));

        if (BlockCharges.Invoke(player) < blocker.m_shared.m_maxBlockCharges) return;

        blocker.m_shared.m_attack.StartWithoutAnimation(player, Body.Invoke(player), visual, blocker, NoDraw);
        BlockCharges.Invoke(player) = 0;
    }
}

// While a parry resolves, a melee attacker is staggered only when the roll allows it, and a ranged one never is.
[HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
internal static class BlockStaggerGuard
{
    private static bool Prefix(Character __instance)
    {
        Player player = ParryPatch.Blocking;

        // Nothing is blocked when no block is resolving, and the blocker or any other player is
        // never affected.
        if (player == null || __instance == player || __instance is Player) return true;

        // Returning false skips the original Stagger, so ranged parries never stagger.
        if (ParryPatch.BlockingRanged) return false;

        return ParryPatch.CanStagger(player, __instance);
    }
}
