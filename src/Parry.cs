/*
 * Decides whether a frontal hit, caught early enough in the block timer, becomes a parry. On a
 * parry the prefix charges stamina, absorbs the hit in Parry and skips the stock block; in every
 * other case it lets the stock block run. Static state links the parts: Blocking and
 * BlockingRanged mark the player for the length of the BlockAttack call so BlockStaggerGuard can
 * consult CanStagger. suppressed holds a blocker whose timed block bonus SuppressParry lowered.
 * The Finalizer runs after every BlockAttack call, even when the prefix skipped the original, so
 * this state is always cleared.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;
// A block started within the parry window absorbs the hit completely.
// Attackers stagger by block skill against creature biome and size, or always with a Staggering Parry weapon.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
internal static class ParryPatch
{
	private const string ChampionTraitKey = "TreasureMaps_ChampionTrait";
	private const string StaggerTrait = "ParryStagger";
	private const float BlockedTextLift = 0.5f;
	private const float NoTimedBlockBonus = 1f;
	/// <summary>
	/// The prefix treats a block timer equal to this as no timed block and leaves the hit to the
	/// stock block.
	/// </summary>
	private const float NoBlockTimer = -1f;
	/// <summary>
	/// A timer between the configured window and this value would still earn a stock perfect block,
	/// so the prefix suppresses the bonus in that range.
	/// </summary>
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
	/// The shared data whose timed block bonus was lowered during this call, with its saved value.
	/// It is null when nothing needs restoring.
	/// </summary>
	private static ItemDrop.ItemData.SharedData suppressed;
	private static float suppressedBonus;
	/// <summary>
	/// Set only while a player's BlockAttack runs, so that a Stagger triggered during the block can
	/// be traced back to it. The Finalizer clears both.
	/// </summary>
	internal static Player Blocking;
	internal static bool BlockingRanged;

	/// <summary>
	/// These field refs read and write private fields directly. BlockCharge assigns the charge
	/// count and timer through them.
	/// </summary>
	private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>(nameof(Humanoid.m_blockTimer));
	private static readonly AccessTools.FieldRef<Humanoid, int> BlockCharges = AccessTools.FieldRefAccess<Humanoid, int>("m_blockCharges");
	private static readonly AccessTools.FieldRef<Humanoid, float> BlockChargeTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockChargeRemoveTimer");
	private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Visual = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
	private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
	private static readonly MethodInfo CurrentBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

	/// <summary>
	/// A lower priority places this prefix after normal-priority prefixes on BlockAttack.
	/// </summary>
	[HarmonyPriority(Priority.LowerThanNormal)]
	private static bool Prefix(Humanoid __instance, HitData hit, Character attacker, ref bool __result)
	{
		try
		{
			// Non-players keep the stock block, and Blocking stays unset for them.
			if (__instance is not Player player) return true;

			Blocking = player;
			BlockingRanged = hit.m_ranged;

			if (!ParryConfig.ParryNegatesDamage.Value) return true; // Stock handling.
			// A positive dot means the hit travels the same way the player faces, so it came from
			// behind. A hit from straight ahead gives -1 and goes on.
			if (Vector3.Dot(hit.m_dir, __instance.transform.forward) > Behind) return true; // No vanilla block check unless the hit comes from the front.
			if (CurrentBlocker.Invoke(__instance, null) is not ItemDrop.ItemData blocker) return true; // No blocker.

			// Fists don't parry unless the config allows it.
			if (IsFists(player, blocker) && !ParryConfig.FistsCanParry.Value)
			{
				SuppressParry(blocker); // The shared item restores on finalizer.
				return true;
			}
			// Unless every blocker may parry, only shields and blockers with a timed block bonus
			// above 1 go further.
			if (!ParryConfig.AnyBlockerCanParry.Value && blocker.m_shared.m_timedBlockBonus <= NoTimedBlockBonus && !Shields.IsShield(blocker)) return true;

			float remaining = BlockTimer(__instance);
			if (remaining == NoBlockTimer) return true;
			// For example, with a window of 0.2: a timer of 0.1 parries, 0.22 gets a suppressed
			// normal block, and 0.3 gets a plain normal block.
			if (remaining >= ParryConfig.ParryWindow.Value)
			{
				if (remaining < VanillaParryWindow) SuppressParry(blocker); // Vanilla would still count it as a perfect block.
				return true;
			}

			// The cost is checked before anything changes, so an exhausted player falls back to a
			// normal block with the perfect block bonus lowered.
			float stamina = ParryStamina(player, blocker, hit);
			if (stamina > NoStamina && !__instance.HaveStamina(stamina))
			{
				SuppressParry(blocker);
				return true; // Too exhausted to parry, normal blocking applies.
			}
			// A positive cost is spent. Otherwise AddStamina receives the negated cost, which is
			// zero or a gain.
			if (stamina > NoStamina) __instance.UseStamina(stamina);
			else __instance.AddStamina(-stamina); // A negative cost gives stamina back.

			Parry(player, blocker, hit, attacker);
			__result = true; // The hit was absorbed, as if blocked.
			return false;
		}
		catch (Exception error)
		{
			// Any other mod patching BlockAttack may have changed the flow. Fall back to the normal block.
			CoreOverhaulPlugin.Log.LogWarning($"Parry failed, falling back to the normal block: {error.Message}");
			return true;
		}
	}

	// Parry cost scales with how much of the blocker's power the hit takes. Weapons without block power get Min Block Power.
	private static float ParryStamina(Player player, ItemDrop.ItemData blocker, HitData hit)
	{
		// Block power is floored at 1 so the division below cannot be by zero.
		float power = Mathf.Max(MinBlockPower, blocker.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking)));
		// For example, power 40 against 20 blockable damage gives 0.5, and 60 damage clamps to 1.
		float damageScale = Mathf.Clamp01(hit.GetTotalBlockableDamage() / power);
		// The scaled drain follows the hit's share of block power, the shield cost and the config,
		// while the perfect block drain is added flat.
		float stamina = player.m_blockStaminaDrain * damageScale * Shields.ShieldCost(blocker) * ParryConfig.ParryStaminaCost.Value + player.m_perfectBlockStaminaDrain;
		// The equipment modifier is proportional: -0.2 turns a cost of 10 into 8.
		stamina += stamina * player.GetEquipmentBlockStaminaModifier();
		player.GetSEMan().ModifyBlockStaminaUsage(stamina, ref stamina, false); // Status effects modify the block cost.
		return stamina;
	}

	internal static bool IsFists(Player player, ItemDrop.ItemData blocker)
	{
		ItemDrop fists = player.m_unarmedWeapon;
		// Comparing shared data by reference matches every instance of the unarmed weapon.
		return fists != null && fists.m_itemData != null && ReferenceEquals(blocker.m_shared, fists.m_itemData.m_shared);
	}

	private static void SuppressParry(ItemDrop.ItemData blocker)
	{
		// Only one blocker is saved at a time, and the Finalizer writes its bonus back.
		suppressed = blocker.m_shared; suppressedBonus = suppressed.m_timedBlockBonus;
		suppressed.m_timedBlockBonus = NoTimedBlockBonus; // Game keys off the bonus for the activation timing, so prefix must lower it before vanilla checks.
	}

	internal static bool HasStaggerTrait(Player player)
	{
		if (!CoreOverhaulPlugin.TreasureMapsAvailable) return false;
		ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
		// This needs non-empty custom data whose ChampionTraitKey entry equals StaggerTrait.
		return weapon is { m_customData: { Count: > 0 } data } && data.TryGetValue(ChampionTraitKey, out string trait) && trait == StaggerTrait;
	}

	internal static bool CanStagger(Player player, Character attacker) // On blocking a weapon: weapon traits and attacker toughness decide.
	{
		if (HasStaggerTrait(player))
		{
			if (ParryConfig.LogStagger.Value) CoreOverhaulPlugin.Log.LogInfo($"Parry against {attacker.m_name}: Staggering Parry weapon, staggered");
			return true;
		}

		float skill = player.GetSkillLevel(Skills.SkillType.Blocking);
		int biome = CreatureTier.BiomeLevel(attacker);
		float size = CreatureTier.SizeLevels(attacker);
		float wounds = CreatureTier.WoundedChance(attacker);
		// The attacker's worth is its biome level plus its size levels, and size may be negative.
		float required = biome + size;
		float chance = StaggerChance(skill, required, wounds);
		// Random.value can return exactly 1, so a certain chance skips the roll.
		bool success = chance >= Certain || UnityEngine.Random.value < chance;
		if (ParryConfig.LogStagger.Value) CoreOverhaulPlugin.Log.LogInfo($"Parry against {attacker.m_name}: Block {Mathf.FloorToInt(skill)}, needs {Mathf.RoundToInt(required)} (biome {biome}, size {Signed(size)}), wounds +{Mathf.RoundToInt(wounds * Percent)}%, chance {Mathf.RoundToInt(chance * Percent)}%{(success ? ", staggered" : ", no stagger")}");
		return success;
	}

	private static string Signed(float levels)
	{
		int rounded = Mathf.RoundToInt(levels);
		// Negative numbers already carry their minus sign, and zero shows as +0.
		return rounded < NoLevels ? rounded.ToString() : $"+{rounded}";
	}

	// Biome and size raise how many levels the attacker is worth. Skill past that is guaranteed.
	private static float StaggerChance(float skill, float required, float wounds)
	{
		if (skill >= required) return Certain;

		// The base chance is skill times the per-level config plus the wounded bonus.
		float chance = skill * ParryConfig.StaggerChancePerBlockLevel.Value + wounds;
		int near = ParryConfig.StaggerChanceLevels.Value;
		if (near > NoLevels)
		{
			// The near bonus grows over the last few levels below the requirement. With skill 18,
			// required 20 and near 5, close is (18-15)/5 = 0.6 of the near chance.
			float close = Mathf.Clamp01((skill - (required - near)) / near);
			chance += close * ParryConfig.StaggerNearChance.Value;
		}

		// Unless skill reaches the requirement, the chance stays between 0 and 0.95.
		return Mathf.Clamp(chance, Never, MostRolledChance);
	}

	// Restores the bonus lowered by the prefix.
	private static void Finalizer()
	{
		// Harmony runs the finalizer even when the prefix returned false or threw, so no call
		// leaves this state behind.
		Blocking = null;
		BlockingRanged = false;
		if (suppressed == null) return; // Nothing was lowered.
		suppressed.m_timedBlockBonus = suppressedBonus; // Prefix parked the bonus so vanilla's perfect block check stayed false.
		suppressed = null;
	}

	private static void Parry(Player player, ItemDrop.ItemData blocker, HitData hit, Character attacker)
	{
		float power = Mathf.Max(MinBlockPower, blocker.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking)));
		// Total damage is read before the hit is cleared, for the blocked text and the durability
		// drain.
		float damage = hit.GetTotalDamage();

		// The attack is absorbed.
		hit.m_statusEffectHash = NoStatusEffect;
		// default zeroes every damage type at once.
		hit.m_damage = default;
		hit.m_pushForce = NoPush;

		DamageText.instance?.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * BlockedTextLift, damage);

		// With drain 1, damage 20 and power 40 the loss is 0.5 times the rate. The ratio is not
		// clamped, so a hit above power drains more.
		if (blocker.m_shared.m_useDurability) blocker.m_durability -= blocker.m_shared.m_useDurabilityDrain * (damage / power) * Game.m_durabilityRate; // Same as a block, scaled by how close the hit was to what the blocker can stop.
		player.RaiseSkill(Skills.SkillType.Blocking, ParrySkillGain);
		
		// Same effects as a vanilla perfect block.
		blocker.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, EffectScale, AnyVariant);
		BlockCharge(player, blocker); // Blocks build full charges too.
		player.m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity, null, EffectScale, AnyVariant);
		player.AddAdrenaline(ParryAdrenaline.For(blocker)); // Parries build adrenaline.

		// A melee attacker staggers when it staggers on blocks or the weapon has the trait.
		if (attacker != null && !hit.m_ranged)
		{
			// Stagger passes through BlockStaggerGuard while Blocking is still set. The direction
			// points back toward the attacker.
			if (attacker.m_staggerWhenBlocked || HasStaggerTrait(player)) attacker.Stagger(-hit.m_dir);
		}

		// Perfect block stamina and status effects.
		float regain = blocker.m_shared.m_perfectBlockStaminaRegen;
		if (regain > NoStamina) player.AddStamina(regain);

		// The blocker's own perfect block effect takes precedence over the player's.
		StatusEffect status = blocker.m_shared.m_perfectBlockStatusEffect != null ? blocker.m_shared.m_perfectBlockStatusEffect : player.m_perfectBlockStatusEffect;
		if (status != null) player.GetSEMan().AddStatusEffect(status, true, blocker.m_worldLevel, player.GetSkillLevel(Skills.SkillType.Blocking));

		// Push back a melee attacker.
		if (attacker != null && !hit.m_ranged)
		{
			// Half the deflection force with a zero stagger multiplier, so the push moves the
			// attacker without staggering it.
			HitData pushback = new HitData { m_pushForce = blocker.GetDeflectionForce() * ParryPushShare, m_staggerMultiplier = NoStagger };
			// The height is zeroed so the push stays horizontal.
			Vector3 away = attacker.transform.position - player.transform.position; away.y = Level;
			pushback.m_dir = away.normalized;
			attacker.Damage(pushback);
		}
	}

	// Full charges, fires off the blocker's charge attack like a normal block would.
	private static void BlockCharge(Player player, ItemDrop.ItemData blocker)
	{
		// Only blockers that build charges take part.
		if (!blocker.m_shared.m_buildBlockCharges) return;

		BlockCharges(player)++;
		BlockChargeTimer(player) = ChargeTimerReset;
		VisEquipment visual = Visual(player);
		// Effects spawn at the left hand when visuals exist, otherwise at the player's position.
		Vector3 point = visual != null && visual.m_leftHand != null ? visual.m_leftHand.position : player.transform.position;
		// The charge count selects the effect variant.
		blocker.m_shared.m_blockChargeEffects.Create(point, player.transform.rotation, null, EffectScale, BlockCharges(player));

		// At the maximum the blocker's attack fires once and the count returns to zero.
		if (BlockCharges(player) < blocker.m_shared.m_maxBlockCharges) return;
		blocker.m_shared.m_attack.StartWithoutAnimation(player, Body(player), visual, blocker, NoDraw);
		BlockCharges(player) = NoLevels;
	}
}

// While a player blocks, an attacker staggers only if the block skill allows it.
[HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
internal static class BlockStaggerGuard
{
	/// <summary>
	/// The stagger is allowed when the feature is off, when no block is in progress, or when the
	/// target is the blocker or any player. Otherwise ranged blocks never stagger, and melee blocks
	/// roll CanStagger, which logs and rolls on each call.
	/// </summary>
	private static bool Prefix(Character __instance) =>
		!ParryConfig.StaggerNeedsBlockSkill.Value || ParryPatch.Blocking == null || ReferenceEquals(__instance, ParryPatch.Blocking) || __instance is Player || !ParryPatch.BlockingRanged && ParryPatch.CanStagger(ParryPatch.Blocking, __instance);
}
