using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CoreOverhaul;

/// <summary>
/// Does the repairing for <see cref="HammerRepair"/>: the pass over the pieces near the one aimed at.
///
/// Each piece is repaired through `WearNTear.Repair` with the piece's place effect, and a swing that
/// fixed anything plays the hammer's attack animation.
/// </summary>
internal static class AreaRepair
{
  /// <summary>Health at or above this needs no repair.</summary>
  private const float FullHealth = 1f;

  /// <summary>The ward check's radius around a single piece.</summary>
  private const float AnyRadius = 0f;

  /// <summary>The effect's default scale and variant.</summary>
  private const float EffectScale = 1f;
  private const int AnyVariant = -1;

  private const string RepairedOne = "$msg_repaired";
  private const string RepairedMany = "Repaired {0} pieces";
  private const string NeedsStation = "Requires a nearby {0} to repair";
  private const string AnyStation = "crafting station";
  private const string WardBlocked = "$msg_privatezone";
  private const string NothingToRepair = " $msg_doesnotneedrepair";
  private const string NothingNearby = "Nothing nearby needs repair";

  // Repair Enemy Structures, found by name so this plugin doesn't link against it.
  private const string EnemyStationAssembly = "RepairEnemyStructures";
  private const string EnemyStationType = "RepairEnemyStructures.RepairRequiresStation";
  private const string EnemyStationField = "StationName";

  private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> animator =
    AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
  private static readonly AccessTools.FieldRef<Player, bool> noPlacementCost =
    AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
  private static readonly Func<Player, float> buildStamina =
    AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetBuildStamina"));

  /// <summary>
  /// One list reused for every swing, cleared before filling and again after the pass, so no piece
  /// stays referenced between swings.
  /// </summary>
  private static readonly List<Piece> pieces = new List<Piece>();

  private static bool lookedForEnemyStations;
  private static Type enemyStation;
  private static System.Reflection.FieldInfo enemyStationName;

  /// <summary>The repair pass itself: what Player.Repair runs instead for the hammer.</summary>
  internal static void Run(Player player, ItemDrop.ItemData tool)
  {
    Piece hovered = player.GetHoveringPiece();
    if (HammerRepair.Center.Value == RepairCenter.HoveredPiece && hovered == null)
    {
      return; // Vanilla: the hammer does nothing without a piece under the cursor.
    }

    // With HoveredPieceOrPlayer and nothing aimed at, the circle falls back to the player's
    // position.
    Vector3 center = HammerRepair.Center.Value == RepairCenter.Player || hovered == null
      ? player.transform.position
      : hovered.transform.position;

    // The item's quality is its hammer level.
    float radius = HammerRepair.Radius(tool.m_quality);

    pieces.Clear();
    Piece.GetAllPiecesInRadius(center, radius, pieces);
    // Nearest first, so PerPiece running out of stamina and the effects cap both favour pieces
    // closest to the centre.
    pieces.Sort((a, b) => (a.transform.position - center).sqrMagnitude
      .CompareTo((b.transform.position - center).sqrMagnitude));

    bool perPiece = HammerRepair.Cost.Value == RepairCost.PerPiece;
    // Read once per swing; every piece in the pass costs this same amount.
    float stamina = buildStamina(player);

    int repaired = 0;
    int wrongStation = 0;
    int warded = 0;
    bool unpaid = false;
    string station = null;
    Piece last = null;

    foreach (Piece piece in pieces)
    {
      WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
      // Pieces at full health are skipped uncounted, so they never cost anything or affect the
      // message.
      if (wear == null || wear.GetHealthPercentage() >= FullHealth)
      {
        continue;
      }

      if (HammerRepair.OnlyPlayerBuiltPieces.Value && !piece.IsPlacedByPlayer())
      {
        continue;
      }

      // Stations are checked before wards, so a piece failing both counts only as wrong station,
      // which also wins the message.
      string missing = MissingStation(player, piece);
      if (missing != null)
      {
        wrongStation++;
        // Keeps the first missing station found, which after the sort belongs to the nearest such
        // piece.
        station ??= missing;
        continue;
      }

      if (HammerRepair.RespectWards.Value && !PrivateArea.CheckAccess(piece.transform.position, AnyRadius, false, false))
      {
        warded++;
        continue;
      }

      // One unaffordable repair ends the whole pass; nothing further is tried.
      if (perPiece && !CanAfford(player, tool, stamina))
      {
        unpaid = true;
        break;
      }

      // A Repair that returns false is neither counted nor paid for.
      if (wear.Repair())
      {
        repaired++;
        last = piece;

        // Effects only for the first MostEffects repairs: with 10, a 25-piece swing plays 10; 0
        // plays none.
        if (repaired <= HammerRepair.MostEffects.Value)
        {
          piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, EffectScale, AnyVariant, player.GetZDOID());
        }

        if (perPiece)
        {
          Pay(player, tool, stamina);
        }
      }
    }

    pieces.Clear();

    // The animation and the PerSwing payment happen only when something was repaired, and PerSwing
    // pays once however many pieces were fixed.
    if (repaired > 0)
    {
      player.FaceLookDirection();
      ZSyncAnimation anim = animator(player);
      if (anim != null)
      {
        anim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
      }

      if (!perPiece)
      {
        Pay(player, tool, stamina);
      }

      // last is set whenever repaired is 1, so the single-piece message always has a name.
      player.Message(MessageHud.MessageType.TopLeft, repaired == 1
        ? Localization.instance.Localize(RepairedOne, last.m_name)
        : string.Format(RepairedMany, repaired));
    }
    else if (wrongStation > 0)
    {
      string need = station != null ? Localization.instance.Localize(station) : AnyStation;
      player.Message(MessageHud.MessageType.Center, string.Format(NeedsStation, need));
    }
    else if (warded > 0)
    {
      PrivateArea.CheckAccess(center, radius, true, false);
      player.Message(MessageHud.MessageType.Center, WardBlocked);
    }
    else if (!unpaid)
    {
      player.Message(MessageHud.MessageType.TopLeft, hovered != null
        ? hovered.m_name + NothingToRepair : NothingNearby);
    }
  }

  /// <summary>The station a piece needs but that isn't near enough, or null if it has the station it needs.</summary>
  private static string MissingStation(Player player, Piece piece)
  {
    // Station range is measured from the player, not the repair centre, so a far piece in the
    // circle still needs its station near you.
    Vector3 point = player.transform.position;

    // Skipped when the player has no placement cost or the world has the NoWorkbench key.
    if (HammerRepair.RequireCraftingStation.Value && !noPlacementCost(player) && piece.m_craftingStation != null
      && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, point) == null
      && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
    {
      return piece.m_craftingStation.m_name;
    }

    if (!HammerRepair.RespectEnemyStructures.Value)
    {
      return null;
    }

    // Looked up once; whether found or not, the result is kept for the rest of the session.
    if (!lookedForEnemyStations)
    {
      lookedForEnemyStations = true;
      enemyStation = ModTypes.Find(EnemyStationAssembly, EnemyStationType);
      enemyStationName = enemyStation != null ? AccessTools.Field(enemyStation, EnemyStationField) : null;
    }

    if (enemyStationName == null)
    {
      return null;
    }

    Component requires = piece.GetComponent(enemyStation);
    string stationName = requires != null ? enemyStationName.GetValue(requires) as string : null;

    // An empty or missing station name counts as no requirement.
    return !string.IsNullOrEmpty(stationName) && CraftingStation.HaveBuildStationInRange(stationName, point) == null
      ? stationName
      : null;
  }

  /// <summary>Whether the tool has all the stamina, eitr and durability one more repair costs.</summary>
  private static bool CanAfford(Player player, ItemDrop.ItemData tool, float stamina)
  {
    if (!player.HaveStamina(stamina))
    {
      return false;
    }

    // Eitr is only checked when the attack actually costs some.
    float eitr = tool.m_shared.m_attack.m_attackEitr;
    if (eitr > 0f && !player.HaveEitr(eitr))
    {
      return false;
    }

    // Tools without durability always pass; durability exactly 0 fails.
    return !tool.m_shared.m_useDurability || tool.m_durability > 0f;
  }

  /// <summary>Pays for one repair, the cost any single vanilla one would take.</summary>
  private static void Pay(Player player, ItemDrop.ItemData tool, float stamina)
  {
    player.UseStamina(stamina);
    player.UseEitr(tool.m_shared.m_attack.m_attackEitr);

    if (tool.m_shared.m_useDurability)
    {
      // Clamped at 0: durability 0.5 with a drain of 1 and rate 1 ends at 0, not -0.5.
      tool.m_durability = Mathf.Max(0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
    }
  }
}

/// <summary>
/// Replaces Player.Repair with the area pass when the local player uses the hammer in build mode;
/// every other tool and player runs the original.
/// </summary>
[HarmonyPatch(typeof(Player), "Repair")]
internal static class AreaRepairPatch
{
  private const string RepairEnemyStructuresGuid = "com.structuresauthor.repairenemystructures";

  /// <summary>
  /// Runs ahead of Repair Enemy Structures' prefix, which then sees __runOriginal false whenever
  /// this one takes over.
  /// </summary>
  [HarmonyPriority(Priority.LowerThanNormal)]
  [HarmonyBefore(RepairEnemyStructuresGuid)]
  private static bool Prefix(Player __instance, ItemDrop.ItemData __0, bool __runOriginal)
  {
    // An earlier prefix already skipped the original, so this neither runs the area pass nor
    // re-enables the original.
    if (!__runOriginal)
    {
      return false;
    }

    if (!HammerRepair.AreaRepair.Value || __instance != Player.m_localPlayer || !__instance.InPlaceMode() || !HammerRepair.IsHammer(__0))
    {
      return true;
    }

    AreaRepair.Run(__instance, __0);
    return false;
  }
}

/// <summary>
/// Adds the repair radius to the hammer's tooltip, for the level the tooltip is built for. The rest
/// of the tooltip is the game's, so this only ever runs after it.
///
/// The target is the first static GetTooltip overload that takes the item and then its level as an
/// int, however many parameters follow.
/// </summary>
[HarmonyPatch]
internal static class HammerTooltipPatch
{
  private const string RadiusLine = "\nRepair radius: <color=orange>{0:0.#} m</color>";

  private static System.Reflection.MethodBase TargetMethod()
  {
    // First throws if no overload matches, which stops this patch from applying.
    return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
      .First(method => method.Name == nameof(ItemDrop.ItemData.GetTooltip)
        && method.IsStatic
        && method.GetParameters().Length >= 2
        && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)
        && method.GetParameters()[1].ParameterType == typeof(int));
  }

  /// <summary>
  /// __1 is the level the tooltip describes, so an upgrade preview shows the next level's radius.
  /// </summary>
  private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
  {
    if (!HammerRepair.RadiusInTooltip.Value || !HammerRepair.AreaRepair.Value || !HammerRepair.IsHammer(__0))
    {
      return;
    }

    // Shows at most one decimal: 6.5 prints "6.5 m", 7 prints "7 m".
    __result += string.Format(RadiusLine, HammerRepair.Radius(__1));
  }
}
