// Stand-in for the Jewelcrafting mod (gems, sockets, the Gemcutter's Table), as the plug-in calls and patches it.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Jewelcrafting
{
    [BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.0.0")]
    public class Jewelcrafting : BaseUnityPlugin
    {
        public enum Toggle { Off = 0, On = 1 }

        public static ConfigEntry<Toggle> wisplightGem;
        // Cutting chance in percent, by gem name ("$jc_red_socket", "$jc_adv_red_socket" ...).
        public static readonly Dictionary<string, ConfigEntry<float>> gemUpgradeChances = new Dictionary<string, ConfigEntry<float>>();
        public static ConfigEntry<float> upgradeChanceIncrease;
        public static ConfigEntry<Toggle> additiveSkillBonus;

        private void Awake()
        {
            wisplightGem = Config.Bind("2 - Socket System", "Wisplight Gem", Toggle.On, "Makes the Wisplight a gem.");
            upgradeChanceIncrease = Config.Bind("2 - Socket System", "Upgrade Chance Increase", 20f, "Percent added to every cutting chance at skill level 100.");
            additiveSkillBonus = Config.Bind("2 - Socket System", "Additive Skill Bonus", Toggle.Off, "Adds the skill bonus to the chance instead of multiplying it.");
            // The Simple, Advanced and Perfect gem of each color the plug-in's ReferenceGemColor names: Purple (its default), Red.
            foreach (string color in new[] { "Purple", "Red" })
                foreach ((string tier, string prefix) in new[] { ("Simple", "$jc_"), ("Advanced", "$jc_adv_"), ("Perfect", "$jc_perfect_") })
                    gemUpgradeChances[prefix + color.ToLowerInvariant() + "_socket"] =
                        Config.Bind("Socket Upgrade Chances", $"{tier} {color}", 50f, $"Chance in percent that cutting the {tier} {color} gem succeeds.");
            // The Gemcutter's Table, a prefab: inactive, so its station does not wake as a built one would.
            API.gemcuttersTable = new GameObject("op_transmution_table");
            API.gemcuttersTable.SetActive(false);
            API.gemcuttersTable.AddComponent<CraftingStation>();
        }
    }

    public static class GemStones
    {
        public static class ChangeDisplay
        {
            // Set once the crafting panel's description has made room for the gem chance.
            public static bool displayGemChance;
        }
    }

    public static class API
    {
        public class GemInfo
        {
            public string gemPrefab;
        }

        public static GameObject gemcuttersTable;
        // The gems in each item's sockets, in socket order; an empty socket is null.
        public static readonly Dictionary<ItemDrop.ItemData, List<GemInfo>> socketedGems = new Dictionary<ItemDrop.ItemData, List<GemInfo>>();

        public static GameObject GetGemcuttersTable() => gemcuttersTable;
        public static List<GemInfo> GetGems(ItemDrop.ItemData item) => socketedGems.TryGetValue(item, out List<GemInfo> gems) ? gems : null;
    }

    public static class Utils
    {
        // The power of each gem effect a player wears.
        public static readonly Dictionary<(Player, GemEffects.Effect), float> activeEffects = new Dictionary<(Player, GemEffects.Effect), float>();

        public static float GetEffect(Player player, GemEffects.Effect effect) => activeEffects.TryGetValue((player, effect), out float power) ? power : 0f;
    }

    // The sockets of one item: Jewelcrafting saves their gems as an inventory and reads it back.
    public class Socketable : ItemDataManager.ItemData
    {
        public Inventory savedInventory;

        public void SaveSocketsInventory(Inventory inv) => savedInventory = inv;
        public Inventory ReadInventory() => savedInventory;
    }
}

namespace Jewelcrafting.GemEffects
{
    public enum Effect { wisplight, gematurgy }
}
