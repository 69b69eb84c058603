/*
 * Tests of world behaviours in which every object is built at one far-off spot through Make, which
 * keeps the new object inactive until the setup delegate has run and records it in made. Settings
 * are changed with Set, and extra clean-up goes into undo. The constructor and Dispose each move
 * Time.time forward by 10 s, and Dispose restores the game, world generator and comfort level
 * captured when the test started. Fall, Tomb and OnPaint prepare the falling creature, the timed
 * tombstone and the painted ground that the assertions read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UsefulPaths;
using Xunit;
using Biome = Heightmap.Biome;

namespace CoreOverhaul.Tests
{
    // Fall damage, respawn, world progression, Ashlands, resting, paths, building and terrain tools.
    public class WorldTests : Scene
    {
        // Far from anything other tests build, so player counts and biomes see only this test's objects.
        private static readonly Vector3 Spot = new Vector3(-7300f, 0f, 7300f);
        /// <summary>
        /// Status effects are found by the stable hash of their name, so this hash is how the tests
        /// look up and check the Corpse Run effect.
        /// </summary>
        private static readonly int CorpseRun = "CorpseRun".GetStableHashCode();
        // The plug-in keeps each station name's first-seen range per level, so this test's stations have a name of their own.
        private const string Bench = "$piece_workbench_worldtests";
        /// <summary>
        /// Respawn sets the comfort level and Ashlands replaces WorldGenerator.instance, so the
        /// values seen at construction are kept here and restored in Dispose.
        /// </summary>
        private readonly (Game, WorldGenerator, int) before = (Game.instance, WorldGenerator.instance, SE_Rested.s_comfortLevel);

        // Time moves past the plug-in's short caches (ground, boss count) on the way in and out.
        public WorldTests() => Time.time += 10f;

        // Settings go back first, while this test's objects are still the instances their re-applies use.
        public override void Dispose()
        {
            base.Dispose();
            // Objects destroyed during clean-up compare equal to null under Unity's overloaded ==,
            // so dead heightmaps are dropped from the static list before later tests look up
            // terrain.
            Heightmap.s_heightmaps.RemoveAll(heightmap => heightmap == null);
            (Game.instance, WorldGenerator.instance, SE_Rested.s_comfortLevel) = before;
            Time.time += 10f;
        }

        // A component set up before its Awake runs, as on a prefab; `also` goes on the object first.
        private T Make<T>(Action<T> setup = null, Type also = null) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            made.Add(go);
            // Placing everything at Spot lets the count of nearby players and the biome lookups
            // find this test's objects.
            go.transform.position = Spot;
            // While the object is inactive, adding T does not run its Awake; Awake runs at
            // SetActive(true), after setup has filled in its fields.
            go.SetActive(false);
            // Added before T, so T's setup and Awake already find it, as TombStone does with
            // ZNetView and Heightmap does with its Collider.
            if (also != null) go.AddComponent(also);
            T component = go.AddComponent<T>();
            setup?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// The name matters because effects are looked up by its hash; m_ttl is the duration that
        /// the Corpse Run and Rested assertions compare.
        /// </summary>
        private static T Effect<T>(string name, float ttl) where T : StatusEffect
        {
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_ttl = ttl;
            return effect;
        }

        // The health a creature loses falling from one height to another over the given seconds.
        private static float Fall(Character character, float from, float to, float seconds = 2f)
        {
            float health = character.GetHealth();
            // The first update, airborne at `from`, lets the character register the height where
            // the fall starts.
            character.m_groundContact = false;
            character.transform.position = new Vector3(Spot.x, from, Spot.z);
            character.UpdateGroundContact(0.02f);
            // The time spent in the air; FallDamageLimits expects no damage once it reaches 11 s.
            Time.time += seconds;
            character.m_groundContact = true;
            character.transform.position = new Vector3(Spot.x, to, Spot.z);
            // Landing at `to` with ground contact is what applies the damage, and the health
            // difference is returned.
            character.UpdateGroundContact(0.02f);
            return health - character.GetHealth();
        }

        /// <summary>
        /// A health of 100 by default lets the damage values read directly as percentages.
        /// </summary>
        private Character Creature(float health = 100f) => Make<Character>(c => c.m_health = health);

        // A tombstone of the profile's player, set up at the given network time.
        private TombStone Tomb(double time)
        {
            // The network time is set before the tombstone is made, so its setup records 900 or
            // 1200, and the tests can tell the older stone from the newest.
            ZNet.instance.m_netTime = time;
            TombStone tomb = Make<TombStone>(also: typeof(ZNetView));
            // The owner ID 4242 matches the profile's player ID that Respawn sets, so the stone
            // counts as belonging to the spawned player.
            tomb.Setup("Me", 4242L);
            return tomb;
        }

        // The local player standing on terrain whose paint mask reads the given colour.
        private Player OnPaint(Color paint)
        {
            Heightmap ground = Make<Heightmap>(also: typeof(Collider));
            var mask = new Texture2D(1, 1);
            mask.SetPixel(0, 0, paint);
            // The paint mask is a private field; with a single pixel, every lookup on this ground
            // reads the given colour.
            AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask")(ground) = mask;
            // This moves past any cached ground result from an earlier player on other paint.
            Time.time += 1f;
            // The player counts as standing on this heightmap through its last ground collider,
            // and it is made the local player because only that player gets path bonuses.
            return Player.m_localPlayer = Make<Player>(p => p.m_lastGroundCollider = ground.GetComponent<Collider>());
        }

        private GameObject Item(string name) => Make<ItemDrop>(item => item.name = name).gameObject;

        [Fact]
        public void CreatureFallDamage()
        {
            // A 12 m drop from 20 to 8 costs a 100-health creature 25, checked to three decimal
            // places.
            Assert.Equal(25f, Fall(Creature(), 20f, 8f), 3);
            Set(FallDamage.MobMultiplier, 0f);
            Assert.Equal(0f, Fall(Creature(), 20f, 8f));
        }

        // Tamed creatures lose at most a share of their health; short drops, long falls and players take nothing.
        [Fact]
        public void FallDamageLimits()
        {
            // A tamed creature that falls 50 m loses only 10 of its 100 health.
            Assert.Equal(10f, Fall(Make<Character>(c => (c.m_health, c.m_tamed) = (100f, true)), 50f, 0f), 3);
            // A 4 m drop is short enough to cost nothing.
            Assert.Equal(0f, Fall(Creature(), 20f, 16f));
            Assert.Equal(0f, Fall(Creature(), 50f, 0f, seconds: 11f));
            Assert.Equal(0f, Fall(Make<Player>(p => p.m_health = 100f), 50f, 0f));
        }

        [Fact]
        public void Respawn()
        {
            // The database is made with a 50 s Corpse Run, and 343 expects its Awake to have
            // shortened that to 25 s.
            ObjectDB db = Make<ObjectDB>(d => d.m_StatusEffects.AddRange([Effect<SE_Rested>("Rested", 600f), Effect<StatusEffect>("CorpseRun", 50f)]));
            Assert.Equal(25f, db.GetStatusEffect(CorpseRun).m_ttl);
            // ZNetView on the player prefab lets SpawnPlayer create a networked player.
            Game game = Make<Game>(g => g.m_playerPrefab = Make<Player>(also: typeof(ZNetView)).gameObject);
            PlayerProfile profile = AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile")(game);
            (profile.m_playerID, profile.m_haveCustomSpawnPoint) = (4242L, true);
            // Marking the spawn as a respawn after death is what brings Rested (356);
            // RespawnSettingsOffAndPlainSpawns leaves it unset and gets no Rested.
            AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath")(game) = true;
            // The comfort level of 5 is expected to carry over to the new player at 355.
            SE_Rested.s_comfortLevel = 5;
            Make<ZNet>();
            (TombStone older, TombStone newest) = (Tomb(900), Tomb(1200));

            Player player = game.SpawnPlayer(Spot);
            made.Add(player.gameObject);
            Assert.Equal(4242L, player.m_playerID);
            Assert.Equal(5, player.m_comfortLevel);
            // Rested lasts 300 s, half the 600 it was made with.
            Assert.Equal(300f, player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl, 3);
            // Only the newest tombstone gives Corpse Run, so the boost from the stone set up at
            // 900 is ignored.
            older.GiveBoost();
            Assert.False(player.GetSEMan().HaveStatusEffect(CorpseRun));
            newest.GiveBoost();
            Assert.True(player.GetSEMan().HaveStatusEffect(CorpseRun));
            // A second spawn, which follows no death, leaves the player's custom data empty.
            Player second = game.SpawnPlayer(Spot);
            made.Add(second.gameObject);
            Assert.Empty(second.m_customData);

            player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 50f;
            // With the default setting a death keeps the skill at 50, and HardDeath reports true.
            player.m_skills.OnDeath();
            Assert.Equal(50f, player.m_skills.GetSkillLevel(Skills.SkillType.Swords));
            Assert.True(player.HardDeath());

            // A database copied in brings its own vanilla Corpse Run, shortened too.
            ObjectDB copied = Prefab("ObjectDB").AddComponent<ObjectDB>();
            made.Add(copied.gameObject);
            copied.m_StatusEffects.Add(Effect<StatusEffect>("CorpseRun", 50f));
            // CopyOtherDB brings in a fresh 50 s Corpse Run, which is expected to be shortened to
            // 25 as well.
            db.CopyOtherDB(copied);
            Assert.Equal(25f, db.GetStatusEffect(CorpseRun).m_ttl);
        }

        // Settings off give the game's own Corpse Run and skill loss back; a spawn that follows no death brings no Rested.
        [Fact]
        public void RespawnSettingsOffAndPlainSpawns()
        {
            ObjectDB db = Make<ObjectDB>(d => d.m_StatusEffects.AddRange([Effect<SE_Rested>("Rested", 600f), Effect<StatusEffect>("CorpseRun", 50f)]));
            // A new duration takes effect at once on the database that is already loaded.
            Set(global::CoreOverhaul.Respawn.CorpseRunDuration, 40f);
            Assert.Equal(40f, db.GetStatusEffect(CorpseRun).m_ttl);
            // With shortening off, the effect returns to its own 50 s.
            Set(global::CoreOverhaul.Respawn.ShorterCorpseRun, false);
            Assert.Equal(50f, db.GetStatusEffect(CorpseRun).m_ttl);

            Game game = Make<Game>(g => g.m_playerPrefab = Make<Player>().gameObject);
            // m_respawnAfterDeath stays false here, so this is a plain spawn.
            AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile")(game).m_haveCustomSpawnPoint = true;
            Player player = game.SpawnPlayer(Spot);
            made.Add(player.gameObject);
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));

            Set(global::CoreOverhaul.Respawn.KeepSkillsOnDeath, false);
            player.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 50f;
            player.m_skills.OnDeath();
            // With skills not kept, a death costs 5%: 50 → 47.5.
            Assert.Equal(47.5f, player.m_skills.GetSkillLevel(Skills.SkillType.Swords), 3);
            Assert.False(player.HardDeath());
        }

        [Fact]
        public void WorldProgression()
        {
            // With these keys a 100-health creature has 112 base health. Narrowing BossKeys to one
            // key gives 104, so three of the four keys count here, at 4 each.
            Make<ZoneSystem>(z => z.m_globalKeys.AddRange(["defeated_eikthyr", "Defeated_GDKing", "defeated_bonemass", "nomap"]));
            Assert.Equal(112f, Creature().GetMaxHealthBase(), 3);
            // A BossKeys change recounts at once, within the second the count is kept.
            Set(Progression.BossKeys, "defeated_eikthyr");
            Assert.Equal(104f, Creature().GetMaxHealthBase(), 3);
            // Players are not scaled by boss keys.
            Assert.Equal(100f, Make<Player>(p => p.m_health = 100f).GetMaxHealthBase(), 3);

            Game game = Make<Game>();
            // With no players made yet, the enemy damage scale is 1.
            Assert.Equal(1f, game.GetDifficultyDamageScaleEnemy(Spot), 3);
            Make<Player>();
            Make<Player>();
            var hit = new HitData { m_damage = { m_slash = 100f } };
            // With two players made at Spot, a 100 slash hit lands as 100 / 1.08 on the creature.
            Creature().Damage(hit);
            Assert.Equal(100f / 1.08f, hit.GetTotalDamage(), 3);
            Set(Progression.TougherPerPlayer, false);
            // With TougherPerPlayer off, the scale is still 1 even though two players are now
            // present.
            Assert.Equal(1f, game.GetDifficultyDamageScaleEnemy(Spot), 3);
        }

        [Fact]
        public void Ashlands()
        {
            SpawnSystem.SpawnData Spawn(string prefab, Biome biome) => new() { m_prefab = new GameObject(prefab), m_biome = biome, m_spawnChance = 0.3f };
            var list = Make<SpawnSystemList>(l => l.m_spawners.AddRange([Spawn("Charred_Melee", Biome.AshLands), Spawn("Morgen", Biome.AshLands), Spawn("Greydwarf", Biome.BlackForest)]));
            // Two spawn systems share the list, yet the Charred chance is halved only once, 0.3 →
            // 0.15, while Morgen and the Black Forest spawn stay at 0.3.
            Make<SpawnSystem>();
            Make<SpawnSystem>();
            Assert.Equal(new[] { 0.15f, 0.3f, 0.3f }, list.m_spawners.Select(spawn => spawn.m_spawnChance));
            Set(global::CoreOverhaul.Ashlands.FewerSpawns, false);
            Assert.Equal(0.3f, list.m_spawners[0].m_spawnChance);

            // A fresh world generator and an Ashlands heightmap at Spot make the target's
            // surroundings count as Ashlands.
            WorldGenerator.instance = new WorldGenerator();
            Make<Heightmap>(h => h.m_biome = Biome.AshLands);
            // The target has 1000 health, so the 100 slash never kills it; the attacker's name
            // carries the "(Clone)" suffix that spawned objects get.
            float Lost(string attacker, bool tamed = false)
            {
                Character target = Creature(1000f);
                var hit = new HitData { m_attacker = Make<Character>(c => (c.name, c.m_tamed) = (attacker, tamed)) };
                hit.m_damage.m_slash = 100f;
                target.Damage(hit);
                return 1000f - target.GetHealth();
            }
            // Only an untamed Charred attacker deals 10% more; Morgen and a tamed Charred deal the
            // plain 100.
            Assert.Equal(110f, Lost("Charred_Melee(Clone)"), 3);
            Assert.Equal(100f, Lost("Morgen(Clone)"), 3);
            Assert.Equal(100f, Lost("Charred_Melee(Clone)", tamed: true), 3);
        }

        [Fact]
        public void Resting()
        {
            SE_Cozy Cozy(bool sitting)
            {
                SE_Cozy cozy = Effect<SE_Cozy>("Cozy", 0f);
                cozy.Setup(Make<Player>(p => p.m_sitting = sitting));
                // After one second, a sitting player's Cozy has counted 2 s and a standing
                // player's 1 s, so sitting doubles the time counted.
                cozy.UpdateStatusEffect(1f);
                return cozy;
            }
            float Regen(SE_Stats effect)
            {
                float regen = 1f;
                effect.ModifyHealthRegen(ref regen);
                return regen;
            }
            SE_Cozy sitting = Cozy(true), standing = Cozy(false);
            Assert.Equal(2f, sitting.m_time, 3);
            // Sitting also raises health regeneration by half, 1 → 1.5; standing leaves it at 1.
            Assert.Equal(1.5f, Regen(sitting), 3);
            Assert.Equal(1f, standing.m_time, 3);
            Assert.Equal(1f, Regen(standing), 3);
        }

        [Fact]
        public void Paths()
        {
            // On this paint the player runs at 1.2 times speed and run stamina drain falls from 10
            // to 8.
            Player player = OnPaint(new Color(0.1f, 0f, 0.8f));
            Assert.Equal(1.2f, player.GetRunSpeedFactor(), 3);
            float drain = 10f;
            player.GetSEMan().ModifyRunStaminaDrain(10f, ref drain);
            Assert.Equal(8f, drain, 3);
            Vagon cart = Make<Vagon>(v => v.m_attachedTo = player);
            // An attached cart of mass 220 is set to 120 on this paint.
            cart.SetMass(220f);
            Assert.Equal(120f, cart.m_mass, 3);

            Assert.Equal(1.1f, OnPaint(new Color(0.6f, 0f, 0.9f)).GetJogSpeedFactor(), 3);
            // Black paint gives no jog bonus.
            Assert.Equal(1f, OnPaint(new Color(0f, 0f, 0f)).GetJogSpeedFactor(), 3);
        }

        // Only the local player on a path, out of the water, pulling the cart, gets the bonuses.
        [Fact]
        public void PathBonusesOnlyForTheLocalPlayerOnAPath()
        {
            Player local = OnPaint(new Color(0.1f, 0f, 0.8f));
            // A second player that is not the local one gets no bonus.
            Assert.Equal(1f, Make<Player>().GetRunSpeedFactor(), 3);
            Vagon cart = Make<Vagon>();
            // A cart that is not attached to the player keeps its full mass.
            cart.SetMass(220f);
            Assert.Equal(220f, cart.m_mass, 3);
            local.m_inWater = true;
            // Time moves past the ground cache, so being in water is seen and the bonus drops to
            // 1.
            Time.time += 1f;
            Assert.Equal(1f, local.GetRunSpeedFactor(), 3);
        }

        [Fact]
        public void PathsStepAsideForUsefulPaths()
        {
            // The lookup for the other paths mod is cached in a static field, so it is cleared
            // both here and in undo to make the next check read Chainloader again.
            FieldInfo cached = AccessTools.Field(typeof(global::CoreOverhaul.Paths), "usefulPaths");
            const string id = "RustyMods.UsefulPaths";
            Chainloader.PluginInfos[id] = new PluginInfo { Metadata = typeof(UsefulPathsPlugin).GetCustomAttribute<BepInPlugin>(), Location = typeof(UsefulPathsPlugin).Assembly.Location };
            cached.SetValue(null, null);
            undo.Add(() => { Chainloader.PluginInfos.Remove(id); cached.SetValue(null, null); });
            // With that plugin registered, this paint gives no speed bonus.
            Assert.Equal(1f, OnPaint(new Color(0.1f, 0f, 0.8f)).GetRunSpeedFactor(), 3);
        }

        [Fact]
        public void Building()
        {
            CraftingStation bench = Make<CraftingStation>(s =>
            {
                (s.m_name, s.m_rangeBuild, s.m_extraRangePerLevel) = (Bench, 20f, 1f);
                // Four extensions make the station level that the range assertions at 533 and 535
                // rely on.
                s.m_extensions.AddRange(Enumerable.Range(0, 4).Select(_ => new GameObject("extension")));
            });
            Piece torch = Make<Piece>(p => (p.name, p.m_craftingStation) = ("piece_groundtorch_wood", bench));
            // Registering the torch in ZNetScene lets its station requirement be cleared, so it
            // builds without a station.
            Make<ZNetScene>(scene => scene.m_prefabs.Add(torch.gameObject));
            Assert.Null(torch.m_craftingStation);

            // The player stands 100 m from the bench and knows only the wall recipe.
            Player player = Make<Player>(p => (p.transform.position, p.m_knownRecipes) = (Spot + new Vector3(100f, 0f, 0f), new HashSet<string> { "$piece_wall" }));
            Piece wall = Make<Piece>(p => (p.m_name, p.m_craftingStation) = ("$piece_wall", bench));
            // Far from the bench, the known wall can still be dismantled, and 527 expects the
            // check to leave its station unchanged.
            Assert.True(player.CheckCanRemovePiece(wall));
            Assert.Same(bench, wall.m_craftingStation);
            Piece unknown = Make<Piece>(p => (p.m_name, p.m_craftingStation) = ("$piece_stonewall", bench));
            player.transform.position = Spot;
            // At the bench, an unknown piece cannot be dismantled, and the player is told so.
            Assert.False(player.CheckCanRemovePiece(unknown));
            Assert.Contains("Can't destroy", player.m_messages);

            // The plain range is 20 + 4 × 1 = 24; the longer setting gives 36.
            Assert.Equal(36f, bench.GetStationBuildRange(), 3);
            Set(global::CoreOverhaul.Building.LongerStationRange, false);
            Assert.Equal(24f, bench.GetStationBuildRange(), 3);
        }

        // With the settings off, the station is needed again to build and to dismantle.
        [Fact]
        public void BuildingSettingsOff()
        {
            CraftingStation bench = Make<CraftingStation>(s => (s.m_name, s.m_rangeBuild, s.m_extraRangePerLevel) = (Bench, 20f, 1f));
            Piece torch = Make<Piece>(p => (p.name, p.m_craftingStation) = ("piece_groundtorch_wood", bench));
            Make<ZNetScene>(scene => scene.m_prefabs.Add(torch.gameObject));
            Set(global::CoreOverhaul.Building.BuildWithoutStation, false);
            Assert.Same(bench, torch.m_craftingStation);

            Set(global::CoreOverhaul.Building.DismantleAnywhere, false);
            Player player = Make<Player>(p => (p.transform.position, p.m_knownRecipes) = (Spot + new Vector3(100f, 0f, 0f), new HashSet<string> { "$piece_wall" }));
            // With DismantleAnywhere off, the wall 100 m from the bench cannot be removed.
            Assert.False(player.CheckCanRemovePiece(Make<Piece>(p => (p.m_name, p.m_craftingStation) = ("$piece_wall", bench))));
        }

        [Fact]
        public void TerrainTools()
        {
            Set(global::CoreOverhaul.TerrainTools.GrowthPerLevel, 0.25f);
            GameObject hoe = Item("Hoe");
            // A quality 4 hoe is three levels above 1, so the radii grow by 1 + 0.25 × 3 = 1.75: 2
            // → 3.5, 3 → 5.25, 2.5 → 4.375.
            Player player = Player.m_localPlayer = Make<Player>(p => p.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = hoe, m_quality = 4 });
            Piece piece = Make<Piece>(also: typeof(TerrainOp));
            TerrainOp.Settings radii = piece.GetComponent<TerrainOp>().m_settings;
            (radii.m_levelRadius, radii.m_raiseRadius, radii.m_smoothRadius, radii.m_paintRadius) = (2f, 2f, 3f, 2.5f);
            player.PlacePiece(piece);
            // The placed copy is taken as the last TerrainOp found and added to made for clean-up.
            TerrainOp placed = UnityEngine.Object.FindObjectsByType<TerrainOp>(FindObjectsSortMode.None).Last();
            made.Add(placed.gameObject);
            TerrainOp.Settings grown = placed.m_settings;
            Assert.Equal(new[] { 3.5f, 3.5f, 5.25f, 4.375f }, new[] { grown.m_levelRadius, grown.m_raiseRadius, grown.m_smoothRadius, grown.m_paintRadius });
            // A TerrainOp made directly, not placed by a player, keeps its radius.
            Assert.Equal(2f, Make<TerrainOp>(op => op.m_settings.m_levelRadius = 2f).m_settings.m_levelRadius);

            // Quality 3 gives 1 + 0.25 × 2 = 1.5, the scale expected on the ghost's _GhostOnly
            // child.
            player.m_rightItem.m_quality = 3;
            player.m_selectedPiece = Make<Piece>();
            new GameObject("_GhostOnly").transform.SetParent(player.m_selectedPiece.transform);
            player.SetupPlacementGhost();
            made.Add(player.m_placementGhost);
            Assert.Equal(1.5f, player.m_placementGhost.transform.Find("_GhostOnly").localScale.x, 3);
            // A ghost without the preview child has its projectors grown, inactive ones too.
            CircleProjector circle = Make<CircleProjector>(c => c.m_radius = 2f);
            circle.gameObject.SetActive(false);
            player.m_selectedPiece = Make<Piece>();
            circle.transform.SetParent(player.m_selectedPiece.transform);
            player.SetupPlacementGhost();
            made.Add(player.m_placementGhost);
            // The inactive circle's radius grows from 2 to 3, and GetComponentInChildren(true) is
            // what finds it while inactive.
            Assert.Equal(3f, player.m_placementGhost.GetComponentInChildren<CircleProjector>(true).m_radius, 3);
        }
    }
}
