/*
 * Speeds up jogging and running, cuts run stamina drain, and lightens pulled cart cargo while the
 * local player stands on painted dirt or stone ground. The ground type comes from the terrain
 * paint-mask pixel under the player, sampled at most every CheckInterval seconds and cached in
 * static fields that Speed, EaseCartLoad and ScaleRunDrain read after OnPath refreshes them. Bind
 * must run before the Harmony patches at the bottom fire, since every path reads the config
 * entries it creates. Everything stays off while the plugin with UsefulPathsGuid is loaded.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

// Dirt and stone paths make walking faster and cheaper. The paint mask is read where the player stands. Useful Paths does the
// same thing, so this stands down while it is installed rather than stacking.
internal static class Paths
{
    private const string Section = "18 - Paths";
    private const string UsefulPathsGuid = "RustyMods.UsefulPaths";

    private const float DefaultDirtStaminaSaved = 0.1f;
    private const float DefaultStoneStaminaSaved = 0.2f;
    private const float DefaultDirtSpeedBonus = 0.1f;
    private const float DefaultStoneSpeedBonus = 0.2f;

    // How much of a cart's cargo is taken off while you pull it on a path.
    private const float DefaultCartLoadEased = 0.5f;
    private const float MinShare = 0f;
    private const float MaxShare = 1f;

    // Paint mask channels: red is dirt, blue is stone.
    private const float DirtThreshold = 0.5f;
    private const float StoneThreshold = 0.3f;

    private const float CheckInterval = 0.25f;
    private const float FullCost = 1f;
    private const float NormalSpeed = 1f;
    private const float NoDrain = 0f;
    private const float NoLoad = 0f;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> DirtStaminaSaved;
    internal static ConfigEntry<float> StoneStaminaSaved;
    internal static ConfigEntry<float> DirtSpeedBonus;
    internal static ConfigEntry<float> StoneSpeedBonus;
    internal static ConfigEntry<float> CartLoadEased;

    private static readonly AccessTools.FieldRef<Heightmap, Texture2D> paintMask = AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");

    /// <summary>
    /// Filled in on the first read of Active and cached after that, so the plugin lookup runs once.
    /// </summary>
    private static bool? usefulPaths;
    private static Ground ground;
    /// <summary>
    /// The single cache is shared, but only the local player ever reaches GroundUnder, because
    /// OnPath checks for that player first.
    /// </summary>
    private static float nextCheck;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        Enabled = plugin.BindShared(Section, "PathBonuses", true, "Walking on dirt paths and stone paths costs less stamina and is faster. Turns itself off when Useful Paths is installed, since it does the same.");
        DirtStaminaSaved = plugin.BindShared(Section, "DirtPathStaminaSaved", DefaultDirtStaminaSaved, new ConfigDescription("How much less stamina running costs on a dirt path. 0.1 is 10% less.", new AcceptableValueRange<float>(MinShare, MaxShare)));
        StoneStaminaSaved = plugin.BindShared(Section, "StonePathStaminaSaved", DefaultStoneStaminaSaved, new ConfigDescription("How much less stamina running costs on a stone path. 0.2 is 20% less.", new AcceptableValueRange<float>(MinShare, MaxShare)));
        DirtSpeedBonus = plugin.BindShared(Section, "DirtPathSpeedBonus", DefaultDirtSpeedBonus, new ConfigDescription("How much faster you move on a dirt path. 0.1 is 10% faster.", new AcceptableValueRange<float>(MinShare, MaxShare)));
        StoneSpeedBonus = plugin.BindShared(Section, "StonePathSpeedBonus", DefaultStoneSpeedBonus, new ConfigDescription("How much faster you move on a stone path. 0.2 is 20% faster.", new AcceptableValueRange<float>(MinShare, MaxShare)));
        CartLoadEased = plugin.BindShared(Section, "CartLoadEased", DefaultCartLoadEased, new ConfigDescription("While you pull a cart on a dirt or stone path, its cargo weighs this much less, so a full cart slows you down less. 0.5 is half.", new AcceptableValueRange<float>(MinShare, MaxShare)));
    }

    private static bool Active => Enabled.Value && !(usefulPaths ??= Chainloader.PluginInfos.ContainsKey(UsefulPathsGuid));

    private static Ground GroundUnder(Player player)
    {
        // For example, a sample at time 10.0 is reused for every call until 10.25.
        if (Time.time < nextCheck) return ground;

        nextCheck = Time.time + CheckInterval;
        ground = Find(player);

        return ground;
    }

    private static Ground Find(Player player)
    {
        if (player.InWater() || player.InLiquid()) return Ground.None;

        Collider below = player.GetLastGroundCollider();

        if (below == null || !below.TryGetComponent(out Heightmap heightmap)) return Ground.None;

        Texture2D mask = paintMask(heightmap);

        if (mask == null) return Ground.None;

        // Converts the player's world position into mask pixel coordinates for GetPixel.
        heightmap.WorldToVertexMask(player.transform.position, out int x, out int y);

        Color colour = mask.GetPixel(x, y);

        // Red is tested first, so a pixel over both thresholds counts as dirt.
        if (colour.r > DirtThreshold) return Ground.Dirt;
        if (colour.b > StoneThreshold) return Ground.Stone;

        return Ground.None;
    }

    /// <summary>
    /// Other players always get normal speed and drain.
    /// </summary>
    private static bool OnPath(Player player) =>
        Active && player != null && player == Player.m_localPlayer && GroundUnder(player) != Ground.None;

    internal static float Speed(Player player) =>
        !OnPath(player) ? NormalSpeed : NormalSpeed + (ground == Ground.Stone ? StoneSpeedBonus.Value : DirtSpeedBonus.Value);

    internal static void EaseCartLoad(Vagon cart, ref float mass)
    {
        Player player = Player.m_localPlayer;

        if (cart == null || !OnPath(player) || !cart.IsAttached(player)) return;

        // Only the load above the cart's base mass is eased. For example, base 20, mass 120 and
        // 0.5 eased give 20 + 100 × 0.5 = 70.
        float cargo = mass - cart.m_baseMass;

        // An empty or underweight cart keeps its mass.
        if (cargo <= NoLoad) return;

        mass = cart.m_baseMass + cargo * (1f - CartLoadEased.Value);
    }

    internal static void ScaleRunDrain(Character character, ref float drain)
    {
        // Zero or negative drain is left alone.
        if (drain <= NoDrain || character is not Player player || !OnPath(player)) return;

        float saved = ground == Ground.Stone ? StoneStaminaSaved.Value : DirtStaminaSaved.Value;

        // For example, a drain of 10 on stone with 0.2 saved becomes 8.
        drain *= FullCost - saved;
    }

    private enum Ground
    {
        None,
        Dirt,
        Stone
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
internal static class PathJogPatch
{
    private static void Postfix(Player __instance, ref float __result) => __result *= Paths.Speed(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
internal static class PathRunPatch
{
    private static void Postfix(Player __instance, ref float __result) => __result *= Paths.Speed(__instance);
}

// Only eased while the local player pulls the cart on a path, and only on the cargo above the cart's own mass.
[HarmonyPatch(typeof(Vagon), nameof(Vagon.SetMass))]
internal static class PathCartPatch
{
    /// <summary>
    /// __0 is SetMass's first argument, the mass, changed before the original uses it.
    /// </summary>
    private static void Prefix(Vagon __instance, ref float __0) => Paths.EaseCartLoad(__instance, ref __0);
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
internal static class PathStaminaPatch
{
    /// <summary>
    /// ___m_character is the SEMan's private character field, and __1 is the method's second
    /// argument, the drain passed by reference.
    /// </summary>
    private static void Postfix(Character ___m_character, ref float __1) => Paths.ScaleRunDrain(___m_character, ref __1);
}
