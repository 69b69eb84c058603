using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace CoreOverhaul;

internal static class CartographyTable
{
    private const string Section = "29 - Cartography Table";

    // Remembers which pins were removed by hand, so a world's shared pins don't come back every
    // time someone reads a table. Kept per world, so removing one pin doesn't affect any other
    // world.
    private const string RemovedPinsKeyPrefix = "Drabevex_RemovedSharedPins_";
    /// <summary>
    /// A stored pin is "x,z,type" with positions rounded to whole meters, joined by ';'. A type 3
    /// pin at x 123.6, z -40.2 is stored as "124,-40,3". Two pins of one type that round to the
    /// same meter share an entry.
    /// </summary>
    private const char EntrySeparator = ';';
    private const char PartSeparator = ',';
    private const int EntryParts = 3;
    /// <summary>
    /// Pins with this owner count as the player's own and are never remembered or dropped. Vehicle
    /// pins are added with it too.
    /// </summary>
    private const long OwnPin = 0;
    private const string AltKey = "AltPlace";
    private const string GamepadAltKey = "JoyAltPlace";
    private const string RestoreHint = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Read and bring back removed pins";

    // Reading a table checks the player is standing next to it, so the map goes away on its own
    // once they walk off. A little extra reach keeps it from closing at the edge of interacting,
    // and a short grace period bridges the odd missed frame of those checks.
    private const float RangeMargin = 1f;
    private const float OutOfRangeGrace = 0.5f;
    private const float NotOutOfRange = 0f;

    internal static BepInEx.Configuration.ConfigEntry<bool> Enabled = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowPlayers = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowPlacedPins = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowCarts = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowBoats = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> RememberRemovedPins = null!;

    private static readonly AccessTools.FieldRef<MapTable, Switch> readSwitch =
        AccessTools.FieldRefAccess<MapTable, Switch>("m_readSwitch");

    // How close the player has to be to a table to read it, and to keep reading it.
    private static readonly AccessTools.FieldRef<Player, float> interactDistance =
        AccessTools.FieldRefAccess<Player, float>("m_maxInteractDistance");
    private static readonly AccessTools.FieldRef<bool> noMap =
        AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(Game), "m_noMap"));
    private static readonly Minimap.PinType[] placedPinTypes =
    [
        Minimap.PinType.Icon0,
        Minimap.PinType.Icon1,
        Minimap.PinType.Icon2,
        Minimap.PinType.Icon3,
        Minimap.PinType.Icon4,
    ];

    // The minimap's own private data, reached by reflection.
    private static readonly AccessTools.FieldRef<Minimap, bool[]> visibleIconTypes =
        AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> pins =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    private static readonly AccessTools.FieldRef<Minimap, bool> pinUpdateRequired =
        AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
    private static readonly AccessTools.FieldRef<List<Vagon>> carts =
        AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));
    private static MapTable? table;
    private static Transform? readPoint;

    // The table's own solid colliders, so the player can be measured against the table itself
    // instead of its read point.
    private static Collider[]? tableColliders;
    /// <summary>
    /// Seconds spent out of reach in a row, reset whenever the player is back in reach.
    /// </summary>
    private static float secondsOutOfRange;

    // Only vehicles in the area loaded around a player are available, so the shown list comes and
    // goes - the pins it's drawn with have to be added and removed to match.
    private static readonly Dictionary<Minimap.PinType, bool> hiddenTypes = new();
    private static readonly Dictionary<Component, Minimap.PinData> vehiclePins = new();

    // Only a pin being removed by hand is remembered.
    private static bool removingByHand;

    internal static bool Reading => table != null;

    internal static bool NoMap
    {
        get => noMap();
        set => noMap() = value;
    }

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        Enabled = plugin.BindShared(Section, "MapInNoMapWorlds", true,
            "In a world with the No Map modifier, reading a cartography table opens the map for as " +
            "long as you stand at the table.");
        ShowPlayers = plugin.BindShared(Section, "ShowPlayers", true,
            "Show other players on the cartography table's map in No Map worlds. Only players who " +
            "share their position are shown, like vanilla.");
        ShowPlacedPins = plugin.BindShared(Section, "ShowPlayerPins", true,
            "Show the pins you and other players have placed on the cartography table's map in No " +
            "Map worlds.");
        ShowCarts = plugin.BindShared(Section, "ShowCarts", true,
            "Show carts on the cartography table's map in No Map worlds. Only carts in the area " +
            "loaded around players can be shown.");
        ShowBoats = plugin.BindShared(Section, "ShowBoats", true,
            "Show boats on the cartography table's map in No Map worlds. Only boats in the area " +
            "loaded around players can be shown.");
        RememberRemovedPins = plugin.BindShared(Section, "RememberRemovedPins", true,
            "When you remove a pin another player shared with you, reading a cartography table " +
            "again won't put it back. Hold your alt key while reading a table to bring them all back.");
    }

    internal static bool Applies
    {
        get
        {
            return Enabled.Value && NoMap;
        }
    }

    internal static void Open(MapTable mapTable, Humanoid user, ItemDrop.ItemData? item)
    {
        // Only a plain read by the local player, without an item, opens the map.
        if (!Applies || item != null || user == null || user != Player.m_localPlayer)
        {
            return;
        }
        if (Minimap.instance == null || mapTable == null)
        {
            return;
        }

        // The table has to be set before the map mode changes, because the mode patch only lifts
        // No Map while Reading is true.
        table = mapTable;
        Switch? read = readSwitch(mapTable);
        readPoint = read != null ? read.transform : mapTable.transform;
        tableColliders = SolidColliders(mapTable);
        secondsOutOfRange = NotOutOfRange;

        // If the large map didn't open after all, the table's map is closed again.
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        // Close resets the state set above. No icon types have been hidden yet at this point.
        if (!Minimap.IsOpen())
        {
            Close();
            return;
        }

        Hide(Minimap.PinType.Player, !ShowPlayers.Value);
        foreach (Minimap.PinType pinType in placedPinTypes)
        {
            Hide(pinType, !ShowPlacedPins.Value);
        }
    }

    private static Collider[] SolidColliders(MapTable mapTable)
    {
        List<Collider> result = new();
        foreach (Collider collider in mapTable.GetComponentsInChildren<Collider>())
        {
            // Trigger colliders are left out, so only the table's solid body is measured.
            if (collider != null && !collider.isTrigger)
            {
                result.Add(collider);
            }
        }
        return result.ToArray();
    }

    private static void Hide(Minimap.PinType type, bool hide)
    {
        bool[]? icons = visibleIconTypes(Minimap.instance);
        int index = (int)type;
        // A type that's already hidden is skipped, so reading again while the map is open doesn't
        // overwrite the saved visibility with false.
        if (!hide || icons == null || index >= icons.Length || hiddenTypes.ContainsKey(type))
        {
            return;
        }
        // The player's own visibility for this type is saved so Close restores it rather than
        // forcing it on.
        hiddenTypes[type] = icons[index];
        icons[index] = false;
        pinUpdateRequired(Minimap.instance) = true;
    }

    internal static void Close()
    {
        table = null;
        readPoint = null;
        tableColliders = null;
        secondsOutOfRange = NotOutOfRange;

        Minimap minimap = Minimap.instance;
        if (minimap == null)
        {
            return;
        }
        bool[]? icons = visibleIconTypes(minimap);
        foreach (KeyValuePair<Minimap.PinType, bool> entry in hiddenTypes)
        {
            if (icons != null && (int)entry.Key < icons.Length)
            {
                icons[(int)entry.Key] = entry.Value;
            }
        }
        hiddenTypes.Clear();

        // Vehicle pins exist only while the table's map is open.
        foreach (Minimap.PinData pin in vehiclePins.Values)
        {
            minimap.RemovePin(pin);
        }
        vehiclePins.Clear();

        pinUpdateRequired(minimap) = true;
    }

    // Being far from the table, nowhere to measure from, or No Map not being the world's setting
    // any more all close the map again.
    internal static bool ShouldClose()
    {
        if (!Reading)
        {
            return false;
        }
        if (readPoint == null || !Applies)
        {
            return true;
        }

        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            return true;
        }
        // With a reach of 5, the map stays open until the nearest point of the table is more than
        // 6 m from the player's eyes.
        if (DistanceToTable(player.GetEyePoint()) <= interactDistance(player) + RangeMargin)
        {
            secondsOutOfRange = NotOutOfRange;
            return false;
        }

        // Unscaled time keeps the grace period counting even when the game's time scale is
        // changed. At 60 frames a second, 0.5 s is about 30 frames.
        secondsOutOfRange += Time.unscaledDeltaTime;
        return secondsOutOfRange >= OutOfRangeGrace;
    }

    // The nearest surface of the table, or where its read point is if it has no colliders of its own.
    private static float DistanceToTable(Vector3 point)
    {
        float nearest = float.MaxValue;
        if (tableColliders != null)
        {
            foreach (Collider collider in tableColliders)
            {
                if (collider == null || !collider.enabled)
                {
                    continue;
                }
                // ClosestPointOnBounds measures to the collider's bounding box. A point inside the
                // box counts as 0.
                nearest = Mathf.Min(nearest, Vector3.Distance(point, collider.ClosestPointOnBounds(point)));
            }
        }
        // MaxValue means no enabled collider was found. ShouldClose has already checked that
        // readPoint isn't null.
        return nearest != float.MaxValue ? nearest : Vector3.Distance(point, readPoint!.position);
    }

    // Carts and boats loaded around players are shown as pins, which are removed again when the
    // map closes or they stop being around.
    internal static void UpdateVehicles(Minimap map)
    {
        if (!Reading)
        {
            return;
        }

        List<Component> vehicles = new();
        if (ShowCarts.Value && carts() != null)
        {
            vehicles.AddRange(carts().Where(cart => cart != null));
        }
        if (ShowBoats.Value)
        {
            vehicles.AddRange(Ship.Instances.OfType<Ship>().Where(ship => ship != null));
        }

        // The keys are copied first because entries are removed while looping. A null check also
        // catches vehicles Unity has destroyed.
        foreach (Component vehicle in vehiclePins.Keys.Where(vehicle => vehicle == null || !vehicles.Contains(vehicle)).ToList())
        {
            map.RemovePin(vehiclePins[vehicle]);
            vehiclePins.Remove(vehicle);
        }

        foreach (Component vehicle in vehicles)
        {
            if (!vehiclePins.TryGetValue(vehicle, out Minimap.PinData pin))
            {
                Piece? piece = vehicle.GetComponent<Piece>();
                // Added as an unsaved, unchecked pin with the player's own owner, so it's never
                // stored or remembered as a removed shared pin.
                pin = map.AddPin(vehicle.transform.position, Minimap.PinType.None,
                    piece != null ? piece.m_name : "", false, false, OwnPin, new PlatformUserID());
                if (piece != null)
                {
                    pin.m_icon = piece.m_icon;
                }
                vehiclePins[vehicle] = pin;
            }
            // Existing pins move with their vehicle on every update.
            pin.m_pos = vehicle.transform.position;
        }

        // Makes the minimap redraw its pins with the changes above.
        pinUpdateRequired(map) = true;
    }

    private static string RemovedPinsKey =>
        RemovedPinsKeyPrefix + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "");

    private static string PinEntry(Minimap.PinData pin)
    {
        return string.Join(PartSeparator.ToString(),
            Mathf.RoundToInt(pin.m_pos.x).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(pin.m_pos.z).ToString(CultureInfo.InvariantCulture),
            ((int)pin.m_type).ToString(CultureInfo.InvariantCulture));
    }

    private static HashSet<string> RemovedPins(Player player)
    {
        if (!player.m_customData.TryGetValue(RemovedPinsKey, out string? stored))
        {
            return new HashSet<string>();
        }
        // Stored entries that don't split into exactly three parts are ignored.
        return new HashSet<string>(stored.Split(EntrySeparator).Where(entry => entry.Split(PartSeparator).Length == EntryParts));
    }

    // Adds the hint for bringing back removed pins to the table's hover text, once any have been
    // removed in this world.
    internal static void AddRestoreHint(ref string? text)
    {
        Player player = Player.m_localPlayer;
        if (!RememberRemovedPins.Value || player == null || string.IsNullOrEmpty(text) || Localization.instance == null)
        {
            return;
        }
        // The key is only there after a pin has been remembered, and holding alt while shared pins
        // are read removes it, along with this hint.
        if (!player.m_customData.ContainsKey(RemovedPinsKey))
        {
            return;
        }
        text += Localization.instance.Localize(RestoreHint);
    }

    internal static void StartRemovingByHand()
    {
        removingByHand = true;
    }

    internal static void StopRemovingByHand()
    {
        removingByHand = false;
    }

    internal static void RememberRemoved(Minimap.PinData? pin)
    {
        Player player = Player.m_localPlayer;
        // Only the player's own removals of other players' pins are remembered. Pins removed by
        // code, or the player's own pins, never are.
        if (!removingByHand || !RememberRemovedPins.Value || player == null || pin == null || pin.m_ownerID == OwnPin)
        {
            return;
        }
        HashSet<string> removed = RemovedPins(player);
        // If the entry is already there, the stored text isn't written again.
        if (removed.Add(PinEntry(pin)))
        {
            player.m_customData[RemovedPinsKey] = string.Join(EntrySeparator.ToString(), removed);
        }
    }

    private static bool AltHeld => ZInput.GetButton(AltKey) || ZInput.GetButton(GamepadAltKey);

    // Holding the alt key while the shared pins are read forgets the removed ones, so they come
    // back. Otherwise they're taken off the map again.
    internal static void DropRemovedPins(Minimap map)
    {
        Player player = Player.m_localPlayer;
        if (!RememberRemovedPins.Value || player == null || map == null)
        {
            return;
        }

        if (AltHeld)
        {
            // Forgets this world's whole list and leaves the shared pins that were just added on
            // the map.
            player.m_customData.Remove(RemovedPinsKey);
            return;
        }

        HashSet<string> removed = RemovedPins(player);
        if (removed.Count == 0)
        {
            return;
        }

        // The matches are copied first because RemovePin changes the minimap's pin list. These
        // removals aren't by hand, so they aren't remembered again.
        foreach (Minimap.PinData pin in pins(map).Where(pin => pin.m_ownerID != OwnPin &&
                                                              removed.Contains(PinEntry(pin))).ToList())
        {
            map.RemovePin(pin);
        }
    }
}

[HarmonyPatch(typeof(MapTable), "GetReadHoverText")]
internal static class CartographyTableHoverPatch
{
    private static void Postfix(ref string __result)
    {
        CartographyTable.AddRestoreHint(ref __result);
    }
}

[HarmonyPatch(typeof(MapTable), "OnRead", typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData))]
internal static class CartographyTableReadPatch
{
    private static void Postfix(MapTable __instance, Humanoid user, ItemDrop.ItemData item)
    {
        CartographyTable.Open(__instance, user, item);
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
internal static class CartographyTableMapModePatch
{
    // Lifts No Map while the table's map switches to the large mode.
    private static void Prefix(Minimap.MapMode mode, out bool __state)
    {
        // The state records whether No Map was lifted, so the finalizer only turns it back on in
        // that case. Applies has to be checked before lifting, because it reads NoMap.
        __state = mode == Minimap.MapMode.Large && CartographyTable.Reading && CartographyTable.Applies;
        if (__state)
        {
            CartographyTable.NoMap = false;
        }
    }

    // Runs even if something along the way stops this from applying, so the modifier can't stay
    // off. Switching to any mode other than the large map closes the table's map.
    private static void Finalizer(Minimap.MapMode mode, bool __state)
    {
        if (__state)
        {
            // No Map is back on before the map's next update, where ShouldClose checks Applies.
            CartographyTable.NoMap = true;
            return;
        }
        if (CartographyTable.Reading && mode != Minimap.MapMode.Large)
        {
            CartographyTable.Close();
        }
    }
}

// Closes the table's map once the player is away from the table, and otherwise keeps the
// vehicle pins current.
[HarmonyPatch(typeof(Minimap), "Update")]
internal static class CartographyTableUpdatePatch
{
    private static void Postfix(Minimap __instance)
    {
        if (CartographyTable.ShouldClose())
        {
            CartographyTable.Close();
            // Close runs first, so switching to None no longer sees a table being read.
            __instance.SetMapMode(Minimap.MapMode.None);
            return;
        }
        CartographyTable.UpdateVehicles(__instance);
    }
}

// Pins removed through the pointer on the map count as removed by hand.
[HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
internal static class RemovedPinByHandPatch
{
    private static void Prefix()
    {
        CartographyTable.StartRemovingByHand();
    }

    /// <summary>
    /// A finalizer, so the flag is cleared even if the removal throws and later removals by code
    /// aren't taken for removals by hand.
    /// </summary>
    private static void Finalizer()
    {
        CartographyTable.StopRemovingByHand();
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
internal static class RememberRemovedPinPatch
{
    /// <summary>
    /// A prefix, so the pin is recorded before it's removed.
    /// </summary>
    private static void Prefix(Minimap.PinData __0)
    {
        CartographyTable.RememberRemoved(__0);
    }
}

// Runs after shared map data has been added, so the remembered pins come off again.
[HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
internal static class DropRemovedSharedPinsPatch
{
    private static void Postfix(Minimap __instance)
    {
        CartographyTable.DropRemovedPins(__instance);
    }
}
