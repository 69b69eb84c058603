/*
 * Adds two gem requirements to every recipe that upgrades gear with one of the upgrade idols: the
 * gear line's gem and Draumyx. Apply appends both with a zero amount and records each in costs.
 * Amount later gives the real number for a given quality, so setting changes apply without
 * rebuilding recipes. The costs dictionary outlives each call, and Apply also uses it to recognise
 * a recipe it has already changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Upgrading Deep North gear costs its line's gem, and the last upgrade costs Draumyx as well.
internal static class DeepNorthGems
{
    private const string Section = "30 - Deep North Gems";

    // The upgrade idols, by prefab name. A recipe that uses one is an idol upgrade.
    private const string WeaponIdol = "Upgrader7Weapon";
    private const string ArmorIdol = "Upgrader7Armor";

    private const string Grimvarn = "AncientGemstoneGreen";
    private const string Solryth = "AncientGemstoneOrange";
    private const string Veydris = "AncientGemstonePurple";
    private const string Draumyx = "AncientGemstoneBlack";

    // How weapons name their line.
    private const string FrostfireLine = "_FrostFire";
    private const string ThunderbloodLine = "_BloodLightning";

    // How the Caller and Vanguard armour sets are named.
    private const string CallerSet = "mage";
    private const string VanguardSet = "medium";

    private const int DefaultGemsPerUpgrade = 2;
    private const int DefaultDraumyxAtMax = 1;
    private const int MinGems = 0;
    private const int MaxGems = 10;
    private const int NoGems = 0;

    // The first paid upgrade: 0 to 1 is crafting the piece, not upgrading it.
    private const int FirstUpgrade = 2;

    // The gem requirements added to the upgrades, with what each of them costs.
    private static readonly Dictionary<Piece.Requirement, GemCost> costs = new Dictionary<Piece.Requirement, GemCost>();

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> GemsPerUpgrade;
    internal static ConfigEntry<int> DraumyxAtMax;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        Enabled = plugin.BindShared(Section, "GemUpgrades", true, "Upgrading Deep North weapons, staffs, armor, capes and shields costs the Deep North gems, which are otherwise only worth selling. Nord gear, the Protector set, capes and shields use Grimvarn; Frostfire weapons and the Vanguard set use Solryth; Thunderblood weapons, staffs and the Caller set use Veydris. The last upgrade also costs Draumyx.");
        GemsPerUpgrade = plugin.BindShared(Section, "GemsPerUpgrade", DefaultGemsPerUpgrade, new ConfigDescription("How many of the gear's gem each upgrade costs.", new AcceptableValueRange<int>(MinGems, MaxGems)));
        DraumyxAtMax = plugin.BindShared(Section, "DraumyxForLastUpgrade", DefaultDraumyxAtMax, new ConfigDescription("How many Draumyx the upgrade to the highest level costs, on top of the gear's gem.", new AcceptableValueRange<int>(MinGems, MaxGems)));
    }

    // Addressed by prefab name only, so this still works when Jewelcrafting has rebuilt the idols.
    internal static void Apply(ObjectDB db)
    {
        // Without Draumyx nothing is added at all, not even the line gems.
        var draumyx = Gem(db, Draumyx);
        if (draumyx == null)
        {
            return;
        }

        foreach (var recipe in db.m_recipes)
        {
            // Only recipes that take an idol count as upgrades; null recipes, items or resource
            // lists are skipped.
            if (recipe == null || recipe.m_item == null || recipe.m_resources == null || !UpgradesWithIdol(recipe))
            {
                continue;
            }

            // Applying twice would gem every upgrade twice over.
            if (recipe.m_resources.Any(requirement => requirement != null && costs.ContainsKey(requirement)))
            {
                continue;
            }

            // A line gem prefab that can't be found leaves that recipe unchanged.
            var lineGem = Gem(db, LineGem(recipe.m_item));
            if (lineGem == null)
            {
                continue;
            }

            // The top quality is stored with each requirement so Amount can tell which upgrade is
            // the last.
            var maxQuality = recipe.m_item.m_itemData.m_shared.m_maxQuality;
            var lineGemReq = Requirement(lineGem, false, maxQuality);
            var draumyxReq = Requirement(draumyx, true, maxQuality);
            recipe.m_resources = recipe.m_resources.Concat(new[] { lineGemReq, draumyxReq }).ToArray();
        }
    }

    // For every level rather than the current one, so the tooltip can't contradict the crafting menu.
    internal static void Amount(Piece.Requirement requirement, int quality, ref int amount)
    {
        // Requirements not in costs are the recipe's own and keep the amount the game gave them.
        if (!costs.TryGetValue(requirement, out var cost))
        {
            return;
        }

        // Quality below 2 is crafting. Switching the feature off zeroes both gems, though they
        // stay in the recipe.
        if (!Enabled.Value || quality < FirstUpgrade)
        {
            amount = NoGems;
            return;
        }

        // With a highest level of 4, Draumyx costs 0 at levels 2 and 3 and DraumyxAtMax at level
        // 4, while the line gem costs GemsPerUpgrade at each of 2, 3 and 4.
        if (cost.Capstone)
        {
            amount = quality == cost.MaxQuality ? DraumyxAtMax.Value : NoGems;
            return;
        }

        amount = GemsPerUpgrade.Value;
    }

    private static bool UpgradesWithIdol(Recipe recipe)
    {
        // Idols are recognised by prefab name, and a null requirement or item is ignored.
        return recipe.m_resources.Any(requirement =>
            requirement?.m_resItem != null
            && (requirement.m_resItem.name == WeaponIdol || requirement.m_resItem.name == ArmorIdol));
    }

    // Frostfire and Thunderblood by name, then the sets and magic weapons, and Grimvarn for the rest.
    private static string LineGem(ItemDrop item)
    {
        var name = item.name;
        // The order settles overlaps. The case-sensitive line markers come first, so a Frostfire
        // item is Solryth even if it uses magic. Then a lowercase name containing mage, or a magic
        // skill, gives Veydris, and then medium gives Solryth.
        if (name.Contains(FrostfireLine))
        {
            return Solryth;
        }

        if (name.Contains(ThunderbloodLine))
        {
            return Veydris;
        }

        if (name.ToLowerInvariant().Contains(CallerSet) || IsMagic(item))
        {
            return Veydris;
        }

        if (name.ToLowerInvariant().Contains(VanguardSet))
        {
            return Solryth;
        }

        return Grimvarn;
    }

    private static bool IsMagic(ItemDrop item)
    {
        var type = item.m_itemData.m_shared.m_skillType;
        // Elemental and blood magic both count, so staffs of either kind take Veydris.
        return type == Skills.SkillType.ElementalMagic || type == Skills.SkillType.BloodMagic;
    }

    private static ItemDrop Gem(ObjectDB db, string prefab)
    {
        // Null when the prefab is missing or has no ItemDrop.
        return db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
    }

    // The amount is set per level by Amount, and the gem isn't handed back on dismantling.
    private static Piece.Requirement Requirement(ItemDrop gem, bool capstone, int maxQuality)
    {
        // Zero amounts mean the requirement costs nothing unless Amount supplies a number.
        var requirement = new Piece.Requirement
        {
            m_resItem = gem,
            m_amount = NoGems,
            m_amountPerLevel = NoGems,
            m_recover = false
        };
        // Stored under the requirement object itself; this entry is what Amount looks up and what
        // Apply's repeat check finds.
        costs[requirement] = new GemCost { Capstone = capstone, MaxQuality = maxQuality };
        return requirement;
    }

    private sealed class GemCost
    {
        internal bool Capstone;
        internal int MaxQuality;
    }
}
