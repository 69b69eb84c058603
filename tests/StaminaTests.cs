/*
 * Runs the stamina, equip load, inventory, encumbrance and food changes through the player,
 * attack, status effect and object database methods, and checks the numbers they leave behind.
 * Local makes the player every check is made on. Carry loads that player's inventory with weight
 * or with an equipped movement penalty. Enemy puts a hostile creature within range. A second
 * player from Make is not local and shows what stays unchanged. All tests share Time.time, so the
 * constructor, Dispose and Enemy move it forward, and an enemy must exist before the call it is
 * meant to affect.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

namespace CoreOverhaul.Tests
{
    // Stamina, equip load, weight-based inventory, Burdened and food, through the game's own calls.
    public class StaminaTests : Scene
    {
        // Far from anything other tests build, so the combat scan sees only this test's creatures.
        private static readonly Vector3 Spot = new Vector3(7000f, 0f, -7000f);

        // Time moves past the combat linger and the scan's cache on the way in and out.
        public StaminaTests() => Time.time += 10f;

        public override void Dispose()
        {
            base.Dispose();
            Time.time += 10f;
        }

        /// <summary>
        /// Offsets run along x from Spot, so metersAway is the distance to a player made with the
        /// default 0: Enemy's creature sits 10 m out and damage targets sit 2 m out.
        /// </summary>
        private T Make<T>(float metersAway = 0f) where T : Character => Make<T>(at: Spot + new Vector3(metersAway, 0f, 0f));

        /// <summary>
        /// Starts at 50 rather than full, so a waived cost (still 50) and a paid one (below 50)
        /// both show. The assignment makes this player the local one; a second player from Make is
        /// not, and in these tests it pays costs the local player is spared.
        /// </summary>
        private Player Local(float stamina = 50f)
        {
            Player player = Make<Player>();
            player.m_stamina = stamina;
            return Player.m_localPlayer = player;
        }

        // A hostile MonsterAI creature 10 m away; the scan sees it once time moves on.
        private Character Enemy(bool alerted)
        {
            Character enemy = Make<Character>(10f);
            // The monster faction makes it hostile to the player; alerted only sets whether its
            // MonsterAI has noticed anything, and in these tests both values lead to paid costs.
            enemy.m_faction = Character.Faction.ForestMonsters;
            enemy.gameObject.AddComponent<MonsterAI>().m_alerted = alerted;
            Time.time += 1f;
            return enemy;
        }

        /// <summary>
        /// An item is marked equipped only when it has a movement penalty, so weight-only items are
        /// carried but not worn. The item goes straight into the list with no inventory call, so
        /// tests that need rows recomputed call OnInventoryChanged themselves; y and x set its grid
        /// cell.
        /// </summary>
        private static ItemDrop.ItemData Carry(Player player, float weight = 0f, float movement = 0f, int y = 0, int x = 0)
        {
            var item = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y), m_equipped = movement != 0f };
            item.m_shared.m_weight = weight;
            item.m_shared.m_movementModifier = movement;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
            player.GetInventory().m_inventory.Add(item);
            return item;
        }

        /// <summary>
        /// Only the stamina cost is set and every other Start argument is null; the attack is
        /// returned so a bow shot can be fired from it.
        /// </summary>
        private static Attack Swing(Player player, float stamina)
        {
            var attack = new Attack { m_attackStamina = stamina };
            attack.Start(player, null, null, null, null, null, null, 0f, 0f);
            return attack;
        }

        [Fact]
        public void FreeStaminaOutOfCombat()
        {
            Player p = Local();
            p.UseStamina(10f);
            Assert.Equal(50f, p.m_stamina);
            p.m_stamina = 0f;
            // At zero stamina out of combat a 5 cost is still allowed, but a 400 load makes
            // HaveStamina false, so over encumbrance ends the waiver; the load is removed before
            // the next steps.
            Assert.True(p.HaveStamina(5f));
            ItemDrop.ItemData load = Carry(p, 400f);
            Assert.False(p.HaveStamina(5f));
            p.GetInventory().m_inventory.Remove(load);

            p.m_stamina = 40f;

            // A player that is not local pays: 10 of its stamina is spent, leaving 90.
            Player other = Make<Player>();
            other.UseStamina(10f);
            Assert.Equal(90f, other.m_stamina);

            // With the feature off, the local player pays, 40 to 30; the feature is switched back
            // on before the assert so a failure does not leave the shared setting off.
            FreeStamina.Enabled.Value = false;
            p.UseStamina(10f);
            FreeStamina.Enabled.Value = true;
            Assert.Equal(30f, p.m_stamina);

            // An alerted enemy 10 m away makes the next cost paid again: 30 to 20.
            Enemy(alerted: true);
            p.UseStamina(10f);
            Assert.Equal(20f, p.m_stamina);
        }

        // Ocean swimming, attacks, bow draws and blocks near an enemy, harpoon drag and a waived swing that lands all pay.
        [Fact]
        public void FreeStaminaExceptionsStillCost()
        {
            Player p = Local();
            // Swimming with no heightmap at the spot stays free.
            p.OnSwimming(Vector3.zero, 1f);
            Assert.Equal(50f, p.m_stamina);
            // An ocean heightmap at the player's spot makes the swimming count, and the next 5 is
            // paid: 50 to 45.
            Heightmap sea = Make<Heightmap>("sea");
            sea.transform.position = Spot;
            sea.m_biome = Heightmap.Biome.Ocean;
            p.OnSwimming(Vector3.zero, 1f);
            p.UseStamina(5f);
            // Taken out of the shared heightmap list before asserting, so later tests find no
            // ocean at Spot even if the assert fails.
            Heightmap.s_heightmaps.Remove(sea);
            Assert.Equal(45f, p.m_stamina);

            // The harpoon pull charges its attacker on each update: one second costs 4, 45 to 41.
            var harpooned = ScriptableObject.CreateInstance<SE_Harpooned>();
            harpooned.m_attacker = p;
            harpooned.UpdateStatusEffect(1f);
            Assert.Equal(41f, p.m_stamina);

            Character enemy = Enemy(alerted: false);
            // Near the enemy the swing's 8 is paid once, 41 to 33; the bow draw and the wooden
            // shield block then cost 13 between them, 33 to 20.
            Swing(p, 8f);
            p.UseStamina(8f);
            Assert.Equal(33f, p.m_stamina);
            p.UpdateAttackBowDraw(null, 0.1f);
            p.m_leftItem = new ItemDrop.ItemData { m_dropPrefab = new GameObject("ShieldWood"), m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Shield } };
            p.BlockAttack(new HitData(), null);
            Assert.Equal(20f, p.m_stamina);

            // With the enemy gone and the clock moved on, the swing is free again. The two hits on
            // a target 2 m away charge its 8 only once, 20 to 12, so a second landing hit adds
            // nothing.
            Character.s_characters.Remove(enemy);
            Time.time += 1f;
            Swing(p, 8f);
            Assert.Equal(20f, p.m_stamina);
            Character target = Make<Character>(2f);
            target.Damage(new HitData { m_attacker = p });
            target.Damage(new HitData { m_attacker = p });
            Assert.Equal(12f, p.m_stamina);
        }

        // A bow draw waived out of combat is paid by the arrow that hits.
        [Fact]
        public void WaivedDrawIsPaidByTheShotThatHits()
        {
            Player p = Local();
            // The drawn shot is free when it is released, so stamina stays at 50; the ranged hit
            // then charges 3, 50 to 47.
            p.UpdateAttackBowDraw(null, 0.1f);
            Attack shot = Swing(p, 0f);
            shot.FireProjectileBurst();
            Assert.Equal(50f, p.m_stamina);
            Make<Character>(2f).Damage(new HitData { m_attacker = p, m_ranged = true });
            Assert.Equal(47f, p.m_stamina);
        }

        [Fact]
        public void OverEncumberedDrainOutOfCombat()
        {
            Player p = Local();
            Carry(p, 400f);
            // One second with a 400 load drains 5 out of combat; with an enemy near, the next
            // second drains 10, 45 to 35.
            p.UpdateStats(1f);
            Assert.Equal(45f, p.m_stamina);
            Enemy(alerted: false);
            p.UpdateStats(1f);
            Assert.Equal(35f, p.m_stamina);
        }

        [Fact]
        public void SlowerStaminaRegenWhileBlocking()
        {
            Player p = Local();
            // Blocking drops the regen factor to 0.33; with the setting off it is 0.8.
            p.m_blocking = true;
            p.UpdateStats(1f);
            Assert.Equal(0.33f, p.m_regenFactor, 1e-4f);
            Set(FreeStamina.SlowerBlockingRegen, false);
            p.UpdateStats(1f);
            Assert.Equal(0.8f, p.m_regenFactor, 1e-4f);
        }

        [Fact]
        public void SlowerRunAndJumpSkillGain()
        {
            Skills skills = Make<Skills>("skills");
            // Run and Jump keep half of each raise, 0.5 from 1, while Swords keeps all of it.
            skills.RaiseSkill(Skills.SkillType.Run, 1f);
            skills.RaiseSkill(Skills.SkillType.Jump, 1f);
            skills.RaiseSkill(Skills.SkillType.Swords, 1f);
            Assert.Equal(0.5f, skills.GetSkill(Skills.SkillType.Run).m_accumulator, 1e-4f);
            Assert.Equal(0.5f, skills.GetSkill(Skills.SkillType.Jump).m_accumulator, 1e-4f);
            Assert.Equal(1f, skills.GetSkill(Skills.SkillType.Swords).m_accumulator, 1e-4f);
        }

        // A chest at 5% is heaviness 0.5 between the default light 0 and heavy 10.
        [Fact]
        public void EquipLoadScalesArmorDodgeAndStagger()
        {
            Player p = Local();
            // From 100 armor, 10 stagger and a unit dodge motion, half heaviness gives 105 armor,
            // 0.975 of the motion and 8 stagger, with dodge stamina at 11.25.
            Carry(p, movement: -0.05f);
            p.m_bodyArmor = 100f;
            p.m_inDodge = true;
            p.AddRootMotion(Vector3.right);
            p.AddStaggerDamage(10f, Vector3.zero);
            Assert.Equal(105f, p.GetBodyArmor(), 1e-3f);
            Assert.Equal(11.25f, p.GetDodgeStaminaUse(), 1e-3f);
            Assert.Equal(0.975f, p.m_rootMotion.x, 1e-3f);
            Assert.Equal(8f, p.m_staggerDamage, 1e-3f);

            // The same chest on a player that is not local leaves armor at 100.
            Player other = Make<Player>();
            Carry(other, movement: -0.05f);
            other.m_bodyArmor = 100f;
            Assert.Equal(100f, other.GetBodyArmor(), 1e-3f);
        }

        // Light gear stretches a measured 0.4 s window to 0.52 s; heavy gear then cuts it to 0.3 s.
        [Fact]
        public void DodgeInvincibilityWindowFollowsLoad()
        {
            Player p = Local();
            float start = Time.time;
            // Sets the clock to an offset from the test's start, runs one step and reports whether
            // the dodge is still invincible.
            bool At(float t, Action act) { Time.time = start + t; act(); return p.m_dodgeInvincible; }
            p.m_queuedDodge = true;
            // A dodge with light gear: OnDodgeMortal at 0.4 s does not end it, 0.5 s is still
            // inside, and 0.53 s is past 0.52.
            Assert.True(At(0f, () => p.UpdateDodge(0f)));
            Assert.True(At(0.4f, p.OnDodgeMortal));
            Assert.True(At(0.5f, () => p.UpdateDodge(0f)));
            Assert.False(At(0.53f, () => p.UpdateDodge(0f)));

            // A second dodge 10 s later, with a 10% penalty equipped, is invincible at 0.29 s and
            // no longer at 0.31 s.
            Carry(p, movement: -0.1f);
            p.m_queuedDodge = true;
            Assert.True(At(10f, () => p.UpdateDodge(0f)));
            Assert.True(At(10.29f, () => p.UpdateDodge(0f)));
            Assert.False(At(10.31f, () => p.UpdateDodge(0f)));
        }

        // The bar under the vanilla player panel, its tooltip at 4% and its placement beside the bar.
        [Fact]
        public void LoadBarInTheInventoryPanel()
        {
            // The tooltip prefab gets a Bkg child with a RectTransform, and the grid's element
            // prefab carries the UITooltip that the bar's tooltip is built from.
            var tooltipPrefab = new GameObject("Tooltip");
            new GameObject("Bkg", typeof(RectTransform)).transform.SetParent(tooltipPrefab.transform, false);
            var element = new GameObject("Element");
            element.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;
            var guiObject = new GameObject("Inventory");
            // The object stays inactive while its fields are set, because Unity runs Awake on the
            // added components only when the object becomes active at the SetActive(true) below.
            guiObject.SetActive(false);
            InventoryGui gui = guiObject.AddComponent<InventoryGui>();
            gui.m_playerGrid = guiObject.AddComponent<InventoryGrid>();
            gui.m_playerGrid.m_elementPrefab = element;
            gui.m_armor = Make<TextMeshProUGUI>("Armor");
            gui.m_player = new GameObject("Player", typeof(RectTransform)).GetComponent<RectTransform>();
            guiObject.SetActive(true);
            Player p = Local();
            Carry(p, movement: -0.04f);

            // The bar is created under m_player by this call; at a 4% penalty the fill's right
            // anchor sits at 4/15 of the track.
            gui.UpdateCharacterStats(p);
            Transform bar = gui.m_player.Find("CoreOverhaul_EquipLoad");
            UITooltip tooltip = bar.GetComponent<UITooltip>();
            Assert.Equal("Medium · -4% speed", bar.Find("Label").GetComponent<TMP_Text>().text);
            Assert.Equal(4f / 15f, ((RectTransform)bar.Find("Track").Find("Fill")).anchorMax.x, 1e-3f);
            Assert.Equal("Medium gear", tooltip.m_topic);
            Assert.Contains("Dodge stamina cost: <color=orange>105%</color>", tooltip.m_text);

            Assert.Equal(new Vector3(60f, -56f, 0f), Hover(tooltip).transform.position);

            // Turning the setting off deactivates the same bar object rather than removing it.
            Set(EquipLoad.Enabled, false);
            gui.UpdateCharacterStats(p);
            Assert.False(bar.gameObject.activeSelf);
        }

        // 32 items fill 8 x 4 under the weight limit: one row is added, and given back once it empties.
        [Fact]
        public void WeightBasedInventoryRows()
        {
            Player p = Local();
            Inventory inventory = p.GetInventory();
            // Weight 1 each, placed row by row: i / 8 is the row and i % 8 the column, so rows 0
            // to 3 are full.
            for (int i = 0; i < 32; i++) Carry(p, 1f, y: i / 8, x: i % 8);
            var log = new StringWriter();
            // Console output is captured only around the one change and put back before any assert
            // can fail.
            TextWriter console = Console.Out;
            Console.SetOut(log);
            WeightInventory.LogRows.Value = true;
            p.OnInventoryChanged();
            WeightInventory.LogRows.Value = false;
            Console.SetOut(console);
            // The full four rows gain a fifth, so the height is 5.
            Assert.Equal(5, inventory.GetHeight());
            Assert.Contains("Inventory rows: Elrivia False, bought 4, extra 0, most 1, height 4, free cells 0, weight 32/300", log.ToString());

            // Filling that fifth row as well adds no sixth.
            for (int x = 0; x < 8; x++) Carry(p, 1f, y: 4, x: x);
            p.OnInventoryChanged();
            Assert.Equal(5, inventory.GetHeight());

            // Emptying row 4 and removing the item at 0,0 leaves 31 items in four rows; the now
            // empty fifth row is given back, height 4.
            inventory.m_inventory.RemoveAll(item => item.m_gridPos.y == 4 || item == inventory.m_inventory[0]);
            p.OnInventoryChanged();
            Assert.Equal(4, inventory.GetHeight());

            // The new item goes to 0,0 and fills four rows again, but 431 weight is over the 300
            // limit, so no row is added.
            Carry(p, 400f);
            p.OnInventoryChanged();
            Assert.Equal(4, inventory.GetHeight());

            // An item already in row 4 of a fresh local player keeps the fifth row when
            // DropInvalidItems checks the inventory.
            Player loaded = Local();
            Carry(loaded, y: 4);
            loaded.DropInvalidItems();
            Assert.Equal(5, loaded.GetInventory().GetHeight());
        }

        // Carry weight 300 with the 0.2 allowance: over encumbered past 360, slowed from 300 on.
        [Fact]
        public void GradualEncumbrance()
        {
            Player p = Local();
            ItemDrop.ItemData load = Carry(p, 330f);
            // 330 is 30 past the 300 where slowing starts; run and jog speed both drop to 0.8.
            Assert.Equal(0.8f, p.GetRunSpeedFactor(), 1e-3f);
            Assert.Equal(0.8f, p.GetJogSpeedFactor(), 1e-3f);
            Assert.False(p.IsEncumbered());
            // Exactly 360 is still not over encumbered; 360.5 is.
            load.m_shared.m_weight = 360f;
            Assert.False(p.IsEncumbered());
            load.m_shared.m_weight = 360.5f;
            Assert.True(p.IsEncumbered());

            // The same 330 on a player that is not local leaves run speed at 1.
            Player other = Make<Player>();
            Carry(other, 330f);
            Assert.Equal(1f, other.GetRunSpeedFactor(), 1e-3f);
        }

        [Fact]
        public void BurdenedStatusEffect()
        {
            // The source database holds an Encumbered effect with an icon; copying it into db adds
            // exactly one Burdened effect that reuses that icon.
            var encumbered = ScriptableObject.CreateInstance<StatusEffect>();
            encumbered.name = "Encumbered";
            encumbered.m_icon = new Sprite();
            ObjectDB source = Make<ObjectDB>("source");
            source.m_StatusEffects = [encumbered];
            ObjectDB db = Make<ObjectDB>("db");
            db.CopyOtherDB(source);
            StatusEffect burdened = Assert.Single(db.m_StatusEffects, effect => effect.name == "CoreOverhaul_BurdenedEncumbered");
            Assert.Same(encumbered.m_icon, burdened.m_icon);

            Player p = Local();
            ItemDrop.ItemData load = Carry(p, 330f);
            // One Update with 330 carried is enough to apply Burdened; at 361, past the 360
            // threshold, the next Update removes it.
            p.Update();
            StatusEffect shown = p.GetSEMan().GetStatusEffect(burdened.NameHash());
            Assert.Equal("-20%", shown.GetIconText());
            Assert.Contains("Movement speed: <color=orange>-20%</color>", shown.GetTooltipString());
            Assert.Contains("Over encumbered at: <color=orange>360</color>", shown.GetTooltipString());
            load.m_shared.m_weight = 361f;
            p.Update();
            Assert.False(p.GetSEMan().HaveStatusEffect(burdened.NameHash()));
        }

        // A stamina food drains at 0.75; a health food at 0.175 of its timer is at half strength.
        [Fact]
        public void FoodFullStrengthThenFalloffAndSlowerDrain()
        {
            Player p = Local();
            var stamina = new Player.Food { m_item = new ItemDrop.ItemData(), m_time = 1000f };
            stamina.m_item.m_shared.m_food = 10f;
            stamina.m_item.m_shared.m_foodStamina = 30f;
            var health = new Player.Food { m_item = new ItemDrop.ItemData(), m_time = 176f };
            health.m_item.m_shared.m_food = 30f;
            p.m_foods.AddRange([stamina, health]);
            // In one second the stamina food's timer loses 0.75 and the health food's loses a full
            // 1; at 175 the health food is at strength 0.5.
            p.UpdateFood(1f, false);
            Assert.Equal(999.25f, stamina.m_time, 1e-3f);
            Assert.Equal(175f, health.m_time, 1e-3f);
            Assert.Equal(0.5f, p.m_foodStrength, 1e-3f);

            // With both settings off the stamina food drains 1, and strength becomes 0.174 raised
            // to 0.3 once the health food's timer is at 174.
            Set(Food.Enabled, false);
            Set(Food.SlowerDrain, false);
            p.UpdateFood(1f, false);
            Assert.Equal(998.25f, stamina.m_time, 1e-3f);
            Assert.Equal(Mathf.Pow(0.174f, 0.3f), p.m_foodStrength, 1e-3f);
        }

        // Pulled Bear's stats and the poison mead base's Coal follow their settings, and off restores them.
        [Fact]
        public void FoodPulledBearAndPoisonMead()
        {
            // Bear starts at 37 health and 16 stamina; the mead recipe takes 10 Coal and 2 Bear.
            ItemDrop Item(string name) => new GameObject(name).AddComponent<ItemDrop>();
            ItemDrop bear = Item("PulledBear"), coal = Item("Coal"), berries = Item("Pukeberries");
            bear.m_itemData.m_shared.m_food = 37f;
            bear.m_itemData.m_shared.m_foodStamina = 16f;
            var mead = ScriptableObject.CreateInstance<Recipe>();
            mead.m_item = Item("MeadBasePoisonResist");
            mead.m_resources = [new Piece.Requirement { m_resItem = coal, m_amount = 10 }, new Piece.Requirement { m_resItem = bear, m_amount = 2 }];
            var dbObject = new GameObject("db");
            // The database stays inactive until its items and recipes are in place, so its Awake
            // sees them.
            dbObject.SetActive(false);
            ObjectDB db = dbObject.AddComponent<ObjectDB>();
            db.m_items = [bear.gameObject, coal.gameObject, berries.gameObject];
            db.m_recipes = [mead];
            dbObject.SetActive(true);
            // After Awake, Bear has 48 health, Coal is replaced by 5 Pukeberries, and the Bear
            // requirement still points at the same object.
            Assert.Equal((48f, 16f), (bear.m_itemData.m_shared.m_food, bear.m_itemData.m_shared.m_foodStamina));
            Assert.Equal(("Pukeberries", 5), (mead.m_resources[0].m_resItem.name, mead.m_resources[0].m_amount));
            Assert.Same(bear, mead.m_resources[1].m_resItem);

            // Raising the health setting to 60 changes the item at once; turning both options off
            // brings back 37 health and 10 Coal.
            Food.PulledBearHealth.Value = 60f;
            float raised = bear.m_itemData.m_shared.m_food;
            Food.PulledBearHealth.Value = 48f;
            Food.PulledBearBuff.Value = false;
            Food.PoisonMeadRecipe.Value = false;
            (float, string, int) off = (bear.m_itemData.m_shared.m_food, mead.m_resources[0].m_resItem.name, mead.m_resources[0].m_amount);
            // Both are switched back on before asserting, so a failure does not leave them off.
            Food.PulledBearBuff.Value = true;
            Food.PoisonMeadRecipe.Value = true;
            Assert.Equal(60f, raised);
            Assert.Equal((37f, "Coal", 10), off);
        }
    }
}
