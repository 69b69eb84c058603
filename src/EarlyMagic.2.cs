using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Dead Raiser and Staff of Embers
//
// Haldor sells the two staffs once The Elder is defeated.
//   - Each staff is sold once per player; buying it sets a per-player
//     key that takes it off the list.
//   - Carrying a staff teaches its recipe, so it can be upgraded at the
//     stations.
// Upgrade levels 2, 3 and 4 cost materials.
//   - DeadRaiserUpgradeCosts and StaffOfEmbersUpgradeCosts:
//     what levels 2, 3 and 4 ask for, as level=Item:amount pairs
//     with levels separated by semicolons. Level 2 is made at the forge.
//
// Meads
//   - Lesser eitr mead is sold by Haldor once The Elder is defeated,
//     medium eitr mead once Moder is defeated. They are copies of
//     vanilla's eitr meads with their own name, price and the max eitr
//     they add while they last.
// Shared (configuration sync)
//   - DeadRaiserPrice, StaffOfEmbersPrice: the Haldor prices.
//   - EitrMeadPrice, MediumEitrMeadPrice: the Haldor prices.
//   - EitrMeadEitr, MediumEitrMeadEitr: the max eitr each mead adds.
//   - EitrMeadDuration: how long both meads last.

internal static class EarlyMagic
{
	/// <summary>
	/// Fixed text and prefab names for one mead, plus its two settings. Item and Effect stay null
	/// until CreateMead succeeds, and every later Apply reuses them.
	/// </summary>
	private sealed class EitrMead
	{
		internal readonly string LookPrefab;
		internal readonly string Prefab;
		internal readonly string EffectName;
		internal readonly string Name;
		internal readonly string Description;
		internal readonly string SoldAfter;
		internal ConfigEntry<int> Price;
		internal ConfigEntry<float> Eitr;
		internal GameObject Item;
		internal SE_Stats Effect;

		internal EitrMead(string lookPrefab, string prefab, string effectName, string name, string description, string soldAfter)
		{
			LookPrefab = lookPrefab;
			Prefab = prefab;
			EffectName = effectName;
			Name = name;
			Description = description;
			SoldAfter = soldAfter;
		}
	}

	internal const string Section = "08 - Early Magic";

	private const string ContainerName = "CoreOverhaul_MagicPrefabs";
	private const string ElderKey = "defeated_gdking";
	private const string ModerKey = "defeated_dragon";
	private const string HaldorPrefab = "Haldor";
	private const string ForgePrefab = "forge";
	private const string ElriviaAssembly = "ElriviaUI";
	private const string ElriviaTooltipType = "Elrivia.UI.ItemTip";
	private const string BoughtKeyPrefix = "CoreOverhaul_Bought_";
	private const string NoBuyLimit = "";
	private const string MeadSourcePrefab = "MeadEitrMinor";
	private const string MeadPrefab = "CoreOverhaul_MeadEitr";
	private const string MeadEffectName = "CoreOverhaul_EitrMead";
	private const string MeadCategory = "CoreOverhaul_EitrMead";
	private const string MeadName = "Lesser eitr mead";
	private const string MeadDescription = "A thin mead brewed with a trace of eitr. While it lasts, even those who have never eaten a mage's meal can draw on a small pool of eitr, which refills on its own.";
	private const string MediumMeadLookPrefab = "MeadEitrLingering";
	private const string MediumMeadPrefab = "CoreOverhaul_MeadEitrMedium";
	private const string MediumMeadEffectName = "CoreOverhaul_EitrMeadMedium";
	private const string MediumMeadName = "Medium eitr mead";
	private const string MediumMeadDescription = "A stronger mead brewed with eitr. While it lasts, even those who have never eaten a mage's meal can draw on a pool of eitr, which refills on its own.";
	private const string MeadTooltipFormat = "Max eitr: <color=orange>+{0}</color>";

	private const string DefaultUpgradeCosts = "2=DragonTear:1,Silver:10; 3=Eitr:10,YggdrasilWood:10; 4=Eitr:20,BlackCore:1";
	private const string UpgradeCostsDescription = "What each upgrade costs, as level=Item:amount pairs, with levels separated by semicolons. Level 2 is made at the forge, and every level after that at the galdr table like vanilla.";
	private const int FirstLevel = 1;
	private const int ForgeLevel = 2;
	private const int FirstStationLevel = 1;
	private const int SingleItem = 1;

	private const int DefaultStaffPrice = 1500;
	private const int DefaultMeadPrice = 60;
	private const int DefaultMediumMeadPrice = 80;
	private const int MinPrice = 1;
	private const int MaxPrice = 10000;

	private const float DefaultMeadEitr = 20f;
	/// <summary>
	/// 20 * 2, so the medium mead defaults to 40 max eitr.
	/// </summary>
	private const float DefaultMediumMeadEitr = DefaultMeadEitr * 2f;
	private const float MinMeadEitr = 1f;
	private const float MaxMeadEitr = 200f;
	private const float DefaultMeadDuration = 600f;
	private const float MinMeadDuration = 30f;
	private const float MaxMeadDuration = 3600f;

	private const float NoEitr = 0f;
	/// <summary>
	/// Added on top of the configured amount, so the default 20 raises max eitr by 20.5.
	/// </summary>
	private const float CastingMargin = 0.5f;

	private const float FullProgress = 1f;

	internal static ConfigEntry<int> DeadRaiserPrice;
	internal static ConfigEntry<int> EmberStaffPrice;
	internal static ConfigEntry<float> MeadDuration;
	internal static ConfigEntry<string> DeadRaiserUpgradeCosts;
	internal static ConfigEntry<string> EmberStaffUpgradeCosts;

	/// <summary>
	/// These three lookups are null if the member is not found, and each use goes through ?. so it
	/// is skipped rather than thrown.
	/// </summary>
	private static readonly MethodInfo addKnownRecipe =
		AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) });

	private static readonly MethodInfo updateRegisters =
		AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

	private static readonly FieldInfo namedPrefabs =
		AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

	private static readonly string[] staffPrefabs =
	{
		"StaffSkeleton",
		"StaffFireball"
	};

	/// <summary>
	/// Rebuilt on every Apply. While it is empty, the station, offer and list hooks all fall back
	/// to vanilla.
	/// </summary>
	private static readonly HashSet<Recipe> staffRecipes = new HashSet<Recipe>();

	private static GameObject container;

	private static readonly EitrMead lesserMead = new EitrMead(
		MeadSourcePrefab,
		MeadPrefab,
		MeadEffectName,
		MeadName,
		MeadDescription,
		ElderKey
	);

	private static readonly EitrMead mediumMead = new EitrMead(
		MediumMeadLookPrefab,
		MediumMeadPrefab,
		MediumMeadEffectName,
		MediumMeadName,
		MediumMeadDescription,
		ModerKey
	);

	/// <summary>
	/// AddMeadEitr stops at the first active mead in this order, so at most one mead's eitr is ever
	/// added.
	/// </summary>
	private static readonly EitrMead[] meads = { lesserMead, mediumMead };

	internal static void Bind(CoreOverhaulPlugin plugin)
	{
		// The key comes from the field name, so renaming the field renames the config key and
		// leaves saved values behind.
		DeadRaiserPrice = plugin.BindShared(Section, nameof(DeadRaiserPrice), DefaultStaffPrice,
			new ConfigDescription("What Haldor charges for the Dead Raiser once The Elder is defeated. He only sells each player one.",
				new AcceptableValueRange<int>(MinPrice, MaxPrice))
		);

		// A literal key, so it stays StaffOfEmbersPrice whatever the field is called.
		EmberStaffPrice = plugin.BindShared(Section, "StaffOfEmbersPrice", DefaultStaffPrice,
			new ConfigDescription("What Haldor charges for the Staff of Embers once The Elder is defeated. He only sells each player one.",
				new AcceptableValueRange<int>(MinPrice, MaxPrice))
		);

		lesserMead.Price = plugin.BindShared(Section, "EitrMeadPrice", DefaultMeadPrice,
			new ConfigDescription("What Haldor charges for a lesser eitr mead once The Elder is defeated.",
				new AcceptableValueRange<int>(MinPrice, MaxPrice))
		);

		lesserMead.Eitr = plugin.BindShared(Section, "EitrMeadEitr", DefaultMeadEitr,
			new ConfigDescription("Max eitr the lesser eitr mead gives while it lasts. It refills on its own like eitr from food.",
				new AcceptableValueRange<float>(MinMeadEitr, MaxMeadEitr))
		);

		mediumMead.Price = plugin.BindShared(Section, "MediumEitrMeadPrice", DefaultMediumMeadPrice,
			new ConfigDescription("What Haldor charges for a medium eitr mead once Moder is defeated.",
				new AcceptableValueRange<int>(MinPrice, MaxPrice))
		);

		mediumMead.Eitr = plugin.BindShared(Section, "MediumEitrMeadEitr", DefaultMediumMeadEitr,
			new ConfigDescription("Max eitr the medium eitr mead gives while it lasts. It refills on its own like eitr from food.",
				new AcceptableValueRange<float>(MinMeadEitr, MaxMeadEitr))
		);

		MeadDuration = plugin.BindShared(Section, "EitrMeadDuration", DefaultMeadDuration,
			new ConfigDescription("How many seconds the lesser and medium eitr meads last. Only one of them can be active at a time.",
				new AcceptableValueRange<float>(MinMeadDuration, MaxMeadDuration))
		);

		DeadRaiserUpgradeCosts = plugin.BindShared(Section, nameof(DeadRaiserUpgradeCosts), DefaultUpgradeCosts, UpgradeCostsDescription);
		EmberStaffUpgradeCosts = plugin.BindShared(Section, "StaffOfEmbersUpgradeCosts", DefaultUpgradeCosts, UpgradeCostsDescription);
		ToolUpgrades.Register("StaffSkeleton", null, DeadRaiserUpgradeCosts);
		ToolUpgrades.Register("StaffFireball", null, EmberStaffUpgradeCosts);

		// Every synced change reruns Apply, which rewrites Haldor's prices and the meads' duration
		// and tooltip in place.
		DeadRaiserPrice.SettingChanged += (sender, args) => Apply();
		EmberStaffPrice.SettingChanged += (sender, args) => Apply();

		foreach (EitrMead mead in meads)
		{
			mead.Price.SettingChanged += (sender, args) => Apply();
			mead.Eitr.SettingChanged += (sender, args) => Apply();
		}

		MeadDuration.SettingChanged += (sender, args) => Apply();
	}

	// Called from the ObjectDB and ZNetScene patches and whenever a
	// setting changes, so the meads, staffs and shop follow the
	// current settings.
	internal static void Apply()
	{
		ObjectDB db = ObjectDB.instance;

		// ObjectDB can wake before its items are filled. Apply does nothing then and runs again
		// from the CopyOtherDB and ZNetScene hooks.
		if (db == null || db.m_items == null || db.m_items.Count == 0)
		{
			return;
		}

		// The meads must exist before ApplyHaldor, since Sell skips a null prefab.
		foreach (EitrMead mead in meads)
		{
			ApplyMead(db, mead);
		}

		FindStaffRecipes(db);
		DeadRaiser.Apply(db);
		EmberStaff.Apply(db);

		ApplyHaldor(db);
	}

	internal static GameObject Container()
	{
		if (container != null)
		{
			return container;
		}

		container = new GameObject(ContainerName);
		// Clones parented here are inactive in the hierarchy, so templates made at runtime never
		// come alive in the world. They also survive scene loads.
		container.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(container);

		return container;
	}

	// Adds a prefab made at runtime to the running ZNetScene, so it
	// can be found by name and spawned.
	internal static void Register(GameObject prefab)
	{
		ZNetScene scene = ZNetScene.instance;

		if (scene == null || prefab == null)
		{
			return;
		}

		if (!scene.m_prefabs.Contains(prefab))
		{
			scene.m_prefabs.Add(prefab);
		}

		// Name lookups go through this map, keyed by the name's stable hash. Adding to m_prefabs
		// alone does not make a prefab findable.
		if (namedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> registry)
		{
			registry[prefab.name.GetStableHashCode()] = prefab;
		}
	}

	internal static ItemDrop.ItemData.SharedData SharedOf(ObjectDB db, string prefab)
	{
		GameObject item = db.GetItemPrefab(prefab);
		ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;

		return drop != null ? drop.m_itemData.m_shared : null;
	}

	// Spreads the tiers from level 1 to the highest one, so a
	// staff with fewer tiers than the cap still ends up maxed.
	internal static float LevelProgress(int level, int highestLevel)
	{
		// For example, level 3 of 4 gives (3-1)/(4-1) ≈ 0.67 and level 1 gives 0. A staff with a
		// single level counts as full.
		return highestLevel > FirstLevel
			? Mathf.Clamp01((float)(level - FirstLevel) / (highestLevel - FirstLevel))
			: FullProgress;
	}

	private static CraftingStation Station(string prefab)
	{
		ZNetScene scene = ZNetScene.instance;
		GameObject item = scene != null ? scene.GetPrefab(prefab) : null;

		return item != null ? item.GetComponent<CraftingStation>() : null;
	}

	private static void ApplyMead(ObjectDB db, EitrMead mead)
	{
		// A mead is created once. If the source mead is missing it stays null and is neither
		// registered nor sold.
		if (mead.Item == null && !CreateMead(db, mead))
		{
			return;
		}

		// Rounded for display only, so 20.4 shows as +20 while 20.4 is still added.
		mead.Effect.m_ttl = MeadDuration.Value;
		mead.Effect.m_tooltip = string.Format(MeadTooltipFormat, Mathf.RoundToInt(mead.Eitr.Value));

		// Checked on every Apply so the same mead is added only once, after which lookups are
		// rebuilt so GetItemPrefab finds it.
		if (!db.m_items.Contains(mead.Item))
		{
			db.m_items.Add(mead.Item);
			updateRegisters?.Invoke(db, null);
		}

		if (!db.m_StatusEffects.Contains(mead.Effect))
		{
			db.m_StatusEffects.Add(mead.Effect);
		}

		Register(mead.Item);
	}

	private static bool CreateMead(ObjectDB db, EitrMead mead)
	{
		// Both meads copy their effect from the lesser vanilla mead. LookPrefab only supplies the
		// appearance, and falls back to the source when missing.
		GameObject sourceItem = db.GetItemPrefab(MeadSourcePrefab);
		ItemDrop source = sourceItem != null ? sourceItem.GetComponent<ItemDrop>() : null;

		if (source == null)
		{
			return false;
		}

		GameObject lookItem = db.GetItemPrefab(mead.LookPrefab);

		if (lookItem == null || lookItem.GetComponent<ItemDrop>() == null)
		{
			lookItem = sourceItem;
		}

		SE_Stats sourceEffect = source.m_itemData.m_shared.m_consumeStatusEffect as SE_Stats;

		// A copy, so the vanilla mead's own effect is left untouched.
		mead.Effect = sourceEffect != null
			? UnityEngine.Object.Instantiate(sourceEffect)
			: ScriptableObject.CreateInstance<SE_Stats>();

		// AddMeadEitr finds the active mead by this name's hash, so each mead needs its own
		// EffectName.
		mead.Effect.name = mead.EffectName;
		mead.Effect.m_name = mead.Name;
		mead.Effect.m_category = MeadCategory;

		// The mead's eitr comes from the max eitr added in
		// AddMeadEitr, not from the copied effect's own eitr.
		mead.Effect.m_eitrUpFront = NoEitr;
		mead.Effect.m_eitrOverTime = NoEitr;

		mead.Item = UnityEngine.Object.Instantiate(lookItem, Container().transform);
		// Renamed so the clone carries the prefab name, not Unity's "(Clone)" suffix, since
		// Register keys it by name.
		mead.Item.name = mead.Prefab;

		ItemDrop drop = mead.Item.GetComponent<ItemDrop>();

		// Points drops back at the new prefab instead of the look item.
		drop.m_itemData.m_dropPrefab = mead.Item;
		drop.m_itemData.m_shared.m_name = mead.Name;
		drop.m_itemData.m_shared.m_description = mead.Description;
		drop.m_itemData.m_shared.m_consumeStatusEffect = mead.Effect;

		return true;
	}

	// Adds the active mead's eitr to the max eitr that food gives.
	internal static void AddMeadEitr(Player player, ref float eitr)
	{
		if (player == null || player.GetSEMan() == null)
		{
			return;
		}

		foreach (EitrMead mead in meads)
		{
			// Found by name hash on the player's status effects. The first match wins.
			if (mead.Effect != null && player.GetSEMan().HaveStatusEffect(mead.Effect.NameHash()))
			{
				eitr += mead.Eitr.Value + CastingMargin;
				break;
			}
		}
	}

	// Finds the recipes that make the two staffs.
	private static void FindStaffRecipes(ObjectDB db)
	{
		// Cleared so recipes from an earlier ObjectDB do not linger.
		staffRecipes.Clear();

		foreach (string prefab in staffPrefabs)
		{
			GameObject item = db.GetItemPrefab(prefab);
			ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;

			Recipe recipe = drop != null
				? db.m_recipes.FirstOrDefault(entry => entry != null && entry.m_item == drop)
				: null;

			if (recipe != null)
			{
				staffRecipes.Add(recipe);
			}
		}
	}

	// Level 2 is made at the forge rather than at what the recipe
	// names on its own.
	internal static CraftingStation RequiredStation(Recipe recipe, int quality, CraftingStation vanilla)
	{
		// Only level 2 moves, and only if the forge prefab can be found. Otherwise the recipe's
		// own station stands.
		if (quality == ForgeLevel && recipe != null && staffRecipes.Contains(recipe))
		{
			CraftingStation forge = Station(ForgePrefab);

			if (forge != null)
			{
				return forge;
			}
		}

		return vanilla;
	}

	// The level 2 upgrade stops asking for the workbench once
	// the forge is being used for it.
	internal static int RequiredStationLevel(Recipe recipe, int quality, int vanilla)
	{
		return quality == ForgeLevel && recipe != null && staffRecipes.Contains(recipe)
			? FirstStationLevel
			: vanilla;
	}

	// Teaches the recipe of any staff the player carries but does
	// not know yet.
	private static void LearnOwnedStaffs(Player player)
	{
		foreach (Recipe recipe in staffRecipes)
		{
			ItemDrop.ItemData.SharedData shared = recipe.m_item != null
				? recipe.m_item.m_itemData.m_shared
				: null;

			if (shared == null || player.IsRecipeKnown(shared.m_name))
			{
				continue;
			}

			if (player.GetInventory().GetAllItems().Any(item => item.m_shared.m_name == shared.m_name))
			{
				// Skipped without error if AddKnownRecipe could not be found.
				addKnownRecipe?.Invoke(player, new object[] { recipe });
			}
		}
	}

	internal static void OfferUpgrades(Player player, List<Recipe> available)
	{
		if (player != null)
		{
			LearnOwnedStaffs(player);
		}

		// Recipes are learned even away from a station, but only offered at one.
		CraftingStation current = player != null ? player.GetCurrentCraftingStation() : null;

		if (current == null || available == null)
		{
			return;
		}

		foreach (Recipe recipe in staffRecipes)
		{
			if (!available.Contains(recipe) && CanUpgradeHere(player, recipe, current))
			{
				available.Add(recipe);
			}
		}
	}

	private static bool CanUpgradeHere(Player player, Recipe recipe, CraftingStation current)
	{
		ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;

		foreach (ItemDrop.ItemData owned in player.GetInventory().GetAllItems())
		{
			// Stations are compared by m_name because the player stands at a placed instance while
			// GetRequiredStation returns the prefab's component.
			if (owned.m_shared.m_name == shared.m_name && owned.m_quality < shared.m_maxQuality)
			{
				CraftingStation required = recipe.GetRequiredStation(owned.m_quality + 1);

				if (required != null && required.m_name == current.m_name)
				{
					return true;
				}
			}
		}

		return false;
	}

	// Looked up on each use rather than once at load.
	internal static Type ElriviaTooltip => ModTypes.Find(ElriviaAssembly, ElriviaTooltipType);

	// Makes ElriviaUI's tooltip show the station the next upgrade of
	// a staff needs.
	internal static void ShowNextUpgradeStation(ItemDrop.ItemData item, ref int quality)
	{
		// Acts only when asked about the item's own level below its max. A level 2 staff of max 4
		// then shows the station for level 3.
		if (item?.m_shared == null || quality != item.m_quality || quality >= item.m_shared.m_maxQuality)
		{
			return;
		}

		bool upgradable = staffRecipes.Any(recipe =>
			recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

		if (upgradable)
		{
			quality += 1;
		}
	}

	// A staff recipe is only listed at the station its next level
	// needs.
	internal static bool ShowRecipe(Player player, Recipe recipe, ItemDrop.ItemData item)
	{
		if (recipe == null || player == null || !staffRecipes.Contains(recipe))
		{
			return true;
		}

		CraftingStation current = player.GetCurrentCraftingStation();

		if (current == null)
		{
			return true;
		}

		// With no item in hand this is a fresh craft at level 1. Otherwise it is the item's next
		// level.
		int quality = item != null ? item.m_quality + 1 : FirstLevel;
		CraftingStation required = recipe.GetRequiredStation(quality);

		return required == null || required.m_name == current.m_name;
	}

	// Adds the staffs and the meads to Haldor's trades. Each staff
	// can be bought once per player; the meads have no limit.
	private static void ApplyHaldor(ObjectDB db)
	{
		ZNetScene scene = ZNetScene.instance;
		GameObject haldorPrefab = scene != null ? scene.GetPrefab(HaldorPrefab) : null;
		Trader haldor = haldorPrefab != null ? haldorPrefab.GetComponent<Trader>() : null;

		if (haldor == null || haldor.m_items == null)
		{
			return;
		}

		// These prefab names must match staffPrefabs and the ones StaffShopCommand resets.
		Sell(haldor, db.GetItemPrefab("StaffSkeleton"), DeadRaiserPrice.Value, ElderKey, BoughtKey("StaffSkeleton"));
		Sell(haldor, db.GetItemPrefab("StaffFireball"), EmberStaffPrice.Value, ElderKey, BoughtKey("StaffFireball"));

		foreach (EitrMead mead in meads)
		{
			Sell(haldor, mead.Item, mead.Price.Value, mead.SoldAfter, NoBuyLimit);
		}
	}

	internal static string BoughtKey(string prefab)
	{
		// For example StaffSkeleton gives CoreOverhaul_Bought_StaffSkeleton. StaffShopCommand
		// removes the same key.
		return BoughtKeyPrefix + prefab;
	}

	private static void Sell(Trader trader, GameObject prefab, int price, string requiredKey, string boughtKey)
	{
		ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

		if (item == null)
		{
			return;
		}

		// An existing entry is reused so repeated Apply calls never list an item twice. Price and
		// keys are overwritten each time.
		Trader.TradeItem entry = trader.m_items.FirstOrDefault(
			tradeItem => tradeItem != null && tradeItem.m_prefab == item
		);

		if (entry == null)
		{
			entry = new Trader.TradeItem
			{
				m_prefab = item,
				m_stack = SingleItem,
				m_buyPlayerEffects = new EffectList(),
				m_name = "",
				m_tooltip = ""
			};

			trader.m_items.Add(entry);
		}

		entry.m_price = price;
		entry.m_requiredGlobalKey = requiredKey;
		entry.m_buyKey = boughtKey;
	}
}
