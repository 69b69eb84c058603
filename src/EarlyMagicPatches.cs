/*
 * Clears the per-player bought keys that hide the two staffs in Haldor's shop, so he sells them
 * again. A Harmony postfix on Terminal.InitTerminal registers the console command when the
 * terminal sets up its commands. With no argument both staffs are reset, and an unknown argument
 * just prints the usage line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CoreOverhaul;

internal static class StaffShopCommand
{
	private const string Name = "coreoverhaul_resetstaffs";
	private const string DeadRaiserTarget = "deadraiser";
	private const string EmberStaffTarget = "embers";
	private const string AllTarget = "all";
	private const string Description = "coreoverhaul_resetstaffs [all | deadraiser | embers] - lets you buy the staffs from Haldor again";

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

		// Index 0 holds the command name, so the target is at index 1. Lowercasing lets "Embers"
		// match "embers".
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
		// The key is built by EarlyMagic.BoughtKey, the same one Sell sets as m_buyKey, for
		// example CoreOverhaul_Bought_StaffSkeleton. The returned bool picks which message is
		// shown.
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
