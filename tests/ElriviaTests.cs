using System.Linq;
using Elrivia.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace CoreOverhaul.Tests
{
    // Elrivia UI integrations. The start installs Elrivia's stand-in with its plug-in disabled; each test
    // turns it on (ElriviaState.Running) and everything it changes is put back.
    public class ElriviaTests : Scene
    {
        public ElriviaTests()
        {
            bool enabled = Plugin.Instance.enabled;
            undo.Add(() => Plugin.Instance.enabled = enabled);
            Plugin.Instance.enabled = true;
        }

        // Job 1. Elrivia shows its own upgrade preview: the game's text stays as it is (with Elrivia disabled the old
        // value is put in front, as CombatTests.UpgradePreviewShowsOldAndNewStats checks).
        [Fact]
        public void UpgradePreviewStepsAsideWhileElriviaRuns()
        {
            Set(UpgradeChanges.Enabled, true);
            var gui = UpgradeTab();
            gui.UpdateRecipe(null, 0f);
            Assert.Equal("\n$inventory_slash: 41.123", gui.m_recipeDecription.text);
        }

        // Job 2. A new card moves its lower rows down 26 (from 118 to 144 below its top), grows 26 taller, holds the bar at
        // (0,-118), and its Tick refreshes the bar for the local player (a chest at -4%).
        [Fact]
        public void LoadBarOnTheStatCard()
        {
            Player player = Local();
            var chest = new ItemDrop.ItemData { m_equipped = true };
            (chest.m_shared.m_itemType, chest.m_shared.m_movementModifier) = (ItemDrop.ItemData.ItemType.Chest, -0.04f);
            player.GetInventory().m_inventory.Add(chest);

            var (card, root) = Card();
            Assert.Equal([-144f, -168f, -192f, -216f], new[] { "ResistLabel", "Resist", "EffectsLabel", "Effects" }
                .Select(row => ((RectTransform)root.Find(row)).anchoredPosition.y));
            Assert.Equal(root.sizeDelta.y + 26f, card.Height);
            var bar = (RectTransform)root.Find("CoreOverhaul_EquipLoad");
            Assert.Equal(new Vector2(0f, -118f), bar.anchoredPosition);
            card.Tick();
            Assert.Equal("Medium · -4% speed", bar.Find("Label").GetComponent<TMP_Text>().text);
        }

        // Job 3. The card's armor number ("Left") gets a hover; once the card shows the armor, a frame places it over the
        // number's line and fills its tooltip with the same example hits as the inventory's armor tooltip for the local player.
        [Fact]
        public void ArmorHoverOnTheStatCard()
        {
            Player player = Local();
            player.m_bodyArmor = 40f;
            var (card, root) = Card();
            TMP_Text armor = root.Find("Left").GetComponent<TMP_Text>();
            var hover = armor.transform.Find("CoreOverhaul_ArmorHover").GetComponent<ElriviaArmorHover>();
            Assert.Same(armor, hover.Stats);
            var inventory = Make<InventoryGui>("InventoryGui");
            inventory.m_armor = Make<TextMeshProUGUI>("Armor");
            inventory.UpdateCharacterStats(player);

            card.Tick();
            UnityEngine.Object.StepFrame(0.02f);
            var area = (RectTransform)hover.transform;
            Assert.Equal((new Vector2(0f, -18f), new Vector2(240f, 18f)), (area.anchoredPosition, area.sizeDelta));
            string text = hover.GetComponent<UITooltip>().m_text;
            Assert.StartsWith("20 damage hit: you take", text);
            Assert.Equal(inventory.m_armor.GetComponent<UITooltip>().m_text, text);
        }

        // Job 4. A level-1 Dead Raiser's tip names the station of level 2, the forge, not the galdr table of its recipe.
        [Fact]
        public void StaffTipShowsTheNextLevelsStation()
        {
            CraftingStation Station(string prefab, string name)
            {
                var station = Prefab(prefab).AddComponent<CraftingStation>();
                station.m_name = name;
                return station;
            }
            var staff = Prefab("StaffSkeleton").AddComponent<ItemDrop>();
            (staff.m_itemData.m_shared.m_name, staff.m_itemData.m_shared.m_maxQuality) = ("$item_staffskeleton", 4);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.m_item, recipe.m_craftingStation) = (staff, Station("piece_magetable", "$piece_magetable"));
            var db = Make<ObjectDB>("ObjectDB");
            db.m_items.Add(staff.gameObject);
            db.m_recipes.Add(recipe);
            var scene = Make<ZNetScene>("ZNetScene");
            scene.m_prefabs.Add(Station("forge", "$piece_forge").gameObject);
            scene.Awake();

            Assert.Equal("$piece_forge", ItemTip.Station(new ItemDrop.ItemData { m_shared = staff.m_itemData.m_shared, m_quality = 1 }, 1));
        }

        // Job 5. A full 8 x 4 under the weight limit: the row comes through Elrivia's ExtraRows. The first tick has
        // Elrivia apply its rows (bought 4 kept under "invrows"), the next raises Extra to 1, which Elrivia applies.
        [Fact]
        public void WeightInventoryRowsThroughElrivia()
        {
            var (extra, applied, bought) = (ExtraRows.Extra.Value, ExtraRows._applied, ExtraRows.Base);
            undo.Add(() => { ExtraRows.Extra.Value = extra; (ExtraRows._applied, ExtraRows.Base) = (applied, bought); });
            Player player = Local();
            for (int i = 0; i < 32; i++)
            {
                var item = new ItemDrop.ItemData { m_gridPos = new Vector2i(i % 8, i / 8) };
                item.m_shared.m_weight = 1f;
                player.GetInventory().m_inventory.Add(item);
            }

            player.OnInventoryChanged();
            Assert.Equal((0, -1, 4), (ExtraRows.Extra.Value, ExtraRows._applied, player.GetInventory().GetHeight()));
            Time.time += 10f;
            player.Update();
            Assert.True(player.TryGetUniqueKeyValue("invrows", out string rows) && rows == "4");
            player.Update();
            Assert.Equal((1, 1, 4, 5), (ExtraRows.Extra.Value, ExtraRows._applied, ExtraRows.Base, player.GetInventory().GetHeight()));
        }

        // Job 6. A level 3 Wisplight (quality 4) worn only in Elrivia's mod slots widens the orb's 10 m radius to
        // 10 × (1 + 0.25 × 3) = 17.5 (outside Jewelcrafting's gem mode).
        [Fact]
        public void WisplightInModSlotsCountsForTheLevel()
        {
            bool jewelcrafting = Wisplight.JewelcraftingAvailable;
            undo.Add(() => Wisplight.JewelcraftingAvailable = jewelcrafting);
            Wisplight.JewelcraftingAvailable = false;
            // The Wisplight found in the database and its cached plain radius go back as they were.
            foreach (var field in new[] { "demister", "defaultRange" }.Select(name => AccessTools.Field(typeof(WisplightUpgrade), name)))
            {
                object value = field.GetValue(null);
                undo.Add(() => field.SetValue(null, value));
            }
            var orb = new GameObject("demister_ball");
            var ball = new GameObject("Demister");
            ball.transform.SetParent(orb.transform);
            ball.AddComponent<Demister>();
            ball.AddComponent<ParticleSystemForceField>().endRange = 10f;
            var effect = ScriptableObject.CreateInstance<SE_Demister>();
            (effect.name, effect.m_ballPrefab) = ("Demister", orb);
            var demister = Prefab("Demister").AddComponent<ItemDrop>();
            (demister.m_itemData.m_shared.m_name, demister.m_itemData.m_shared.m_equipStatusEffect) = ("$item_demister", effect);
            var db = Make<ObjectDB>("ObjectDB");
            db.m_items.Add(demister.gameObject);
            db.Awake();
            Player player = Local();
            var shown = (SE_Demister)player.GetSEMan().AddStatusEffect(effect);
            float Radius()
            {
                shown.UpdateStatusEffect(0.1f);
                return shown.m_ballInstance.GetComponentInChildren<ParticleSystemForceField>(true).endRange;
            }

            Assert.Equal(10f, Radius());
            ModSlots.Items.Add(new ItemDrop.ItemData { m_shared = demister.m_itemData.m_shared, m_quality = 4 });
            undo.Add(ModSlots.Items.Clear);
            Assert.Equal(17.5f, Radius());
        }

        // Helpers.

        // A new stat card on a root destroyed after the test.
        private (StatsCard Card, RectTransform Root) Card()
        {
            var root = new GameObject("Card", typeof(RectTransform));
            made.Add(root);
            return (new StatsCard((RectTransform)root.transform), (RectTransform)root.transform);
        }
    }
}
