using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Building: pieces without a crafting station, dismantling and station range.
internal static class Building
{
    private const string Section = "20 - Building";
    private const string DefaultNoStation = "piece_groundtorch_wood";
    private const char Separator = ',';
    private const float DefaultRangePerLevel = 4f;
    private const float MinRangePerLevel = 0f;
    private const float MaxRangePerLevel = 20f;
    private const string UnknownPieceMessage = "Can't destroy";

    internal static BepInEx.Configuration.ConfigEntry<string> NoStation = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> DismantleAnywhere = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> DismantleOnlyKnown = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> StationRangePerLevel = null!;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        NoStation = plugin.BindShared(Section, "NoCraftingStationNeeded", DefaultNoStation,
            "Comma separated piece prefabs that can be built anywhere, without a workbench or " +
            "other crafting station nearby, like the wisp torch.");
        DismantleAnywhere = plugin.BindShared(Section, "DismantleWithoutStation", true,
            "You can dismantle any piece with the hammer without its workbench or other crafting " +
            "station nearby.");
        DismantleOnlyKnown = plugin.BindShared(Section, "DismantleOnlyKnownPieces", true,
            "You can only dismantle pieces you know how to build yourself.");
        StationRangePerLevel = plugin.BindShared(Section, "StationRangePerLevel", DefaultRangePerLevel,
            new BepInEx.Configuration.ConfigDescription(
                "Meters of build range every crafting station gains with each level from its " +
                "upgrades: the workbench, forge, black forge, galdr table and the rest. A " +
                "workbench starts at 20 m, so with 4 a fully upgraded level 5 workbench reaches " +
                "36 m.",
                new BepInEx.Configuration.AcceptableValueRange<float>(MinRangePerLevel, MaxRangePerLevel)));

        NoStation.SettingChanged += (_, _) => Apply();
    }

    /// <summary>
    /// Each piece's crafting station from before the list took effect, so the next Apply can put it
    /// back.
    /// </summary>
    private static readonly Dictionary<Piece, CraftingStation> originals = new();

    // Refuses a piece the player doesn't know how to build yet, unless the no cost cheat is on,
    // and tells the player why.
    internal static bool MayDismantle(Player player, Piece piece, ref bool allowed)
    {
        // Returning true lets the game's own check run.
        if (!DismantleOnlyKnown.Value || player == null || piece == null || player.NoCostCheat())
        {
            return true;
        }
        if (player.IsRecipeKnown(piece.m_name))
        {
            return true;
        }
        player.Message(MessageHud.MessageType.Center, UnknownPieceMessage);
        // Setting the result and returning false skips the game's check, so the piece stays in
        // place.
        allowed = false;
        return false;
    }

    internal static void Apply()
    {
        ZNetScene scene = ZNetScene.instance;
        // Without a scene there are no prefabs to change; the ZNetScene Awake patch applies the
        // list once it exists.
        if (scene == null)
        {
            return;
        }
        // Undo the last change before applying a new one, so editing the list replaces the
        // bench requirement instead of keeping already removed pieces buildable.
        foreach (KeyValuePair<Piece, CraftingStation> entry in originals.Where(entry => entry.Key != null))
        {
            entry.Key.m_craftingStation = entry.Value;
        }
        originals.Clear();

        // Empty entries from doubled or trailing commas are dropped, and spaces around names are
        // trimmed.
        foreach (string name in NoStation.Value
                     .Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(entry => entry.Trim()))
        {
            GameObject? prefab = scene.GetPrefab(name);
            Piece? piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                CoreOverhaulPlugin.Log.LogWarning("No buildable piece called " + name + " was found.");
                continue;
            }
            originals.TryAdd(piece, piece.m_craftingStation);
            piece.m_craftingStation = null;
        }
    }
}

// Refuses a piece the player doesn't know how to build yet, ahead of the others patching this same
// method.
[HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
internal static class KnownPieceDismantlePatch
{
    /// <summary>
    /// Runs before the other prefix on this method, so an unknown piece is refused before its
    /// station is taken away.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, Piece __0, ref bool __result)
    {
        return Building.MayDismantle(__instance, __0, ref __result);
    }
}

[HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
internal static class DismantlePatch
{
    private static void Prefix(Piece __0, out CraftingStation? __state)
    {
        __state = null;
        if (!Building.DismantleAnywhere.Value || __0 == null)
        {
            return;
        }
        // The station is cleared only for this one check. The finalizer puts it back even if the
        // check throws.
        __state = __0.m_craftingStation;
        __0.m_craftingStation = null;
    }

    private static void Finalizer(Piece __0, CraftingStation? __state)
    {
        // A null state means nothing was taken, so there's nothing to restore.
        if (__state != null && __0 != null)
        {
            __0.m_craftingStation = __state;
        }
    }
}

[HarmonyPatch(typeof(CraftingStation), "GetExtensions")]
internal static class StationRangePatch
{
    // Called on every check instead of once at load, so a station built before the change still
    // follows the setting the next time someone builds near it.
    private static void Prefix(CraftingStation __instance)
    {
        __instance.m_extraRangePerLevel = Building.StationRangePerLevel.Value;
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class BuildingScenePatch
{
    /// <summary>
    /// Runs after any other postfixes on the same Awake.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        Building.Apply();
    }
}
