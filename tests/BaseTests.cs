using System.Linq;
using DvergerAutomation;
using HarmonyLib;
using RepairEnemyStructures;
using UnityEngine;
using Xunit;

namespace CoreOverhaul.Tests
{
    // Hammer area repair, linked stations and the cartography table, through the game's own calls.
    public class BaseTests : Scene
    {
        // Far from anything other tests build, so piece and station searches see only this test's objects.
        private static readonly Vector3 Spot = new Vector3(-9000f, 0f, 9000f);

        // Statics go back last; unscaled time moves on so the linked groups are rebuilt.
        public BaseTests()
        {
            var before = (Minimap.instance, ZNet.instance, Game.m_noMap, Time.unscaledDeltaTime);
            undo.Add(() => (Minimap.instance, ZNet.instance, Game.m_noMap, Time.unscaledDeltaTime) = before);
            Time.unscaledTime += 2f;
        }

        public override void Dispose()
        {
            base.Dispose();
            Time.unscaledTime += 2f;
        }

        // Job 1: one swing repairs the damaged pieces in the radius (6 m at level 1), pays once and reports once,
        // playing effects for at most MaxEffectsPerSwing of them; with nothing left it says so, and outside build
        // mode the vanilla single repair runs. Stamina is only paid with free stamina out of combat off.
        [Fact]
        public void AreaRepair()
        {
            Set(FreeStamina.Enabled, false);
            Set(HammerRepair.MostEffects, 1);
            Player player = Builder();
            ItemDrop.ItemData hammer = Hammer();
            WearNTear hovered = Damaged(0f), near = Damaged(3f), outside = Damaged(6.5f);
            var sparks = new EffectList { m_effectPrefabs = [new() { m_prefab = Prefab("spark") }] };
            made.Add(sparks.m_effectPrefabs[0].m_prefab);
            hovered.GetComponent<Piece>().m_placeEffect = near.GetComponent<Piece>().m_placeEffect = sparks;
            player.m_hoveringPiece = hovered.GetComponent<Piece>();
            player.Repair(hammer, player.m_hoveringPiece);
            Assert.Equal((1f, 1f, 0.5f), (hovered.m_healthPercentage, near.m_healthPercentage, outside.m_healthPercentage));
            Assert.Equal((90f, 99f), (player.m_stamina, hammer.m_durability));
            GameObject[] played = Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name == "spark(Clone)").ToArray();
            made.AddRange(played);
            Assert.Single(played);
            Assert.Equal(["swing"], player.m_zanim.m_triggers);
            Assert.Equal(["Repaired 2 pieces"], player.m_messages);

            player.Repair(hammer, player.m_hoveringPiece);
            Assert.Equal("$piece_wall $msg_doesnotneedrepair", player.m_messages.Last());

            WearNTear first = Damaged(1f), second = Damaged(2f);
            player.m_placeMode = false;
            player.Repair(hammer, first.GetComponent<Piece>());
            Assert.Equal((1f, 0.5f), (first.m_healthPercentage, second.m_healthPercentage));
        }

        // The circle is centred on the hovered piece, or on the player when RepairCenter is Player; HoveredPiece
        // repairs nothing while no piece is hovered.
        [Fact]
        public void AreaRepairCentres()
        {
            Player player = Builder();
            WearNTear mine = Damaged(-5f), aimed = Damaged(10f);
            player.m_hoveringPiece = aimed.GetComponent<Piece>();
            Set(HammerRepair.Center, RepairCenter.Player);
            player.Repair(Hammer(), null);
            Assert.Equal((1f, 0.5f), (mine.m_healthPercentage, aimed.m_healthPercentage));
            Set(HammerRepair.Center, RepairCenter.HoveredPieceOrPlayer);
            player.Repair(Hammer(), null);
            Assert.Equal(1f, aimed.m_healthPercentage);

            Set(HammerRepair.Center, RepairCenter.HoveredPiece);
            (player.m_hoveringPiece, mine.m_healthPercentage) = (null, 0.5f);
            player.Repair(Hammer(), null);
            Assert.Equal(0.5f, mine.m_healthPercentage);
        }

        // PerPiece pays for each piece, nearest first, and stops when the stamina runs out.
        [Fact]
        public void AreaRepairPaysPerPiece()
        {
            Set(HammerRepair.Cost, RepairCost.PerPiece);
            Set(FreeStamina.Enabled, false);
            Player player = Builder();
            player.m_stamina = 15f;
            ItemDrop.ItemData hammer = Hammer();
            WearNTear far = Damaged(2f), near = Damaged(1f);
            player.Repair(hammer, null);
            Assert.Equal((1f, 0.5f), (near.m_healthPercentage, far.m_healthPercentage));
            Assert.Equal((5f, 99f), (player.m_stamina, hammer.m_durability));
            Assert.Equal(Localization.instance.Localize("$msg_repaired", "$piece_wall"), player.m_messages.Last());
        }

        // A missing station, Repair Enemy Structures' station, a ward and (with OnlyPlayerBuiltPieces) a piece no
        // player built each keep a piece from being repaired; the station message comes before the ward's.
        [Fact]
        public void AreaRepairLeavesPiecesAlone()
        {
            Set(HammerRepair.OnlyPlayerBuiltPieces, true);
            Player player = Builder();
            Make<ZoneSystem>(0f);
            WearNTear bench = Damaged(1f), forge = Damaged(2f), warded = Damaged(3f), wild = Damaged(4f);
            var prefab = Prefab("piece_workbench");
            made.Add(prefab);
            (bench.GetComponent<Piece>().m_craftingStation = prefab.AddComponent<CraftingStation>()).m_name = "$piece_workbench";
            forge.gameObject.AddComponent<RepairRequiresStation>().StationName = "$piece_forge";
            Make<PrivateArea>(3f).m_radius = 0.5f;
            wild.GetComponent<Piece>().m_creator = 0L;
            player.Repair(Hammer(), null);
            Assert.All(new[] { bench, forge, warded, wild }, piece => Assert.Equal(0.5f, piece.m_healthPercentage));
            Assert.Equal("Requires a nearby $piece_workbench to repair", player.m_messages.Last());

            UnityEngine.Object.Destroy(bench.gameObject);
            UnityEngine.Object.Destroy(forge.gameObject);
            player.Repair(Hammer(), null);
            Assert.Equal("$msg_privatezone", player.m_messages.Last());
        }

        // Job 2: ObjectDB.Awake makes the hammer upgradeable to level 4, and a level 4 hammer reaches 9 m where
        // level 3 reaches 8 m; HammerUpgrades off puts the vanilla level and recipe back.
        [Fact]
        public void HammerUpgradeLevels()
        {
            ItemDrop hammer = Item("Hammer");
            hammer.m_itemData.m_shared.m_attack = new Attack();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            (recipe.m_item, recipe.m_resources) = (hammer, [new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 3 }]);
            ObjectDB db = Make<ObjectDB>(0f);
            db.m_items.AddRange(new[] { hammer, Item("FineWood"), Item("Flint"), Item("ElderBark"), Item("YggdrasilWood") }.Select(item => item.gameObject));
            db.m_recipes.Add(recipe);
            db.Awake();
            Assert.Equal(4, hammer.m_itemData.m_shared.m_maxQuality);
            Assert.Equal(10, recipe.m_resources.Single(requirement => requirement.m_resItem.name == "FineWood").GetAmount(2));

            Player player = Builder();
            WearNTear piece = Damaged(8.5f);
            hammer.m_itemData.m_quality = 3;
            player.Repair(hammer.m_itemData, null);
            Assert.Equal(0.5f, piece.m_healthPercentage);
            hammer.m_itemData.m_quality = 4;
            player.Repair(hammer.m_itemData, null);
            Assert.Equal(1f, piece.m_healthPercentage);

            Set(HammerRepair.Upgrades, false);
            Assert.Equal((1, "Wood"), (hammer.m_itemData.m_shared.m_maxQuality, recipe.m_resources.Single().m_resItem.name));
        }

        // Job 3.
        [Fact]
        public void RepairRadiusInHammerTooltip()
        {
            ItemDrop.ItemData hammer = Hammer();
            Assert.Contains("\nRepair radius: <color=orange>8 m</color>", ItemDrop.ItemData.GetTooltip(hammer, 3, true, 0f, 1, false));
            hammer.m_shared.m_name = "$item_axe_stone";
            Assert.DoesNotContain("Repair radius", ItemDrop.ItemData.GetTooltip(hammer, 3, true, 0f, 1, false));
        }

        // Job 4: a forge 24 m from a workbench (range 20, reach 5) is linked to it, so 10 m behind the workbench
        // counts as in range of the forge; at 26 m it is not. An active autosorter hub linked to the forge covers
        // the forge's whole group.
        [Fact]
        public void LinkedStationCoverage()
        {
            Builder();
            CraftingStation bench = Station("$piece_workbench", 0f), forge = Station("$piece_forge", 24f);
            Vector3 behind = Spot + new Vector3(-10f, 0f, 0f), atHub = Spot + new Vector3(105f, 0f, 0f);
            Assert.Same(forge, CraftingStation.HaveBuildStationInRange("$piece_forge", behind));
            forge.transform.position = Spot + new Vector3(26f, 0f, 0f);
            Time.unscaledTime += 2f;
            Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_forge", behind));

            forge.transform.position = Spot + new Vector3(24f, 0f, 0f);
            Time.unscaledTime += 2f;
            Hub hub = Make<Hub>(100f);
            (hub.EffectiveRadius, hub.LinkedStations) = (10f, [forge]);
            ContainerNetwork.Hubs.Add(hub);
            undo.Add(() => ContainerNetwork.Hubs.Remove(hub));
            Assert.Same(bench, CraftingStation.HaveBuildStationInRange("$piece_workbench", atHub));
            hub.IsDormant = true;
            Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_workbench", atHub));
        }

        // Job 5: the local player standing in the workbench's range also discovers the linked forge; others do not.
        [Fact]
        public void LinkedStationDiscovery()
        {
            CraftingStation bench = Station("$piece_workbench", 0f), forge = Station("$piece_forge", 24f);
            Player local = Builder(-10f), other = Make<Player>(-10f);
            CraftingStation.UpdateKnownStationsInRange(local);
            CraftingStation.UpdateKnownStationsInRange(other);
            Assert.Equal([bench, forge], local.m_knownStations);
            Assert.Equal([bench], other.m_knownStations);
        }

        // Job 6: two stations (range 20.5) show one outline instead of their own circles: 62 segments each at the
        // template's spacing (radius 10, 30 segments), hidden after frames of over half a second without the game asking.
        [Fact]
        public void MergedOutlineOfLinkedGroup()
        {
            CraftingStation bench = Station("$piece_workbench", 0f, 20.5f);
            Station("$piece_forge", 0f, 20.5f);
            CircleProjector circle = Make<CircleProjector>(0f);
            (circle.m_prefab, circle.m_radius, circle.m_nrOfSegments) = (new GameObject("segment"), 10f, 30);
            made.Add(circle.m_prefab);
            circle.gameObject.SetActive(false);
            AccessTools.Field(typeof(CraftingStation), "m_areaMarkerCircle").SetValue(bench, circle);
            bench.ShowAreaMarker();
            Assert.False(circle.gameObject.activeSelf);
            var outline = UnityEngine.Object.FindObjectsByType<CoreOverhaul.MergedOutline>(FindObjectsSortMode.None).Single();
            Transform segments = outline.transform.Find("Segments");
            Assert.Equal(124, Enumerable.Range(0, segments.childCount).Count(index => segments.GetChild(index).gameObject.activeSelf));

            for (int frame = 0; frame < 6; frame++) UnityEngine.Object.StepFrame(0.1f);
            Assert.False(segments.gameObject.activeSelf);
        }

        // Job 7: in a No Map world reading the table opens the map (players hidden as set) with the carts on it,
        // until the player has been more than 6 m from the table for half a second.
        [Fact]
        public void CartographyTableMapInNoMapWorlds()
        {
            Game.m_noMap = true;
            Set(CartographyTable.ShowPlayers, false);
            Player player = Builder();
            player.m_eyePoint = Spot + new Vector3(6.4f, 0f, 0f);
            Minimap map = Make<Minimap>(0f);
            MapTable table = Make<MapTable>(0f);
            table.gameObject.AddComponent<Collider>().bounds = new Bounds(Spot, Vector3.one);
            Vagon cart = Make<Vagon>(30f);
            cart.gameObject.AddComponent<Piece>().m_name = "$tool_cart";
            table.OnRead(null, player, null);
            Assert.True(Minimap.IsOpen() && Game.m_noMap);
            Assert.False(map.m_visibleIconTypes[(int)Minimap.PinType.Player]);
            map.Update();
            Assert.Contains(map.m_pins, pin => pin.m_name == "$tool_cart" && pin.m_pos == cart.transform.position);

            player.m_eyePoint = Spot + new Vector3(7f, 0f, 0f);
            Time.unscaledDeltaTime = 0.3f;
            map.Update();
            Assert.True(Minimap.IsOpen());
            map.Update();
            Assert.Equal(Minimap.MapMode.None, map.m_mode);
            Assert.True(map.m_visibleIconTypes[(int)Minimap.PinType.Player]);
            Assert.DoesNotContain(map.m_pins, pin => pin.m_name == "$tool_cart");
        }

        // Job 8: a shared pin removed by hand stays off when the table's shared pins are read again, until the
        // table is read with Alt held; the hover text offers that while any are remembered.
        [Fact]
        public void RemovedSharedPinsAreRemembered()
        {
            Game.m_noMap = false;
            Player player = Builder();
            Make<ZNet>(0f).m_worldUID = 42L;
            Minimap map = Make<Minimap>(0f);
            MapTable table = Make<MapTable>(0f);
            table.m_name = "R";
            map.AddPin(new Vector3(123.6f, 0f, -40.2f), Minimap.PinType.Icon3, "", true, false, 7L);
            map.m_pointerPos = new Vector3(123f, 0f, -40f);
            map.RemovePinUnderPointer();
            Assert.Equal("124,-40,3", player.m_customData["Drabevex_RemovedSharedPins_42"]);
            Assert.EndsWith("Read and bring back removed pins", table.GetReadHoverText());

            var shared = new Minimap.PinData { m_ownerID = 7L, m_pos = new Vector3(124.2f, 0f, -39.8f), m_type = Minimap.PinType.Icon3 };
            table.m_sharedPins.Add(shared);
            table.OnRead(null, player, null);
            Assert.DoesNotContain(shared, map.m_pins);

            ZInput.m_held.Add("AltPlace");
            undo.Add(() => ZInput.m_held.Remove("AltPlace"));
            table.OnRead(null, player, null);
            Assert.Contains(shared, map.m_pins);
            Assert.Equal("R", table.GetReadHoverText());
        }

        // Helpers: game objects built through the stand-ins near Spot.
        private T Make<T>(float x) where T : Component => Make<T>(at: Spot + new Vector3(x, 0f, 0f));

        // The local player, in build mode, with stamina 100 and a build stamina of 10.
        private Player Builder(float x = 0f)
        {
            Player player = Make<Player>(x);
            player.m_placeMode = true;
            player.m_zanim = player.gameObject.AddComponent<ZSyncAnimation>();
            return Player.m_localPlayer = player;
        }

        // A level 1 hammer: durability 100, drained by 1 per repair.
        private static ItemDrop.ItemData Hammer()
        {
            var hammer = new ItemDrop.ItemData { m_durability = 100f };
            (hammer.m_shared.m_name, hammer.m_shared.m_useDurability, hammer.m_shared.m_useDurabilityDrain) = ("$item_hammer", true, 1f);
            hammer.m_shared.m_attack = new Attack { m_attackAnimation = "swing" };
            return hammer;
        }

        // A player-built wall at half health.
        private WearNTear Damaged(float x)
        {
            Piece piece = Make<Piece>(x);
            (piece.m_name, piece.m_creator) = ("$piece_wall", 1L);
            WearNTear wear = piece.gameObject.AddComponent<WearNTear>();
            wear.m_healthPercentage = 0.5f;
            return wear;
        }

        private CraftingStation Station(string name, float x, float range = 20f)
        {
            CraftingStation station = Make<CraftingStation>(x);
            (station.m_name, station.m_rangeBuild) = (name, range);
            return station;
        }

        private ItemDrop Item(string name)
        {
            ItemDrop item = Make<ItemDrop>(0f);
            item.name = name;
            item.m_itemData.m_dropPrefab = item.gameObject;
            return item;
        }
    }
}
