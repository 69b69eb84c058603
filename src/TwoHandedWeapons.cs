/*
 * Retunes battleaxe and greatsword item data in place and speeds up battleaxe swing animations.
 * Bind registers the config entries and hooks the ones read at rebuild time to Apply, which the
 * ObjectDB patches also run. Apply sorts the database's two-handed weapons, records each shared
 * data object's vanilla values in originals the first time it sees it, and rewrites the values
 * from those, so changes never stack. Swing speed is never stored in item data: AttackSpeedPatch
 * reads it every physics frame through IsSwingingBattleaxe and SwingSpeedFor and multiplies the
 * animator's speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Tunes battleaxes and greatswords: a battleaxe's knockback, turning, movement penalty and swing speed, and the stamina cost of a greatsword's secondary thrust.
internal static class TwoHandedWeapons
{
	private const string Section = "06 - Two-Handed Weapons";

	private const float DefaultBattleaxeKnockback = 40f;
	private const float DefaultBattleaxeShoveKnockback = 50f;
	private const float MinKnockback = 0f;
	private const float MaxKnockback = 200f;
	private const float DefaultBattleaxeTurning = 0.7f;
	private const float MinTurning = 0f;
	private const float MaxTurning = 1f;
	private const float DefaultBattleaxeSwingSpeed = 1.05f;
	private const float DefaultBattleaxeMaxSkillSwingSpeed = 1.25f;
	private const float MinSwingSpeed = 1f;
	private const float MaxSwingSpeed = 2f;
	private const float DefaultGreatswordThrustStamina = 0.75f;
	private const float MinStaminaMultiplier = 0.1f;
	private const float MaxStaminaMultiplier = 2f;
	/// <summary>
	/// Negative infinity loses every Mathf.Max, so with no greatswords in the database battleaxes
	/// keep their own movement penalty.
	/// </summary>
	private const float NoGreatsword = float.NegativeInfinity;
	private const float NoKnockback = 0f;
	private const float NoPush = 0f;
	private const float NormalSpeed = 1f;

	/// <summary>
	/// Each switch chooses between its configured value and the recorded original; the float
	/// entries are only read while their switch is on.
	/// </summary>
	internal static ConfigEntry<bool> LowerKnockback = null!;
	internal static ConfigEntry<bool> FreerTurning = null!;
	internal static ConfigEntry<bool> LighterBattleaxes = null!;
	internal static ConfigEntry<bool> FasterSwings = null!;
	internal static ConfigEntry<bool> CheaperThrust = null!;
	internal static ConfigEntry<float> BattleaxeKnockback = null!;
	internal static ConfigEntry<float> BattleaxeShoveKnockback = null!;
	internal static ConfigEntry<float> BattleaxeTurning = null!;
	internal static ConfigEntry<float> BattleaxeSwingSpeed = null!;
	internal static ConfigEntry<float> BattleaxeMaxSkillSwingSpeed = null!;
	internal static ConfigEntry<float> GreatswordThrustStamina = null!;

	// The shared data objects are changed in place, so their vanilla values are kept per object and each rebuild starts from them.
	private static readonly Dictionary<ItemDrop.ItemData.SharedData, Original> originals = [];

	// The skills that make a two-handed weapon count as melee.
	private static readonly HashSet<Skills.SkillType> meleeSkills =
	[
		Skills.SkillType.Swords,
		Skills.SkillType.Axes,
		Skills.SkillType.Clubs,
		Skills.SkillType.Polearms,
		Skills.SkillType.Knives
	];

	/// <summary>
	/// Field refs to Humanoid's private attack fields, read every frame by IsSwingingBattleaxe.
	/// </summary>
	private static readonly AccessTools.FieldRef<Humanoid, Attack> currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
	private static readonly AccessTools.FieldRef<Humanoid, bool> currentAttackIsSecondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

	/// <summary>
	/// The vanilla values Apply overwrites, one record per shared data object.
	/// </summary>
	private struct Original
	{
		internal float Movement;
		internal float ThrustStamina;
		internal float Knockback;
		internal float ShoveMultiplier;
		internal float Turning;
	}

	internal static void Bind(CoreOverhaulPlugin plugin)
	{
		LowerKnockback = plugin.BindShared(Section, "LowerBattleaxeKnockback", true, "Battleaxes knock enemies back less, so the rest of the combo can still reach them, set by BattleaxeKnockback and BattleaxeShoveKnockback.");
		FreerTurning = plugin.BindShared(Section, "FreerBattleaxeTurning", true, "You can turn more while swinging a battleaxe, set by BattleaxeTurning.");
		LighterBattleaxes = plugin.BindShared(Section, "LighterBattleaxes", true, "Battleaxes slow you down as much as greatswords do, going by the most common greatsword penalty in the game. Vanilla battleaxes are 15%, and 20% for the Nord Greataxe. A battleaxe that's already lighter keeps its own penalty.");
		FasterSwings = plugin.BindShared(Section, "FasterBattleaxeSwings", true, "Battleaxe swings are faster, rising with your axe skill, set by BattleaxeSwingSpeed and BattleaxeMaxSkillSwingSpeed.");
		CheaperThrust = plugin.BindShared(Section, "CheaperGreatswordThrust", true, "A greatsword's secondary thrust costs less stamina, set by GreatswordThrustStamina.");

		BattleaxeKnockback = plugin.BindShared(Section, "BattleaxeKnockback", DefaultBattleaxeKnockback, new ConfigDescription("How far a battleaxe's swing knocks enemies back. Vanilla is 70, which often pushes them out of reach of the rest of the combo.", new AcceptableValueRange<float>(MinKnockback, MaxKnockback)));
		BattleaxeShoveKnockback = plugin.BindShared(Section, "BattleaxeShoveKnockback", DefaultBattleaxeShoveKnockback, new ConfigDescription("How far a battleaxe's secondary shove knocks enemies back. Vanilla is 140. Its stagger is unchanged, so a staggered enemy stays in reach.", new AcceptableValueRange<float>(MinKnockback, MaxKnockback)));
		BattleaxeTurning = plugin.BindShared(Section, "BattleaxeTurning", DefaultBattleaxeTurning, new ConfigDescription("How much you can turn while swinging a battleaxe, from 0 (locked in place) to 1 (turn freely). Vanilla is 0.3, which makes it hard to follow an enemy through the combo.", new AcceptableValueRange<float>(MinTurning, MaxTurning)));
		BattleaxeSwingSpeed = plugin.BindShared(Section, "BattleaxeSwingSpeed", DefaultBattleaxeSwingSpeed, new ConfigDescription("Multiplies how fast a battleaxe's swing combo plays at axe skill 0. 1 is vanilla. It rises with your axe skill up to BattleaxeMaxSkillSwingSpeed. The shove is unchanged. Stacks with attack speed from other mods like Jewelcrafting.", new AcceptableValueRange<float>(MinSwingSpeed, MaxSwingSpeed)));
		BattleaxeMaxSkillSwingSpeed = plugin.BindShared(Section, "BattleaxeMaxSkillSwingSpeed", DefaultBattleaxeMaxSkillSwingSpeed, new ConfigDescription("Multiplies how fast a battleaxe's swing combo plays at max axe skill.", new AcceptableValueRange<float>(MinSwingSpeed, MaxSwingSpeed)));
		GreatswordThrustStamina = plugin.BindShared(Section, "GreatswordThrustStamina", DefaultGreatswordThrustStamina, new ConfigDescription("Multiplies the stamina cost of a greatsword's secondary thrust. Vanilla costs 40, double the swing, so 0.75 makes it 30.", new AcceptableValueRange<float>(MinStaminaMultiplier, MaxStaminaMultiplier)));

		// FasterSwings and the two swing speeds are read by SwingSpeedFor on every frame, so only
		// the values written into item data need a rebuild when they change.
		LowerKnockback.SettingChanged += delegate { Apply(); };
		FreerTurning.SettingChanged += delegate { Apply(); };
		LighterBattleaxes.SettingChanged += delegate { Apply(); };
		CheaperThrust.SettingChanged += delegate { Apply(); };
		BattleaxeKnockback.SettingChanged += delegate { Apply(); };
		BattleaxeShoveKnockback.SettingChanged += delegate { Apply(); };
		BattleaxeTurning.SettingChanged += delegate { Apply(); };
		GreatswordThrustStamina.SettingChanged += delegate { Apply(); };
	}

	// Whether an item is a two-handed weapon that uses a melee skill.
	internal static bool IsTwoHandedMelee(ItemDrop.ItemData? item)
	{
		return item != null && item.m_shared != null &&
			item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
			meleeSkills.Contains(item.m_shared.m_skillType);
	}

	// Whether this character is a player swinging a battleaxe's primary attack, which is what BattleaxeSwingSpeed speeds up. The secondary is the shove, which keeps its own speed.
	internal static bool IsSwingingBattleaxe(Character character, out Player? player)
	{
		player = character as Player;
		// An attack must be running and must not be the secondary, so the shove and any animation
		// outside an attack keep their speed.
		if (player == null || !character.InAttack() || currentAttack(player) == null || currentAttackIsSecondary(player)) return false;

		ItemDrop.ItemData.SharedData? shared = player.GetCurrentWeapon()?.m_shared;
		return shared != null && IsBattleaxe(shared);
	}

	// How fast a battleaxe's swing combo plays for this player, at the skill's current level.
	internal static float SwingSpeedFor(Player player)
	{
		// Mathf.Lerp clamps the skill factor to 0..1; with the defaults, a factor of 0.5 gives
		// 1.05 + 0.5 × (1.25 − 1.05) = 1.15.
		return FasterSwings.Value
			? Mathf.Lerp(BattleaxeSwingSpeed.Value, BattleaxeMaxSkillSwingSpeed.Value, player.GetSkillFactor(Skills.SkillType.Axes))
			: NormalSpeed;
	}

	private static bool IsBattleaxe(ItemDrop.ItemData.SharedData shared)
	{
		// A weapon counts as a battleaxe or a greatsword by its item type and animation state, not
		// by its name.
		return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe;
	}

	private static bool IsGreatsword(ItemDrop.ItemData.SharedData shared)
	{
		return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && shared.m_animationState == ItemDrop.ItemData.AnimationState.Greatsword;
	}

	// Rebuilds both weapon types from their recorded defaults, so changing a value cannot stack on the last one, and so turning an option off puts the vanilla value back.
	internal static void Apply()
	{
		ObjectDB db = ObjectDB.instance;
		if (db == null || db.m_items == null) return;

		List<ItemDrop.ItemData.SharedData> battleaxes = [];
		List<ItemDrop.ItemData.SharedData> greatswords = [];
		foreach (GameObject item in db.m_items)
		{
			ItemDrop? drop = item != null ? item.GetComponent<ItemDrop>() : null;
			ItemDrop.ItemData.SharedData? shared = drop != null ? drop.m_itemData?.m_shared : null;
			// Both attack objects must exist, because OriginalOf and the Apply methods read and
			// write them.
			if (shared is not { m_attack: not null, m_secondaryAttack: not null }) continue;

			if (IsBattleaxe(shared)) battleaxes.Add(shared);
			else if (IsGreatsword(shared)) greatswords.Add(shared);
		}

		// Battleaxes are held to the most common greatsword movement penalty.
		float greatswordMovement = GreatswordMovement(greatswords.Where(IsGreatsword));
		foreach (ItemDrop.ItemData.SharedData shared in battleaxes) ApplyBattleaxe(shared, OriginalOf(shared), greatswordMovement);
		foreach (ItemDrop.ItemData.SharedData shared in greatswords) ApplyGreatsword(shared, OriginalOf(shared));
	}

	// The most common greatsword movement penalty, and the lightest of those tied for most common.
	private static float GreatswordMovement(IEnumerable<ItemDrop.ItemData.SharedData> greatswords)
	{
		List<float> movements = [.. greatswords.Select(shared => OriginalOf(shared).Movement)];
		if (movements.Count == 0) return NoGreatsword;

		// Example: originals of -0.15, -0.15, -0.2, -0.2 and -0.1 tie at two for -0.15 and -0.2,
		// and the greater value, -0.15, wins. Because originals are used, an earlier rebuild
		// cannot shift the result.
		return movements.GroupBy(movement => movement).OrderByDescending(group => group.Count()).ThenByDescending(group => group.Key).First().Key;
	}

	private static Original OriginalOf(ItemDrop.ItemData.SharedData shared)
	{
		// The first value seen is kept for good, so it has to be read before anything here changes
		// the object; a new ObjectDB with new shared data objects gets fresh entries.
		if (!originals.TryGetValue(shared, out Original original))
		{
			original = new Original
			{
				Movement = shared.m_movementModifier,
				ThrustStamina = shared.m_secondaryAttack.m_attackStamina,
				Knockback = shared.m_attackForce,
				ShoveMultiplier = shared.m_secondaryAttack.m_forceMultiplier,
				Turning = shared.m_attack.m_speedFactorRotation
			};
			originals[shared] = original;
		}

		return original;
	}

	private static void ApplyBattleaxe(ItemDrop.ItemData.SharedData shared, Original original, float greatswordMovement)
	{
		if (LowerKnockback.Value)
		{
			float knockback = BattleaxeKnockback.Value;
			shared.m_attackForce = knockback;
			// The shove's force is set as a multiplier of the swing's force, 50 / 40 = 1.25 with
			// the defaults; a knockback of zero gives a multiplier of zero instead of dividing by
			// it.
			shared.m_secondaryAttack.m_forceMultiplier = knockback > NoKnockback ? BattleaxeShoveKnockback.Value / knockback : NoPush;
		}
		else
		{
			shared.m_attackForce = original.Knockback;
			shared.m_secondaryAttack.m_forceMultiplier = original.ShoveMultiplier;
		}

		shared.m_attack.m_speedFactorRotation = FreerTurning.Value ? BattleaxeTurning.Value : original.Turning;
		// Mathf.Max keeps the greater value: a battleaxe at -0.2 with greatswords at -0.15 becomes
		// -0.15, while one at -0.1 stays -0.1.
		shared.m_movementModifier = LighterBattleaxes.Value ? Mathf.Max(original.Movement, greatswordMovement) : original.Movement;
	}

	private static void ApplyGreatsword(ItemDrop.ItemData.SharedData shared, Original original)
	{
		// Always scaled from the recorded cost, so a cost of 40 with 0.75 gives 30 on every
		// rebuild rather than 30, then 22.5.
		shared.m_secondaryAttack.m_attackStamina = CheaperThrust.Value ? original.ThrustStamina * GreatswordThrustStamina.Value : original.ThrustStamina;
	}
}

// Speeds up a character's animation by the battleaxe swing speed or the kick recovery speed, multiplying whatever speed is already set. A speed this has scaled is left with a small mark, so it is not scaled again on the next frame.
[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
internal static class AttackSpeedPatch
{
	private const float NormalSpeed = 1f;
	private const double MarkerScale = 1e7;
	private const double MarkerRange = 100d;
	private const double MarkerMin = 10d;
	private const double MarkerMax = 30d;
	private const float Marker = 0.0000019f;
	private const double Precision = 0.00001;
	private const float PausedSpeed = 0.001f;

	// Whether the postfix scaled the animator's speed, which the finalizer then marks.
	private static bool changed;

	// Whether a speed carries the mark left on a speed that has already been scaled.
	private static bool IsMarked(float speed)
	{
		// Example: 1.15 × 1e7 is about 11,500,000, leaving a remainder near 0, so it is not
		// marked; once the finalizer adds Marker the speed is about 1.1500019, the remainder is
		// about 19, and it is marked.
		double scaled = speed * MarkerScale;
		double remainder = scaled % MarkerRange;
		return remainder > MarkerMin && remainder < MarkerMax;
	}

	private static void Postfix(Character ___m_character, Animator ___m_animator)
	{
		float original = ___m_animator.speed;
		// A speed near zero is left alone; a marked speed was scaled on an earlier frame and not
		// set anew since, so scaling it again would compound.
		if (original <= PausedSpeed || IsMarked(original)) return;

		float speed = SpeedFor(___m_character);
		// Speeds of 1 or less are ignored, so this only ever speeds animations up.
		if (speed <= NormalSpeed) return;

		double scaled = original * speed;
		// Truncating to a multiple of Precision clears the digits IsMarked reads, so the new speed
		// starts unmarked and the finalizer's mark is what lands in that band.
		___m_animator.speed = (float)(scaled - scaled % Precision);
		changed = true;
	}

	// A battleaxe's swing plays at its swing speed; anything else at the kick's recovery speed.
	private static float SpeedFor(Character character)
	{
		// The battleaxe check comes first, so a player swinging a battleaxe never gets the kick's
		// speed.
		return TwoHandedWeapons.IsSwingingBattleaxe(character, out Player? player)
			? TwoHandedWeapons.SwingSpeedFor(player!)
			: Kick.RecoverySpeedFor(character);
	}

	// Marks a speed the postfix has scaled.
	private static void Finalizer(Animator ___m_animator)
	{
		// The flag is cleared on every call that scaled, so the next frame starts fresh; a speed
		// already in the band gets no second mark.
		if (!changed) return;

		changed = false;
		if (!IsMarked(___m_animator.speed)) ___m_animator.speed += Marker;
	}
}

// Rebuilds the weapon values after the ObjectDB is built.
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class TwoHandedAwakePatch
{
	private static void Postfix()
	{
		TwoHandedWeapons.Apply();
	}
}

// Rebuilds the weapon values after another ObjectDB is copied in.
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class TwoHandedCopyPatch
{
	private static void Postfix()
	{
		TwoHandedWeapons.Apply();
	}
}
