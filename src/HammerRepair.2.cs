using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CoreOverhaul;

/// <summary>
/// Repairs every damaged piece in a radius around the one you're hitting, instead of just that one.
///
/// The vanilla Hammer repairs the piece under the cursor. With this on it repairs everything inside
/// a circle centred on what you were aiming at, so you can patch a whole wall or roof with one
/// press instead of finding each damaged corner.
///
/// The radius grows with the hammer's level, capped by MaxRadius. The hammer levels up at the
/// workbench through <see cref="ToolUpgrades"/>.
/// </summary>
internal static class HammerRepair
{
  /// <summary>
  /// Settings are stored under this section name, so renaming it leaves saved values behind and
  /// every setting reads its default.
  /// </summary>
  private const string Section = "23 - Hammer Repair";

  /// <summary>The vanilla Hammer's prefab name, which every Hammer is a copy of.</summary>
  private const string HammerPrefab = "Hammer";

  /// <summary>The hammer's in-game name, used if the prefab can't be read.</summary>
  private const string HammerName = "$item_hammer";

  private const float DefaultBaseRadius = 5f;
  private const float DefaultRadiusPerLevel = 1f;

  /// <summary>MaxRadius's value for "no cap".</summary>
  private const float NoLimit = 0;

  private const int DefaultMostEffects = 10;

  /// <summary>The lowest hammer level, for when a tool's level can't be read.</summary>
  private const int FirstLevel = 1;

  /// <summary>
  /// Format is level=Item:amount, items comma-separated and levels semicolon-separated; here level
  /// 2 costs 10 FineWood and 5 Flint, and 4 is the top level.
  /// </summary>
  private const string DefaultUpgradeCosts = "2=FineWood:10,Flint:5; 3=ElderBark:15,FineWood:10; 4=YggdrasilWood:20,ElderBark:10";

  internal static ConfigEntry<bool> AreaRepair;
  internal static ConfigEntry<float> BaseRadius;
  internal static ConfigEntry<float> RadiusPerLevel;
  internal static ConfigEntry<float> MaxRadius;
  internal static ConfigEntry<RepairCenter> Center;
  internal static ConfigEntry<bool> RequireCraftingStation;
  internal static ConfigEntry<bool> RespectWards;
  internal static ConfigEntry<bool> OnlyPlayerBuiltPieces;
  internal static ConfigEntry<bool> RespectEnemyStructures;
  internal static ConfigEntry<RepairCost> Cost;
  internal static ConfigEntry<bool> Upgrades;
  internal static ConfigEntry<string> UpgradeCosts;
  internal static ConfigEntry<int> MostEffects;
  internal static ConfigEntry<bool> RadiusInTooltip;

  internal static void Bind(CoreOverhaulPlugin plugin)
  {
    AreaRepair = plugin.BindShared(Section, "AreaRepair", true,
      "The hammer repairs every damaged piece in a radius instead of just one.");

    // The description's 6 m and 9 m assume the defaults of 5 and 1 per level; changing either
    // constant makes that text wrong.
    BaseRadius = plugin.BindShared(Section, "BaseRadius", DefaultBaseRadius,
      "Repair radius in meters before the hammer's level. The radius is BaseRadius plus RadiusPerLevel "
      + "for each hammer level, so a level 1 hammer repairs within 6 m and a level 4 hammer within 9 m.");

    RadiusPerLevel = plugin.BindShared(Section, "RadiusPerLevel", DefaultRadiusPerLevel,
      "Extra meters of radius for each hammer level.");

    MaxRadius = plugin.BindShared(Section, "MaxRadius", NoLimit,
      "The largest the radius can get, in meters. 0 means no limit.");

    Center = plugin.BindShared(Section, "RepairCenter", RepairCenter.HoveredPieceOrPlayer,
      "Where the repair circle is centered. HoveredPieceOrPlayer is the piece you aim at, or yourself "
      + "if you aim at nothing. HoveredPiece only repairs when you aim at a piece, like vanilla. Player "
      + "is always centered on you.");

    RequireCraftingStation = plugin.BindShared(Section, "RequireCraftingStation", true,
      "Like vanilla, a piece is only repaired if the crafting station it was built with is in range of you.");

    RespectWards = plugin.BindShared(Section, "RespectWards", true,
      "Pieces inside wards you don't have access to are skipped.");

    OnlyPlayerBuiltPieces = plugin.BindShared(Section, "OnlyPlayerBuiltPieces", false,
      "Only pieces a player built are repaired, so dungeon and enemy structures are skipped.");

    RespectEnemyStructures = plugin.BindShared(Section, "RespectRepairEnemyStructuresStations", true,
      "If Repair Enemy Structures is installed, its crafting station requirements are used for area "
      + "repairs too.");

    Cost = plugin.BindShared(Section, "CostMode", RepairCost.PerSwing,
      "PerSwing pays stamina and durability once per swing, like a single vanilla repair. PerPiece pays "
      + "for every piece repaired and stops when you run out.");

    Upgrades = plugin.BindShared(Section, "HammerUpgrades", true,
      "The hammer can be upgraded at the workbench to grow its repair radius. Each level needs a higher "
      + "workbench level.");

    UpgradeCosts = plugin.BindShared(Section, "UpgradeCosts", DefaultUpgradeCosts,
      "What each upgrade costs, as level=Item:amount pairs, with levels separated by semicolons. The "
      + "highest level listed is the hammer's highest level.");

    // Bound with Config.Bind rather than BindShared, so this one and the tooltip setting stay out
    // of the shared settings.
    MostEffects = plugin.Config.Bind(Section, "MaxEffectsPerSwing", DefaultMostEffects,
      "The most repair sounds and particles played per swing, so big repairs don't get loud. 0 plays none.");

    RadiusInTooltip = plugin.Config.Bind(Section, "ShowRadiusInTooltip", true,
      "Shows the repair radius in the hammer's tooltip, including the next level's radius when upgrading.");

    // Must come after Upgrades and UpgradeCosts are bound, since both entries are handed over
    // here.
    ToolUpgrades.Register(HammerPrefab, Upgrades, UpgradeCosts);
  }

  /// <summary>Whether this is a Hammer, by its prefab or failing that its name.</summary>
  internal static bool IsHammer(ItemDrop.ItemData item)
  {
    if (item == null)
    {
      return false;
    }

    // Prefab name first; the shared name is only the fallback for items without a drop prefab.
    if (item.m_dropPrefab != null && item.m_dropPrefab.name == HammerPrefab)
    {
      return true;
    }

    return item.m_shared != null && item.m_shared.m_name == HammerName;
  }

  /// <summary>The repair radius for this level of hammer.</summary>
  internal static float Radius(int level)
  {
    // Levels below 1, such as 0 from an unread quality, count as level 1. With defaults, level 3
    // gives 5 + 3 × 1 = 8 m.
    float radius = BaseRadius.Value + (RadiusPerLevel.Value * Mathf.Max(FirstLevel, level));

    // A MaxRadius of 0 or below applies no cap.
    if (MaxRadius.Value > NoLimit)
    {
      radius = Mathf.Min(radius, MaxRadius.Value);
    }

    // Floors negative settings at 0: BaseRadius -10 at level 2 gives -8, returned as 0.
    return Mathf.Max(NoLimit, radius);
  }
}
