/*
 * Adds configured upgrade levels to tool recipes and prices each level separately. Register keeps
 * each tool and reapplies on any change of its settings; Apply, also run after ObjectDB wakes or
 * copies another database, resets each recipe and maximum quality to captured originals and
 * rebuilds them from the parsed costs. The rebuilt requirements are clones entered in
 * levelAmounts, and the GetAmount postfix answers from that table, so tracked requirements cost
 * their per-level amounts while others keep the game's amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Gives a tool's recipe extra upgrade levels with configured costs per level. The recipe and the
    // item's maximum quality are restored to what they were and rebuilt from the current
    // configuration each time.
    internal static class ToolUpgrades
    {
        private const int FirstLevel = 1;
        private const char LevelSeparator = ';';
        private const char LevelMark = '=';
        private const char ItemSeparator = ',';
        private const char AmountMark = ':';
        private const int PairParts = 2;
        private const int NoAmount = 0;

        private static readonly List<Tool> tools = new List<Tool>();
        // Level amounts keyed by the requirement object, so every code path reading an upgrade
        // recipe's amounts sees them
        private static readonly Dictionary<Piece.Requirement, Dictionary<int, int>> levelAmounts = new Dictionary<Piece.Requirement, Dictionary<int, int>>();
        // The recipe's own requirements are copied, so the original ones stay untouched
        private static readonly MethodInfo memberwiseClone = AccessTools.Method(typeof(object), "MemberwiseClone");

        internal static void Register(string prefab, ConfigEntry<bool> enabled, ConfigEntry<string> costs)
        {
            tools.Add(new Tool { Prefab = prefab, Enabled = enabled, Costs = costs });

            // A null switch means the tool is always upgraded, since Apply stops only on a switch
            // that is present and off.
            if (enabled != null)
            {
                enabled.SettingChanged += (object sender, System.EventArgs args) => Apply();
            }

            costs.SettingChanged += (object sender, System.EventArgs args) => Apply();
        }

        internal static void Apply()
        {
            ObjectDB database = ObjectDB.instance;
            // Without the item database there is nothing to change; the ObjectDB patches call
            // Apply again later.
            if (database == null || database.m_items == null || database.m_recipes == null)
            {
                return;
            }

            foreach (Tool entry in tools)
            {
                Apply(database, entry);
            }
        }

        private static void Apply(ObjectDB db, Tool tool)
        {
            GameObject prefab = db.GetItemPrefab(tool.Prefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // The recipe is the first whose crafted item is this very ItemDrop; without one the
            // tool is left alone.
            Recipe recipe = drop != null ? db.m_recipes.FirstOrDefault(entry => entry != null && entry.m_item == drop) : null;
            if (recipe == null)
            {
                return;
            }

            // Reapply from what the tool had before this mod touched it, so turning upgrades off
            // restores it rather than leaving the last applied values behind.
            if (!ReferenceEquals(tool.Shared, drop.m_itemData.m_shared))
            {
                // A shared data object not seen before has its current maximum quality taken as
                // the value to restore to.
                tool.Shared = drop.m_itemData.m_shared;
                tool.OriginalMaxQuality = tool.Shared.m_maxQuality;
            }

            if (!ReferenceEquals(tool.Recipe, recipe))
            {
                tool.Recipe = recipe;
                tool.OriginalResources = recipe.m_resources;
            }

            foreach (Piece.Requirement requirement in tool.Requirements)
            {
                // Last run's clones leave the table before the reset, so their level amounts don't
                // outlive them.
                levelAmounts.Remove(requirement);
            }

            tool.Requirements.Clear();
            tool.Shared.m_maxQuality = tool.OriginalMaxQuality;
            recipe.m_resources = tool.OriginalResources;

            if (tool.Enabled != null && !tool.Enabled.Value)
            {
                return;
            }

            int highest;
            Dictionary<string, Dictionary<int, int>> added = ParseCosts(tool.Costs.Value, out highest);
            // Each existing requirement is copied and takes its item's per-level amounts out of
            // the parsed costs, so what stays in added are items the recipe doesn't list yet. Name
            // lookups ignore case, as ParseCosts builds the dictionary that way.
            foreach (Piece.Requirement original in tool.OriginalResources.Where(entry => entry != null && entry.m_resItem))
            {
                Piece.Requirement cost = (Piece.Requirement)memberwiseClone.Invoke(original, null);
                Dictionary<int, int> perLevel;
                added.TryGetValue(original.m_resItem.name, out perLevel);
                added.Remove(original.m_resItem.name);
                // An item with no configured levels gets an empty map: it costs its own amount to
                // craft and nothing at any upgrade level.
                Add(tool, cost, perLevel ?? new Dictionary<int, int>());
            }

            foreach (KeyValuePair<string, Dictionary<int, int>> addedPiece in added)
            {
                GameObject itemPrefab = db.GetItemPrefab(addedPiece.Key);
                ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    CoreOverhaulPlugin.Log.LogWarning(tool.Prefab + " upgrade cost item " + addedPiece.Key + " was not found.");
                    continue;
                }

                // A base amount of 0 means crafting the tool needs none of this item; it is
                // charged only at the levels listed for it.
                Add(tool, new Piece.Requirement { m_resItem = item, m_amount = 0, m_recover = true }, addedPiece.Value);
            }

            recipe.m_resources = tool.Requirements.ToArray();
            // The configured levels only ever raise the maximum quality: default hoe costs give
            // highest 4, so an original maximum below 4 becomes 4.
            tool.Shared.m_maxQuality = Mathf.Max(tool.OriginalMaxQuality, highest);
        }

        // Records a cost with how much it costs at each level, since vanilla only has one amount
        private static void Add(Tool tool, Piece.Requirement requirement, Dictionary<int, int> perLevel)
        {
            levelAmounts[requirement] = perLevel;
            tool.Requirements.Add(requirement);
        }

        // Parses "2=FineWood:10,Flint:5; 3=ElderBark:15" into the amount of each item at each level,
        // and the highest level any item is listed at
        internal static Dictionary<string, Dictionary<int, int>> ParseCosts(string text, out int highestLevel)
        {
            var costs = new Dictionary<string, Dictionary<int, int>>(System.StringComparer.OrdinalIgnoreCase);
            // Starting at 1 means text with no valid level leaves the maximum quality unchanged.
            highestLevel = FirstLevel;
            foreach (string level in text.Split(new[] { LevelSeparator }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = level.Split(LevelMark);
                int value;
                // Malformed levels and levels of 1 or lower are skipped; level 1 is the crafting
                // cost and keeps the recipe's amounts.
                if (parts.Length != PairParts || !int.TryParse(parts[0].Trim(), out value) || value <= FirstLevel)
                {
                    continue;
                }

                highestLevel = Mathf.Max(highestLevel, value);
                foreach (string piece in parts[1].Split(new[] { ItemSeparator }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] item = piece.Split(AmountMark);
                    int amount;
                    // Entries without exactly one ':' or with an amount of zero or less are
                    // skipped, though their level still counted toward the highest.
                    if (item.Length != PairParts || !int.TryParse(item[1].Trim(), out amount) || amount <= NoAmount)
                    {
                        continue;
                    }

                    string name = item[0].Trim();
                    Dictionary<int, int> amounts;
                    if (!costs.TryGetValue(name, out amounts))
                    {
                        costs[name] = amounts = new Dictionary<int, int>();
                    }

                    // The same item twice at one level keeps the later amount:
                    // "2=Bronze:5,Bronze:7" gives Bronze {2:7}.
                    amounts[value] = amount;
                }
            }

            return costs;
        }

        internal static void TrackLevels(Piece.Requirement requirement, Dictionary<int, int> perLevel)
        {
            levelAmounts[requirement] = perLevel;
        }

        internal static void ForgetLevels(Piece.Requirement requirement)
        {
            levelAmounts.Remove(requirement);
        }

        /// <summary>
        /// A tracked requirement returns its base amount at level 1 or below, its configured amount
        /// above that, and 0 for unlisted levels: FineWood from the default hoe costs gives 10 at
        /// level 2 and 0 at level 3.
        /// </summary>
        internal static int Amount(Piece.Requirement requirement, int level, int vanilla)
        {
            Dictionary<int, int> perLevel;
            if (!levelAmounts.TryGetValue(requirement, out perLevel))
            {
                return vanilla;
            }

            if (level <= FirstLevel)
            {
                return requirement.m_amount;
            }

            int amount;
            return perLevel.TryGetValue(level, out amount) ? amount : NoAmount;
        }

        /// <summary>
        /// Per-tool state: the captured originals to restore and the clones currently in its
        /// recipe.
        /// </summary>
        private sealed class Tool
        {
            internal string Prefab;
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<string> Costs;
            internal Recipe Recipe;
            internal Piece.Requirement[] OriginalResources;
            internal ItemDrop.ItemData.SharedData Shared;
            internal int OriginalMaxQuality;
            internal readonly List<Piece.Requirement> Requirements = new List<Piece.Requirement>();
        }
    }

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class ToolUpgradeAmountPatch
    {
        /// <summary>
        /// __0 is the level GetAmount was asked about; the game's result becomes the fallback for
        /// untracked requirements.
        /// </summary>
        private static void Postfix(Piece.Requirement __instance, int __0, ref int __result)
        {
            __result = ToolUpgrades.Amount(__instance, __0, __result);
        }
    }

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

    // Rebuilds the local player's list of known recipes once spawned, so the changed recipes are
    // picked up
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class ToolRecipeDiscoveryPatch
    {
        private static readonly MethodInfo updateKnownRecipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // The null-conditional call skips the refresh if the private method wasn't found
                // by name.
                updateKnownRecipes?.Invoke(__instance, null);
            }
        }
    }
}
