using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jewelcrafting;
using TMPro;
using UnityEngine;
using Xunit;
using Effect = Jewelcrafting.GemEffects.Effect;
using GemUtils = Jewelcrafting.Utils;

namespace CoreOverhaul.Tests
{
    // Wisplight upgrades, with Jewelcrafting's gem mode and sockets and ZenUI's crafting panel.
    public class WisplightTests : Scene
    {
        // One world for the process: the Wisplight ("Demister") with its orb, its materials, its plain recipe and both stations.
        private static readonly Lazy<World> world = new(Build);
        private static World W => world.Value;

        // Jewelcrafting is installed by the start and its Wisplight gem setting is on: gem mode, unless a test turns it off.
        public WisplightTests()
        {
            bool jewelcrafting = Wisplight.JewelcraftingAvailable;
            undo.Add(() => Wisplight.JewelcraftingAvailable = jewelcrafting);
            ZNetScene.instance = W.Scene;
            W.Db.Awake();
        }

        // Job 1. Without Jewelcrafting: max quality 1 + MaxLevel, one upgrade-only recipe at the workbench at RequiredTableLevel,
        // each step costing UpgradeCost times the step; the gem mode's level recipes leave; CopyOtherDB rebuilds it too.
        [Fact]
        public void UpgradeRecipe()
        {
            Wisplight.JewelcraftingAvailable = false;
            Set(Wisplight.RequiredTableLevel, 2);
            W.Db.Awake();
            Recipe recipe = Assert.Single(W.Db.m_recipes, WisplightUpgrade.IsOwnRecipe);
            Assert.Equal(("Recipe_WisplightUpgrade", W.Demister, 1, true, true, W.Workbench, 2), (recipe.name, recipe.m_item, recipe.m_amount,
                recipe.m_enabled, recipe.m_noCraftOnlyUpgrade, recipe.m_craftingStation, recipe.m_minStationLevel));
            Assert.Equal(4, W.Demister.m_itemData.m_shared.m_maxQuality);
            Assert.Equal("Wisp 5/15, Silver 5/15, BlackCore 1/3", Costs(recipe));

            Set(Wisplight.MaxLevel, 5);
            Set(Wisplight.UpgradeCost, "Wisp:2, Bogus:3, Silver:x");
            Assert.Equal(6, W.Demister.m_itemData.m_shared.m_maxQuality);
            Assert.Equal("Wisp 2/6", Costs(recipe));
            W.Db.m_recipes.Remove(recipe);
            W.Db.CopyOtherDB(W.Db);
            Assert.Contains(recipe, W.Db.m_recipes);
        }

        // Job 2. A carried level 3 Wisplight (quality 4) clears 10 × (1 + 0.25 × 3) = 17.5; the tooltip of quality 3 names 15.
        // In gem mode a wisplight power of 20 replaces the base: 35. An orb whose radius cannot be read gives 0, not -1.75.
        [Fact]
        public void RadiusPerLevel()
        {
            Wisplight.JewelcraftingAvailable = false;
            Player player = Make<Player>();
            ItemDrop.ItemData light = player.GetInventory().AddItem(W.Demister.gameObject, 1);
            light.m_quality = 4;
            player.EquipItem(light);
            SE_Demister effect = (SE_Demister)player.GetSEMan().AddStatusEffect(W.Effect);
            float Radius()
            {
                effect.UpdateStatusEffect(0.1f);
                return effect.m_ballInstance.GetComponentInChildren<ParticleSystemForceField>(true).endRange;
            }
            Assert.Equal(17.5f, Radius());
            Assert.EndsWith("\nMist radius: <color=orange>15 m</color>", ItemDrop.ItemData.GetTooltip(light, 3, false, 0f, 1, false));

            Wisplight.JewelcraftingAvailable = true;
            GemUtils.activeEffects[(player, Effect.wisplight)] = 20f;
            undo.Add(() => GemUtils.activeEffects.Remove((player, Effect.wisplight)));
            Assert.Equal(35f, Radius());

            GemUtils.activeEffects.Remove((player, Effect.wisplight));
            GameObject orb = W.Effect.m_ballPrefab;
            W.Effect.m_ballPrefab = new GameObject("Orb without a field");
            undo.Add(() => { W.Effect.m_ballPrefab = orb; cache.SetValue(null, unread); });
            cache.SetValue(null, unread);
            Assert.Equal(0f, Radius());
            Assert.DoesNotContain("Mist radius", ItemDrop.ItemData.GetTooltip(light, 3, false, 0f, 1, false));
        }

        // Job 3. Gem mode: one recipe per level at the Gemcutter's Table. The panel shows the Purple gem's 40% chance for the
        // first step. A certain cut upgrades (Wisp 15 -> 10); a failed one takes the step's materials and the Wisplight, and
        // gives back 20% of all put in: Wisp 4 + 5 + 10 -> 4, Silver 15 -> 3, BlackCore 3 -> 1. Each cut raises the skill by 1.
        [Fact]
        public void GemUpgrade()
        {
            List<Recipe> levels = W.Db.m_recipes.Where(WisplightUpgrade.IsOwnRecipe).ToList();
            Assert.Equal(["Recipe_WisplightUpgrade_1", "Recipe_WisplightUpgrade_2", "Recipe_WisplightUpgrade_3"], levels.Select(recipe => recipe.name));
            Assert.All(levels, recipe => Assert.Equal((W.Table, 1, "Wisp 5/15, Silver 5/15, BlackCore 1/3"),
                (recipe.m_craftingStation, recipe.m_minStationLevel, Costs(recipe))));

            Player player = Make<Player>();
            ItemDrop.ItemData light = player.GetInventory().AddItem(W.Demister.gameObject, 1);
            foreach (string name in new[] { "Wisp", "Silver", "BlackCore" })
                player.GetInventory().AddItem(W.Db.GetItemPrefab(name), name == "BlackCore" ? 3 : 15);
            undo.Add(() => SkillManager.SkillExtensions.levels.Remove((player, "Jewelcrafting")));
            InventoryGui gui = Make<InventoryGui>("InventoryGui");
            gui.m_recipeDecription = Make<TMP_Text>("Description");
            gui.m_itemCraftType = Make<TMP_Text>("CraftType");
            bool shrunk = GemStones.ChangeDisplay.displayGemChance;
            undo.Add(() => GemStones.ChangeDisplay.displayGemChance = shrunk);
            Localization.instance.AddWord("jc_gem_cutting_warning", "Chance $1%");
            undo.Add(() => Localization.instance.AddWord("jc_gem_cutting_warning", "$jc_gem_cutting_warning"));

            Set(Jewelcrafting.Jewelcrafting.gemUpgradeChances["$jc_purple_socket"], 40f);
            gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(levels[0], light);
            gui.UpdateRecipe(player, 0f);
            Assert.Equal("Chance 40%", gui.m_itemCraftType.text);

            (gui.m_craftRecipe, gui.m_craftUpgradeItem) = (levels[0], light);
            Set(Jewelcrafting.Jewelcrafting.gemUpgradeChances["$jc_purple_socket"], 100f);
            gui.DoCrafting(player);
            Assert.Equal((2, "Demister 1, Wisp 10, Silver 10, BlackCore 2", 1f), (light.m_quality, Held(player), Skill(player)));

            Set(Wisplight.FailRefundMin, 20f);
            Set(Wisplight.FailRefundMax, 20f);
            Set(Jewelcrafting.Jewelcrafting.gemUpgradeChances["$jc_adv_purple_socket"], 0f);
            gui.DoCrafting(player);
            Assert.Equal(("Wisp 4, Silver 3, BlackCore 1", 2f), (Held(player), Skill(player)));
        }

        // Job 4. A quality 3 Wisplight at (1,2) of a 4-wide socket inventory is kept as "9:3" on the host; a plain one read
        // back there gets quality 3; with no upgraded Wisplight left the key goes.
        [Fact]
        public void SocketLevels()
        {
            ItemDrop.ItemData host = new();
            Socketable sockets = new() { Item = host };
            Inventory Sockets(int quality)
            {
                Inventory inventory = new("Sockets", 4, 3);
                ItemDrop.ItemData light = inventory.AddItem(W.Demister.gameObject, 1);
                (light.m_quality, light.m_gridPos) = (quality, new Vector2i(1, 2));
                return inventory;
            }
            sockets.SaveSocketsInventory(Sockets(3));
            Assert.Equal("9:3", host.m_customData["WisplightUpgrades_SocketLevels"]);
            sockets.savedInventory = Sockets(1);
            Assert.Equal(3, sockets.ReadInventory().GetAllItems()[0].m_quality);
            sockets.SaveSocketsInventory(Sockets(1));
            Assert.False(host.m_customData.ContainsKey("WisplightUpgrades_SocketLevels"));
        }

        // Job 5. Once the database is up, ZenUI's panel drops a level recipe handed in without an item, keeps it with one and
        // keeps other recipes; the clone it makes for level recipe 3 has quality 3.
        [Fact]
        public void ZenUICraftingPanel()
        {
            Recipe third = W.Db.m_recipes.Single(recipe => recipe.name == "Recipe_WisplightUpgrade_3");
            ItemDrop.ItemData light = new() { m_shared = W.Demister.m_itemData.m_shared };
            ZenUI.Section.CraftingPanel panel = new();
            panel.InventoryGui_AddRecipeToList(third, null);
            panel.InventoryGui_AddRecipeToList(third, light);
            panel.InventoryGui_AddRecipeToList(W.Plain, null);
            Assert.Equal([(third, light), (W.Plain, null)], panel.m_recipes);
            Assert.Equal((3, 1), (panel.GetRecipeItemClone(third).m_quality, panel.GetRecipeItemClone(W.Plain).m_quality));
        }

        // The plain radius cache, unread (0) as the plug-in starts it; tests put it back to read the orb anew.
        private static readonly FieldInfo cache = AccessTools.Field(typeof(WisplightUpgrade), "defaultRange");
        private static readonly object unread = 0f;

        private static float Skill(Player player) => SkillManager.SkillExtensions.GetSkillFactor(player, "Jewelcrafting") * 100f;

        private static string Held(Player player) =>
            string.Join(", ", player.GetInventory().GetAllItems().Select(item => $"{item.m_dropPrefab.name} {item.m_stack}"));

        // Each material's amount at the first and third upgrade (qualities 2 and 4); "!" would mark one given back.
        private static string Costs(Recipe recipe) =>
            string.Join(", ", recipe.m_resources.Select(cost => $"{cost.m_resItem.name} {cost.GetAmount(2)}/{cost.GetAmount(4)}{(cost.m_recover ? "!" : "")}"));

        private sealed class World
        {
            public ObjectDB Db;
            public ZNetScene Scene;
            public ItemDrop Demister;
            public SE_Demister Effect;
            public Recipe Plain;
            public CraftingStation Workbench, Table;
        }

        private static World Build()
        {
            World w = new() { Scene = new GameObject("ZNetScene").AddComponent<ZNetScene>() };
            w.Workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            w.Scene.m_prefabs.Add(w.Workbench.gameObject);
            w.Scene.Awake();
            w.Table = API.GetGemcuttersTable().GetComponent<CraftingStation>();
            w.Db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            ItemDrop Item(string name)
            {
                ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
                (item.m_itemData.m_shared.m_name, item.m_itemData.m_dropPrefab) = ("$item_" + name.ToLowerInvariant(), item.gameObject);
                w.Db.m_items.Add(item.gameObject);
                return item;
            }
            w.Demister = Item("Demister");
            GameObject orb = new("demister_ball");
            GameObject field = new("Demister");
            field.transform.SetParent(orb.transform);
            field.AddComponent<Demister>();
            field.AddComponent<ParticleSystemForceField>().endRange = 10f;
            w.Effect = ScriptableObject.CreateInstance<SE_Demister>();
            (w.Effect.name, w.Effect.m_ballPrefab) = ("Demister", orb);
            (w.Demister.m_itemData.m_shared.m_itemType, w.Demister.m_itemData.m_shared.m_equipStatusEffect) = (ItemDrop.ItemData.ItemType.Utility, w.Effect);
            ItemDrop wisp = Item("Wisp");
            Item("Silver");
            Item("BlackCore");
            w.Plain = ScriptableObject.CreateInstance<Recipe>();
            (w.Plain.name, w.Plain.m_item) = ("Recipe_Demister", w.Demister);
            w.Plain.m_resources = [new Piece.Requirement { m_resItem = wisp, m_amount = 4 }];
            w.Db.m_recipes.Add(w.Plain);
            return w;
        }
    }
}
