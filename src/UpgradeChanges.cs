using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // The vanilla crafting window shows only an upgrade's new stats. This puts the current value
    // next to each stat the upgrade changes.
    internal static class UpgradeChanges
    {
        private const string Section = "00 - General";
        private const string LabelSeparator = ": ";
        private const string Arrow = " → ";

        private const char LineBreak = '\n';
        private const string OneDecimal = "0.#";
        private const char Comma = ',';
        private const char Point = '.';

        internal static ConfigEntry<bool> Enabled;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindLocal(Section, "ShowUpgradeChanges", true, "In the vanilla crafting window, upgrading an item shows its current stats next to the upgraded ones, like 'Slash: 35 → 41', for every stat the upgrade changes.");
        }

        // The tooltip carries tags and the decimal separator isn't fixed, so the lines are matched on
        // their text with the tags stripped, rather than on the markup itself
        private static readonly Regex Tags = new Regex("<[^>]+>");
        /// <summary>
        /// This matches an optional minus sign and either a point or a comma as the decimal
        /// separator.
        /// </summary>
        private static readonly Regex Numbers = new Regex(@"-?\d+(?:[.,]\d+)?");
        // Decimals with more digits than needed, like 0.15000001, are shortened to one decimal place
        private static readonly Regex LongDecimals = new Regex(@"-?\d+[.,]\d{2,}");
        private static ItemDrop.ItemData shownItem;
        private static int shownQuality;
        private static Dictionary<string, string> shownBefore;
        private static readonly FieldInfo selectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo selectedItem = selectedRecipe != null ? AccessTools.Property(selectedRecipe.FieldType, "ItemData") : null;
        private static readonly PropertyInfo selectedRecipeData = selectedRecipe != null ? AccessTools.Property(selectedRecipe.FieldType, "Recipe") : null;

        internal static void Show(InventoryGui gui)
        {
            // This only runs in the upgrade tab, where there is a current item to compare against.
            if (!Enabled.Value || ElriviaState.Running || !gui.InUpradeTab() || gui.m_recipeDecription == null)
            {
                return;
            }

            // The shown text is shortened before any comparison, so it has the same format as the
            // shortened current values. This also happens when the reflection lookups below fail.
            gui.m_recipeDecription.text = ShortenDecimals(gui.m_recipeDecription.text);

            // These members are found by name and may be missing, and then only the shortening is
            // done.
            if (selectedRecipe == null || selectedItem == null || selectedRecipeData == null)
            {
                return;
            }

            object selected = selectedRecipe.GetValue(gui);
            ItemDrop.ItemData item = selectedItem.GetValue(selected) as ItemDrop.ItemData;
            if (item == null || !(selectedRecipeData.GetValue(selected) is Recipe recipe))
            {
                return;
            }

            // Nothing to compare once the item is at its highest quality
            if (recipe.m_item == null || item.m_quality >= recipe.m_item.m_itemData.m_shared.m_maxQuality)
            {
                return;
            }

            // The tooltip is built at the item's current quality, while the shown text is for the
            // upgraded quality.
            Dictionary<string, string> before = Before(recipe, item);
            if (before.Count == 0)
            {
                return;
            }

            // Lines are matched by their label, and a changed value gets the current one in front of it
            string[] lines = gui.m_recipeDecription.text.Split(LineBreak);
            bool changed = false;
            for (int index = 0; index < lines.Length; index++)
            {
                string label;
                string value;
                string original;
                // Lines without ': ', with a label that has no current value, or with an unchanged
                // value are left as they are.
                if (Split(lines[index], out label, out value) && before.TryGetValue(label, out original) && !Same(original, value))
                {
                    // A rewritten line is built from the stripped text, so it carries no color
                    // tags.
                    lines[index] = label + LabelSeparator + original + Arrow + value;
                    changed = true;
                }
            }

            if (changed)
            {
                gui.m_recipeDecription.text = string.Join(LineBreak.ToString(), lines);
            }
        }

        // The tooltip values of the item at its current quality, by label, kept while the same item
        // and quality are shown
        private static Dictionary<string, string> Before(Recipe recipe, ItemDrop.ItemData item)
        {
            // The cache is keyed on the item reference and its quality, so upgrading the item or
            // selecting another one rebuilds it.
            if (shownBefore != null && ReferenceEquals(shownItem, item) && shownQuality == item.m_quality)
            {
                return shownBefore;
            }

            string text = ShortenDecimals(Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, item.m_quality, true, Game.m_worldLevel, recipe.m_amount, false)));
            var before = new Dictionary<string, string>();
            foreach (string line in text.Split(LineBreak))
            {
                string label;
                string value;
                // The first line with a given label wins, and later lines with the same label are
                // ignored.
                if (Split(line, out label, out value) && !before.ContainsKey(label))
                {
                    before[label] = value;
                }
            }

            shownItem = item;
            shownQuality = item.m_quality;
            return shownBefore = before;
        }

        private static string ShortenDecimals(string text)
        {
            return LongDecimals.Replace(text, match =>
            {
                // The separator is kept. "12.3456" becomes "12.3", "12,3456" becomes "12,3" and
                // "2.00" becomes "2".
                bool comma = match.Value.IndexOf(Comma) >= 0;
                float value;
                if (!float.TryParse(match.Value.Replace(Comma, Point), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    return match.Value;
                }

                string shortened = value.ToString(OneDecimal, CultureInfo.InvariantCulture);
                return comma ? shortened.Replace(Point, Comma) : shortened;
            });
        }

        // Splits a line like "Slash: <color=...>35</color>" into its label and value, without tags
        private static bool Split(string line, out string label, out string value)
        {
            string text = Tags.Replace(line, "").Trim();
            int separator = text.IndexOf(LabelSeparator, System.StringComparison.Ordinal);
            // The separator must come after at least one character, so a line starting with ': '
            // has no label.
            label = separator > 0 ? text.Substring(0, separator).Trim() : null;
            value = separator > 0 ? text.Substring(separator + LabelSeparator.Length).Trim() : null;
            return separator > 0;
        }

        // Whether two values say the same, also when only their number formatting differs
        private static bool Same(string before, string after)
        {
            if (string.Equals(before, after, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] beforeNumbers = NumbersIn(before);
            // "35" and "35.0" both read as 35 and count as the same. A value with no numbers only
            // matches on its exact text.
            return beforeNumbers.Length != 0 && beforeNumbers.SequenceEqual(NumbersIn(after));
        }

        // A value's numbers under the invariant culture, read with either decimal separator
        private static string[] NumbersIn(string value)
        {
            return Numbers.Matches(value).Cast<Match>().Select(match =>
            {
                float number;
                // A match that cannot be parsed is compared as its raw text.
                return float.TryParse(match.Value.Replace(Comma, Point), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : match.Value;
            }).ToArray();
        }
    }

    // Runs after the game has filled in the recipe description
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class UpgradeChangesPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            UpgradeChanges.Show(__instance);
        }
    }
}
