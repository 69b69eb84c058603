/*
 * Raises chosen tools' maximum quality and rewrites their recipes so each resource can cost a
 * different amount at each upgrade level. Register stores each tool and hooks its config entries
 * to Apply, which the ObjectDB patches also run. Apply restores the saved vanilla recipe and
 * quality, parses the cost string with ParseCosts, and fills the shared levelAmounts table with
 * cloned requirements. The GetAmount postfix then asks Amount for every level, so the table and
 * the recipe's resource array are always rebuilt together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Lets tools upgrade past their vanilla maximum quality, with what each further level costs read from a config string.
internal static class ToolUpgrades
{
	/// <summary>
	/// Per-tool state: the config entries, plus what the last rebuild saw and changed so that the
	/// next rebuild can undo it.
	/// </summary>
	private sealed class Tool
	{
		internal string Prefab = "";
		internal ConfigEntry<bool>? Enabled;
		internal ConfigEntry<string> Costs = null!;

		/// <summary>
		/// Recipe and Shared are compared by reference on each rebuild to tell when the game has
		/// handed out new objects whose vanilla values must be saved again.
		/// </summary>
		internal Recipe? Recipe;
		internal Piece.Requirement[] OriginalResources = [];
		internal ItemDrop.ItemData.SharedData? Shared;
		internal int OriginalMaxQuality;
		/// <summary>
		/// The clones now in the recipe and in levelAmounts; the next rebuild removes exactly
		/// these.
		/// </summary>
		internal List<Piece.Requirement> Requirements = [];
	}

	// One entry per upgradeable tool.
	private static readonly List<Tool> tools = [];

	// How much of each resource each level of an upgrade takes, read through the GetAmount patch.
	private static readonly Dictionary<Piece.Requirement, Dictionary<int, int>> levelAmounts = [];

	// Resource entries are copied for each upgraded tool through the protected MemberwiseClone.
	private static readonly MethodInfo memberwiseClone = AccessTools.Method(typeof(object), "MemberwiseClone");

	private const int FirstLevel = 1;
	private const char LevelSeparator = ';';
	private const char LevelMark = '=';
	private const char ItemSeparator = ',';
	private const char AmountMark = ':';
	private const int PairParts = 2;

	// What a resource takes at a level it has no entry for.
	private const int NoAmount = 0;

	// Registers one tool, its config entries and the rebuild that follows them.
	internal static void Register(string prefab, ConfigEntry<bool>? enabled, ConfigEntry<string> costs)
	{
		tools.Add(new Tool { Prefab = prefab, Enabled = enabled, Costs = costs });
		if (enabled != null) enabled.SettingChanged += delegate { Apply(); };
		costs.SettingChanged += delegate { Apply(); };
	}

	// Changes the tools' recipes in place.
	internal static void Apply()
	{
		ObjectDB db = ObjectDB.instance;
		// Before the item database exists there is nothing to change; the Awake postfix calls this
		// again once it does.
		if (db == null || db.m_items == null || db.m_recipes == null) return;

		foreach (Tool tool in tools) Apply(db, tool);
	}

	private static void Apply(ObjectDB db, Tool tool)
	{
		GameObject item = db.GetItemPrefab(tool.Prefab);
		ItemDrop? drop = item != null ? item.GetComponent<ItemDrop>() : null;
		// Only the first recipe that makes the item is changed; a tool with no item or recipe is
		// left alone.
		Recipe? recipe = drop != null ? db.m_recipes.FirstOrDefault(entry => entry != null && entry.m_item == drop) : null;
		if (recipe == null) return;

		// The vanilla values are saved the first time, and again when the tool has other item data or another recipe, so every rebuild starts from them.
		if (tool.Shared != drop.m_itemData.m_shared)
		{
			tool.Shared = drop.m_itemData.m_shared;
			tool.OriginalMaxQuality = tool.Shared.m_maxQuality;
		}
		if (tool.Recipe != recipe)
		{
			tool.Recipe = recipe;
			tool.OriginalResources = recipe.m_resources;
		}

		// Undoing the last rebuild first keeps stale clones out of the static table and makes
		// repeated calls give the same result; a disabled tool returns here with its vanilla
		// recipe and quality back, while a null Enabled entry counts as on.
		foreach (Piece.Requirement requirement in tool.Requirements) levelAmounts.Remove(requirement);
		tool.Requirements.Clear();
		tool.Shared.m_maxQuality = tool.OriginalMaxQuality;
		recipe.m_resources = tool.OriginalResources;
		if (tool.Enabled is { Value: false }) return;

		Dictionary<string, Dictionary<int, int>> extras = ParseCosts(tool.Costs.Value, out int levels);

		// Each resource the tool already costs keeps its amount at the first level and takes its configured amount above it.
		foreach (Piece.Requirement source in tool.OriginalResources.Where(entry => entry?.m_resItem != null))
		{
			// The clone is tracked instead of the vanilla requirement, so the saved
			// OriginalResources stay untouched and can be put back.
			Piece.Requirement cost = (Piece.Requirement)memberwiseClone.Invoke(source, null);
			extras.TryGetValue(source.m_resItem!.name, out Dictionary<int, int>? perLevel);
			// Removing the name leaves only items the tool did not already cost for the next loop;
			// names match without regard to case because ParseCosts builds its table that way.
			extras.Remove(source.m_resItem!.name);
			Add(tool, cost, perLevel ?? []);
		}

		// A resource the tool did not already cost, which takes nothing at the first level.
		foreach (KeyValuePair<string, Dictionary<int, int>> extra in extras)
		{
			GameObject itemPrefab = db.GetItemPrefab(extra.Key);
			ItemDrop? match = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
			if (match == null)
			{
				CoreOverhaulPlugin.Log.LogWarning($"{tool.Prefab} upgrade cost item {extra.Key} was not found.");
				continue;
			}

			// With m_amount at 0 and Amount's first-level rule, this resource costs nothing to
			// craft and only its configured amounts when upgrading.
			Add(tool, new Piece.Requirement { m_resItem = match, m_amount = 0, m_recover = true }, extra.Value);
		}

		recipe.m_resources = tool.Requirements.ToArray();

		// The maximum quality is raised to the highest configured level, never lowered.
		tool.Shared.m_maxQuality = Mathf.Max(tool.OriginalMaxQuality, levels);
	}

	private static void Add(Tool tool, Piece.Requirement requirement, Dictionary<int, int> perLevel)
	{
		levelAmounts[requirement] = perLevel;
		tool.Requirements.Add(requirement);
	}

	// Parses the cost config, "level=item:amount,item:amount;...", into how much of each item every level from two up takes. Malformed entries are skipped.
	internal static Dictionary<string, Dictionary<int, int>> ParseCosts(string text, out int highestLevel)
	{
		Dictionary<string, Dictionary<int, int>> result = new(StringComparer.OrdinalIgnoreCase);
		highestLevel = FirstLevel;

		foreach (string line in text.Split(new[] { LevelSeparator }, StringSplitOptions.RemoveEmptyEntries))
		{
			string[] parts = line.Split(LevelMark);
			// Example: "2=Wood:10,Stone:5;3=Wood:20" gives Wood {2:10, 3:20}, Stone {2:5} and a
			// highest level of 3; "1=Wood:4" or "x=Wood:4" is skipped, and empty text gives an
			// empty table and level 1.
			if (parts.Length != PairParts || !int.TryParse(parts[0].Trim(), out int level) || level <= FirstLevel) continue;
			highestLevel = Mathf.Max(highestLevel, level);

			foreach (string cost in parts[1].Split(new[] { ItemSeparator }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] pair = cost.Split(AmountMark);
				// A missing ':' or an amount of zero or below drops only that item; a level
				// repeated later overwrites the earlier amount for the same item.
				if (pair.Length != PairParts || !int.TryParse(pair[1].Trim(), out int amount) || amount <= 0) continue;

				string item = pair[0].Trim();
				if (!result.TryGetValue(item, out Dictionary<int, int>? perLevel)) result[item] = perLevel = [];
				perLevel[level] = amount;
			}
		}

		return result;
	}

	// Records what a resource takes at each level.
	internal static void TrackLevels(Piece.Requirement requirement, Dictionary<int, int> perLevel)
	{
		// Replaces any earlier table for the same requirement object; Amount then answers for it
		// as it does for a tool's own resources.
		levelAmounts[requirement] = perLevel;
	}

	/// <summary>
	/// After this, GetAmount gives the game's own amount for the requirement again.
	/// </summary>
	internal static void ForgetLevels(Piece.Requirement requirement)
	{
		levelAmounts.Remove(requirement);
	}

	// What a resource takes at a level. A resource not registered here gets the vanilla amount; a registered one keeps its own amount at the first level and takes nothing at a level it has no entry for.
	internal static int Amount(Piece.Requirement requirement, int level, int vanilla)
	{
		// Example, with Wood tracked as {2:10, 3:20} and a crafting amount of 5: level 1 gives 5,
		// level 3 gives 20 and level 4 gives 0.
		if (!levelAmounts.TryGetValue(requirement, out Dictionary<int, int>? perLevel)) return vanilla;
		if (level <= FirstLevel) return requirement.m_amount;
		return perLevel.TryGetValue(level, out int amount) ? amount : NoAmount;
	}
}

// Lets a resource be a different amount at each level of its upgrade, which the recipe's single amount per resource cannot do on its own.
[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
internal static class ToolUpgradeAmountPatch
{
	/// <summary>
	/// __0 is GetAmount's first argument, passed to Amount as the level; the game's result is kept
	/// for requirements the table does not know.
	/// </summary>
	private static void Postfix(Piece.Requirement __instance, int __0, ref int __result)
	{
		__result = ToolUpgrades.Amount(__instance, __0, __result);
	}
}

// Rebuilds the recipes after the ObjectDB is built and after another one is copied in.
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ToolUpgradeAwakePatch
{
	private static void Postfix()
	{
		ToolUpgrades.Apply();
	}
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ToolUpgradeCopyPatch
{
	private static void Postfix()
	{
		ToolUpgrades.Apply();
	}
}

// Refreshes the local player's known recipes once they spawn.
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class ToolRecipeDiscoveryPatch
{
	/// <summary>
	/// The method is private, so it is looked up by reflection; if the lookup finds nothing the
	/// field is null and the postfix does nothing.
	/// </summary>
	private static readonly MethodInfo updateKnownRecipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

	private static void Postfix(Player __instance)
	{
		if (__instance == Player.m_localPlayer) updateKnownRecipes?.Invoke(__instance, null);
	}
}
