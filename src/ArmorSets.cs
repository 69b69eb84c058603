/*
 * Gives the local player a scaled copy of each armor set's status effect while only part of the
 * set is worn. After each equipment update, Refresh builds the wanted partials, removes active
 * ones that are no longer wanted or have changed, and adds new ones, recording them in active.
 * Copies are cached by effect name, piece count and strength. Each copy moves float fields from a
 * fresh SE_Stats toward the set's values, scales damage directly and weakens damage modifiers by
 * one step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;
// Partial set bonuses. 2 of 4 pieces gives half the set bonus, the full set gives it all.
// Vanilla only grants the set effect at the full size.
// Each step is its own status effect, removed again once the full set is worn.
internal static class PartialSets
{
	private const string Section = "32 - Partial Set Bonuses";
	private const string PartialSuffix = "_CoreOverhaulPartial";
	private const string PartialNameFormat = "{0} ({1}/{2})";
	private const string CacheKeyFormat = "{0}|{1}|{2}";
	private const string NameHashField = "m_nameHash";
	private const float DefaultStrength = 1f;
	private const float MinStrength = 0f;
	private const float MaxStrength = 1f;
	private const int NoPieces = 0;
	private const int NoHash = 0;

	// Interval and duration fields stay whole, the rest of the values in SE_Stats scale with how many pieces are worn.
	private static readonly string[] Untouched = { "Interval", "Duration" };

	private static readonly FieldInfo nameHash = AccessTools.Field(typeof(StatusEffect), NameHashField);
	/// <summary>
	/// DeclaredOnly limits this to SE_Stats' own fields, not those inherited from StatusEffect.
	/// </summary>
	private static readonly FieldInfo[] scaledFields = typeof(SE_Stats)
		.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
		.Where(field => !Untouched.Any(word => field.Name.Contains(word)))
		.ToArray();
	private static readonly FieldInfo[] damageFields = typeof(HitData.DamageTypes)
		.GetFields(BindingFlags.Instance | BindingFlags.Public)
		.Where(field => field.FieldType == typeof(float))
		.ToArray();

	/// <summary>
	/// Scaled copies by cache key, so the same share reuses the same object.
	/// </summary>
	private static readonly Dictionary<string, SE_Stats> partials = new Dictionary<string, SE_Stats>();
	/// <summary>
	/// The applied partial for each set name, for the player in trackedPlayer.
	/// </summary>
	private static readonly Dictionary<string, SE_Stats> active = new Dictionary<string, SE_Stats>();
	/// <summary>
	/// A freshly created SE_Stats whose float fields act as the zero-share baseline.
	/// </summary>
	private static SE_Stats defaults;
	private static Player trackedPlayer;

	internal static ConfigEntry<bool> Enabled;
	internal static ConfigEntry<float> Strength;

	internal static void Bind(CoreOverhaulPlugin plugin)
	{
		Enabled = plugin.BindShared(Section, "PartialSetBonuses", true, "Wearing part of an armor set gives part of its set bonus: 2 of 4 pieces gives half. The full set gives the full bonus like vanilla. Resistances are one step weaker until the set is complete.");
		Strength = plugin.BindShared(Section, "PartialStrength", DefaultStrength, new ConfigDescription("Multiplies the partial bonus. At 1, each piece gives its share of the set bonus. At 0.5, a partial set gives half of that, so finishing the set matters more.", new AcceptableValueRange<float>(MinStrength, MaxStrength)));

		// Changing either setting reapplies the partials right away.
		Enabled.SettingChanged += (_, _) => Refresh(Player.m_localPlayer);
		Strength.SettingChanged += (_, _) => Refresh(Player.m_localPlayer);
	}

	internal static void Refresh(Humanoid humanoid)
	{
		if (humanoid is not Player player || player != Player.m_localPlayer) return; // Only the local player.
		if (trackedPlayer != player) { active.Clear(); trackedPlayer = player; } // Another player's effects belong to them.

		// When disabled, nothing is wanted, so every active partial is removed.
		Dictionary<string, SE_Stats> wanted = Enabled.Value ? WantedPartials(player) : new Dictionary<string, SE_Stats>();
		SEMan manager = player.GetSEMan();

		// Drop any partial the player no longer wears, or whose bonus changed since it was applied.
		foreach (KeyValuePair<string, SE_Stats> held in active.ToList())
		{
			// Comparing references detects a changed bonus: a new strength gives a new cache key
			// and object, so the old one is removed and re-added.
			if (wanted.TryGetValue(held.Key, out SE_Stats bonus) && bonus == held.Value) continue;
			manager.RemoveStatusEffect(held.Value.NameHash(), quiet: true);
			active.Remove(held.Key);
		}

		// Apply the partials that aren't active yet.
		foreach (KeyValuePair<string, SE_Stats> bonus in wanted)
		{
			if (active.ContainsKey(bonus.Key)) continue;
			manager.AddStatusEffect(bonus.Value, resetTime: false, 0, 0f);
			active[bonus.Key] = bonus.Value;
		}
	}

	private static Dictionary<string, SE_Stats> WantedPartials(Player player)
	{
		Dictionary<string, SE_Stats> wanted = new Dictionary<string, SE_Stats>();
		List<ItemDrop.ItemData> equipped = player.GetInventory().GetEquippedItems();

		foreach (ItemDrop.ItemData item in equipped) // One entry per set, any piece works, they name the same effect.
		{
			ItemDrop.ItemData.SharedData shared = item.m_shared;
			if (string.IsNullOrEmpty(shared.m_setName) || wanted.ContainsKey(shared.m_setName)) continue;
			if (shared.m_setStatusEffect is not SE_Stats original) continue;

			// For example, 2 of 4 pieces is kept, while 4 of 4 is skipped.
			int pieces = equipped.Count(other => other.m_shared.m_setName == shared.m_setName);
			if (pieces <= NoPieces || pieces >= shared.m_setSize) continue; // None worn, or the full set which vanilla already covers.
			wanted[shared.m_setName] = Partial(original, pieces, shared.m_setSize);
		}
		return wanted;
	}

	// The bonus scaled down to how much of the set is worn.
	private static SE_Stats Partial(SE_Stats original, int pieces, int setSize)
	{
		// Strength is part of the key, so changing it builds fresh copies.
		string key = string.Format(CacheKeyFormat, original.name, pieces, Strength.Value);
		// Unity compares a destroyed object as null, so a destroyed copy is rebuilt.
		if (partials.TryGetValue(key, out SE_Stats cached) && cached != null) return cached;

		if (defaults == null)
		{
			defaults = ScriptableObject.CreateInstance<SE_Stats>();
			defaults.hideFlags = HideFlags.DontUnloadUnusedAsset;
		}

		SE_Stats partial = UnityEngine.Object.Instantiate(original);
		partial.name = original.name + PartialSuffix + pieces;
		partial.m_name = string.Format(PartialNameFormat, original.m_name, pieces, setSize);
		partial.hideFlags = HideFlags.DontUnloadUnusedAsset;
		nameHash?.SetValue(partial, NoHash); // Reset so the hash is rebuilt from the new name.
		// 2 of 4 at strength 1 gives 0.5, and at strength 0.5 gives 0.25.
		Scale(partial, original, (float)pieces / setSize * Strength.Value);

		partials[key] = partial;
		return partial;
	}

	private static void Scale(SE_Stats partial, SE_Stats original, float share)
	{
		foreach (FieldInfo field in scaledFields)
		{
			// A float moves from the default toward the set's value. With default 0, full 10 and
			// share 0.5 it becomes 5.
			if (field.FieldType == typeof(float)) field.SetValue(partial, Toward((float)field.GetValue(defaults), (float)field.GetValue(original), share));
			else if (field.FieldType == typeof(HitData.DamageTypes)) field.SetValue(partial, ScaleDamage((HitData.DamageTypes)field.GetValue(original), share));
			else if (field.FieldType == typeof(List<HitData.DamageModPair>) && field.GetValue(original) is List<HitData.DamageModPair> mods)
				field.SetValue(partial, mods.Select(Weaker).ToList());
		}
	}

	private static float Toward(float vanilla, float full, float share) => vanilla + (full - vanilla) * share;

	private static HitData.DamageTypes ScaleDamage(HitData.DamageTypes full, float share)
	{
		object scaled = full; // Box once, the value is a struct and boxing field by field copies wouldn't stick.
		foreach (FieldInfo field in damageFields) field.SetValue(scaled, (float)field.GetValue(scaled) * share);
		return (HitData.DamageTypes)scaled;
	}

	// Resistances and weaknesses are one step weaker until the set is complete.
	private static HitData.DamageModPair Weaker(HitData.DamageModPair pair)
	{
		// The pair is a copy, so the changed value must be returned.
		pair.m_modifier = OneStepWeaker(pair.m_modifier);
		return pair;
	}

	private static HitData.DamageModifier OneStepWeaker(HitData.DamageModifier modifier)
	{
		switch (modifier)
		{
		case HitData.DamageModifier.SlightlyResistant: return HitData.DamageModifier.Normal;
		case HitData.DamageModifier.Resistant: return HitData.DamageModifier.SlightlyResistant;
		case HitData.DamageModifier.VeryResistant: return HitData.DamageModifier.Resistant;
		case HitData.DamageModifier.Immune: return HitData.DamageModifier.VeryResistant;
		case HitData.DamageModifier.SlightlyWeak: return HitData.DamageModifier.Normal;
		case HitData.DamageModifier.Weak: return HitData.DamageModifier.SlightlyWeak;
		case HitData.DamageModifier.VeryWeak: return HitData.DamageModifier.Weak;
		// Normal and any other value stay as they are.
		default: return modifier;
		}
	}
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
internal static class PartialSetsPatch
{
	/// <summary>
	/// This runs for every humanoid, and Refresh keeps only the local player.
	/// </summary>
	private static void Postfix(Humanoid __instance) => PartialSets.Refresh(__instance);
}
