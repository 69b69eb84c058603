using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
/// Reads Dverger Automation's container network, without a direct reference to it (so this builds
/// without the mod present and runs whether it's there or not), to find the crafting stations
/// linked to each autosorter whose range covers a point.
/// </summary>
internal static class Autosorters
{
  /// <summary>Dverger Automation's plugin GUID.</summary>
  internal const string DvergerAutomationGuid = "AutomationAuthor.DvergerAutomation";

  /// <summary>
  /// All five names are looked up by reflection; if any doesn't match, autosorter coverage stays
  /// off after a single warning.
  /// </summary>
  private const string NetworkType = "DvergerAutomation.ContainerNetwork";
  private const string HubsField = "Hubs";
  private const string LinkedStationsField = "LinkedStations";
  private const string RadiusProperty = "EffectiveRadius";
  private const string DormantProperty = "IsDormant";

  /// <summary>
  /// The lookup runs once; after that Find only reports its result.
  /// </summary>
  private static bool looked;
  private static FieldInfo hubsField;
  private static FieldInfo linkedStationsField;
  private static PropertyInfo radiusProperty;
  private static PropertyInfo dormantProperty;

  /// <summary>Every station linked to any autosorter whose own range covers the point.</summary>
  internal static IEnumerable<CraftingStation> StationsInRange(Vector3 point)
  {
    if (!Find())
    {
      yield break;
    }

    // ContainerNetwork keeps its hubs in a static field.

    if (hubsField.GetValue(null) is not IEnumerable hubs)
    {
      yield break;
    }

    foreach (object hub in hubs)
    {
      // Dormant hubs never cover anything; the property's value is unboxed as bool.
      if (hub is not Component component || component == null || (bool)dormantProperty.GetValue(hub))
      {
        continue;
      }

      // A full 3D distance, unlike the flat station check, and a point exactly at the radius still
      // counts.
      if (Vector3.Distance(point, component.transform.position) > (float)radiusProperty.GetValue(hub))
      {
        continue;
      }

      if (linkedStationsField.GetValue(hub) is not IEnumerable<CraftingStation> stations)
      {
        continue;
      }

      foreach (CraftingStation station in stations)
      {
        yield return station;
      }
    }
  }

  private static bool Find()
  {
    if (looked)
    {
      // hubsField is only set once every lookup succeeded, so it doubles as the success flag.
      return hubsField != null;
    }

    looked = true;

    Type network = AccessTools.TypeByName(NetworkType);
    if (network == null)
    {
      // The type missing means the mod isn't installed, so this returns quietly without a warning.
      return false;
    }

    FieldInfo hubs = AccessTools.Field(network, HubsField);

    // The hubs' type is the collection's first type argument.

    Type hubType = hubs?.FieldType.IsGenericType == true ? hubs.FieldType.GetGenericArguments()[0] : null;
    if (hubType == null)
    {
      return Unsupported();
    }

    linkedStationsField = AccessTools.Field(hubType, LinkedStationsField);
    radiusProperty = AccessTools.Property(hubType, RadiusProperty);
    dormantProperty = AccessTools.Property(hubType, DormantProperty);

    if (linkedStationsField == null || radiusProperty == null || dormantProperty == null)
    {
      return Unsupported();
    }

    hubsField = hubs;
    return true;
  }

  private static bool Unsupported()
  {
    CoreOverhaulPlugin.Log.LogWarning("This Dverger Automation version isn't supported, so autosorters don't link crafting stations.");
    return false;
  }
}
