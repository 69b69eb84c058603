using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
/// Links crafting stations that stand within each other's build range, and links chain together
/// into groups, so pieces restricted to any station in a group become usable anywhere inside the
/// group's combined range.
///
/// The grouping is read from the game's list of all crafting stations and redone at most once a
/// second, unless the number of stations changed in between.
///
/// Three things consult this rather than only stations themselves: `CraftingStation
/// .HaveBuildStationInRange`, so placement allows a linked piece near either station;
/// `CraftingStation.UpdateKnownStationsInRange`, so a station is discovered while standing inside a
/// linked group's range even when its own radius isn't reached; and `CraftingStation
/// .ShowAreaMarker`, so a linked group draws one merged outline instead of a circle per station.
/// </summary>
internal static class LinkedStations
{
  private const string Section = "24 - Linked Stations";

  /// <summary>How long a membership search is reused before the next lookup redoes it.</summary>
  private const float RebuildInterval = 1f;

  /// <summary>Stands for "never rebuilt", so the first lookup always gets a real search.</summary>
  private const float NeverRebuilt = float.NegativeInfinity;

  /// <summary>No stations were counted by the search, so the next lookup always searches again.</summary>
  private const int NoStationsCounted = -1;

  /// <summary>Two stations are the smallest thing a link means anything for.</summary>
  internal const int SmallestGroup = 2;

  internal static ConfigEntry<bool> LinkCoverage;
  internal static ConfigEntry<bool> LinkDiscovery;
  internal static ConfigEntry<bool> MergedOutline;
  internal static ConfigEntry<bool> AutosorterCoverage;

  /// <summary>
  /// If the field isn't found, the null-conditional read falls back to the empty list and no
  /// station is ever grouped.
  /// </summary>
  private static readonly FieldInfo allStationsField = AccessTools.Field(typeof(CraftingStation), "m_allStations");

  /// <summary>
  /// Every member of a group maps to the same list instance; lone stations map to a one-element
  /// list of their own.
  /// </summary>
  private static readonly Dictionary<CraftingStation, List<CraftingStation>> groupByStation =
    new Dictionary<CraftingStation, List<CraftingStation>>();

  /// <summary>
  /// Shared empty fallback; it must never be added to.
  /// </summary>
  private static readonly List<CraftingStation> noStations = new List<CraftingStation>();

  private static float lastRebuild = NeverRebuilt;
  private static int stationsAtLastRebuild = NoStationsCounted;

  internal static void Bind(CoreOverhaulPlugin plugin)
  {
    LinkCoverage = plugin.BindShared(Section, "LinkCoverage", true,
      "A crafting station built inside another station's build range is linked to it, and links chain "
      + "together into a group. Anywhere inside a linked group's combined range counts as in range of "
      + "every station in it.");

    LinkDiscovery = plugin.BindShared(Section, "LinkDiscovery", true,
      "Standing inside a linked group's range also discovers every station in that group, so pieces "
      + "that need them show up in the build menu.");

    AutosorterCoverage = plugin.BindShared(Section, "AutosorterCoverage", true,
      "With Dverger Automation installed, standing inside an autosorter's range counts as in range of "
      + "every crafting station the autosorter is linked to, and of every station linked to those. "
      + "Discovery follows LinkDiscovery.");

    MergedOutline = plugin.BindLocal(Section, "MergedOutline", true,
      "Draw one merged outline around a linked group instead of a separate circle for each station. "
      + "This is your own setting, not the server's.");
  }

  /// <summary>
  /// The stations a station is linked to, itself included, or null if it isn't in the search.
  /// </summary>
  internal static List<CraftingStation> GroupOf(CraftingStation station)
  {
    RebuildIfStale();

    // Returns the shared group list itself, so callers must not modify it.
    return groupByStation.TryGetValue(station, out List<CraftingStation> group) ? group : null;
  }

  /// <summary>Every group of two or more stations, each yielded once.</summary>
  internal static IEnumerable<List<CraftingStation>> LinkedGroups()
  {
    RebuildIfStale();

    // List doesn't override equality, so this dedupes by instance, which works because all members
    // share one list.
    HashSet<List<CraftingStation>> returned = new HashSet<List<CraftingStation>>();

    foreach (List<CraftingStation> group in groupByStation.Values)
    {
      if (group.Count < SmallestGroup || !returned.Add(group))
      {
        continue;
      }

      yield return group;
    }
  }

  /// <summary>A station's build range, the same number the game checks against.</summary>
  internal static float Range(CraftingStation station) => station.GetStationBuildRange();

  /// <summary>The flat distance from a point to a station, ignoring height, like the game's own check.</summary>
  internal static float FlatDistance(Vector3 point, CraftingStation station)
  {
    Vector3 position = station.transform.position;
    // Flattening to the station's height: a point at (3, 10, 4) and a station at the origin are 5
    // m apart.
    point.y = position.y;

    return Vector3.Distance(point, position);
  }

  /// <summary>
  /// Strictly less, so a point exactly at the build range is out of range.
  /// </summary>
  private static bool InRange(Vector3 point, CraftingStation station) => FlatDistance(point, station) < Range(station);

  /// <summary>Whether a point is within any one of a group's own stations' build ranges.</summary>
  internal static bool InsideGroup(Vector3 point, List<CraftingStation> group)
  {
    foreach (CraftingStation station in group)
    {
      if (station != null && InRange(point, station))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Every station within range of a point, by every coverage rule there is: a linked group whose
  /// combined range covers it, and an autosorter that covers it and the stations linked to that
  /// autosorter (plus any linked group they're in).
  /// </summary>
  internal static IEnumerable<CraftingStation> ReachableStations(Vector3 point)
  {
    HashSet<CraftingStation> reached = new HashSet<CraftingStation>();

    if (LinkCoverage.Value)
    {
      foreach (List<CraftingStation> group in LinkedGroups())
      {
        if (InsideGroup(point, group))
        {
          reached.UnionWith(group);
        }
      }
    }

    if (AutosorterCoverage.Value)
    {
      foreach (CraftingStation station in Autosorters.StationsInRange(point))
      {
        if (station == null)
        {
          continue;
        }

        reached.Add(station);

        // Stations the search didn't include return null and add only themselves.
        List<CraftingStation> group = LinkCoverage.Value ? GroupOf(station) : null;
        if (group != null)
        {
          reached.UnionWith(group);
        }
      }
    }

    reached.Remove(null);
    return reached;
  }

  /// <summary>Whether two stations are within each other's build range, in either direction.</summary>
  private static bool Linked(CraftingStation a, CraftingStation b)
    => InRange(a.transform.position, b) || InRange(b.transform.position, a);

  /// <summary>
  /// Redoes the whole membership search, but no more than once a second unless the number of
  /// stations changed since the last one.
  /// </summary>
  private static void RebuildIfStale()
  {
    // Read live rather than cached, so stations built mid-session aren't missed.

    List<CraftingStation> all = allStationsField?.GetValue(null) as List<CraftingStation> ?? noStations;

    // Same count within a second reuses the old groups, so a station moved or swapped for another
    // goes unnoticed until the second passes.
    if (all.Count == stationsAtLastRebuild && Time.unscaledTime - lastRebuild < RebuildInterval)
    {
      return;
    }

    lastRebuild = Time.unscaledTime;
    stationsAtLastRebuild = all.Count;

    groupByStation.Clear();

    int count = all.Count;
    // Union-find over indices into all; each station starts as its own root.
    int[] parent = new int[count];

    for (int i = 0; i < count; i++)
    {
      parent[i] = i;
    }

    int Root(int index)
    {
      while (parent[index] != index)
      {
        // Path halving: each step points a node at its grandparent, shortening later lookups.
        parent[index] = parent[parent[index]];
        index = parent[index];
      }

      return index;
    }

    for (int i = 0; i < count; i++)
    {
      if (all[i] == null)
      {
        continue;
      }

      // Every pair is compared once, so a rebuild costs on the order of n² distance checks.
      for (int j = i + 1; j < count; j++)
      {
        if (all[j] != null && Linked(all[i], all[j]))
        {
          // Joins the two groups by pointing one root at the other.
          parent[Root(i)] = Root(j);
        }
      }
    }

    Dictionary<int, List<CraftingStation>> byRoot = new Dictionary<int, List<CraftingStation>>();
    for (int i = 0; i < count; i++)
    {
      if (all[i] == null)
      {
        continue;
      }

      int root = Root(i);

      if (!byRoot.TryGetValue(root, out List<CraftingStation> members))
      {
        members = new List<CraftingStation>();
        byRoot[root] = members;
      }

      members.Add(all[i]);
    }

    // Null entries were skipped above, so no group list holds a null.
    foreach (List<CraftingStation> members in byRoot.Values)
    {
      foreach (CraftingStation station in members)
      {
        groupByStation[station] = members;
      }
    }
  }
}

/// <summary>
/// When the game finds no station of the wanted name in range, answers with one that is reachable
/// through a linked group or an autosorter instead.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
internal static class LinkedCoveragePatch
{
  private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
  {
    // Only fills in when the game found nothing, so a station of the right name in its own range
    // always wins.
    if (__result != null)
    {
      return;
    }

    foreach (CraftingStation station in LinkedStations.ReachableStations(point))
    {
      // Exact name match only; the first reachable station with that name is returned.
      if (station.m_name != name)
      {
        continue;
      }

      __result = station;
      return;
    }
  }
}

/// <summary>
/// Makes every reachable station count as discovered while the local player stands inside a linked
/// group's or an autosorter's range, even when the player is outside that station's own radius.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.UpdateKnownStationsInRange))]
internal static class LinkedDiscoveryPatch
{
  private static void Postfix(Player player)
  {
    // Only the local player gains stations this way.
    if (player == null || player != Player.m_localPlayer || !LinkedStations.LinkDiscovery.Value)
    {
      return;
    }

    foreach (CraftingStation station in LinkedStations.ReachableStations(player.transform.position))
    {
      player.AddKnownStation(station);
    }
  }
}

/// <summary>
/// Draws one merged outline around a whole linked group instead of vanilla's circle per station,
/// when the local MergedOutline setting is on. The first station in the group that has an area
/// marker provides the template for the outline.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.ShowAreaMarker))]
internal static class MergedOutlinePatch
{
  private static readonly AccessTools.FieldRef<CraftingStation, CircleProjector> areaMarker =
    AccessTools.FieldRefAccess<CraftingStation, CircleProjector>("m_areaMarkerCircle");

  private static bool Prefix(CraftingStation __instance)
  {
    if (!LinkedStations.MergedOutline.Value)
    {
      return true;
    }

    List<CraftingStation> group = LinkedStations.GroupOf(__instance);
    // Lone stations keep vanilla's own circle.
    if (group == null || group.Count < 2)
    {
      return true;
    }

    CircleProjector prefab = Template(group);
    if (prefab == null || prefab.m_prefab == null)
    {
      return true;
    }

    MergedOutline.Show(group, prefab);

    // Returning false skips vanilla's per-station circle for this station.
    return false;
  }

  private static CircleProjector Template(List<CraftingStation> group)
  {
    foreach (CraftingStation station in group)
    {
      CircleProjector marker = station != null ? areaMarker(station) : null;
      if (marker != null)
      {
        return marker;
      }
    }

    return null;
  }
}
