/*
 * Changes three building rules through shared static state. Apply clears the crafting station from
 * the pieces named in NoCraftingStationNeeded, saving each one in originals and restoring them all
 * first on every rerun. It runs last after ZNetScene.Awake and again when two settings change.
 * Dismantling passes through two prefixes on CheckCanRemovePiece: the first refuses unknown
 * pieces, and the second hides the station until a finalizer restores it. Station range is
 * rewritten whenever a station looks up its extensions, with the vanilla values kept by station
 * name.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Lets the pieces you've unlocked be placed and removed without a crafting station, and gives every station a bigger range.
    /// </summary>
    internal static class Building
    {
        private const string Section = "23 - Building";

        /// <summary>
        /// The default list holds one prefab. The setting accepts more, split on commas and
        /// trimmed.
        /// </summary>
        private const string DefaultNoStation = "piece_groundtorch_wood";
        private const char Separator = ',';

        private const float DefaultRangePerLevel = 4f;
        private const float MinRangePerLevel = 0f;
        private const float MaxRangePerLevel = 20f;

        private const string UnknownPieceMessage = "Can't destroy";

        internal static ConfigEntry<bool> BuildWithoutStation;
        internal static ConfigEntry<bool> LongerStationRange;

        internal static ConfigEntry<string> NoStation;

        internal static ConfigEntry<bool> DismantleAnywhere;
        internal static ConfigEntry<bool> DismantleOnlyKnown;

        internal static ConfigEntry<float> StationRangePerLevel;

        /// <summary>
        /// originals maps each piece Apply changed to its vanilla station, so the change can be
        /// undone. vanillaRangePerLevel holds each station's first-seen per level range, keyed by
        /// name.
        /// </summary>
        private static readonly Dictionary<Piece, CraftingStation> originals = new Dictionary<Piece, CraftingStation>();
        private static readonly Dictionary<string, float> vanillaRangePerLevel = new Dictionary<string, float>();

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            BuildWithoutStation = plugin.BindShared(Section, "BuildWithoutStation", true,
                "The pieces in NoCraftingStationNeeded can be built anywhere, without a workbench or other crafting station nearby.");

            LongerStationRange = plugin.BindShared(Section, "LongerStationRange", true,
                "Every crafting station reaches further with each level, set by StationRangePerLevel.");

            NoStation = plugin.BindShared(Section, "NoCraftingStationNeeded", DefaultNoStation,
                "Comma separated piece prefabs that can be built anywhere, without a workbench or other crafting station nearby, like the wisp torch.");

            DismantleAnywhere = plugin.BindShared(Section, "DismantleWithoutStation", true,
                "You can dismantle any piece with the hammer without its workbench or other crafting station nearby.");

            DismantleOnlyKnown = plugin.BindShared(Section, "DismantleOnlyKnownPieces", true,
                "You can only dismantle pieces you know how to build yourself.");

            StationRangePerLevel = plugin.BindShared(Section, "StationRangePerLevel", DefaultRangePerLevel, new ConfigDescription(
                    "Meters of build range every crafting station gains with each level from its upgrades: the workbench, forge, black forge, galdr table and the rest. A workbench starts at 20 m, so with 4 a fully upgraded level 5 workbench reaches 36 m.",
                    new AcceptableValueRange<float>(MinRangePerLevel, MaxRangePerLevel)));

            BuildWithoutStation.SettingChanged += (sender, args) => Apply();
            NoStation.SettingChanged += (sender, args) => Apply();
        }
        /// <summary>
        /// Records the vanilla per level range the first time a station name is seen, so switching
        /// LongerStationRange off restores it. Stations sharing a name share that record. Both
        /// settings are read on each call, so a change takes effect the next time extensions are
        /// looked up.
        /// </summary>
        internal static void SetRange(CraftingStation station)
        {
            if (!vanillaRangePerLevel.ContainsKey(station.m_name))
            {
                vanillaRangePerLevel[station.m_name] = station.m_extraRangePerLevel;
            }

            station.m_extraRangePerLevel = LongerStationRange.Value
                ? StationRangePerLevel.Value
                : vanillaRangePerLevel[station.m_name];
        }

        /// <summary>
        /// Refuses to let you dismantle a piece you don't know how to build.
        /// </summary>
        internal static bool MayDismantle(Player player, Piece piece, ref bool allowed)
        {
            // Lets vanilla decide when the option is off, either argument is null, the no cost
            // cheat is on, or the player knows the piece's recipe by name. Otherwise it shows a
            // message, sets the result to false and skips vanilla's check.
            if (!DismantleOnlyKnown.Value || player == null || piece == null || player.NoCostCheat() || player.IsRecipeKnown(piece.m_name))
            {
                return true;
            }

            player.Message(MessageHud.MessageType.Center, UnknownPieceMessage);

            allowed = false;
            return false;
        }

        internal static void Apply()
        {
            ZNetScene scene = ZNetScene.instance;

            if (scene == null)
            {
                return;
            }

            // Every previous change is undone first, so a piece dropped from the list, or a
            // disabled option, gets its station back. Keys that compare equal to null, pieces
            // whose Unity objects are gone, are skipped.
            foreach (KeyValuePair<Piece, CraftingStation> entry in originals.Where(entry => entry.Key != null))
            {
                entry.Key.m_craftingStation = entry.Value;
            }

            originals.Clear();

            if (!BuildWithoutStation.Value)
            {
                return;
            }

            // Example: "piece_groundtorch_wood, foo" trims to two names. The torch loses its
            // station, and foo, if no prefab matches it, is logged and skipped.
            foreach (string name in NoStation.Value.Split(new[] { Separator }, System.StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()))
            {
                GameObject prefab = scene.GetPrefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;

                if (piece == null)
                {
                    CoreOverhaulPlugin.Log.LogWarning("No buildable piece called " + name + " was found.");
                    continue;
                }

                // A name listed twice keeps the station from its first pass, not the null it left.
                originals.TryAdd(piece, piece.m_craftingStation);

                piece.m_craftingStation = null;
            }
        }
    }

    /// <summary>
    /// Refuses to dismantle a piece you don't know how to build, before any other check runs.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
    internal static class KnownPieceDismantlePatch
    {
        /// <summary>
        /// First priority orders this ahead of other prefixes on the method, so the known piece
        /// rule is decided before DismantlePatch hides the station.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece __0, ref bool __result)
        {
            return Building.MayDismantle(__instance, __0, ref __result);
        }
    }

    /// <summary>
    /// Hides the piece's crafting station while the game checks it, so you can remove it without one nearby.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
    internal static class DismantlePatch
    {
        /// <summary>
        /// __state carries the real station to the finalizer. It stays null when the option is off
        /// or there is no piece, and then the finalizer does nothing.
        /// </summary>
        private static void Prefix(Piece __0, out CraftingStation __state)
        {
            __state = null;

            if (!Building.DismantleAnywhere.Value || __0 == null)
            {
                return;
            }

            __state = __0.m_craftingStation;
            __0.m_craftingStation = null;
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so a station taken by the prefix is put
        /// back after the check either way.
        /// </summary>
        private static void Finalizer(Piece __0, CraftingStation __state)
        {
            if (__state != null && __0 != null)
            {
                __0.m_craftingStation = __state;
            }
        }
    }

    /// <summary>
    /// Uses the per level range instead of vanilla's.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtensions))]
    internal static class StationRangePatch
    {
        /// <summary>
        /// Rewrites the station's per level range each time its extensions are looked up.
        /// </summary>
        private static void Prefix(CraftingStation __instance)
        {
            Building.SetRange(__instance);
        }
    }

    /// <summary>
    /// Applies it once the prefabs exist.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class BuildingScenePatch
    {
        /// <summary>
        /// Last priority places this after other ZNetScene.Awake postfixes, such as the one that
        /// gives the ballista its inventory.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            Building.Apply();
        }
    }
}
