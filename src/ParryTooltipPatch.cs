/*
 * Removes the parry bonus line from item tooltips when every blocker parries, or when the item is
 * a shield and shield bonus removal is on.
 */
using System.Text.RegularExpressions;
using HarmonyLib;

namespace CoreOverhaul;
// Strips the parry bonus line where parry always negates.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ParryTooltipPatch
{
	/// <summary>
	/// The pattern matches from the newline before the $item_parrybonus token to the end of that
	/// line, so exactly that line is removed.
	/// </summary>
	private static readonly Regex ParryLine = new Regex(@"\n\$item_parrybonus:[^\n]*");

	private static void Postfix(ItemDrop.ItemData item, ref string __result)
	{
		if (item == null || string.IsNullOrEmpty(__result)) return;

		// Every blocker parries here. The parry bonus is gone.
		bool everyParries = ParryConfig.ParryNegatesDamage.Value && ParryConfig.AnyBlockerCanParry.Value;
		// Shields lose their parry bonus line when configured.
		bool noShieldBonus = Shields.IsShield(item) && ParryConfig.RemoveShieldParryBonus.Value;

		if (everyParries || noShieldBonus) __result = ParryLine.Replace(__result, "");
	}
}
