using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CoreOverhaul;

/// <summary>
/// Last priority lets other postfixes on Awake, possibly adding items, run first.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
[HarmonyPriority(Priority.Last)]
internal static class EarlyMagicAwakePatch
{
	private static void Postfix()
	{
		EarlyMagic.Apply();
	}
}

/// <summary>
/// Apply runs again after a copy, since that brings in a fresh item list.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
[HarmonyPriority(Priority.Last)]
internal static class EarlyMagicCopyPatch
{
	private static void Postfix()
	{
		EarlyMagic.Apply();
	}
}

/// <summary>
/// Haldor and Register need ZNetScene.instance, which may not exist yet when ObjectDB wakes.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
[HarmonyPriority(Priority.Last)]
internal static class EarlyMagicScenePatch
{
	private static void Postfix()
	{
		EarlyMagic.Apply();
	}
}

[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
internal static class EitrMeadPatch
{
	/// <summary>
	/// __2 binds by position to the third parameter, the eitr total, so a change in
	/// GetTotalFoodValue's parameter order would feed it a different value.
	/// </summary>
	private static void Postfix(Player __instance, ref float __2)
	{
		EarlyMagic.AddMeadEitr(__instance, ref __2);
	}
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStation))]
internal static class StaffUpgradeStationPatch
{
	/// <summary>
	/// __0 is the quality being asked about.
	/// </summary>
	private static void Postfix(Recipe __instance, int __0, ref CraftingStation __result)
	{
		__result = EarlyMagic.RequiredStation(__instance, __0, __result);
	}
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
internal static class StaffUpgradeStationLevelPatch
{
	private static void Postfix(Recipe __instance, int __0, ref int __result)
	{
		__result = EarlyMagic.RequiredStationLevel(__instance, __0, __result);
	}
}

[HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
internal static class StaffUpgradeOfferPatch
{
	private static void Postfix(Player __instance, ref List<Recipe> __0)
	{
		EarlyMagic.OfferUpgrades(__instance, __0);
	}
}

[HarmonyPatch]
internal static class StaffElriviaStationPatch
{
	private const string StationMethod = "Station";

	/// <summary>
	/// The patch is skipped entirely when ElriviaUI's tooltip type cannot be found.
	/// </summary>
	private static bool Prepare()
	{
		return EarlyMagic.ElriviaTooltip != null;
	}

	private static System.Reflection.MethodBase TargetMethod()
	{
		return AccessTools.Method(EarlyMagic.ElriviaTooltip, StationMethod);
	}

	/// <summary>
	/// __1 is passed by ref, so raising it makes Station look up the next level.
	/// </summary>
	private static void Prefix(ItemDrop.ItemData __0, ref int __1)
	{
		EarlyMagic.ShowNextUpgradeStation(__0, ref __1);
	}
}

[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
internal static class StaffUpgradeListPatch
{
	/// <summary>
	/// Returning false skips adding the recipe to the list. The parameter names must match
	/// AddRecipeToList's own.
	/// </summary>
	private static bool Prefix(Player player, Recipe recipe, ItemDrop.ItemData item)
	{
		return EarlyMagic.ShowRecipe(player, recipe, item);
	}
}

internal static class StaffShopCommand
{
	private const string Name = "coreoverhaul_resetstaffs";
	private const string DeadRaiserTarget = "deadraiser";
	private const string EmberStaffTarget = "embers";
	private const string AllTarget = "all";
	private const string Description = "coreoverhaul_resetstaffs [all | deadraiser | embers] - lets you buy the staffs from Haldor again";

	/// <summary>
	/// args[0] is the command name itself.
	/// </summary>
	private const int TargetArgument = 1;

	internal static void Register()
	{
		new Terminal.ConsoleCommand(
			Name,
			Description,
			Run,
			optionsFetcher: () => new List<string> { AllTarget, DeadRaiserTarget, EmberStaffTarget }
		);
	}

	private static void Run(Terminal.ConsoleEventArgs args)
	{
		Player player = Player.m_localPlayer;

		if (player == null)
		{
			args.Context.AddString("Join a world first.");

			return;
		}

		// With no argument both staffs are reset. The argument is lowercased so any casing
		// matches.
		string target = args.Length > TargetArgument ? args[TargetArgument].ToLowerInvariant() : AllTarget;

		switch (target)
		{
			case DeadRaiserTarget:
				Reset(args, player, "StaffSkeleton", "Dead Raiser");
				break;
			case EmberStaffTarget:
				Reset(args, player, "StaffFireball", "Staff of Embers");
				break;
			case AllTarget:
				Reset(args, player, "StaffSkeleton", "Dead Raiser");
				Reset(args, player, "StaffFireball", "Staff of Embers");
				break;
			default:
				args.Context.AddString(Description);
				break;
		}
	}

	private static void Reset(Terminal.ConsoleEventArgs args, Player player, string prefab, string name)
	{
		// The result tells whether the key was there, and with it whether the staff had been
		// bought.
		bool reset = player.RemoveUniqueKey(EarlyMagic.BoughtKey(prefab));

		args.Context.AddString(reset ? "Haldor sells you the " + name + " again." : "You haven't bought the " + name + " yet.");
	}
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class StaffShopCommandPatch
{
	private static void Postfix()
	{
		StaffShopCommand.Register();
	}
}
