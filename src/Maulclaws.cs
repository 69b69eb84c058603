/*
 * Rewrites the per-level slash and pierce damage of one item in the game's ObjectDB. Apply scans
 * every item prefab for the matching name and saves each shared data's original per-level values
 * the first time it sees them. It then restores those values or sets new ones from the configured
 * top damage. Apply runs after ObjectDB.Awake, after CopyOtherDB, and whenever one of the three
 * settings changes, so it follows both database loads and live config edits.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // The Vilebone Maulclaws are a fists weapon. This sets their per-level
    // slash and pierce damage so that, at their highest quality, they reach
    // the configured damage, with each upgrade adding an equal share of the
    // gap from their base damage. Turned off, the original per-level damage
    // is restored.
    internal static class Maulclaws
    {
        private const string Section = "05 - Weapon Damage";
        /// <summary>
        /// This is compared with the shared m_name, so every prefab carrying that name is changed.
        /// </summary>
        private const string ItemName = "$item_fistweapon_bjorn_undead";

        private const float DefaultTopSlash = 75f;
        private const float DefaultTopPierce = 75f;
        private const float MinTopDamage = 0f;
        private const float MaxTopDamage = 300f;

        // Quality one is the base item, so upgrades are counted from there.
        private const int FirstQuality = 1;

        /// <summary>
        /// Keyed by SharedData reference. A new SharedData object gets its own entry, with the
        /// values read from it when it is first seen.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, (float Slash, float Pierce)> originals
            = new Dictionary<ItemDrop.ItemData.SharedData, (float Slash, float Pierce)>();

        internal static ConfigEntry<bool> Enabled;

        internal static ConfigEntry<float> TopSlash;
        internal static ConfigEntry<float> TopPierce;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "MaulclawsGrowth", true,
                "The Vilebone Maulclaws grow with each upgrade, set by MaulclawsSlashAtMaxLevel and " +
                "MaulclawsPierceAtMaxLevel. Off, they upgrade like vanilla.");

            TopSlash = plugin.BindShared(Section, "MaulclawsSlashAtMaxLevel", DefaultTopSlash,
                new ConfigDescription(
                    "Slash damage of the Vilebone Maulclaws at their highest level. Each upgrade adds an equal " +
                    "share of the gap from their base damage. Vanilla is 32.",
                    new AcceptableValueRange<float>(MinTopDamage, MaxTopDamage)));

            TopPierce = plugin.BindShared(Section, "MaulclawsPierceAtMaxLevel", DefaultTopPierce,
                new ConfigDescription(
                    "Pierce damage of the Vilebone Maulclaws at their highest level. Each upgrade adds an equal " +
                    "share of the gap from their base damage. Vanilla is 60.",
                    new AcceptableValueRange<float>(MinTopDamage, MaxTopDamage)));

            // A setting can change before ObjectDB exists, and Apply then returns at once.
            Enabled.SettingChanged += (sender, args) => Apply();
            TopSlash.SettingChanged += (sender, args) => Apply();
            TopPierce.SettingChanged += (sender, args) => Apply();
        }

        internal static void Apply()
        {
            ObjectDB objectDB = ObjectDB.instance;
            if (objectDB == null || objectDB.m_items == null)
                return;

            foreach (GameObject prefab in objectDB.m_items)
            {
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = item != null ? item.m_itemData?.m_shared : null;

                if (shared == null || shared.m_name != ItemName)
                    continue;

                // Saved only on first sight, so repeated Apply calls restore the true originals
                // instead of values already rewritten.
                if (!originals.ContainsKey(shared))
                    originals[shared] = (shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_pierce);

                // A maximum quality of 4 gives 3 upgrades.
                int levels = shared.m_maxQuality - FirstQuality;

                // With one quality level or fewer, levels is 0 or negative and the division below
                // would fail or flip sign, so the original values are kept.
                if (!Enabled.Value || levels <= 0)
                {
                    shared.m_damagesPerLevel.m_slash = originals[shared].Slash;
                    shared.m_damagesPerLevel.m_pierce = originals[shared].Pierce;
                    continue;
                }

                // The gap from the base damage to the top, shared evenly over
                // the upgrades.
                shared.m_damagesPerLevel.m_slash = (TopSlash.Value - shared.m_damages.m_slash) / levels;
                // For example, a base of 60, a top of 75 and 3 upgrades give (75 − 60)/3 = 5 per
                // upgrade, reaching 60 + 3·5 = 75. A top below the base makes the per-level value
                // negative, so damage drops with each upgrade.
                shared.m_damagesPerLevel.m_pierce = (TopPierce.Value - shared.m_damages.m_pierce) / levels;
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class MaulclawsAwakePatch
    {
        private static void Postfix()
        {
            // ObjectDB has just loaded its items, so this is the first point at which Apply finds
            // anything to change.
            Maulclaws.Apply();
        }
    }

    // Items copied in from another database also get the change.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class MaulclawsCopyPatch
    {
        private static void Postfix()
        {
            // The copied-in prefabs may bring new SharedData objects, which Apply records and
            // changes like the rest.
            Maulclaws.Apply();
        }
    }
}
