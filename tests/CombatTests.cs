using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace CoreOverhaul.Tests
{
    // Plug-in start, server sync and upgrade preview, then parry, blocking, kick and combat state.
    public class CombatTests : Scene
    {
        // ---- Start, server sync, upgrade preview ----

        // After an update the cfg still holds values under old sections (Started): the start reads them in as orphans and
        // Awake's carry-over step (MoveRenamedSettings) moves each to the section its feature binds, the old ones gone.
        // The step run again on a file with nothing to move leaves it as written.
        [Fact]
        public void SettingsCarriedOverFromRenamedSections()
        {
            var config = Started.Plugin.Config;
            var saved = File.ReadAllText(config.ConfigFilePath);
            Assert.Equal((false, 0.3f, 50f, 0.2f, 0.5f, 5f), (Kick.Enabled.Value, ParryConfig.ParryWindow.Value, Combat.EnemyRange.Value,
                Sneak.MinimumShare.Value, TerrainTools.GrowthPerLevel.Value, EmberStaff.FirstLevelEitr.Value));
            Assert.Contains("FasterKickRecovery = false", Section(saved, "02 - Kicking"));
            Assert.Contains("ParryWindow = 0.3", Section(saved, "01 - Parrying"));
            Assert.Contains("EnemyRange = 50", Section(saved, "12 - Stamina"));
            Assert.Contains("StaffOfEmbersLevel1EitrCost = 5", Section(saved, "10 - Early Magic"));
            Assert.All(new[] { "01 - Combat", "14 - Sneak", "22 - Terrain Tools", "08 - Early Magic" }, old => Assert.DoesNotContain($"[{old}]", saved));
            var move = typeof(CoreOverhaulPlugin).GetMethod("MoveRenamedSettings", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                // Nothing to move: the file is left as written (Save would write the leftover as "Old = 1").
                var untouched = saved + "[99 - Gone]\nOld=1\n";
                File.WriteAllText(config.ConfigFilePath, untouched);
                config.Reload();
                move.Invoke(Started.Plugin, null);
                Assert.Equal(untouched, File.ReadAllText(config.ConfigFilePath));
            }
            finally
            {
                File.WriteAllText(config.ConfigFilePath, saved);
                config.Reload();
            }
        }

        // The start installs ConditionalConfigSync: Awake made one ConfigSync and registered the lock and the shared entries.
        [Fact]
        public void ServerSyncAndLock()
        {
            var sync = Assert.Single(ConditionalConfigSync.ConfigSync.Instances);
            Assert.Equal((CoreOverhaulPlugin.Guid, "Core Overhaul", "1.0.13", "1.0.13", true),
                (sync.Id, sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion, sync.ModRequired));
            Assert.Equal(new ConfigDefinition("00 - General", "Lock Configuration"), sync.LockingConfigEntry.Definition);
            var synced = sync.ConfigEntries.Select(entry => entry.Definition).ToList();
            Assert.Contains(Kick.Enabled.Definition, synced);
            Assert.DoesNotContain(UpgradeChanges.Enabled.Definition, synced); // BindLocal
            Assert.DoesNotContain(ParryConfig.LogStagger.Definition, synced); // plain Config.Bind
            Assert.DoesNotContain(sync.LockingConfigEntry.Definition, synced);

            // Without the library (Awake's cached answer false), BindShared registers nothing.
            CoreOverhaulPlugin.ConfigSyncAvailable = false;
            try
            {
                Started.Plugin.BindShared("02 - Kicking", "FasterKickRecovery", true, "");
                Assert.Equal(synced.Count, sync.ConfigEntries.Count);
            }
            finally { CoreOverhaulPlugin.ConfigSyncAvailable = true; }
        }

        // The upgrade tab shows quality 2 of a sword (35 slash, 6.123 more per level) while the item is at quality 1.
        [Fact]
        public void UpgradePreviewShowsOldAndNewStats()
        {
            Set(UpgradeChanges.Enabled, true);
            var gui = UpgradeTab();
            gui.UpdateRecipe(null, 0f);
            Assert.Equal("\n$inventory_slash: 35 → 41.1", gui.m_recipeDecription.text);

            // At max quality nothing is compared; only the decimals are cut (59.492 shown by the game).
            gui.m_selectedRecipe.ItemData.m_quality = 4;
            gui.UpdateRecipe(null, 0f);
            Assert.Equal("\n$inventory_slash: 59.5", gui.m_recipeDecription.text);
        }

        // ---- Parry, blocking, kick, combat state ----

        // A round shield held down takes a 20-damage frontal hit in full. Raised 0.1 s before it: 10 × 20/40 × 1 × 1 = 5
        // stamina, and the game's block (another 10) does not run. A tower shield costs 0.6 of that.
        [Fact]
        public void ParryAbsorbsAFrontalHit()
        {
            Set(FreeStamina.Enabled, false);
            var (player, shield) = Blocking("ShieldWood");
            player.Damage(Hit(20));
            Assert.Equal((20f, 100f), (player.GetMaxHealth() - player.GetHealth(), player.m_stamina));
            var hit = Hit(20);
            Assert.True(player.BlockAttack(hit, Make<Character>("Neck")));
            Assert.Equal(95f, player.m_stamina, 3);
            Assert.Equal((0f, 0f), (hit.GetTotalDamage(), hit.m_pushForce));
            Assert.Equal(99.5f, shield.m_durability, 3);
            Assert.Equal(2f, player.m_skills.GetSkill(Skills.SkillType.Blocking).m_accumulator);
            Assert.Equal(10f, player.m_adrenaline);

            shield.m_dropPrefab.name = "ShieldBlackmetalTower";
            player.BlockAttack(Hit(20), null);
            Assert.Equal(92f, player.m_stamina, 3);
        }

        // A later block, too little stamina and a hit from behind go to the game's block. Its perfect block (power 40 × 2)
        // would stop all 60; with the timed bonus lowered to 1 for the call, 20 get through and the bonus is 2 again.
        [Fact]
        public void ParryFallsBackToTheGamesBlock()
        {
            Set(FreeStamina.Enabled, false);
            Set(Shields.ArmorInsteadOfBlock, false);
            Set(ParryConfig.ParryWindow, 0.15f);
            var (player, shield) = Blocking("ShieldWood");
            player.m_blockTimer = 0.2f;
            var late = Hit(60);
            Assert.True(player.BlockAttack(late, null));
            Assert.Equal((20f, 2f, 90f), (late.GetTotalDamage(), shield.m_shared.m_timedBlockBonus, player.m_stamina));

            player.m_blockTimer = 0.1f;
            player.m_stamina = 4f;
            var tired = Hit(60);
            Assert.True(player.BlockAttack(tired, null));
            Assert.Equal((20f, 2f, 0f), (tired.GetTotalDamage(), shield.m_shared.m_timedBlockBonus, player.m_stamina));

            var behind = Hit(60, Vector3.forward);
            Assert.False(player.BlockAttack(behind, null));
            Assert.Equal(60f, behind.GetTotalDamage());
        }

        // A Neck (Meadows, Block 10 needed) with size, chance and wounds set to nothing: the stand-in's Stagger body counts.
        // Renamed a Draugr of the Swamp's typical health (Block 30, size counted; the upper middle of Blob 50 and Draugr 100),
        // it needs as much at 40% health as healthy.
        [Fact]
        public void BlockSkillDecidesStaggers()
        {
            Set(FreeStamina.Enabled, false);
            Set(ParryConfig.StaggerSizeLevels, 0f);
            Set(ParryConfig.StaggerChancePerBlockLevel, 0f);
            Set(ParryConfig.StaggerNearChance, 0f);
            Set(ParryConfig.StaggerWoundedChance, 0f);
            var (player, _) = Blocking("ShieldWood");
            var attacker = Make<Character>("Neck");
            attacker.m_health = 100f; // whole through the first parries' pushes, so at 40% after the hit of 60 below
            var animation = attacker.m_zanim = attacker.gameObject.AddComponent<ZSyncAnimation>();
            var blocking = player.m_skills.GetSkill(Skills.SkillType.Blocking);
            int Staggers(float skill, bool ranged = false, float timer = 0.1f)
            {
                (blocking.m_level, player.m_blockTimer, player.m_stamina) = (skill, timer, 100f);
                var before = animation.m_triggers.Count;
                player.BlockAttack(new HitData { m_dir = Front, m_ranged = ranged, m_damage = new() { m_slash = 20 } }, attacker);
                return animation.m_triggers.Count - before;
            }

            Assert.Equal(1, Staggers(15));
            Assert.Equal(0, Staggers(5));
            Assert.Equal(0, Staggers(100, ranged: true, timer: -1f)); // the game's block of a ranged hit
            attacker.Stagger(Vector3.forward); // outside a block
            Assert.Equal(["stagger", "stagger"], animation.m_triggers);

            attacker.name = "Draugr";
            Set(ParryConfig.StaggerSizeLevels, 5f);
            Set(ParryConfig.CreatureBiomes, "Draugr=Swamp");
            var blob = Make<Character>("Blob");
            blob.m_health = 50f;
            Make<SpawnSystemList>().m_spawners.AddRange([new() { m_prefab = attacker.gameObject, m_biome = Heightmap.Biome.Swamp }, new() { m_prefab = blob.gameObject, m_biome = Heightmap.Biome.Swamp }]);
            var scene = Make<ZNetScene>();
            scene.m_prefabs.AddRange([attacker.gameObject, blob.gameObject]);
            scene.Awake();
            Assert.Equal((0, 1), (Staggers(29), Staggers(30)));
            attacker.Damage(Hit(60));
            Assert.Equal((0, 1), (Staggers(29), Staggers(30)));

            // Two stars make 200 health, one doubling over the Swamp's typical 100: 5 levels more.
            attacker.m_level = 2;
            Assert.Equal((0, 1), (Staggers(34), Staggers(35)));
            // The unparsable pair is skipped and the later Swamp pair wins: 45 + 5.
            Set(ParryConfig.StaggerSkill, "Swamp=20,Swamp=45,Swamp=x");
            Assert.Equal((0, 1), (Staggers(49), Staggers(50)));
            // Rolled 1000 times: Block 40 is halfway into the 20 levels below 50, so half the near chance 1; at Block 0
            // the 60% of health lost gives that share of the wounded chance 1.
            int Rolls(float skill) => Enumerable.Range(0, 1000).Sum(_ => Staggers(skill));
            Set(ParryConfig.StaggerNearChance, 1f);
            Assert.InRange(Rolls(40), 400, 600);
            Set(ParryConfig.StaggerNearChance, 0f);
            Set(ParryConfig.StaggerWoundedChance, 1f);
            Assert.InRange(Rolls(0), 500, 700);
            Set(ParryConfig.StaggerWoundedChance, 0f);
            Set(ParryConfig.StaggerSkill, "Meadows=10");
            Assert.Equal((0, 1), (Staggers(4), Staggers(5))); // the Swamp left out needs 0, plus size

            player.m_rightItem = new ItemDrop.ItemData { m_shared = new() { m_itemType = ItemType.OneHandedWeapon } };
            player.m_rightItem.m_customData["TreasureMaps_ChampionTrait"] = "ParryStagger";
            Assert.Equal(1, Staggers(5));
            player.m_rightItem = null;
            Set(ParryConfig.StaggerNeedsBlockSkill, false);
            Assert.Equal(1, Staggers(5));
        }

        // Shields with 10, 20 and 0 adrenaline and a sword with 0 in the database: the empty ones get the average 15.
        [Fact]
        public void ParryAdrenalineForEveryBlocker()
        {
            var db = Make<ObjectDB>("ObjectDB");
            ItemDrop.ItemData.SharedData Add(string name, ItemType type, float adrenaline)
            {
                var drop = Make<ItemDrop>(name);
                drop.m_itemData.m_shared = new() { m_itemType = type, m_blockPower = 10, m_perfectBlockAdrenaline = adrenaline };
                db.m_items.Add(drop.gameObject);
                return drop.m_itemData.m_shared;
            }
            ItemDrop.ItemData.SharedData[] items = [Add("ShieldA", ItemType.Shield, 10), Add("ShieldB", ItemType.Shield, 20), Add("ShieldC", ItemType.Shield, 0), Add("SwordA", ItemType.OneHandedWeapon, 0)];
            float[] Adrenaline() => [.. items.Select(shared => shared.m_perfectBlockAdrenaline)];

            db.Awake();
            Assert.Equal([10f, 20f, 15f, 15f], Adrenaline());
            Set(ParryConfig.AdrenalineFromAnyParry, false);
            Assert.Equal([10f, 20f, 0f, 0f], Adrenaline());
        }

        [Fact]
        public void ParryBonusTooltipLineRemoved()
        {
            static string Tooltip(ItemType type) => ItemDrop.ItemData.GetTooltip(
                new ItemDrop.ItemData { m_shared = new() { m_itemType = type, m_blockPower = 10, m_timedBlockBonus = 2 } }, 1, false, 0f, 1, false);
            Assert.DoesNotContain("$item_parrybonus", Tooltip(ItemType.OneHandedWeapon));
            Assert.Contains("$item_blockpower: <color=orange>10</color>\n$item_deflection:", Tooltip(ItemType.OneHandedWeapon));
            Set(ParryConfig.AnyBlockerCanParry, false);
            Assert.Contains("$item_parrybonus", Tooltip(ItemType.OneHandedWeapon));
            Assert.DoesNotContain("$item_parrybonus", Tooltip(ItemType.Shield));
        }

        // Body armor 30 (equip load off, so it is not scaled) and a blocker with block power 40.
        [Fact]
        public void BlockArmorWhileBlocking()
        {
            Set(EquipLoad.Enabled, false);
            var (player, _) = Blocking("ShieldWood");
            player.m_bodyArmor = 30f;
            Assert.Equal(30f, player.GetBodyArmor());
            player.m_blocking = true;
            Assert.Equal(70f, player.GetBodyArmor());
            Set(ParryConfig.ShieldArmorMultiplier, 0.5f);
            Assert.Equal(50f, player.GetBodyArmor());

            player.m_leftItem = null;
            player.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = new GameObject("SwordIron"), m_shared = new() { m_itemType = ItemType.OneHandedWeapon, m_blockPower = 40 } };
            Set(ParryConfig.WeaponArmorMultiplier, 0.5f);
            Assert.Equal(50f, player.GetBodyArmor());
        }

        // Fists 50 (skill factor 0.5): Lerp(1.25, 1.75, 0.5) = 1.5 once the kick has landed.
        [Fact]
        public void FasterKickRecovery()
        {
            Set(Kick.Enabled, true);
            var player = Local();
            player.m_unarmedWeapon = Make<ItemDrop>("PlayerUnarmed");
            player.m_skills.GetSkill(Skills.SkillType.Unarmed).m_level = 50f;
            var kick = new Attack { m_character = player, m_weapon = new ItemDrop.ItemData { m_shared = player.m_unarmedWeapon.m_itemData.m_shared } };
            (player.m_currentAttack, player.m_currentAttackIsSecondary) = (kick, true);
            Assert.Equal(1f, AnimationSpeed(player));

            kick.OnAttackTrigger();
            Assert.Equal(1.5f, AnimationSpeed(player), 4);
            Assert.Equal(1f, AnimationSpeed(Make<Humanoid>("Greydwarf")));
            player.m_currentAttack = null;
            Assert.Equal(1f, AnimationSpeed(player));
        }

        // A hostile Greydwarf (MonsterAI) 20 m away; EnemyRange 30 and CombatLinger 5.
        [Fact]
        public void CombatState()
        {
            Set(Combat.EnemyRange, 30f);
            var player = Local();
            var creature = Make<Character>("Greydwarf");
            creature.m_faction = Character.Faction.ForestMonsters;
            var ai = creature.gameObject.AddComponent<MonsterAI>();
            creature.transform.position = new Vector3(0f, 0f, 20f);
            var start = Time.time + 100000f;
            bool InCombatAt(float seconds)
            {
                Time.time = start + seconds;
                return Combat.InCombat(player);
            }

            Assert.False(InCombatAt(0f));
            Assert.True(Combat.EnemyNearby(player));
            ai.m_alerted = true;
            Assert.True(InCombatAt(1f));
            creature.transform.position = new Vector3(0f, 0f, 31f);
            Assert.False(InCombatAt(2f));

            creature.Damage(new HitData { m_attacker = player });
            Assert.True(InCombatAt(6.9f));
            Assert.False(InCombatAt(7f));
            player.Damage(new HitData { m_attacker = creature });
            Assert.True(InCombatAt(11.9f));
            Assert.False(InCombatAt(12f));
        }

        // ---- Helpers ----

        // The local player, facing +z, with a round-named shield raised 0.1 s ago (block power 40, timed bonus 2).
        private (Player, ItemDrop.ItemData) Blocking(string shieldPrefab)
        {
            var player = Local();
            player.m_leftItem = new ItemDrop.ItemData
            {
                m_dropPrefab = new GameObject(shieldPrefab), m_durability = 100f,
                m_shared = new() { m_itemType = ItemType.Shield, m_blockPower = 40, m_timedBlockBonus = 2, m_useDurability = true, m_useDurabilityDrain = 1, m_perfectBlockAdrenaline = 10 },
            };
            player.m_blockTimer = 0.1f;
            return (player, player.m_leftItem);
        }

        // A hit travelling toward -z, into the front of a player facing +z.
        private static readonly Vector3 Front = new(0f, 0f, -1f);

        private static HitData Hit(float slash, Vector3? direction = null)
            => new() { m_dir = direction ?? Front, m_damage = new() { m_slash = slash } };

        // One fixed update of an animation event under the character, its animator at speed 1.
        private float AnimationSpeed(Character character)
        {
            var visual = new GameObject("Visual");
            made.Add(visual);
            visual.transform.SetParent(character.transform);
            var animator = visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>().CustomFixedUpdate();
            return animator.speed;
        }

        private static string Section(string text, string name)
            => ("\n" + text).Split("\n[").FirstOrDefault(part => part.StartsWith(name + "]")) ?? "";
    }
}
