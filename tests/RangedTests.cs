/*
 * Tests the plug-in's ranged changes by calling the game methods they alter on small objects made
 * per test. Item and Crossbow build drops with fresh shared data, and Database puts them in an
 * ObjectDB and runs Awake as the game does on load, which is when the item rebalances take hold.
 * Settings changed with Set are restored after each test through Scene's undo list, and several
 * tests check that values go back to the game's when a setting is turned off.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CoreOverhaul.Tests
{
    // Bows, crossbows, keep loaded, the grappling hook and the ballista, each through the game call its patch wraps.
    public class RangedTests : Scene
    {
        /// <summary>
        /// Gives each drop its own shared data, so no two tests share item values.
        /// </summary>
        private ItemDrop Item(string name, Skills.SkillType skill, Attack attack)
        {
            var drop = Make<ItemDrop>(name);
            drop.m_itemData.m_shared = new() { m_name = "$" + name, m_skillType = skill, m_attack = attack };
            return drop;
        }

        /// <summary>
        /// 4.55 s equals the rebalanced reload of a 3.5 s crossbow, as CrossbowsRebalance shows.
        /// </summary>
        private ItemDrop Crossbow(string name = "Crossbow", float reload = 4.55f)
            => Item(name, Skills.SkillType.Crossbows, new Attack { m_requiresReload = true, m_reloadTime = reload });

        // The database as the game loads it: its items in place, then Awake.
        private ObjectDB Database(params ItemDrop[] items)
        {
            var db = Make<ObjectDB>();
            db.m_items = items.Select(item => item.gameObject).ToList();
            db.Awake();
            return db;
        }

        [Fact]
        public void BowsSneakBonusAndStagger()
        {
            var drop = Item("Bow", Skills.SkillType.Bows, new Attack { m_bowDraw = true });
            var bow = drop.m_itemData.m_shared;
            bow.m_backstabBonus = 3f;
            var db = Database(drop);
            // Awake halves the backstab bonus from 3 to 1.5 and sets stagger to 0.5.
            Assert.Equal((1.5f, 0.5f), (bow.m_backstabBonus, bow.m_attack.m_staggerMultiplier));
            // Copying the database onto itself must not halve the bonus a second time.
            db.CopyOtherDB(db);
            Assert.Equal((1.5f, 0.5f), (bow.m_backstabBonus, bow.m_attack.m_staggerMultiplier));
            // A changed SneakBonus applies at once as the new value itself.
            Set(Bows.SneakBonus, 2f);
            Assert.Equal(2f, bow.m_backstabBonus);
            // With both off, the game's 3 and 1 are back.
            Set(Bows.LowerSneakBonus, false);
            Set(Bows.LessStagger, false);
            Assert.Equal((3f, 1f), (bow.m_backstabBonus, bow.m_attack.m_staggerMultiplier));
        }

        // Draw time 3 s at level 0 and 0.6 s (a fifth) as the game's fastest; level 50 draws in 3 / 1.5 = 2 s.
        [Fact]
        public void LinearBowDrawBySkill()
        {
            var player = Make<Player>();
            player.m_skills.GetSkill(Skills.SkillType.Bows).m_level = 50f;
            player.m_attackDrawTime = 1f;
            // Drawn for 1 s of the 2 s needed, the bow is half drawn.
            Assert.Equal(0.5f, player.GetAttackDrawPercentage(), 4);
            Set(Bows.LinearDraw, false);
            // Off, the same second gives 1/1.8.
            Assert.Equal(1f / 1.8f, player.GetAttackDrawPercentage(), 4);
        }

        [Fact]
        public void SlowerWhileDrawing()
        {
            var player = Make<Player>();
            var humanoid = Make<Humanoid>();
            player.m_speedFactorMovement = 0.8f;
            player.m_attackDrawTime = humanoid.m_attackDrawTime = 1f;
            // While drawing, the player's movement factor of 0.8 is halved to 0.4; a Humanoid that
            // is not a Player keeps 1.
            Assert.Equal((0.4f, 1f), (player.GetAttackSpeedFactorMovement(), humanoid.GetAttackSpeedFactorMovement()));
            player.m_attackDrawTime = 0f;
            // With no draw in progress the factor stays 0.8.
            Assert.Equal(0.8f, player.GetAttackSpeedFactorMovement());
        }

        [Fact]
        public void CrossbowsRebalance()
        {
            var (drop, hook) = (Crossbow(reload: 3.5f), Crossbow("GrapplingHook", 2f));
            var crossbow = drop.m_itemData.m_shared;
            crossbow.m_damages.m_pierce = 100f;
            crossbow.m_damagesPerLevel.m_pierce = 10f;
            // Awake raises the 3.5 s reload by 1.3 to 4.55 and both damage values by 1.5, and
            // leaves the grappling hook's 2 s alone.
            Database(drop, hook);
            Assert.Equal(4.55f, crossbow.m_attack.m_reloadTime, 4);
            Assert.Equal((150f, 15f, 2f), (crossbow.m_damages.m_pierce, crossbow.m_damagesPerLevel.m_pierce, hook.m_itemData.m_shared.m_attack.m_reloadTime));
            Set(Crossbows.ReloadMultiplier, 1.5f);
            // A multiplier of 1.5 applies to the original 3.5 s, giving 5.25, not to the already
            // raised 4.55.
            Assert.Equal(5.25f, crossbow.m_attack.m_reloadTime, 4);
            Set(Crossbows.Rebalance, false);
            // Off, all three values are the game's again.
            Assert.Equal((3.5f, 100f, 10f), (crossbow.m_attack.m_reloadTime, crossbow.m_damages.m_pierce, crossbow.m_damagesPerLevel.m_pierce));
        }

        [Fact]
        public void FasterCrossbowsSkillGain()
        {
            var skills = Make<Skills>();
            skills.RaiseSkill(Skills.SkillType.Crossbows, 1f);
            skills.RaiseSkill(Skills.SkillType.Bows, 1f);
            // A crossbow raise of 1 adds 3 to the accumulator, while a bow raise adds 1.
            Assert.Equal((3f, 1f), (skills.GetSkill(Skills.SkillType.Crossbows).m_accumulator, skills.GetSkill(Skills.SkillType.Bows).m_accumulator));
        }

        // The stand-in has no clock, so the reload's progress is set on the queued action; a resumed reload stops short of done.
        [Fact]
        public void KeepReloadProgress()
        {
            var player = Local();
            player.m_rightItem = Crossbow().m_itemData;
            // Progress set to 2 s before cancelling carries into the next queued reload.
            player.QueueReloadAction();
            player.m_actionQueue[0].m_time = 2f;
            player.CancelReloadAction();
            player.QueueReloadAction();
            Assert.Equal(2f, player.m_actionQueue[0].m_time);
            // Cleared at 4.5 of 4.55 s, the resumed reload starts at 95% of the full time, 4.3225
            // s, rather than at the 4.5 reached.
            player.m_actionQueue[0].m_time = 4.5f;
            player.ClearActionQueue();
            player.QueueReloadAction();
            Assert.Equal(4.55f * 0.95f, player.m_actionQueue[0].m_time, 4);
        }

        // Put away (UnequipItem resets the loaded weapon), readied again, then fired (ResetLoadedWeapon on its own).
        [Fact]
        public void KeepLoaded()
        {
            var player = Local();
            var crossbow = player.m_rightItem = Crossbow().m_itemData;
            player.SetWeaponLoaded(crossbow);
            // UnequipItem clears m_weaponLoaded, yet the next UpdateWeaponLoading sets it again at
            // once with no reload queued, because the loaded state was kept.
            player.UnequipItem(crossbow);
            Assert.Null(player.m_weaponLoaded);
            player.UpdateWeaponLoading(crossbow, 0.1f);
            Assert.Same(crossbow, player.m_weaponLoaded);
            Assert.Empty(player.m_actionQueue);
            // Firing through ResetLoadedWeapon removes the kept state from the item's custom data.
            player.ResetLoadedWeapon();
            Assert.Empty(crossbow.m_customData);

            // A grappling hook follows its own setting.
            Set(CoreOverhaul.KeepLoaded.Crossbow, false);
            // With the crossbow setting off, the hook still keeps its loaded state in custom data
            // and the crossbow does not.
            var hook = Crossbow("GrapplingHook").m_itemData;
            player.SetWeaponLoaded(hook);
            player.SetWeaponLoaded(crossbow);
            Assert.Equal((1, 0), (hook.m_customData.Count, crossbow.m_customData.Count));
        }

        [Fact]
        public void GrapplingHookSkill()
        {
            var player = Local();
            var skills = player.m_skills;
            var icon = new Sprite();
            skills.m_skills = [new Skills.SkillDef { m_skill = Skills.SkillType.Crossbows, m_icon = icon }];
            // Running Awake twice still adds a single grappling hook skill, which takes the
            // crossbow skill's icon.
            skills.Awake();
            skills.Awake();
            Assert.Same(icon, Assert.Single(skills.m_skills, def => def.m_skill == GrapplingHook.Skill).m_icon);
            // The skill's localisation key is built from its numeric id.
            Assert.Equal("Grappling Hook", Localization.instance.Localize($"$skill_{(int)GrapplingHook.Skill}"));

            // Loading drops the unknown id 999 and keeps the hook skill at 50.
            skills.Load(new() { [GrapplingHook.Skill] = 50f, [(Skills.SkillType)999] = 10f });
            Assert.False(skills.m_skillData.ContainsKey((Skills.SkillType)999));
            // At hook skill 50 the 2 s reload drops to 1.5.
            Assert.Equal(1.5f, Crossbow("GrapplingHook", 2f).m_itemData.GetWeaponLoadingTime());

            var (point, other) = (Make<GrapplingPoint>(), Make<GrapplingPoint>());
            // Attaching twice to one point raises the skill once; a different point raises it
            // again.
            point.Activate(player);
            point.Activate(player);
            Assert.Equal(1f, skills.GetSkill(GrapplingHook.Skill).m_accumulator);
            other.Activate(player);
            Assert.Equal(2f, skills.GetSkill(GrapplingHook.Skill).m_accumulator);

            var wall = Make<WearNTear>();
            // A piece takes the hook unless it is immune to pierce damage.
            Assert.True(point.CanAttach(wall.gameObject));
            wall.m_damages.m_pierce = HitData.DamageModifier.Immune;
            Assert.False(point.CanAttach(wall.gameObject));

            // With the skill off an attach raises nothing and the reload keeps the game's time.
            Set(GrapplingHook.SkillEnabled, false);
            Make<GrapplingPoint>().Activate(player);
            Assert.Equal(2f, skills.GetSkill(GrapplingHook.Skill).m_accumulator);
            Assert.Equal(2f, Crossbow("GrapplingHook", 2f).m_itemData.GetWeaponLoadingTime());
        }

        [Fact]
        public void BallistaTrophies()
        {
            // The turret's name becomes the name of the trophy container the plug-in adds.
            var turret = Make<Turret>("piece_turret");
            turret.m_name = "$piece_turret";
            var (boar, myBoar) = (Make<Character>("Boar"), Make<Character>("MyBoar"));
            (boar.m_name, myBoar.m_name) = ("$boar", "$myboar");
            var (trophy, myTrophy) = (Item("TrophyBoar", Skills.SkillType.None, null), Item("TrophyMyBoar", Skills.SkillType.None, null));
            turret.m_configTargets.Add(new Turret.TrophyTarget { m_item = trophy, m_targets = [boar] });
            var scene = Make<ZNetScene>();
            // ZNetScene.Awake runs with the turret, a wood chest and MyBoar registered.
            scene.m_prefabs = [turret.gameObject, Make<Container>("piece_chest_wood").gameObject, myBoar.gameObject];
            scene.Awake();
            Database(myTrophy);
            // Extra trophies map a trophy prefab to a creature prefab, here TrophyMyBoar to
            // MyBoar.
            Set(Ballista.ExtraTrophies, "TrophyMyBoar=MyBoar");

            // Exactly one 3 by 2 container sits on the turret, named after it.
            var container = Assert.Single(turret.gameObject.GetComponents<Container>());
            Assert.Equal((3, 2, "$piece_turret"), (container.m_width, container.m_height, container.m_name));
            var user = Make<Player>();
            // Interact and UseItem with a trophy both report success.
            Assert.True(turret.Interact(user, false, true));
            Assert.True(turret.UseItem(user, trophy.m_itemData));
            Assert.StartsWith("$piece_turret\n[", turret.GetHoverText());

            // Trophies in the container decide the targets: the configured boar trophy and the
            // extra one add both creatures in that order, and their names join into the targets
            // text.
            container.GetInventory().GetAllItems().AddRange([trophy.m_itemData, myTrophy.m_itemData]);
            turret.ReadTargets();
            Assert.Equal([boar, myBoar], turret.m_targetCharacters);
            Assert.Equal("$boar, $myboar", turret.m_targetsText);
        }
    }
}
