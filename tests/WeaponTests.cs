/*
 * Tests the weapon damage changes by sending hits through Character.Damage and reading the HitData
 * back. The item, recipe and status effect changes are tested by building object databases whose
 * Awake and CopyOtherDB the plug-in acts on. Hit always carries 100 slash and 20 frost from the
 * given attacker, so each expected damage is read against 100. Db, Item and Recipe assemble the
 * databases, and Names and Levels read a recipe back per requirement and per quality level. The
 * constructor saves the global player damage rate that one test changes.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using AnimationState = ItemDrop.ItemData.AnimationState;

namespace CoreOverhaul.Tests
{
    // Weapon damage, Maulclaws, two-handed weapons, Frostfire, Deep North gems and tool upgrades.
    public class WeaponTests : Scene
    {
        public WeaponTests()
        {
            // Game.m_playerDamageRate is static, so its value is saved and handed to undo, since
            // HardWorldAndTwoHandedDamageMultipliers sets it to 0.5.
            float damageRate = Game.m_playerDamageRate;
            undo.Add(() => Game.m_playerDamageRate = damageRate);
        }

        [Fact]
        public void LowerPlayerWeaponDamage()
        {
            var player = LocalPlayer(Weapon("SwordIron", ItemType.OneHandedWeapon, Skills.SkillType.Swords));
            // A local player's one-handed hit on a creature keeps 0.75 of its slash: 100 to 75.
            Assert.Equal(75f, Hit(Creature(), player).m_damage.m_slash, 3);
        }

        // The hard-world and two-handed shares, and the two together.
        [Fact]
        public void HardWorldAndTwoHandedDamageMultipliers()
        {
            var weapon = Weapon("BattleaxeIron", ItemType.TwoHandedWeapon, Skills.SkillType.Axes);
            var player = LocalPlayer(weapon);
            // Two-handed keeps 0.85, giving 85. A 0.5 world rate adds a 1.2 factor on top, 85 ×
            // 1.2 = 102, and the same rate on a one-handed weapon gives 75 × 1.2 = 90.
            Assert.Equal(85f, Hit(Creature(), player).m_damage.m_slash, 3);
            Game.m_playerDamageRate = 0.5f;
            Assert.Equal(102f, Hit(Creature(), player).m_damage.m_slash, 3);
            weapon.m_shared.m_itemType = ItemType.OneHandedWeapon;
            Assert.Equal(90f, Hit(Creature(), player).m_damage.m_slash, 3);
        }

        // Hits on players, creature hits, other players' hits and non-combat skills keep their damage.
        [Fact]
        public void OtherHitsKeepTheirDamage()
        {
            var player = LocalPlayer(Weapon("SwordIron", ItemType.OneHandedWeapon, Skills.SkillType.Swords));
            var other = Make<Player>("Other");
            // Each line changes one thing from the first test: a player target, an enemy hit type,
            // an attacker that is not local, and a non-combat skill; every one keeps 100.
            Assert.Equal(100f, Hit(other, player).m_damage.m_slash);
            Assert.Equal(100f, Hit(Creature(), player, type: HitData.HitType.EnemyHit).m_damage.m_slash);
            Assert.Equal(100f, Hit(Creature(), other).m_damage.m_slash);
            Assert.Equal(100f, Hit(Creature(), player, Skills.SkillType.Blocking).m_damage.m_slash);
        }

        [Fact]
        public void CriticalHits()
        {
            // At 0.01 per level, level 100 makes the crit certain: 75 doubles to 150, with one
            // Critical! text at the hit point.
            Set(WeaponDamage.CritChancePerLevel, 0.01f);
            var player = LocalPlayer(Weapon("SwordIron", ItemType.OneHandedWeapon, Skills.SkillType.Swords));
            player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 100f;
            var text = Make<DamageText>("DamageText");
            var hit = Hit(Creature(), player);
            Assert.Equal(150f, hit.m_damage.m_slash, 3);
            Assert.Equal([(DamageText.TextType.Bonus, hit.m_point, "Critical!")], text.m_shown);
            // A sliver of skill: a chance above 0 that no roll meets, so the crit is missed.
            player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 1e-30f;
            // No second text is shown, so the count stays at 1.
            Assert.Equal((75f, 1), (Hit(Creature(), player).m_damage.m_slash, text.m_shown.Count));
        }

        [Fact]
        public void WeaponTooltipsShowScaledDamage()
        {
            var axe = Weapon("BattleaxeIron", ItemType.TwoHandedWeapon, Skills.SkillType.Axes);
            axe.m_shared.m_damages.m_slash = 100f;
            // Through GetTooltip the two-handed axe shows 85. Called directly with a combat skill,
            // the damages show 75 while the stored 100 is untouched. With a non-combat skill they
            // show 100.
            Assert.Contains("$inventory_slash: 85", ItemDrop.ItemData.GetTooltip(axe, 1, false, 0f, 1, false));
            Assert.Null(WeaponDamage.TooltipItem);
            Assert.Contains("$inventory_slash: 75", axe.m_shared.m_damages.GetTooltipString(Skills.SkillType.Swords));
            Assert.Equal(100f, axe.m_shared.m_damages.m_slash, 3);
            Assert.Contains("$inventory_slash: 100", axe.m_shared.m_damages.GetTooltipString(Skills.SkillType.Blocking));
        }

        [Fact]
        public void MaulclawsGrowWithUpgrades()
        {
            var claws = Item("BjornUndeadFists");
            var shared = claws.m_itemData.m_shared;
            shared.m_name = "$item_fistweapon_bjorn_undead";
            shared.m_maxQuality = 4;
            (shared.m_damages.m_slash, shared.m_damages.m_pierce) = (32f, 60f);
            (shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_pierce) = (2f, 2f);
            // Awake sets per-level slash to 43/3 and pierce to 5, so three levels add 43 slash and
            // 15 pierce; turning the option off restores 2 and 2.
            Db(claws).Awake();
            Assert.Equal(43f / 3f, shared.m_damagesPerLevel.m_slash, 3);
            Assert.Equal(5f, shared.m_damagesPerLevel.m_pierce, 3);
            Set(Maulclaws.Enabled, false);
            Assert.Equal((2f, 2f), (shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_pierce));
        }

        // Knockback, shove, turning, movement and thrust stamina; a copied-in database does not stack them.
        [Fact]
        public void TwoHandedWeaponsRetuned()
        {
            var axe = TwoHanded("BattleaxeIron", AnimationState.TwoHandedAxe, -0.2f);
            (axe.m_attackForce, axe.m_secondaryAttack.m_forceMultiplier, axe.m_attack.m_speedFactorRotation) = (70f, 2f, 0.3f);
            var sword = TwoHanded("THSwordKrom", AnimationState.Greatsword, -0.15f);
            sword.m_secondaryAttack.m_attackStamina = 40f;
            var db = Db(Item("BattleaxeIron", axe), Item("THSwordKrom", sword),
                Item("THSwordSlayer", TwoHanded("THSwordSlayer", AnimationState.Greatsword, -0.15f)),
                Item("THSwordLight", TwoHanded("THSwordLight", AnimationState.Greatsword, -0.05f)));
            // CopyOtherDB with the same database runs the change a second time, and the values
            // still show it applied once: knockback 70 to 40, shove 2 to 1.25, turning 0.3 to 0.7,
            // axe movement -0.2 to -0.15, and thrust stamina 40 to 30.
            db.Awake();
            db.CopyOtherDB(db);
            Assert.Equal((40f, 1.25f, 0.7f, -0.15f, 30f), Tuned(axe, sword));
            // With the four options off, every value is back to what the test set.
            foreach (var entry in new[] { TwoHandedWeapons.LowerKnockback, TwoHandedWeapons.FreerTurning, TwoHandedWeapons.LighterBattleaxes, TwoHandedWeapons.CheaperThrust })
                Set(entry, false);
            Assert.Equal((70f, 2f, 0.3f, -0.2f, 40f), Tuned(axe, sword));
        }

        // The primary combo speeds up once per speed the game sets; the shove keeps its speed.
        [Fact]
        public void FasterBattleaxeSwings()
        {
            // With the battleaxe primary at Axes level 50, the first update sets animator speed to
            // 1.15.
            var body = new GameObject("Player", typeof(Player), typeof(Animator));
            var player = body.GetComponent<Player>();
            player.m_rightItem = new ItemDrop.ItemData { m_shared = TwoHanded("BattleaxeIron", AnimationState.TwoHandedAxe, 0f) };
            player.m_skills.GetSkill(Skills.SkillType.Axes).m_level = 50f;
            player.m_currentAttack = new Attack();
            var animator = body.GetComponent<Animator>();
            var animEvent = body.AddComponent<CharacterAnimEvent>();
            animEvent.CustomFixedUpdate();
            var swing = animator.speed;
            Assert.Equal(1.15f, swing, 4);
            // A second update with the speed already set does not multiply it again; resetting to
            // 1 stands for a new speed, and the next update raises it to 1.15 again.
            animEvent.CustomFixedUpdate();
            Assert.Equal(swing, animator.speed);
            animator.speed = 1f;
            animEvent.CustomFixedUpdate();
            Assert.Equal(swing, animator.speed);
            // The secondary attack is left at speed 1.
            player.m_currentAttackIsSecondary = true;
            animator.speed = 1f;
            animEvent.CustomFixedUpdate();
            Assert.Equal(1f, animator.speed);
        }

        // Frozen is registered once per database; a hit freezes the creature (no boss while FreezeBosses is off) for FreezeSeconds, or ignites it.
        [Fact]
        public void FrostfireFreezesOrIgnites()
        {
            var frost = ScriptableObject.CreateInstance<StatusEffect>();
            frost.name = "Frost";
            var db = Db();
            db.m_StatusEffects.Add(frost);
            // Awake followed by CopyOtherDB on the same database still leaves a single Frozen
            // entry, which stops movement with a -1 speed modifier and reuses Frost's start
            // effects.
            db.Awake();
            db.CopyOtherDB(db);
            var frozen = Assert.Single(db.m_StatusEffects, effect => effect.name == "CoreOverhaul_Frozen");
            Assert.Equal(-1f, Assert.IsAssignableFrom<SE_Stats>(frozen).m_speedModifier);
            Assert.Same(frost.m_startEffects, frozen.m_startEffects);

            var blade = Item("SwordX_FrostFire");
            blade.m_itemData.m_dropPrefab = blade.gameObject;
            var player = LocalPlayer(blade.m_itemData);
            var creature = Creature();
            // Freeze chance 1 makes every hit freeze: the hit carries Frozen's hash and the
            // creature freezes for 3 s, while a boss gets no effect with FreezeBosses off.
            Set(Frostfire.FreezeChance, 1f);
            Set(Frostfire.FreezeSeconds, 3f);
            Assert.Equal(frozen.NameHash(), Hit(creature, player).m_statusEffectHash);
            Assert.Equal(3f, creature.m_freezeFrameDuration);
            var boss = Creature();
            boss.m_boss = true;
            Set(Frostfire.FreezeBosses, false);
            Assert.Equal(0, Hit(boss, player).m_statusEffectHash);

            // With freeze at 0 and ignite at 1, no effect is set; the 20 frost is scaled to 15 and
            // 15 fire appears where the hit had none.
            Set(Frostfire.FreezeChance, 0f);
            Set(Frostfire.IgniteChance, 1f);
            var hit = Hit(Creature(), player);
            Assert.Equal(0, hit.m_statusEffectHash);
            Assert.Equal((15f, 15f), (hit.m_damage.m_fire, hit.m_damage.m_frost));
        }

        // The line gem for every upgrade, Draumyx for the last; a recipe without an idol is left alone.
        [Fact]
        public void DeepNorthGemsInUpgrades()
        {
            var sword = Item("SwordX_FrostFire");
            sword.m_itemData.m_shared.m_maxQuality = 4;
            // Of the four gems in the database, this sword's upgrades use Orange and Black.
            var db = Db(Item("AncientGemstoneGreen"), Item("AncientGemstoneOrange"), Item("AncientGemstonePurple"), Item("AncientGemstoneBlack"));
            Recipe idolUpgrade = Recipe(sword, Item("Upgrader7Weapon")), plain = Recipe(Item("KnifeX"), Item("Wood"));
            db.m_recipes.AddRange([idolUpgrade, plain]);
            // Awake and CopyOtherDB add the gems only once. The idol stays first, Orange costs 2
            // at each level from 2 to 4, Black costs 1 only at level 4, and the Wood recipe with
            // no idol is unchanged.
            db.Awake();
            db.CopyOtherDB(db);
            Assert.Equal(["Upgrader7Weapon", "AncientGemstoneOrange", "AncientGemstoneBlack"], Names(idolUpgrade));
            Assert.Equal([0, 2, 2, 2], Levels(idolUpgrade.m_resources[1]));
            Assert.Equal([0, 0, 0, 1], Levels(idolUpgrade.m_resources[2]));
            Assert.Equal(["Wood"], Names(plain));
        }

        // Levels and costs follow the cost setting, unknown items are skipped with a warning, off restores the
        // recipe, and the local player learns the recipe again on spawning.
        [Fact]
        public void ToolUpgradeLevels()
        {
            var hoe = Item("Hoe");
            hoe.m_itemData.m_shared.m_name = "$item_hoe";
            var recipe = Recipe(hoe, Item("Wood"));
            var vanilla = recipe.m_resources;
            var db = Db([hoe, .. new[] { "FineWood", "Flint", "ElderBark", "Bronze", "YggdrasilWood", "BlackMetal" }.Select(name => Item(name))]);
            db.m_recipes.Add(recipe);
            db.Awake();
            // Awake raises the hoe to quality 4 and lists all seven materials: Wood is 5 at level
            // 1 and FineWood 10 at level 2.
            Assert.Equal(4, hoe.m_itemData.m_shared.m_maxQuality);
            Assert.Equal(["Wood", "FineWood", "Flint", "ElderBark", "Bronze", "YggdrasilWood", "BlackMetal"], Names(recipe));
            Assert.Equal([5, 0, 0, 0], Levels(recipe.m_resources[0]));
            Assert.Equal([0, 10, 0, 0], Levels(recipe.m_resources[1]));

            var game = Make<Game>();
            game.m_playerPrefab = Make<Player>().gameObject;
            // The player spawned by the game knows the hoe recipe; a second player given
            // OnSpawned(false) knows none.
            var player = game.SpawnPlayer(Vector3.zero);
            made.Add(player.gameObject);
            var other = Make<Player>("Other");
            other.OnSpawned(false);
            Assert.Equal(["$item_hoe"], player.m_knownRecipes);
            Assert.Empty(other.m_knownRecipes);

            // Standard error is captured only while the setting changes, and restored in finally
            // so an exception does not leave it redirected.
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try { Set(TerrainTools.HoeCosts, "2=Foo:3,Flint:5"); }
            finally { Console.SetError(error); }
            // Foo is unknown, so only its entry is dropped and Flint follows Wood.
            Assert.Contains("Hoe upgrade cost item Foo was not found.", log.ToString());
            Assert.Equal(["Wood", "Flint"], Names(recipe));

            // Off puts back the original requirements array and quality 1, and its first
            // requirement reads 1 at level 2.
            Set(TerrainTools.HoeUpgrades, false);
            Assert.Same(vanilla, recipe.m_resources);
            Assert.Equal(1, hoe.m_itemData.m_shared.m_maxQuality);
            Assert.Equal(1, vanilla[0].GetAmount(2));
        }

        // Helpers: game objects built through the stand-ins.
        private static ItemDrop Item(string name, ItemDrop.ItemData.SharedData shared = null)
        {
            var item = new GameObject(name).AddComponent<ItemDrop>();
            // The shared data is replaced only when given, so TwoHanded's data object is the one
            // the item holds and the test later reads.
            item.m_itemData.m_shared = shared ?? item.m_itemData.m_shared;
            return item;
        }

        private static ItemDrop.ItemData Weapon(string name, ItemType type, Skills.SkillType skill)
        {
            var weapon = Item(name).m_itemData;
            (weapon.m_shared.m_itemType, weapon.m_shared.m_skillType) = (type, skill);
            return weapon;
        }

        /// <summary>
        /// Both attacks are new objects that the tests then tune.
        /// </summary>
        private static ItemDrop.ItemData.SharedData TwoHanded(string name, AnimationState state, float movement) => new()
        {
            m_name = name, m_itemType = ItemType.TwoHandedWeapon, m_animationState = state, m_movementModifier = movement,
            m_attack = new Attack(), m_secondaryAttack = new Attack(),
        };

        /// <summary>
        /// The order matches the two tuples asserted in TwoHandedWeaponsRetuned.
        /// </summary>
        private static (float, float, float, float, float) Tuned(ItemDrop.ItemData.SharedData axe, ItemDrop.ItemData.SharedData sword)
            => (axe.m_attackForce, axe.m_secondaryAttack.m_forceMultiplier, axe.m_attack.m_speedFactorRotation, axe.m_movementModifier,
                sword.m_secondaryAttack.m_attackStamina);

        private ObjectDB Db(params ItemDrop[] items)
        {
            var db = Make<ObjectDB>("ObjectDB");
            // Items are appended to the new database's list; each test adds its own recipes.
            db.m_items.AddRange(items.Select(item => item.gameObject));
            return db;
        }

        private static Recipe Recipe(ItemDrop item, ItemDrop resource)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.m_item, recipe.m_resources) = (item, [new Piece.Requirement { m_resItem = resource, m_amount = 5 }]);
            return recipe;
        }

        private static string[] Names(Recipe recipe) => [.. recipe.m_resources.Select(requirement => requirement.m_resItem.name)];

        /// <summary>
        /// GetAmount for qualities 1 to 4, in that order.
        /// </summary>
        private static int[] Levels(Piece.Requirement requirement) => [.. Enumerable.Range(1, 4).Select(requirement.GetAmount)];

        private Player LocalPlayer(ItemDrop.ItemData weapon)
        {
            var player = Local();
            player.m_rightItem = weapon;
            return player;
        }

        // Tamed, so Combat's hit hook does not start its fight timer for other tests.
        private Character Creature()
        {
            var creature = Make<Character>("Boar");
            creature.m_tamed = true;
            return creature;
        }

        // A player hit of 100 slash and 20 frost, dealt through the game's Character.Damage.
        private static HitData Hit(Character target, Character attacker, Skills.SkillType skill = Skills.SkillType.Swords,
            HitData.HitType type = HitData.HitType.PlayerHit)
        {
            // The same HitData is passed to Damage and returned, so tests read the damage and
            // status effect the hooks left in it.
            var hit = new HitData { m_hitType = type, m_attacker = attacker, m_skill = skill };
            (hit.m_damage.m_slash, hit.m_damage.m_frost) = (100f, 20f);
            target.Damage(hit);
            return hit;
        }
    }
}
