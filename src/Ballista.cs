/*
 * Turns the ballista prefab into a container and lets its contents decide what it shoots. After
 * ZNetScene.Awake the prefab gets one Container. The Interact and UseItem prefixes send alt clicks
 * and held trophies to that container. ReadTargets and UpdateTarget then rebuild the turret's
 * private target lists from the trophies inside. Trophies are matched by shared item name against
 * the turret's own trophy table and the parsed ExtraTrophyTargets list. That parsed list is cached
 * in static state and rebuilt when the setting changes or the ZNetScene instance differs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// The ballista gets a trophy inventory. Every trophy in it makes the ballista shoot that creature,
    /// and an empty inventory leaves it shooting every enemy.
    /// </summary>
    internal static class Ballista
    {
        private const string Section = "24 - Ballista";

        /// <summary>
        /// Looked up in ZNetScene by these prefab names. Without the turret nothing is added.
        /// Without the chest the ballista still gets an inventory, but with empty effect lists and
        /// no background.
        /// </summary>
        private const string BallistaPrefab = "piece_turret";
        private const string ChestPrefab = "piece_chest_wood";

        /// <summary>
        /// Width and height of the container, which together give the 6 slots the setting's
        /// description promises.
        /// </summary>
        private const int TrophyColumns = 3;
        private const int TrophyRows = 2;

        private const string TargetSeparator = ", ";
        /// <summary>
        /// Parsing characters for ExtraTrophyTargets: ';' splits pairs, '=' splits the trophy from
        /// its creatures and ',' splits the creatures. Example: "A=B,C;D=E" yields two pairs.
        /// PairParts rejects an entry with no '=' or with more than one.
        /// </summary>
        private const char EntrySeparator = ';';
        private const char TargetMark = '=';
        private const char CreatureSeparator = ',';
        private const int PairParts = 2;

        /// <summary>
        /// Passed through Localization and then appended to the turret's hover text by AddHint.
        /// </summary>
        private const string TrophiesHint =
            "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Trophies";

        // Turret.m_targetItems and m_targetCharacters are private.
        private static readonly AccessTools.FieldRef<Turret, List<ItemDrop>> targetItems =
            AccessTools.FieldRefAccess<Turret, List<ItemDrop>>("m_targetItems");

        private static readonly AccessTools.FieldRef<Turret, List<Character>> targetCharacters =
            AccessTools.FieldRefAccess<Turret, List<Character>>("m_targetCharacters");

        /// <summary>
        /// Written by ReadTrophies, so the turret's own target text lists what the trophies give.
        /// </summary>
        private static readonly AccessTools.FieldRef<Turret, string> targetsText =
            AccessTools.FieldRefAccess<Turret, string>("m_targetsText");

        internal static ConfigEntry<bool> TrophyInventory;
        internal static ConfigEntry<string> ExtraTrophies;

        /// <summary>
        /// An extra trophy and the creatures it makes the ballista target.
        /// </summary>
        private sealed class ExtraTarget
        {
            internal ItemDrop Item;
            internal readonly List<Character> Targets = new List<Character>();
        }

        /// <summary>
        /// Parsed ExtraTrophyTargets, built lazily by Extras, where null means it must be rebuilt.
        /// extrasScene records which ZNetScene the parse used, since creature prefabs are looked up
        /// there.
        /// </summary>
        private static List<ExtraTarget> extras;
        private static ZNetScene extrasScene;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            TrophyInventory = plugin.BindShared(Section, "TrophyInventory", true,
                "The ballista gets a 6 slot inventory for trophies, opened with your alt key and use. It shoots every creature whose trophy is inside, or every enemy when it's empty.");

            ExtraTrophies = plugin.BindShared(Section, "ExtraTrophyTargets", "",
                "More trophies the ballista accepts, for modded creatures, as TrophyPrefab=CreaturePrefab,CreaturePrefab pairs separated by semicolons. For example: TrophyMyBoar=MyBoar,MyBoarElite. A vanilla trophy listed here adds its creatures to the ones it already targets.");

            ExtraTrophies.SettingChanged += (sender, args) => extras = null;    // reread on the next use
        }

        /// <summary>
        /// Gives the ballista piece a 3 by 2 inventory, borrowing a wood chest's effects and background.
        /// </summary>
        internal static void AddInventory()
        {
            // Runs after every ZNetScene.Awake. The Container check below keeps a second run from
            // adding another component to the same prefab.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(BallistaPrefab) : null;

            Turret turret = prefab != null ? prefab.GetComponent<Turret>() : null;
            if (turret == null || prefab.GetComponent<Container>() != null)
            {
                return;
            }

            GameObject chest = scene.GetPrefab(ChestPrefab);
            Container source = chest != null ? chest.GetComponent<Container>() : null;

            // Adding the component to the prefab means every ballista instantiated from it
            // afterwards carries the inventory.
            Container container = prefab.AddComponent<Container>();
            // Named after the turret. With m_checkGuardStone set, the container applies its ward
            // check when opened.
            container.m_name = turret.m_name;
            container.m_width = TrophyColumns;
            container.m_height = TrophyRows;
            container.m_checkGuardStone = true;
            container.m_defaultItems = new DropTable();
            container.m_openEffects = source != null ? source.m_openEffects : new EffectList();
            container.m_closeEffects = source != null ? source.m_closeEffects : new EffectList();

            if (source != null)
            {
                container.m_bkg = source.m_bkg;
            }
        }

        /// <summary>
        /// Single gate for every entry point. It returns null when the feature is off or the turret
        /// has no Container, which makes each caller fall back to vanilla.
        /// </summary>
        private static Container Trophies(Turret turret)
        {
            return TrophyInventory.Value && turret != null ? turret.GetComponent<Container>() : null;
        }

        /// <summary>
        /// An alt click opens the trophies; anything else is left to vanilla.
        /// </summary>
        internal static bool Interact(Turret turret, Humanoid user, bool hold, bool alt, ref bool result)
        {
            // Returning true lets vanilla Interact run, so held presses and plain use, which loads
            // ammo, stay unchanged. Returning false skips vanilla and hands back the container's
            // result.
            Container trophies = Trophies(turret);

            if (trophies == null || hold || !alt)
            {
                return true;
            }

            result = trophies.Interact(user, hold, alt);
            return false;
        }

        /// <summary>
        /// Using a trophy in your hand opens the trophies too, instead of vanilla's explanation of it not being ammo.
        /// </summary>
        internal static bool UseItem(Turret turret, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            // Only items matching a trophy target are intercepted, so any other item, ammo
            // included, goes to vanilla UseItem. The container is opened as a non-held alt
            // interaction, the same way an alt click opens it.
            Container trophies = Trophies(turret);

            if (trophies == null || item == null || !IsTrophyTarget(turret, item))
            {
                return true;
            }

            result = trophies.Interact(user, false, true);
            return false;
        }

        /// <summary>
        /// Compares shared m_name tokens rather than item references, so any item whose shared name
        /// equals a trophy's counts. The turret's own table is checked first, then the extra pairs.
        /// </summary>
        private static bool IsTrophyTarget(Turret turret, ItemDrop.ItemData item)
        {
            foreach (Turret.TrophyTarget target in turret.m_configTargets)
            {
                if (target.m_item != null && target.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                {
                    return true;
                }
            }

            return Extras().Any(extra => extra.Item.m_itemData.m_shared.m_name == item.m_shared.m_name);
        }

        /// <summary>
        /// Returns the cached parse when it was built for the current scene. When the scene or
        /// ObjectDB is absent, an empty list is cached. With no scene it is rebuilt once a scene
        /// exists. With a scene but no ObjectDB it stays empty for that scene until the setting
        /// changes.
        /// </summary>
        private static List<ExtraTarget> Extras()
        {
            ZNetScene scene = ZNetScene.instance;

            if (extras != null && extrasScene == scene)
            {
                return extras;
            }

            extras = new List<ExtraTarget>();
            extrasScene = scene;

            if (scene == null || ObjectDB.instance == null)
            {
                return extras;
            }

            // Example: "TrophyMyBoar=MyBoar,MyBoarElite;Oops" gives one pair with two creatures,
            // while Oops has one part and is skipped. Names are trimmed before lookup. A missing
            // trophy or creature is logged, and a pair whose creatures all fail is dropped, so
            // every kept entry has at least one target.
            foreach (string entry in ExtraTrophies.Value.Split(new[] { EntrySeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(TargetMark);

                if (parts.Length != PairParts)
                {
                    continue;
                }

                GameObject trophyPrefab = ObjectDB.instance.GetItemPrefab(parts[0].Trim());
                ItemDrop item = trophyPrefab != null ? trophyPrefab.GetComponent<ItemDrop>() : null;

                if (item == null)
                {
                    CoreOverhaulPlugin.Log.LogWarning("Ballista trophy " + parts[0].Trim() + " was not found.");
                    continue;
                }

                ExtraTarget target = new ExtraTarget { Item = item };

                foreach (string creature in parts[1].Split(new[] { CreatureSeparator }, StringSplitOptions.RemoveEmptyEntries))
                {
                    GameObject prefab = scene.GetPrefab(creature.Trim());
                    Character character = prefab != null ? prefab.GetComponent<Character>() : null;

                    if (character != null)
                    {
                        target.Targets.Add(character);
                        continue;
                    }

                    CoreOverhaulPlugin.Log.LogWarning("Ballista target " + creature.Trim() + " was not found.");
                }

                if (target.Targets.Count > 0)
                {
                    extras.Add(target);
                }
            }

            return extras;
        }

        /// <summary>
        /// Rebuilds the ballista's targets from the trophies in its inventory. A duplicate trophy counts once.
        /// </summary>
        internal static void ReadTrophies(Turret turret)
        {
            // Returns without touching the lists when the feature is off or there is no inventory,
            // which leaves vanilla's ReadTargets result in place.
            Container trophies = Trophies(turret);
            Inventory inventory = trophies != null ? trophies.GetInventory() : null;

            if (inventory == null)
            {
                return;
            }

            // The turret's own lists are cleared and refilled in place, so its targeting sees only
            // what the trophies give.
            List<ItemDrop> items = targetItems(turret);
            List<Character> characters = targetCharacters(turret);
            List<string> names = new List<string>();

            items.Clear();
            characters.Clear();

            // For each trophy, a vanilla table entry with the same shared name is taken once,
            // since items.Contains skips a second copy. The display name prefers m_nameOverride,
            // then the first creature's name, then the trophy's own name.
            foreach (ItemDrop.ItemData trophy in inventory.GetAllItems())
            {
                foreach (Turret.TrophyTarget target in turret.m_configTargets)
                {
                    if (target.m_item == null || items.Contains(target.m_item) ||
                        target.m_item.m_itemData.m_shared.m_name != trophy.m_shared.m_name)
                    {
                        continue;
                    }

                    items.Add(target.m_item);
                    characters.AddRange(target.m_targets);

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
                        names.Add(trophy.m_shared.m_name);
                    }
                }

                // An extra pair adds its creatures only when none of them is already targeted.
                // This drops duplicate trophies and also skips a pair that overlaps what a vanilla
                // trophy added. Its item and name are added only when the vanilla table didn't
                // already list that item, so a vanilla trophy listed here adds creatures but no
                // second name.
                foreach (ExtraTarget extra in Extras())
                {
                    if (extra.Item.m_itemData.m_shared.m_name != trophy.m_shared.m_name ||
                        extra.Targets.Any(characters.Contains))
                    {
                        continue;
                    }

                    characters.AddRange(extra.Targets);

                    if (!items.Contains(extra.Item))
                    {
                        items.Add(extra.Item);
                        names.Add(extra.Targets[0].m_name);
                    }
                }
            }

            // Example: two matched trophies named A and B give the text "A, B". An empty inventory
            // gives an empty string.
            targetsText(turret) = string.Join(TargetSeparator, names);
        }

        /// <summary>
        /// The ballista needs interacting with twice now, alt for the trophies and use for the ammo, so its hover text shows both.
        /// </summary>
        internal static void AddHint(Turret turret, ref string text)
        {
            // Nothing is added when the feature is off or vanilla returned no text, so the hint
            // never appears on its own.
            if (Trophies(turret) == null || string.IsNullOrEmpty(text) || Localization.instance == null)
            {
                return;
            }

            text += Localization.instance.Localize(TrophiesHint);
        }
    }

    /// <summary>
    /// Gives the ballista prefab an inventory, so every one of them in the world has it.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class BallistaInventoryPatch
    {
        private static void Postfix()
        {
            Ballista.AddInventory();
        }
    }

    /// <summary>
    /// An alt click opens the trophies instead of vanilla's interaction.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
    internal static class BallistaInteractPatch
    {
        /// <summary>
        /// __0, __1 and __2 are Interact's user, hold and alt arguments by position. The bool
        /// return decides whether vanilla runs.
        /// </summary>
        private static bool Prefix(Turret __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        {
            return Ballista.Interact(__instance, __0, __1, __2, ref __result);
        }
    }

    /// <summary>
    /// Using a trophy in your hand opens the trophies instead of saying it isn't ammo.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem))]
    internal static class BallistaUseItemPatch
    {
        private static bool Prefix(Turret __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            return Ballista.UseItem(__instance, __0, __1, ref __result);
        }
    }

    /// <summary>
    /// Replaces vanilla's targets with the ones from the trophy inventory.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.ReadTargets))]
    internal static class BallistaReadTargetsPatch
    {
        /// <summary>
        /// Runs after vanilla has read its targets, so the trophy targets overwrite them.
        /// </summary>
        private static void Postfix(Turret __instance)
        {
            Ballista.ReadTrophies(__instance);
        }
    }

    /// <summary>
    /// Reads the trophies again every update, so a swapped out one takes effect at once.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.UpdateTarget))]
    internal static class BallistaUpdateTargetPatch
    {
        /// <summary>
        /// Runs before each target update, so the update sees the current inventory.
        /// </summary>
        private static void Prefix(Turret __instance)
        {
            Ballista.ReadTrophies(__instance);
        }
    }

    /// <summary>
    /// Appends the trophies hint to the text vanilla built.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
    internal static class BallistaHoverPatch
    {
        private static void Postfix(Turret __instance, ref string __result)
        {
            Ballista.AddHint(__instance, ref __result);
        }
    }
}
