/*
 * Binds the Wisplight settings, notes whether Jewelcrafting is loaded, and sets up the patches
 * that depend on it. Bind reads the loaded-plugin list once into JewelcraftingAvailable, binds
 * every entry, and reapplies the upgrades through WisplightUpgrade.Apply whenever MaxLevel or
 * UpgradeCost changes. PatchMods and GemMode both rely on that flag, so Bind has to run first. If
 * it hasn't, the flag is still false, and the Jewelcrafting patches and gem mode are quietly
 * skipped. PatchMods always gives the Harmony instance to WisplightZenUI, and it hooks
 * Jewelcrafting's sockets and gem only when that plugin is present.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace CoreOverhaul
{
    internal static class Wisplight
    {
        private const string Section = "27 - Wisplight";

        private const int DefaultMaxLevel   = 3;
        private const int MinMaxLevel       = 1;
        private const int MaxMaxLevel       = 10;

        private const float DefaultFailRefundMin = 25f;
        private const float DefaultFailRefundMax = 75f;
        private const float MinRefund            = 0f;
        private const float MaxRefund            = 100f;

        private const int DefaultTableLevel = 1;
        private const int MinTableLevel     = 1;
        private const int MaxTableLevel     = 10;

        private const float DefaultRangePerLevel = 25f;
        private const float MinRangePerLevel     = 0f;
        private const float MaxRangePerLevel     = 200f;

        /// <summary>
        /// Comma separated Prefab:Amount pairs for the first upgrade, kept as one string so a
        /// config edit can change the whole list.
        /// </summary>
        private const string DefaultUpgradeCost = "Wisp:5,Silver:5,BlackCore:1";
        private const string DefaultGemColor    = "Purple";

        /// <summary>
        /// The BepInEx GUID that Bind looks for in the chainloader's plugin list.
        /// </summary>
        internal const string JewelcraftingGuid = "org.bepinex.plugins.jewelcrafting";

        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<string> UpgradeCost;
        // The gem whose cutting chances the Wisplight's upgrades use. Only meaningful
        // with Jewelcrafting installed.
        internal static ConfigEntry<string> ReferenceGem;
        // The share of the materials put into a Wisplight that is given back when a
        // failed upgrade destroys it, as a percentage rolled per material between the
        // two. Only meaningful with Jewelcrafting installed.
        internal static ConfigEntry<float> FailRefundMin;
        internal static ConfigEntry<float> FailRefundMax;
        internal static ConfigEntry<int> RequiredTableLevel;
        internal static ConfigEntry<float> RangePerLevel;

        /// <summary>
        /// Written only in Bind and never refreshed afterwards, so a later change to the loaded
        /// plugins doesn't show up here.
        /// </summary>
        internal static bool JewelcraftingAvailable;

        internal static bool GemMode
        {
            get
            {
                // Without Jewelcrafting this returns false straight away, so no Jewelcrafting type
                // is ever reached.
                if (!JewelcraftingAvailable) return false;
                // If asking Jewelcrafting throws, the answer is true, so the Wisplight stays in
                // gem mode rather than dropping out of it.
                try { return WisplightJewelcrafting.WisplightIsGem(); } catch { return true; }
            }
        }

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            // Set before any entry is bound, so it is already known when PatchMods runs.
            JewelcraftingAvailable = Chainloader.PluginInfos.ContainsKey(JewelcraftingGuid);

            MaxLevel = plugin.BindShared(Section, "MaxLevel", DefaultMaxLevel,
                new ConfigDescription(
                    "How many times a Wisplight can be upgraded. With Jewelcrafting, the first three upgrades match the Simple, Advanced and Perfect gem tiers, and any upgrades past the third use the Perfect chance.",
                    new AcceptableValueRange<int>(MinMaxLevel, MaxMaxLevel)));

            UpgradeCost = plugin.BindShared(Section, "UpgradeCost", DefaultUpgradeCost,
                "Materials for the first upgrade, as comma separated ItemPrefab:Amount pairs. Later upgrades cost more: the second upgrade costs twice these amounts, the third three times, and so on.");

            ReferenceGem = plugin.BindShared(Section, "ReferenceGemColor", DefaultGemColor,
                "Jewelcrafting only. Gem color whose cutting chances the upgrades use, taken from Jewelcrafting's Socket Upgrade Chances settings and adjusted by the Jewelcrafting skill. The first upgrade uses the Simple gem chance, the second the Advanced gem chance and the third the Perfect gem chance. Purple is Spinel. A failed upgrade destroys the Wisplight and gives back a random share of the materials put into it.");

            FailRefundMin = plugin.BindShared(Section, "FailRefundMinPercent", DefaultFailRefundMin,
                new ConfigDescription(
                    "Jewelcrafting only. Smallest share, in percent, of each material put into the Wisplight that is given back when an upgrade fails. Counts the Wisplight's own crafting materials, every upgrade it already had, and the failed attempt.",
                    new AcceptableValueRange<float>(MinRefund, MaxRefund)));

            FailRefundMax = plugin.BindShared(Section, "FailRefundMaxPercent", DefaultFailRefundMax,
                new ConfigDescription(
                    "Jewelcrafting only. Largest share, in percent, of each material given back when an upgrade fails. Each material rolls its own amount between the minimum and this value.",
                    new AcceptableValueRange<float>(MinRefund, MaxRefund)));

            RequiredTableLevel = plugin.BindShared(Section, "RequiredTableLevel", DefaultTableLevel,
                new ConfigDescription(
                    "Level of the upgrade station needed for every Wisplight upgrade: the Gemcutters Table with Jewelcrafting, the Workbench without it.",
                    new AcceptableValueRange<int>(MinTableLevel, MaxTableLevel)));

            RangePerLevel = plugin.BindShared(Section, "RangeIncreasePerLevel", DefaultRangePerLevel,
                new ConfigDescription(
                    "Percent added to the Wisplight's mist clearing radius for each upgrade level.",
                    new AcceptableValueRange<float>(MinRangePerLevel, MaxRangePerLevel)));

            // Only MaxLevel and UpgradeCost trigger a reapply here; changing any other setting
            // doesn't rerun WisplightUpgrade.Apply.
            MaxLevel.SettingChanged += (_, _) => WisplightUpgrade.Apply();
            UpgradeCost.SettingChanged += (_, _) => WisplightUpgrade.Apply();
        }

        internal static void PatchMods(Harmony harmony)
        {
            // Handed over before the Jewelcrafting check, so WisplightZenUI gets the Harmony
            // instance even when Jewelcrafting is missing.
            WisplightZenUI.Harmony = harmony;

            // Without Jewelcrafting neither the socket patches nor the gem watch is set up.
            if (!JewelcraftingAvailable) return;

            // The socket patches go in first, and then the Wisplight's gem is watched.
            WisplightJewelcrafting.PatchSockets(harmony);
            WisplightJewelcrafting.WatchWisplightGem();
        }
    }
}
