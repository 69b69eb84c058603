/*
 * Checks the plug-in's early-magic features against one small hand-built game world: the eitr
 * meads, Haldor's stock, forge upgrades and repairs, each staff's per-level costs and effects, and
 * the console command that lets a staff be bought again. Build makes inactive prefabs, a ZNetScene
 * and an ObjectDB once per process, and the World record hands them to every test. The constructor
 * points the game's scene at that world and reruns the database's Awake before each test body.
 * Settings change only through Set, so Scene's undo list restores them at dispose, while edits to
 * the shared world objects themselves carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace CoreOverhaul.Tests
{
    // Early magic: eitr meads, Haldor's stock, forge upgrades, Dead Raiser, Staff of Embers and the reset command.
    public class MagicTests : Scene
    {
        // The meads and summons are built once per process, so every test shares one world.
        private static readonly Lazy<World> world = new(Build);
        /// <summary>
        /// Lazy runs Build on first access only; every later read returns the same objects.
        /// </summary>
        private static World W => world.Value;

        // This world's database and scene are the game's again, and its Awake refills the staff recipes.
        public MagicTests()
        {
            // Scene saved the previous ZNetScene instance first, so the game's own instance comes
            // back when the test is disposed.
            ZNetScene.instance = W.Scene;
            W.Db.Awake();
        }

        [Fact]
        public void EitrMeadsRaiseMaxEitr()
        {
            // Awake already ran in the constructor, so this second run must not add the mead
            // prefabs again: the item count stays the same.
            int count = W.Db.m_items.Count;
            W.Db.Awake();
            Assert.Equal(count, W.Db.m_items.Count);
            // The two meads are found by the plug-in's prefab names, while the game's minor mead
            // keeps its localisation token, so it is left unrenamed.
            ItemDrop lesser = W.Db.GetItemPrefab("CoreOverhaul_MeadEitr").GetComponent<ItemDrop>();
            ItemDrop medium = W.Db.GetItemPrefab("CoreOverhaul_MeadEitrMedium").GetComponent<ItemDrop>();
            Assert.Equal(("Lesser eitr mead", "Medium eitr mead", "$item_meadeitrminor"),
                (lesser.m_itemData.m_shared.m_name, medium.m_itemData.m_shared.m_name, W.Minor.m_itemData.m_shared.m_name));
            // Each mead is its own drop prefab and is registered in the scene as well as the
            // database.
            Assert.Same(lesser.gameObject, lesser.m_itemData.m_dropPrefab);
            Assert.Same(medium.gameObject, W.Scene.GetPrefab("CoreOverhaul_MeadEitrMedium"));
            // The lesser mead's effect lasts 600 s and refills no eitr, only raising max eitr as
            // its tooltip says, while the game's minor mead still refills 30 up front, so its
            // effect was not overwritten.
            var effect = (SE_Stats)lesser.m_itemData.m_shared.m_consumeStatusEffect;
            Assert.Equal(("CoreOverhaul_EitrMead", 600f, 0f, 0f, "Max eitr: <color=orange>+20</color>"),
                (effect.m_category, effect.m_ttl, effect.m_eitrUpFront, effect.m_eitrOverTime, effect.m_tooltip));
            Assert.Equal(30f, ((SE_Stats)W.Minor.m_itemData.m_shared.m_consumeStatusEffect).m_eitrUpFront);
            Assert.Contains(effect, W.Db.m_StatusEffects);

            // Food gives 5 eitr; the lesser mead lifts the total to 25.5, and the medium one adds
            // 20 more for 45.5, so the two effects stack rather than one replacing the other.
            Player player = Local();
            player.m_foods.Add(new Player.Food { m_eitr = 5f });
            Assert.Equal(5f, Eitr(player));
            player.GetSEMan().AddStatusEffect(effect);
            Assert.Equal(25.5f, Eitr(player));
            player.GetSEMan().AddStatusEffect(medium.m_itemData.m_shared.m_consumeStatusEffect);
            Assert.Equal(45.5f, Eitr(player));
        }

        [Fact]
        public void HaldorSellsStaffsAndMeads()
        {
            // A live clone named as Haldor's instance gets the same stock as the prefab once Awake
            // runs, so both are checked in the loop.
            Trader live = Make<Trader>("Haldor(Clone)");
            W.Db.Awake();
            foreach (Trader haldor in new[] { W.Haldor, live })
            {
                // Each entry reads (price, stack, required global key, buy key); the staffs carry
                // a buy key and the meads do not.
                Assert.Equal((1500, 1, "defeated_gdking", "CoreOverhaul_Bought_StaffSkeleton"), Sold(haldor, W.Raiser));
                Assert.Equal((1500, 1, "defeated_gdking", "CoreOverhaul_Bought_StaffFireball"), Sold(haldor, W.Embers));
                Assert.Equal((60, 1, "defeated_gdking", ""), Sold(haldor, Mead("CoreOverhaul_MeadEitr")));
                Assert.Equal((80, 1, "defeated_dragon", ""), Sold(haldor, Mead("CoreOverhaul_MeadEitrMedium")));
            }

            // A new price shows up straight away, with no further Awake.
            Set(EarlyMagic.DeadRaiserPrice, 900);
            Assert.Equal((900, 1, "defeated_gdking", "CoreOverhaul_Bought_StaffSkeleton"), Sold(W.Haldor, W.Raiser));
            // With both stock settings off Haldor sells none of the four, yet the mead prefab
            // stays in the database.
            Set(EarlyMagic.HaldorSellsStaffs, false);
            Set(EarlyMagic.EitrMeads, false);
            Assert.Empty(W.Haldor.m_items);
            Assert.NotNull(W.Db.GetItemPrefab("CoreOverhaul_MeadEitr"));
        }

        // The level-2 upgrade is listed and made at the forge, staffs up to level 2 repair there, and carrying one teaches its recipe.
        [Fact]
        public void StaffUpgradeAndRepairAtTheForge()
        {
            // Upgrading to level 2 needs only a level-1 forge, while level 3 stays at a level-3
            // galdr table.
            Recipe recipe = W.RaiserRecipe;
            Assert.Equal((W.Forge, 1), (recipe.GetRequiredStation(2), recipe.GetRequiredStationLevel(2)));
            Assert.Equal((W.Galdr, 3), (recipe.GetRequiredStation(3), recipe.GetRequiredStationLevel(3)));

            Player player = Local();
            // The station is a separate object from W.Forge that carries the same name.
            player.m_currentStation = Prefab("forge(Clone)").AddComponent<CraftingStation>();
            player.m_currentStation.m_name = "$piece_forge";
            ItemDrop.ItemData staff = Staff(W.Raiser, 1);
            player.GetInventory().m_inventory.Add(staff);
            var available = new List<Recipe>();
            // Calling twice still yields the one recipe, so repeated calls do not pad the list
            // with duplicates.
            player.GetAvailableRecipes(ref available);
            player.GetAvailableRecipes(ref available);
            Assert.Equal([recipe], available);
            Assert.True(player.IsRecipeKnown("$item_staffskeleton"));

            InventoryGui gui = Make<InventoryGui>("InventoryGui");
            // At quality 1 the level-2 upgrade is listed; at quality 2 the next level needs the
            // galdr table, so no second entry is added.
            gui.AddRecipeToList(player, recipe, staff, true);
            staff.m_quality = 2;
            gui.AddRecipeToList(player, recipe, staff, true);
            Assert.Single(gui.m_availableRecipes);
            // Quality 2 can be repaired at the forge, quality 3 cannot.
            Assert.True(gui.CanRepair(staff));
            staff.m_quality = 3;
            Assert.False(gui.CanRepair(staff));

            // Each staff's costs reach its recipe per level, a pair without an amount dropped; off, the vanilla recipe is back.
            Set(EarlyMagic.DeadRaiserUpgradeCosts, "2=Silver,Eitr:4; 3=Eitr:8");
            Set(EarlyMagic.EmberStaffUpgradeCosts, "2=Eitr:6");
            // Levels reads the single resource's amount at levels 1 to 4: Silver had no amount and
            // was dropped, leaving Eitr with 4 at level 2 and 8 at level 3.
            Assert.Equal([0, 4, 8, 0], Levels(recipe));
            // m_recipes[1] is the Staff of Embers recipe, added second in Build.
            Assert.Equal([0, 6, 0, 0], Levels(W.Db.m_recipes[1]));
            Set(EarlyMagic.ForgeUpgrades, false);
            // Off, level 2 goes back to a level-2 galdr table and the recipe has no resources, as
            // Build made it.
            Assert.Equal((W.Galdr, 2, 0), (recipe.GetRequiredStation(2), recipe.GetRequiredStationLevel(2), recipe.m_resources.Length));
        }

        [Fact]
        public void DeadRaiserCostsAndSummonsByLevel()
        {
            Player player = Local();
            player.m_health = 50f;
            Attack shared = W.Raiser.m_itemData.m_shared.m_attack;
            // With cheaper staffs on, the shared attack reads 10 eitr and 10% health, down from
            // the 100 and 40 set in Build.
            Assert.Equal((10f, 10f), (shared.m_attackEitr, shared.m_attackHealthPercentage));
            // Eitr per level runs 10, 15, then 57.5 (halfway between 15 and 100), and the full 100
            // at level 4.
            Assert.Equal([10f, 15f, 57.5f, 100f], Enumerable.Range(1, 4).Select(q => shared.GetAttackEitr(player, Staff(W.Raiser, q))));
            // At level 3 the result, 20, equals 5 flat plus 30% of the player's 50 health, the
            // same 30% the tooltip shows.
            var cast = new Attack { m_character = player, m_weapon = Staff(W.Raiser, 3), m_attackHealth = 5f };
            Assert.Equal(20f, cast.GetAttackHealth(), 3);
            string tip = ItemDrop.ItemData.GetTooltip(Staff(W.Raiser, 3), 3, false, 0f, 1, false);
            Assert.Contains("<color=orange>57.5</color>", tip);
            Assert.Contains("<color=orange>30%</color>", tip);
            // Reading per-level costs and tooltips leaves the shared attack as it was.
            Assert.Equal((10f, 10f), (shared.m_attackEitr, shared.m_attackHealthPercentage));

            SpawnAbility ability = Make<SpawnAbility>("ability");
            // A level-2 staff spawns one warrior with 40 health, whose default items are the
            // armour and sword made in Build.
            ability.Setup(player, Vector3.zero, 0f, null, Staff(W.Raiser, 2), null);
            GameObject warrior = Assert.Single(ability.m_spawnPrefab);
            Assert.Equal(("CoreOverhaul_SkeletonWarrior", 1, 1, 40f), (warrior.name, ability.m_minToSpawn, ability.m_maxToSpawn, warrior.GetComponent<Character>().m_health));
            Assert.Equal([W.Armour, W.Sword], warrior.GetComponent<Humanoid>().m_defaultItems);
            // The same Setup creates a second SpawnAbility for the archer, and it goes into made
            // so Scene destroys it after the test.
            SpawnAbility archer = Assert.Single(UnityEngine.Object.FindObjectsByType<SpawnAbility>(FindObjectsSortMode.None), a => a != ability);
            made.Add(archer.gameObject);
            Assert.Equal("CoreOverhaul_SkeletonArcher", Assert.Single(archer.m_spawnPrefab).name);
            ability.Setup(player, Vector3.zero, 0f, null, Staff(W.Raiser, 4), null);
            // At level 4 the summon's health is 600.
            Assert.Equal(600f, Assert.Single(ability.m_spawnPrefab).GetComponent<Character>().m_health);
        }

        [Fact]
        public void StaffOfEmbersWeakerAndCheaperEarly()
        {
            // A first-level cost of 10 makes the per-level eitr 10, 15, then the game's 35 at
            // level 3.
            Set(EmberStaff.FirstLevelEitr, 10f);
            Player player = Local();
            Attack shared = W.Embers.m_itemData.m_shared.m_attack;
            Assert.Equal([10f, 15f, 35f], Enumerable.Range(1, 3).Select(q => shared.GetAttackEitr(player, Staff(W.Embers, q))));
            Assert.Contains("<color=orange>15</color>", ItemDrop.ItemData.GetTooltip(Staff(W.Embers, 2), 2, false, 0f, 1, false));
            // The shared attack still holds the base 35.
            Assert.Equal(35f, shared.m_attackEitr);
            // Fire damage climbs evenly from half of 100 at level 1 to the full 100 at level 4, a
            // sixth of 100 per level: 50, 66.667, 83.333, 100.
            Assert.Equal([50f, 66.667f, 83.333f, 100f], Enumerable.Range(1, 4).Select(q => MathF.Round(Staff(W.Embers, q).GetDamage(q, 0f).m_fire, 3)));

            Projectile projectile = Make<Projectile>("projectile");
            projectile.m_aoe = 3f;
            // A level-1 projectile's area shrinks from 3 to 1.44, and a level-2 blast's radius
            // from 4 to 2.3467.
            projectile.Setup(player, Vector3.zero, 0f, null, Staff(W.Embers, 1), null);
            Aoe blast = Make<Aoe>("blast");
            blast.m_radius = 4f;
            blast.Setup(player, Vector3.zero, 0f, null, Staff(W.Embers, 2), null);
            Assert.Equal((1.44f, 2.3467f), (MathF.Round(projectile.m_aoe, 4), MathF.Round(blast.m_radius, 4)));
            // Setup from the Dead Raiser leaves the blast at the radius it already had.
            blast.Setup(player, Vector3.zero, 0f, null, Staff(W.Raiser, 1), null);
            Assert.Equal(2.3467f, MathF.Round(blast.m_radius, 4));
        }

        // CheaperEarlyStaffs off: both staffs cost and show what the game gives, at every level.
        [Fact]
        public void CheaperEarlyStaffsOffKeepsVanillaCosts()
        {
            Set(EarlyMagic.CheaperStaffs, false);
            Player player = Local();
            // Level 1 is checked for the cost and level 2 for the tooltip.
            foreach ((ItemDrop staff, float eitr) in new[] { (W.Raiser, 100f), (W.Embers, 35f) })
            {
                Attack shared = staff.m_itemData.m_shared.m_attack;
                Assert.Equal(eitr, shared.GetAttackEitr(player, Staff(staff, 1)));
                Assert.Contains($"<color=orange>{eitr}</color>", ItemDrop.ItemData.GetTooltip(Staff(staff, 2), 2, false, 0f, 1, false));
            }
            // The Dead Raiser's health cost stays at the 40% set in Build.
            Assert.Equal(40f, W.Raiser.m_itemData.m_shared.m_attack.m_attackHealthPercentage);
        }

        [Fact]
        public void ResetStaffsCommand()
        {
            // InitTerminal registers the plug-in's command in the static command table, and undo
            // removes it so later tests start without it.
            Terminal terminal = Make<Terminal>("Terminal");
            terminal.InitTerminal();
            undo.Add(() => Terminal.commands.Remove("coreoverhaul_resetstaffs"));
            Player player = Local();
            // Both buy keys are stored as uniques on the player, which is what the command clears.
            player.AddUniqueKeyValue("CoreOverhaul_Bought_StaffSkeleton", "1");
            player.AddUniqueKeyValue("CoreOverhaul_Bought_StaffFireball", "1");
            // Clears the output first so only this call's lines are joined with |.
            string Run(string line)
            {
                terminal.m_output.Clear();
                Terminal.commands["coreoverhaul_resetstaffs"].action(new Terminal.ConsoleEventArgs(line, terminal));
                return string.Join("|", terminal.m_output);
            }

            // Names match without regard to case (DeadRaiser here, embers below), and only the
            // named staff is reset.
            Assert.Equal("Haldor sells you the Dead Raiser again.", Run("coreoverhaul_resetstaffs DeadRaiser"));
            // With no argument both staffs are handled in turn, the Dead Raiser first, and a staff
            // not bought only reports so.
            Assert.Equal("You haven't bought the Dead Raiser yet.|Haldor sells you the Staff of Embers again.", Run("coreoverhaul_resetstaffs"));
            Assert.Empty(player.m_uniques);
            // An unknown argument prints the usage line.
            Assert.StartsWith("coreoverhaul_resetstaffs [all | deadraiser | embers]", Run("coreoverhaul_resetstaffs foo"));
            // Without a local player the command refuses before touching anything.
            Player.m_localPlayer = null;
            Assert.Equal("Join a world first.", Run("coreoverhaul_resetstaffs embers"));
        }

        // Helpers.

        private sealed record World(ObjectDB Db, ZNetScene Scene, Trader Haldor, CraftingStation Forge, CraftingStation Galdr,
            ItemDrop Minor, ItemDrop Raiser, ItemDrop Embers, Recipe RaiserRecipe, GameObject Armour, GameObject Sword);

        /// <summary>
        /// Total eitr as the game sums it from food; the mead effects show up in it, as the first
        /// test checks.
        /// </summary>
        private static float Eitr(Player player)
        {
            player.GetTotalFoodValue(out _, out _, out float eitr);
            return eitr;
        }

        /// <summary>
        /// The copy shares the prefab's shared data, so it sees every value the plug-in wrote
        /// there.
        /// </summary>
        private static ItemDrop.ItemData Staff(ItemDrop prefab, int quality) =>
            new() { m_shared = prefab.m_itemData.m_shared, m_quality = quality, m_dropPrefab = prefab.gameObject };

        /// <summary>
        /// Single throws unless the recipe has exactly one resource, so a stray second entry fails
        /// the test.
        /// </summary>
        private static int[] Levels(Recipe recipe) => [.. Enumerable.Range(1, 4).Select(recipe.m_resources.Single().GetAmount)];

        private static ItemDrop Mead(string name) => W.Db.GetItemPrefab(name).GetComponent<ItemDrop>();

        /// <summary>
        /// Single also fails if the item is missing from the stock or listed twice.
        /// </summary>
        private static (int, int, string, string) Sold(Trader trader, ItemDrop item) =>
            trader.m_items.Where(entry => entry.m_prefab == item).Select(e => (e.m_price, e.m_stack, e.m_requiredGlobalKey, e.m_buyKey)).Single();

        /// <summary>
        /// Every item allows four levels and repair, the range the staff and upgrade tests rely on.
        /// </summary>
        private static ItemDrop Item(string prefab, string name, ItemType type = ItemType.None)
        {
            ItemDrop drop = Prefab(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxQuality = 4;
            drop.m_itemData.m_shared.m_canBeReparied = true;
            return drop;
        }

        /// <summary>
        /// Only a Humanoid takes default items.
        /// </summary>
        private static T Creature<T>(string name, float health, params GameObject[] items) where T : Character
        {
            T creature = Prefab(name).AddComponent<T>();
            creature.m_health = health;
            if (creature is Humanoid humanoid) humanoid.m_defaultItems = items;
            return creature;
        }

        /// <summary>
        /// Every prefab is inactive, so none of their components wake here; only the scene's Awake
        /// runs, after all prefabs are in.
        /// </summary>
        private static World Build()
        {
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            CraftingStation Station(string prefab, string name)
            {
                CraftingStation station = Prefab(prefab).AddComponent<CraftingStation>();
                station.m_name = name;
                scene.m_prefabs.Add(station.gameObject);
                return station;
            }
            CraftingStation forge = Station("forge", "$piece_forge"), galdr = Station("piece_magetable", "$piece_magetable");
            Trader haldor = Prefab("Haldor").AddComponent<Trader>();
            GameObject armour = Item("ArmorSkeleton", "$item_armor", ItemType.Chest).gameObject;
            GameObject sword = Item("SkeletonSword", "$item_sword", ItemType.OneHandedWeapon).gameObject;
            sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
            GameObject bow = Item("SkeletonBow", "$item_bow", ItemType.Bow).gameObject;
            GameObject mace = Item("SkeletonMace", "$item_mace", ItemType.OneHandedWeapon).gameObject;
            // The scene holds Haldor and the four creature prefabs with the health and gear set
            // here.
            scene.m_prefabs.AddRange(new Component[]
            {
                haldor, Creature<Humanoid>("Skeleton_Friendly", 200f, armour, mace), Creature<Humanoid>("Skeleton", 40f, bow, sword),
                Creature<Humanoid>("Draugr", 100f), Creature<Humanoid>("Draugr_Elite", 200f),
            }.Select(c => c.gameObject));

            ItemDrop minor = Item("MeadEitrMinor", "$item_meadeitrminor");
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "SE_MeadEitrMinor";
            effect.m_eitrUpFront = 30f;
            minor.m_itemData.m_shared.m_consumeStatusEffect = effect;
            ItemDrop raiser = Item("StaffSkeleton", "$item_staffskeleton", ItemType.TwoHandedWeapon);
            // The game's values: 100 eitr and 40% health for the Dead Raiser, 35 eitr and 100 fire
            // for the Staff of Embers, which the tests expect back when the settings are off.
            raiser.m_itemData.m_shared.m_attack = new Attack { m_attackEitr = 100f, m_attackHealthPercentage = 40f };
            ItemDrop embers = Item("StaffFireball", "$item_stafffireball", ItemType.TwoHandedWeapon);
            embers.m_itemData.m_shared.m_attack = new Attack { m_attackEitr = 35f };
            embers.m_itemData.m_shared.m_damages.m_fire = 100f;
            // Both recipes start at the galdr table with no resources.
            Recipe Recipe(ItemDrop item)
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                (recipe.m_item, recipe.m_craftingStation) = (item, galdr);
                return recipe;
            }

            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            db.m_items.AddRange(new[] { minor, Item("MeadEitrLingering", "$item_meadeitrlingering"), raiser, embers, Item("Eitr", "$item_eitr") }.Select(d => d.gameObject));
            db.m_recipes.AddRange([Recipe(raiser), Recipe(embers)]);
            scene.Awake();
            // db.m_recipes[0] is the Dead Raiser's recipe, added first.
            return new World(db, scene, haldor, forge, galdr, minor, raiser, embers, db.m_recipes[0], armour, sword);
        }
    }
}
