/*
 * Apply scans the object database for items that can block and records each one's first-seen
 * perfect block adrenaline. It averages the positive shield values, then writes that average into
 * blockers whose own value is zero when the config allows, restoring the others. For applies the
 * same rule at parry time. Apply does nothing while the database or its item list is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CoreOverhaul;
// Gives blockers without perfect block adrenaline the average of the shields'.
internal static class ParryAdrenaline
{
	private const float NoAdrenaline = 0f;
	private const float NoBlockPower = 0f;

	/// <summary>
	/// Keyed by shared data, with the first value kept, so later Apply calls never read back an
	/// average written earlier.
	/// </summary>
	private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> originals = new Dictionary<ItemDrop.ItemData.SharedData, float>();
	private static float shieldAverage = NoAdrenaline;

	// The adrenaline from a parry with this blocker, the average shield's where its own is zero.
	internal static float For(ItemDrop.ItemData blocker)
	{
		float adrenaline = blocker.m_shared.m_perfectBlockAdrenaline;
		// A blocker with no adrenaline gets the shield average only when the config allows;
		// otherwise it gets its own value, even zero.
		return adrenaline <= NoAdrenaline && ParryConfig.AdrenalineFromAnyParry.Value ? shieldAverage : adrenaline;
	}

	private static bool CanParry(ItemDrop.ItemData item) => Shields.IsShield(item) || item.IsWeapon() && item.m_shared.m_blockPower > NoBlockPower;

	// Every blocker gets the average shield adrenaline where it awards none, its own otherwise.
	internal static void Apply()
	{
		ObjectDB database = ObjectDB.instance;
		if (database == null || database.m_items == null) return;

		List<ItemDrop.ItemData.SharedData> blockers = new List<ItemDrop.ItemData.SharedData>();
		float total = NoAdrenaline;
		int found = 0;
		foreach (GameObject entry in database.m_items)
		{
			ItemDrop drop = entry != null ? entry.GetComponent<ItemDrop>() : null;
			if (drop == null || !CanParry(drop.m_itemData)) continue;

			ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
			if (!originals.ContainsKey(shared)) originals[shared] = shared.m_perfectBlockAdrenaline; // Vanilla adrenaline, kept to restore it.
			blockers.Add(shared);

			float original = originals[shared];
			if (!Shields.IsShield(drop.m_itemData) || original <= NoAdrenaline) continue;

			total += original;
			found += 1;
		}

		// Shields with 10, 20 and 0 average 15, because the zero is skipped. With no such shields
		// the average is 0.
		shieldAverage = found > 0 ? total / found : NoAdrenaline;
		foreach (ItemDrop.ItemData.SharedData shared in blockers)
		{
			float original = originals[shared];
			bool empty = ParryConfig.AdrenalineFromAnyParry.Value && original <= NoAdrenaline;
			shared.m_perfectBlockAdrenaline = empty ? shieldAverage : original;
		}
	}
}
