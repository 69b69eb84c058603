/*
 * Gives the ballista a small trophy container and lets its trophies decide what it shoots. At
 * scene start, a Container is added to the ballista prefab. The interact and use-item prefixes
 * open that container. Before each ReadTargets result is used and before every UpdateTarget, the
 * turret's private target lists are cleared and rebuilt from the trophies inside. Trophies added
 * in the config are parsed lazily, cached per ZNetScene, and dropped whenever the setting changes.
 * With the setting off, every hook falls through to the game's own behavior.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CoreOverhaul;

// The ballista gets a small inventory for trophies and shoots the creatures whose trophies are in it.
// Trophies of modded creatures can be added in the config.
internal static class Ballista
{
    private const string Section = "21 - Ballista";

    private const string BallistaPrefab = "piece_turret";
    private const string ChestPrefab = "piece_chest_wood";
    /// <summary>
    /// 3 columns by 2 rows gives the 6 slots the config description promises.
    /// </summary>
    private const int TrophyColumns = 3;
    private const int TrophyRows = 2;
    private const string TargetSeparator = ", ";
    /// <summary>
    /// The config value is parsed by splitting on ';' into entries, then each entry on '=', then
    /// the creature half on ','.
    /// </summary>
    private const char EntrySeparator = ';';
    private const char TargetMark = '=';
    private const char CreatureSeparator = ',';
    private const int PairParts = 2;

    // Alt and use opens the trophy inventory.
    private const string TrophiesHint = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Trophies";

    internal static ConfigEntry<bool> TrophyInventory = null!;
    internal static ConfigEntry<string> ExtraTrophies = null!;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        TrophyInventory = plugin.BindShared(Section, "TrophyInventory", true,
            "The ballista gets a 6 slot inventory for trophies, opened with your alt key and use. It shoots every creature " +
            "whose trophy is inside, or every enemy when it's empty.");
        ExtraTrophies = plugin.BindShared(Section, "ExtraTrophyTargets", "",
            "More trophies the ballista accepts, for modded creatures, as TrophyPrefab=CreaturePrefab,CreaturePrefab pairs " +
            "separated by semicolons. For example: TrophyMyBoar=MyBoar,MyBoarElite. A vanilla trophy listed here adds its " +
            "creatures to the ones it already targets.");
        // Clearing the cache makes the next Extras call parse the new text.
        ExtraTrophies.SettingChanged += (_, _) => extras = null;
    }

    // Adds the container to the ballista prefab, borrowing the wood chest's effects and background.
    internal static void AddInventory()
    {
        var scene = ZNetScene.instance;
        var ballista = scene != null ? scene.GetPrefab(BallistaPrefab) : null;
        var turret = ballista != null ? ballista.GetComponent<Turret>() : null;
        // A repeated ZNetScene.Awake finds the Container already present and returns, so the
        // prefab never gets a second one.
        if (turret == null || ballista!.GetComponent<Container>() != null)
        {
            return;
        }

        var chest = scene!.GetPrefab(ChestPrefab);
        // The wood chest is optional; without it the container gets empty effect lists and keeps
        // its default background.
        var donor = chest != null ? chest.GetComponent<Container>() : null;

        var container = ballista.AddComponent<Container>();
        container.m_name = turret.m_name;
        container.m_width = TrophyColumns;
        container.m_height = TrophyRows;
        container.m_checkGuardStone = true;
        // An empty drop table, so a freshly built ballista starts with no items.
        container.m_defaultItems = new DropTable();
        container.m_openEffects = donor != null ? donor.m_openEffects : new EffectList();
        container.m_closeEffects = donor != null ? donor.m_closeEffects : new EffectList();
        if (donor != null)
        {
            container.m_bkg = donor.m_bkg;
        }
    }

    /// <summary>
    /// Returns null when the feature is off or the turret has no Container, which makes every
    /// caller leave the game's code in charge.
    /// </summary>
    private static Container? Trophies(Turret turret)
    {
        if (!TrophyInventory.Value || turret == null)
        {
            return null;
        }

        return turret.GetComponent<Container>();
    }

    /// <summary>
    /// The return value is the Harmony prefix result: true runs the game's Interact, and false
    /// skips it and uses the result set here. Only a tap with the alt key opens the trophies; a
    /// hold or a plain use stays with the game.
    /// </summary>
    internal static bool Interact(Turret turret, Humanoid user, bool hold, bool alt, ref bool result)
    {
        var container = Trophies(turret);
        if (container == null || hold || !alt)
        {
            return true;
        }

        result = container.Interact(user, hold, alt);
        return false;
    }

    // Using a trophy on the ballista opens its trophy inventory.
    internal static bool UseItem(Turret turret, Humanoid user, ItemDrop.ItemData item, ref bool result)
    {
        var container = Trophies(turret);
        if (container == null || item == null || !IsTrophyTarget(turret, item))
        {
            return true;
        }

        // Opened as an alt tap. Returning false skips the game's UseItem for this trophy.
        result = container.Interact(user, false, true);
        return false;
    }

    // Whether the item is a trophy the ballista knows, vanilla or from the config.
    private static bool IsTrophyTarget(Turret turret, ItemDrop.ItemData item)
    {
        // Trophies are compared by their shared name token, not by prefab identity, so any stack
        // of the same trophy matches.
        foreach (var target in turret.m_configTargets)
        {
            if (target.m_item != null && target.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }

        return Extras().Any(extra => extra.Item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }

    private sealed class ExtraTarget
    {
        internal ItemDrop Item = null!;
        internal readonly List<Character> Targets = [];
    }

    private static List<ExtraTarget>? extras;
    private static ZNetScene? extrasScene;

    /// <summary>
    /// The cache is tied to the scene instance, so a new scene rebuilds the list against its own
    /// prefabs.
    /// </summary>
    private static List<ExtraTarget> Extras()
    {
        var scene = ZNetScene.instance;
        if (extras != null && extrasScene == scene)
        {
            return extras;
        }

        extras = [];
        extrasScene = scene;
        if (scene == null || ObjectDB.instance == null)
        {
            // If ObjectDB is not ready, the empty list is still cached for this scene and stays
            // until the scene or the setting changes.
            return extras;
        }

        foreach (var entry in ExtraTrophies.Value.Split(new[] { EntrySeparator }, StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = entry.Split(TargetMark);
            // For example, "TrophyMyBoar=MyBoar,MyBoarElite" splits into two parts and is kept,
            // while "Bad" or "a=b=c" is skipped.
            if (pair.Length != PairParts)
            {
                continue;
            }

            // Names are trimmed, so spaces after the separators are allowed.
            var item = ObjectDB.instance.GetItemPrefab(pair[0].Trim());
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                CoreOverhaulPlugin.Log.LogWarning($"Ballista trophy {pair[0].Trim()} was not found.");
                // An unknown trophy drops its whole entry, creatures included.
                continue;
            }

            var extra = new ExtraTarget { Item = drop };
            foreach (var name in pair[1].Split(new[] { CreatureSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var prefab = scene.GetPrefab(name.Trim());
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null)
                {
                    extra.Targets.Add(character);
                }
                else
                {
                    CoreOverhaulPlugin.Log.LogWarning($"Ballista target {name.Trim()} was not found.");
                }
            }

            // Only entries with at least one creature found are kept, so ReadTrophies can safely
            // use Targets[0].
            if (extra.Targets.Count > 0)
            {
                extras.Add(extra);
            }
        }

        return extras;
    }

    // The turret's own target lists, filled here from the trophies in the inventory.
    private static readonly AccessTools.FieldRef<Turret, List<ItemDrop>> targetItems = AccessTools.FieldRefAccess<Turret, List<ItemDrop>>("m_targetItems");
    private static readonly AccessTools.FieldRef<Turret, List<Character>> targetCharacters = AccessTools.FieldRefAccess<Turret, List<Character>>("m_targetCharacters");
    private static readonly AccessTools.FieldRef<Turret, string> targetsText = AccessTools.FieldRefAccess<Turret, string>("m_targetsText");

    /// <summary>
    /// Rebuilds both target lists from scratch on every call, so removing a trophy takes effect at
    /// the next UpdateTarget. The names end up in the turret's targets text.
    /// </summary>
    internal static void ReadTrophies(Turret turret)
    {
        var container = Trophies(turret);
        var inventory = container != null ? container.GetInventory() : null;
        if (inventory == null)
        {
            // Without the trophy inventory the turret keeps its own targets.
            return;
        }

        var drops = targetItems(turret);
        var list = targetCharacters(turret);
        var names = new List<string>();
        drops.Clear();
        list.Clear();

        foreach (var item in inventory.GetAllItems())
        {
            foreach (var target in turret.m_configTargets)
            {
                // The drops check stops a second stack of the same trophy from adding its
                // creatures and name twice.
                if (target.m_item == null || drops.Contains(target.m_item) || target.m_item.m_itemData.m_shared.m_name != item.m_shared.m_name)
                {
                    continue;
                }

                drops.Add(target.m_item);
                list.AddRange(target.m_targets);
                // The label is the target's override name if it has one, else its first creature's
                // name, else the trophy's own name.
                if (!string.IsNullOrEmpty(target.m_nameOverride))
                {
                    names.Add(target.m_nameOverride);
                }
                else if (target.m_targets.Count > 0)
                {
                    names.Add(target.m_targets[0].m_name);
                }
                else
                {
                    names.Add(item.m_shared.m_name);
                }
            }

            foreach (var extra in Extras())
            {
                // An extra entry is skipped entirely if any of its creatures is already targeted.
                // For example, if a vanilla trophy has already added a creature, a config line
                // repeating that creature adds nothing.
                if (extra.Item.m_itemData.m_shared.m_name != item.m_shared.m_name || extra.Targets.Any(list.Contains))
                {
                    continue;
                }

                list.AddRange(extra.Targets);
                // If this trophy prefab is already in the drops, its extra creatures are added
                // without a second name.
                if (!drops.Contains(extra.Item))
                {
                    drops.Add(extra.Item);
                    names.Add(extra.Targets[0].m_name);
                }
            }
        }

        // For example, two trophies give "Boar, Neck" in the hover text.
        targetsText(turret) = string.Join(TargetSeparator, names);
    }

    internal static void AddHint(Turret turret, ref string text)
    {
        // The hint is only appended to existing hover text, and needs localization to resolve the
        // key tokens.
        if (Trophies(turret) == null || string.IsNullOrEmpty(text) || Localization.instance == null)
        {
            return;
        }

        text += Localization.instance.Localize(TrophiesHint);
    }
}

/// <summary>
/// Runs after the scene has registered its prefabs, so GetPrefab can find the ballista and the
/// chest.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class BallistaInventoryPatch
{
    private static void Postfix()
    {
        Ballista.AddInventory();
    }
}

[HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
internal static class BallistaInteractPatch
{
    private static bool Prefix(Turret __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
    {
        return Ballista.Interact(__instance, __0, __1, __2, ref __result);
    }
}

[HarmonyPatch(typeof(Turret), nameof(Turret.UseItem))]
internal static class BallistaUseItemPatch
{
    private static bool Prefix(Turret __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
    {
        return Ballista.UseItem(__instance, __0, __1, ref __result);
    }
}

/// <summary>
/// Runs after the game has read its own targets, so the trophy-based lists replace them.
/// </summary>
[HarmonyPatch(typeof(Turret), "ReadTargets")]
internal static class BallistaReadTargetsPatch
{
    private static void Postfix(Turret __instance)
    {
        Ballista.ReadTrophies(__instance);
    }
}

// Reads the trophies again before each target search, so changes to the inventory take effect.
[HarmonyPatch(typeof(Turret), "UpdateTarget")]
internal static class BallistaUpdateTargetPatch
{
    private static void Prefix(Turret __instance)
    {
        Ballista.ReadTrophies(__instance);
    }
}

/// <summary>
/// Appends the trophy hint to the game's hover text.
/// </summary>
[HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
internal static class BallistaHoverPatch
{
    private static void Postfix(Turret __instance, ref string __result)
    {
        Ballista.AddHint(__instance, ref __result);
    }
}
