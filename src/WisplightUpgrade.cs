using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // The levelled Wisplight: quality 1 is the plain item, every further quality one level.
    // The configured own-material cost is asked for each step, and each level widens the
    // light's radius.
    internal static class WisplightUpgrade
    {
        internal const string PrefabName = "Demister";
        private const string WorkbenchPrefab = "piece_workbench";
        private const string WorkbenchRecipeName = "Recipe_WisplightUpgrade";
        private const string LevelRecipeName = "Recipe_WisplightUpgrade_";
        private const string GemPrefix = "$jc_";
        private const string AdvancedGemPrefix = "$jc_adv_";
        private const string PerfectGemPrefix = "$jc_perfect_";
        private const string GemSuffix = "_socket";
        private const char CostSeparator = ',';
        private const char AmountMark = ':';
        private const int PairParts = 2;
        private const float Percent = 100f;
        private const int BaseQuality = 1;
        private const int FirstUpgradeQuality = 2;
        private const int BasicGemTier = 1;
        private const int AdvancedGemTier = 2;
        private const int NoLevel = 0;
        private const int SingleCraft = 1;
        private const float CertainChance = 1f;
        private const float NoRange = 0f;
        private const float FullRange = 1f;
        private static Recipe recipe;
        private static Recipe workbenchRecipe;
        private static readonly List<Recipe> levelRecipes = new List<Recipe>();
        private static readonly Dictionary<Recipe, int> recipeLevels = new Dictionary<Recipe, int>();
        private static ItemDrop demister;
        private static float defaultRange = NoRange;

        // The player's slot fields are not exposed any other way.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> utilitySlot =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> trinketSlot =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        // The current upgrade recipe.
        internal static Recipe Recipe
        {
            get { return recipe; }
        }

        // True for the upgrade recipe and every level recipe, so every consumer checks this
        // instead of comparing with recipe.
        internal static bool IsOwnRecipe(Recipe candidate)
        {
            // The workbench recipe is never in recipeLevels, so it is matched by reference.
            return candidate != null && (candidate == recipe || recipeLevels.ContainsKey(candidate));
        }

        // The level a recipe will produce, 0 when it is not one of ours.
        internal static int LevelOf(Recipe candidate)
        {
            int level;
            return candidate != null && recipeLevels.TryGetValue(candidate, out level)
                ? level
                : NoLevel;
        }

        internal static bool IsWisplight(ItemDrop.ItemData item)
        {
            // Items match by shared name. Before Apply has found the prefab, nothing counts as a
            // Wisplight.
            return item?.m_shared != null && demister != null
                && item.m_shared.m_name == demister.m_itemData.m_shared.m_name;
        }

        // A recipe that produces the Wisplight.
        internal static bool IsWisplightRecipe(Recipe candidate)
        {
            return candidate != null && candidate.m_item != null && demister != null
                && candidate.m_item.m_itemData.m_shared.m_name == demister.m_itemData.m_shared.m_name;
        }

        // The station the upgrade is made at - null when it cannot be found.
        private static CraftingStation UpgradeStation()
        {
            // In gem mode there is no workbench fallback. A missing Gemcutter's Table makes Apply
            // stop before any recipe changes.
            if (Wisplight.GemMode)
                return WisplightJewelcrafting.GemcuttersTable();
            if (ZNetScene.instance == null)
                return null;
            GameObject workbench = ZNetScene.instance.GetPrefab(WorkbenchPrefab);
            return workbench != null ? workbench.GetComponent<CraftingStation>() : null;
        }

        // Outside gem mode a single upgrade recipe at the workbench; in gem mode one recipe
        // per level at the Gemcutter's Table, surplus ones from a larger earlier setting removed.
        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;

            // Apply may run again when the gem setting changes. Every early return leaves the
            // existing recipes as they were.
            GameObject wisplightPrefab = db.GetItemPrefab(PrefabName);
            demister = wisplightPrefab != null ? wisplightPrefab.GetComponent<ItemDrop>() : null;
            if (demister == null)
                return;

            // One quality for the plain item plus one per level.
            demister.m_itemData.m_shared.m_maxQuality = BaseQuality + Wisplight.MaxLevel.Value;

            CraftingStation station = UpgradeStation();
            if (station == null)
                return;

            Piece.Requirement[] requirements = BuildRequirements(db);

            // Recipes of the other mode are removed.
            recipeLevels.Clear();
            if (!Wisplight.GemMode)
            {
                // Level recipes leave the database but stay in levelRecipes, so switching back to
                // gem mode reuses the same objects.
                foreach (Recipe old in levelRecipes)
                    if (old != null)
                        db.m_recipes.Remove(old);
                if (workbenchRecipe == null)
                    workbenchRecipe = CreateRecipe(WorkbenchRecipeName);
                Configure(workbenchRecipe, station, requirements, true);
                if (!db.m_recipes.Contains(workbenchRecipe))
                    db.m_recipes.Add(workbenchRecipe);
                recipe = workbenchRecipe;
                return;
            }
            if (workbenchRecipe != null)
                db.m_recipes.Remove(workbenchRecipe);

            int steps = Wisplight.MaxLevel.Value;
            // The loop covers the larger of the new and old counts. Example: MaxLevel drops from 5
            // to 3, so indices 3 and 4 are removed from the database but kept for reuse.
            for (int i = 0; i < Mathf.Max(steps, levelRecipes.Count); i++)
            {
                if (i >= levelRecipes.Count)
                    levelRecipes.Add(null);
                if (i >= steps)
                {
                    if (levelRecipes[i] != null)
                        db.m_recipes.Remove(levelRecipes[i]);
                    continue;
                }

                // Index 0 gets quality 1, and the recipe name carries the same number.
                int quality = i + SingleCraft;
                if (levelRecipes[i] == null)
                    levelRecipes[i] = CreateRecipe(LevelRecipeName + quality.ToString(CultureInfo.InvariantCulture));
                Recipe target = levelRecipes[i];
                Configure(target, station, requirements, false);
                recipeLevels[target] = quality;
                if (!db.m_recipes.Contains(target))
                    db.m_recipes.Add(target);
            }
            // Recipe then points at the first level recipe. Its costs are what RollRefund sums.
            recipe = levelRecipes.Count > NoLevel ? levelRecipes[NoLevel] : null;
        }

        private static Recipe CreateRecipe(string name)
        {
            Recipe created = ScriptableObject.CreateInstance<Recipe>();
            created.name = name;
            return created;
        }

        private static void Configure(Recipe target, CraftingStation station,
            Piece.Requirement[] requirements, bool upgradeTabOnly)
        {
            target.m_item = demister;
            target.m_amount = SingleCraft;
            target.m_enabled = true;
            // The workbench recipe is offered only as an upgrade. Level recipes are not restricted
            // this way.
            target.m_noCraftOnlyUpgrade = upgradeTabOnly;
            target.m_craftingStation = station;
            target.m_minStationLevel = Wisplight.RequiredTableLevel.Value;
            // Every recipe shares this one requirements array.
            target.m_resources = requirements;
        }

        // The configured own-material cost as requirements. Unknown item names are left out rather
        // than aborting the whole recipe.
        private static Piece.Requirement[] BuildRequirements(ObjectDB db)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            // Format is "Name:amount" pairs separated by commas, e.g. "Resin:5, Crystal:2". A null
            // setting becomes one empty entry, which is skipped.
            foreach (string entry in (Wisplight.UpgradeCost.Value ?? "")
                .Split(CostSeparator))
            {
                string[] parts = entry.Trim().Split(AmountMark);
                // Entries without exactly one colon, or with a non-numeric or non-positive amount,
                // are dropped.
                if (parts.Length != PairParts
                    || !int.TryParse(parts[1].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int amount) || amount <= NoRange)
                    continue;

                GameObject itemPrefab = db.GetItemPrefab(parts[0].Trim());
                ItemDrop resItem = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (resItem == null)
                    continue;

                requirements.Add(new Piece.Requirement
                {
                    m_resItem = resItem,
                    m_amount = amount,
                    m_amountPerLevel = amount,
                    m_recover = false
                });
            }
            return requirements.ToArray();
        }

        private static void AddInvested(Dictionary<string, int> invested, Piece.Requirement requirement, int amount)
        {
            if (requirement == null || requirement.m_resItem == null || amount <= NoRange)
                return;
            // Totals are keyed by prefab name, so the same material from the base recipe and the
            // upgrade steps adds up.
            string prefabName = requirement.m_resItem.gameObject.name;
            int before;
            invested.TryGetValue(prefabName, out before);
            invested[prefabName] = before + amount;
        }

        // What the player gets back after a failed upgrade: everything invested so far,
        // each share rolled between the configured minimum and maximum fraction.
        internal static Dictionary<string, int> RollRefund(int attemptedQuality)
        {
            Dictionary<string, int> invested = new Dictionary<string, int>();

            // The ordinary recipe's materials, never one of the upgrade recipes.
            ObjectDB db = ObjectDB.instance;
            if (db != null)
                foreach (Recipe candidate in db.m_recipes)
                {
                    // Only the first non-upgrade recipe producing the Wisplight counts.
                    if (IsOwnRecipe(candidate) || !IsWisplightRecipe(candidate) || candidate.m_resources == null)
                        continue;
                    foreach (Piece.Requirement requirement in candidate.m_resources)
                        AddInvested(invested, requirement, requirement?.m_amount ?? NoLevel);
                    break;
                }

            // The upgrade cost of every step up to the attempted one.
            if (recipe != null && recipe.m_resources != null)
                for (int quality = FirstUpgradeQuality; quality <= attemptedQuality; quality++)
                    foreach (Piece.Requirement requirement in recipe.m_resources)
                        AddInvested(invested, requirement, requirement?.GetAmount(quality) ?? NoLevel);

            // The minimum and maximum are taken in either order, as percentages. Example: 20 and
            // 50 over 10 invested give 2 to 5 back.
            float minimum = Mathf.Min(Wisplight.FailRefundMin.Value, Wisplight.FailRefundMax.Value) / Percent;
            float maximum = Mathf.Max(Wisplight.FailRefundMin.Value, Wisplight.FailRefundMax.Value) / Percent;
            Dictionary<string, int> refund = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> entry in invested)
            {
                // Each material is rolled on its own. Shares that round to 0 are left out.
                int share = Mathf.RoundToInt(entry.Value * UnityEngine.Random.Range(minimum, maximum));
                if (share > NoRange)
                    refund[entry.Key] = share;
            }
            return refund;
        }

        // The Jewelcrafting gem name whose cut chance stands for an upgrade step: the admin's
        // reference gem, plain for the first step, advanced for the second, perfect beyond.
        private static string ReferenceGemName(int upgrade)
        {
            // Example: "Red" gives $jc_red_socket for step 1, $jc_adv_red_socket for step 2, and
            // $jc_perfect_red_socket from step 3 on.
            string gem = (Wisplight.ReferenceGem.Value ?? "").Trim().ToLowerInvariant();
            if (upgrade <= BasicGemTier)
                return GemPrefix + gem + GemSuffix;
            if (upgrade == AdvancedGemTier)
                return AdvancedGemPrefix + gem + GemSuffix;
            return PerfectGemPrefix + gem + GemSuffix;
        }

        // Certain success outside gem mode; otherwise the reference gem's cut chance for
        // this step, clamped to 0..1.
        internal static float SuccessChance(Player player, int upgrade)
        {
            if (!Wisplight.GemMode)
                return CertainChance;
            // Skill and gematurgy bonuses can push the cut chance past 1, hence the clamp.
            return Mathf.Clamp01(WisplightJewelcrafting.CuttingChance(player, ReferenceGemName(upgrade)));
        }

        // The level the player currently carries - the highest of an equipped Wisplight, one in
        // Elrivia's extra slots, or one socketed into such a piece.
        internal static int EquippedLevel(Player player)
        {
            int level = NoLevel;
            // The level is quality minus one, so quality 4 means level 3. The slot reads need a
            // non-null player.
            foreach (ItemDrop.ItemData item in new ItemDrop.ItemData[]
            { utilitySlot(player), trinketSlot(player) })
                if (IsWisplight(item))
                    level = Mathf.Max(level, item.m_quality - BaseQuality);

            // Elrivia's extra slots sit outside Inventory.m_equipped (see WisplightElrivia).
            foreach (ItemDrop.ItemData worn in WisplightElrivia.Worn(player))
            {
                if (IsWisplight(worn))
                    level = Mathf.Max(level, worn.m_quality - BaseQuality);
                // Socketed levels count only in gem mode.
                if (Wisplight.GemMode)
                    level = Mathf.Max(level, WisplightSockets.HighestLevel(worn));
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Only items marked equipped are counted.
                if (!item.m_equipped)
                    continue;
                if (IsWisplight(item))
                    level = Mathf.Max(level, item.m_quality - BaseQuality);
                if (Wisplight.GemMode)
                    level = Mathf.Max(level, WisplightSockets.HighestLevel(item));
            }
            return level;
        }

        // The plain Wisplight's radius, read once from its orb's force field; 0 while unknown.
        internal static float DefaultRange()
        {
            // Only a positive radius is cached. Until one is read, each call looks again.
            if (defaultRange > NoRange)
                return defaultRange;

            SE_Demister statusEffect = demister != null
                ? demister.m_itemData.m_shared.m_equipStatusEffect as SE_Demister
                : null;
            GameObject orb = statusEffect != null ? statusEffect.m_ballPrefab : null;
            if (orb == null)
                return NoRange;

            Demister wisplight = orb.GetComponentInChildren<Demister>(true);
            ParticleSystemForceField field = wisplight != null
                ? wisplight.GetComponent<ParticleSystemForceField>()
                : null;
            // If the Demister component has no force field of its own, any force field under the
            // orb is used.
            if (field == null)
                field = orb.GetComponentInChildren<ParticleSystemForceField>(true);
            if (field != null)
                defaultRange = field.endRange;
            return defaultRange;
        }

        // Each level widens the radius by the configured percentage of the base radius.
        private static float LevelScale(int levels)
        {
            // Example: RangePerLevel 25 at 2 levels gives 1 + 0.25 × 2 = 1.5. Negative levels
            // count as 0.
            return FullRange + Wisplight.RangePerLevel.Value / Percent * Mathf.Max(NoLevel, levels);
        }

        // The radius a carried Wisplight shines at: the WispLight gem power when there is one,
        // else the given base radius - either way scaled by the player's level.
        internal static float RangeFor(Player player, float baseRange)
        {
            float range = baseRange;
            if (Wisplight.GemMode)
            {
                float power = WisplightJewelcrafting.WisplightPower(player);
                // A positive gem power replaces the base radius rather than adding to it.
                if (power > NoRange)
                    range = power;
            }
            return range * LevelScale(EquippedLevel(player));
        }

        // The radius a Wisplight of this quality shines at.
        internal static float RangeForQuality(int quality)
        {
            // Quality 1 gives the plain radius. The result is 0 while the default radius is
            // unknown.
            return DefaultRange() * LevelScale(quality - BaseQuality);
        }
    }

    // Builds the upgrades once the item database exists and again after another is copied in. By then
    // every plug-in is loaded, so ZenUI's patch is tried here too.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class WisplightAwakePatch
    {
        private static void Postfix()
        {
            WisplightZenUI.TryPatch();
            WisplightUpgrade.Apply();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class WisplightCopyPatch
    {
        private static void Postfix()
        {
            WisplightUpgrade.Apply();
        }
    }

    // The orb the game spawns from m_ballPrefab (kept in m_ballInstance) clears mist as far as its force
    // field's endRange, set here after each update to the radius of the level the player carries.
    [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
    internal static class WisplightRangePatch
    {
        private static void Postfix(SE_Demister __instance, GameObject ___m_ballInstance)
        {
            ParticleSystemForceField field = ___m_ballInstance != null
                ? ___m_ballInstance.GetComponentInChildren<ParticleSystemForceField>(true)
                : null;
            if (field != null && __instance.m_character is Player player)
                field.endRange = WisplightUpgrade.RangeFor(player, WisplightUpgrade.DefaultRange());
        }
    }

    // A Wisplight's tooltip names the radius of the quality it describes, once that radius is known.
    [HarmonyPatch]
    internal static class WisplightTooltipPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .First(method => method.Name == nameof(ItemDrop.ItemData.GetTooltip) && method.IsStatic);
        }

        // __0 and __1 are the item and the quality shown.
        private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
        {
            float range = WisplightUpgrade.IsWisplight(__0) ? WisplightUpgrade.RangeForQuality(__1) : 0f;
            if (range > 0f)
                __result += string.Format("\nMist radius: <color=orange>{0:0.#} m</color>", range);
        }
    }

    // In gem mode the selected upgrade shows its cutting chance: the step is the item's current quality.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class WisplightChancePatch
    {
        private static void Postfix(InventoryGui __instance, Player player, InventoryGui.RecipeDataPair ___m_selectedRecipe)
        {
            ItemDrop.ItemData item = ___m_selectedRecipe.ItemData;
            if (Wisplight.GemMode && item != null && WisplightUpgrade.IsOwnRecipe(___m_selectedRecipe.Recipe))
                WisplightJewelcrafting.ShowCuttingChance(__instance, WisplightUpgrade.SuccessChance(player, item.m_quality));
        }
    }

    // The game's DoCrafting takes the materials for the next quality and raises the item to it. In gem
    // mode every upgrade of ours is a cut that raises the Jewelcrafting skill; a failed one takes the
    // materials and the Wisplight, and gives back the rolled refund instead.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class WisplightCraftPatch
    {
        private static bool Prefix(Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            if (!Wisplight.GemMode || ___m_craftUpgradeItem == null || !WisplightUpgrade.IsOwnRecipe(___m_craftRecipe))
                return true;
            int quality = ___m_craftUpgradeItem.m_quality + 1;
            WisplightJewelcrafting.RaiseSkill(player);
            if (UnityEngine.Random.value < WisplightUpgrade.SuccessChance(player, quality - 1))
                return true;
            player.ConsumeResources(___m_craftRecipe.m_resources, quality);
            player.UnequipItem(___m_craftUpgradeItem);
            player.GetInventory().RemoveItem(___m_craftUpgradeItem);
            foreach (KeyValuePair<string, int> refund in WisplightUpgrade.RollRefund(quality))
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(refund.Key), refund.Value);
            return false;
        }
    }
}
