/*
 * Groups crafting stations that sit near one another and widens what counts as being in range of a
 * station. RebuildIfStale reads the game's static station list by reflection and merges linked
 * pairs with union-find into shared lists, keyed per station in groupByStation. GroupOf and
 * LinkedGroups rebuild first when needed, so their callers always see current groups.
 * ReachableStations combines the linked groups that contain a point with the stations of
 * autosorters covering it, and two postfixes feed that result into the build-range check and into
 * station discovery. All state is static.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Crafting stations close enough to each other are linked into groups.
    // Two stations link when either one sits within the other's build range
    // plus the player's placement reach, and links chain together. Anywhere
    // inside a group's combined range counts as in range of every station in
    // it, and can also discover them all.
    //
    // Range is CraftingStation.GetStationBuildRange, so anything that changes
    // that method's result is respected here too.
    internal static class LinkedStations
    {
        private const string Section = "28 - Linked Stations";

        /// <summary>
        /// Counted in unscaled seconds. NeverRebuilt and NoStationsCounted make the very first call
        /// always rebuild, because no list has a count of -1.
        /// </summary>
        private const float RebuildInterval = 1f;
        private const float NeverRebuilt = float.NegativeInfinity;
        private const int NoStationsCounted = -1;

        /// <summary>
        /// Also used by the outline patch, so a group of one keeps vanilla drawing.
        /// </summary>
        internal const int SmallestGroup = 2;
        private const float DefaultPlaceReach = 5f;

        internal static ConfigEntry<bool> LinkCoverage;
        internal static ConfigEntry<bool> LinkDiscovery;
        internal static ConfigEntry<bool> MergedOutline;

        // With Dverger Automation installed, standing inside an autosorter's
        // range counts as in range of the stations it is linked to.
        internal static ConfigEntry<bool> AutosorterCoverage;

        /// <summary>
        /// If the field is not found this stays null, and RebuildIfStale falls back to the empty
        /// noStations list, which yields no groups.
        /// </summary>
        private static readonly FieldInfo allStationsField = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        /// <summary>
        /// Every member of a group maps to the same List instance, and LinkedGroups relies on this
        /// to return each group once by reference.
        /// </summary>
        private static readonly Dictionary<CraftingStation, List<CraftingStation>> groupByStation = new Dictionary<CraftingStation, List<CraftingStation>>();
        private static readonly List<CraftingStation> noStations = new List<CraftingStation>();

        private static float lastRebuild = NeverRebuilt;
        private static int stationsAtLastRebuild = NoStationsCounted;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            LinkCoverage = plugin.BindShared(Section, "LinkCoverage", true,
                "A crafting station built from inside another station's build range is linked to it, even " +
                "when it sits just past the edge of that range, and links chain together into a group. " +
                "Anywhere inside a linked group's combined range counts as in range of every station in it.");

            LinkDiscovery = plugin.BindShared(Section, "LinkDiscovery", true,
                "Standing inside a linked group's range also discovers every station in that group, so pieces " +
                "that need them show up in the build menu.");

            AutosorterCoverage = plugin.BindShared(Section, "AutosorterCoverage", true,
                "With Dverger Automation installed, standing inside an autosorter's range counts as in range " +
                "of every crafting station the autosorter is linked to, and of every station linked to those. " +
                "Discovery follows LinkDiscovery.");

            MergedOutline = plugin.BindLocal(Section, "MergedOutline", true,
                "Draw one merged outline around a linked group instead of a separate circle for each station. " +
                "This is your own setting, not the server's.");
        }

        // The group this station belongs to, itself included, or null if it
        // is not known.
        internal static List<CraftingStation> GroupOf(CraftingStation station)
        {
            // Returns null for a station that was not in the game's list when the groups were last
            // built.
            RebuildIfStale();
            return groupByStation.TryGetValue(station, out List<CraftingStation> group) ? group : null;
        }

        // Each group of at least two stations, once.
        internal static IEnumerable<List<CraftingStation>> LinkedGroups()
        {
            // The iterator is lazy, so this rebuild happens on the first MoveNext, not when
            // LinkedGroups is called.
            RebuildIfStale();

            // List does not override Equals, so this set compares by reference and skips a group
            // already returned through another of its members.
            var returned = new HashSet<List<CraftingStation>>();

            foreach (List<CraftingStation> group in groupByStation.Values)
            {
                // A group of one is vanilla behaviour already.
                if (group.Count < SmallestGroup || !returned.Add(group))
                    continue;

                yield return group;
            }
        }

        internal static float Range(CraftingStation station)
        {
            // Every range in this file and in the outline comes through here, so anything that
            // changes GetStationBuildRange also changes linking, coverage and drawing.
            return station.GetStationBuildRange();
        }

        // Ground distance, ignoring height.
        internal static float FlatDistance(Vector3 point, CraftingStation station)
        {
            // The point is a struct copy, so raising it to the station's height does not change
            // the caller's vector. For example, a point at (3, 10, 4) and a station at the origin
            // are 5 m apart.
            Vector3 ground = station.transform.position;
            point.y = ground.y;

            return Vector3.Distance(point, ground);
        }

        private static bool InRange(Vector3 point, CraftingStation station)
        {
            // The test is strict, so a point exactly on the edge is out of range.
            return FlatDistance(point, station) < Range(station);
        }

        internal static bool InsideGroup(Vector3 point, List<CraftingStation> group)
        {
            // Unity's == treats destroyed stations as null, so a station destroyed since the last
            // rebuild is skipped here.
            foreach (CraftingStation station in group)
                if (station != null && InRange(point, station))
                    return true;

            return false;
        }

        // Every station that counts as in range of this point: the whole of
        // each linked group the point is inside, plus the stations of any
        // autosorter covering it and their groups.
        internal static IEnumerable<CraftingStation> ReachableStations(Vector3 point)
        {
            // The set removes duplicates when overlapping groups, or an autosorter and a group,
            // reach the same station.
            var reached = new HashSet<CraftingStation>();

            if (LinkCoverage.Value)
                foreach (List<CraftingStation> group in LinkedGroups())
                    if (InsideGroup(point, group))
                        reached.UnionWith(group);

            // Autosorter coverage also works with LinkCoverage off, but then only the autosorter's
            // own stations count and no groups are chained on.
            if (AutosorterCoverage.Value)
                foreach (CraftingStation station in Autosorters.StationsInRange(point))
                {
                    if (station == null)
                        continue;

                    reached.Add(station);

                    // An autosorter covers its stations' whole linked groups.
                    List<CraftingStation> chained = LinkCoverage.Value ? GroupOf(station) : null;
                    if (chained != null)
                        reached.UnionWith(chained);
                }

            // Clears out a null entry in case one made it into the set.
            reached.Remove(null);
            return reached;
        }

        // How far out a station can still be put down: the local player's
        // placement reach, or a default without a local player.
        private static float PlaceReach
        {
            get
            {
                // Unity's bool conversion of Player also treats a destroyed local player as
                // absent.
                return Player.m_localPlayer ? Player.m_localPlayer.m_maxPlaceDistance : DefaultPlaceReach;
            }
        }

        private static bool WithinReach(Vector3 point, CraftingStation station)
        {
            // With a range of 20 and a reach of 5, a station whose centre is 24 m away still
            // links.
            return FlatDistance(point, station) < Range(station) + PlaceReach;
        }

        private static bool Linked(CraftingStation a, CraftingStation b)
        {
            // Either direction counts, so the result does not depend on which
            // of the two is read first.
            return WithinReach(a.transform.position, b)
                || WithinReach(b.transform.position, a);
        }

        // Rebuilds the groups when the number of stations changes, and at most
        // once per interval otherwise, rather than hooking every place and
        // destroy.
        private static void RebuildIfStale()
        {
            // m_allStations is static, so it is read with a null instance.
            List<CraftingStation> all = allStationsField?.GetValue(null) as List<CraftingStation> ?? noStations;

            // Unscaled time keeps rebuilds going even when the game's time scale is zero.
            if (all.Count == stationsAtLastRebuild && Time.unscaledTime - lastRebuild < RebuildInterval)
                return;

            lastRebuild = Time.unscaledTime;
            stationsAtLastRebuild = all.Count;
            // Clear drops only the map. Lists that callers already hold are left as they were, and
            // new lists are built below.
            groupByStation.Clear();

            int count = all.Count;
            // Union-find: every station starts as the root of its own set.
            int[] parent = new int[count];

            for (int index = 0; index < count; index++)
                parent[index] = index;

            int Root(int index)
            {
                while (parent[index] != index)
                {
                    // Path halving: each visited entry is pointed at its grandparent, which
                    // shortens later lookups.
                    parent[index] = parent[parent[index]];
                    index = parent[index];
                }

                return index;
            }

            for (int first = 0; first < count; first++)
            {
                if (all[first] == null)
                    continue;

                // Linked is symmetric, so each unordered pair is tested once, which makes O(n²)
                // tests in all.
                for (int second = first + 1; second < count; second++)
                {
                    if (all[second] == null || !Linked(all[first], all[second]))
                        continue;

                    // Joins the two sets. If A links to B and B links to C, all three share one
                    // root and form a single group, even when A and C are far apart.
                    parent[Root(first)] = Root(second);
                }
            }

            // Keyed by root index, so each set collects into one list.
            var bySet = new Dictionary<int, List<CraftingStation>>();

            for (int index = 0; index < count; index++)
            {
                if (all[index] == null)
                    continue;

                int set = Root(index);
                if (!bySet.TryGetValue(set, out List<CraftingStation> group))
                {
                    group = new List<CraftingStation>();
                    bySet[set] = group;
                }

                group.Add(all[index]);
            }

            // Stations without a link also get a one-item group, which is why GroupOf returns null
            // only for stations it has never seen.
            foreach (List<CraftingStation> group in bySet.Values)
                foreach (CraftingStation station in group)
                    groupByStation[station] = group;
        }
    }

    // Reads Dverger Automation's autosorter hubs by reflection, so nothing
    // here depends on that mod being installed.
    internal static class Autosorters
    {
        internal const string DvergerAutomationGuid = "SampleModder.DvergerAutomation";

        private const string NetworkType = "DvergerAutomation.ContainerNetwork";
        private const string HubsField = "Hubs";
        private const string LinkedStationsField = "LinkedStations";
        private const string RadiusProperty = "EffectiveRadius";
        private const string DormantProperty = "IsDormant";

        /// <summary>
        /// Makes the reflection lookup run once. After it, Find answers from hubsField alone.
        /// </summary>
        private static bool looked;
        private static FieldInfo hubsField;
        private static FieldInfo linkedStationsField;
        private static PropertyInfo radiusProperty;
        private static PropertyInfo dormantProperty;

        // The stations linked to every active autosorter whose range covers this point.
        internal static IEnumerable<CraftingStation> StationsInRange(Vector3 point)
        {
            // Without the mod, or with an unsupported version, the sequence is empty.
            if (!Find())
                yield break;

            // Hubs is a static field, read with a null instance. Anything that is not enumerable
            // yields nothing.
            if (!(hubsField.GetValue(null) is IEnumerable hubs))
                yield break;

            foreach (object hub in hubs)
            {
                Component component = hub as Component;
                // Entries that are not Components, and dormant hubs, are skipped.
                if (component == null || (bool)dormantProperty.GetValue(hub))
                    continue;

                float radius = (float)radiusProperty.GetValue(hub);
                // This is full 3D distance, unlike FlatDistance, so height counts. A point exactly
                // at the radius is still covered.
                if (Vector3.Distance(point, component.transform.position) > radius)
                    continue;

                // A hub whose LinkedStations value is not a sequence of crafting stations
                // contributes nothing.
                if (linkedStationsField.GetValue(hub) is IEnumerable<CraftingStation> stations)
                    foreach (CraftingStation station in stations)
                        yield return station;
            }
        }

        // Looks the members up once; false when the mod is missing or its
        // shape is not the expected one.
        private static bool Find()
        {
            if (looked)
                return hubsField != null;

            looked = true;

            // TypeByName returns null when the mod is not loaded. That case returns false without
            // a warning.
            Type network = AccessTools.TypeByName(NetworkType);
            if (network == null)
                return false;

            FieldInfo hubs = AccessTools.Field(network, HubsField);
            // The hub type is taken as the first generic argument of Hubs' type, so List<Hub>
            // gives Hub.
            Type hubType = hubs != null && hubs.FieldType.IsGenericType ? hubs.FieldType.GetGenericArguments()[0] : null;
            if (hubType == null)
                return Unsupported();

            linkedStationsField = AccessTools.Field(hubType, LinkedStationsField);
            radiusProperty = AccessTools.Property(hubType, RadiusProperty);
            dormantProperty = AccessTools.Property(hubType, DormantProperty);

            if (linkedStationsField == null || radiusProperty == null || dormantProperty == null)
                return Unsupported();

            // hubsField is set only after every member has been found, so its being non-null is
            // what later calls check.
            hubsField = hubs;
            return true;
        }

        private static bool Unsupported()
        {
            // Logged at most once, because Find only does its lookup once.
            CoreOverhaulPlugin.Log.LogWarning("This Dverger Automation version isn't supported, so autosorters don't link crafting stations.");
            return false;
        }
    }

    // A build check that finds no station of the wanted kind falls back to
    // the stations reachable through links and autosorters.
    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    internal static class LinkedCoveragePatch
    {
        private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
        {
            // A station vanilla already found is kept, and the fallback runs only when vanilla
            // found none.
            if (__result != null)
                return;

            foreach (CraftingStation station in LinkedStations.ReachableStations(point))
            {
                // Matches on m_name. A HashSet has no set order, so when several reachable
                // stations share the name, any one of them may be returned.
                if (station.m_name == name)
                {
                    __result = station;
                    return;
                }
            }
        }
    }

    // Discovers every station reachable from where the local player stands.
    [HarmonyPatch(typeof(CraftingStation), "UpdateKnownStationsInRange")]
    internal static class LinkedDiscoveryPatch
    {
        private static void Postfix(Player player)
        {
            // Only the local player gains stations, and only while LinkDiscovery is on.
            if (player == null || player != Player.m_localPlayer || !LinkedStations.LinkDiscovery.Value)
                return;

            // AddKnownStation is called for every reachable station each time the vanilla method
            // runs.
            foreach (CraftingStation station in LinkedStations.ReachableStations(player.transform.position))
                player.AddKnownStation(station);
        }
    }
}
