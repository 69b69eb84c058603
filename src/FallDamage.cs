using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
/// Fall damage for everything that isn't a player. While a creature is off the ground the
/// highest point of its fall is tracked, and the damage is dealt when it lands. Tamed
/// creatures lose at most a share of their current health to one fall.
/// </summary>
internal static class FallDamage
{
    private const string Section = "16 - Fall Damage";

    private const float DefaultMobMultiplier = 0.5f;
    private const float MinMobMultiplier = 0f;
    private const float MaxMobMultiplier = 2f;
    // At most 10% of a tamed creature's current health per fall; 0 spares them, 1 removes
    // the limit.
    private const float DefaultTamedMostHealthLost = 0.1f;
    private const float MinTamedMostHealthLost = 0f;
    private const float MaxTamedMostHealthLost = 1f;

    // Falls up to SafeFallHeight do nothing; damage grows to MostFallDamage over
    // LethalFallRange more.
    private const float SafeFallHeight = 4f;
    private const float LethalFallRange = 16f;
    private const float MostFallDamage = 100f;
    // A fall that lasted longer than this, in seconds, deals no damage.
    private const float LongestFall = 10f;
    private const float NoFall = 0f;

    internal static ConfigEntry<float> MobMultiplier;
    internal static ConfigEntry<float> TamedMostHealthLost;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        MobMultiplier = plugin.BindShared(Section, "MobFallDamage", DefaultMobMultiplier,
            new ConfigDescription(
                "Creatures take fall damage the same way players do, multiplied by this. 0 turns it off.",
                new AcceptableValueRange<float>(MinMobMultiplier, MaxMobMultiplier)));
        TamedMostHealthLost = plugin.BindShared(Section, "TamedMostHealthLostToFall",
            DefaultTamedMostHealthLost,
            new ConfigDescription(
                "The most of its current health a tamed creature can lose to one fall. 0.1 is 10%, so a fall can never kill it. 0 means tamed creatures take no fall damage, and 1 removes the limit.",
                new AcceptableValueRange<float>(MinTamedMostHealthLost, MaxTamedMostHealthLost)));
    }

    /// <summary>
    /// The table does not keep characters alive, so an entry goes away with its character.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Flight> flights = new();

    private static readonly AccessTools.FieldRef<Character, bool> groundContact =
        AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
    private static readonly AccessTools.FieldRef<Character, Vector3> landingPoint =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundPoint");
    private static readonly AccessTools.FieldRef<Character, Vector3> landingNormal =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");

    private sealed class Flight
    {
        internal float Highest;
        internal float Started;
    }

    /// <returns>The height of a fall that just ended, 0 if there isn't one.</returns>
    internal static float Track(Character character)
    {
        // Players are left out. A multiplier of 0 or less stops all tracking.
        if (MobMultiplier.Value <= NoFall || character.IsPlayer()) return NoFall;
        float y = character.transform.position.y;

        // Flying or swimming discards the fall, so the height of a drop into water counts only
        // from where the creature leaves the water.
        if (character.IsFlying() || character.InLiquid())
        {
            flights.Remove(character);
            return NoFall;
        }

        if (!groundContact(character))
        {
            // Keeps the highest point reached while airborne, so a jump counts from its apex.
            // Started is the first airborne frame.
            if (flights.TryGetValue(character, out Flight flight))
                flight.Highest = Mathf.Max(flight.Highest, y);
            else
                flights.Add(character, new Flight { Highest = y, Started = Time.time });
            return NoFall;
        }

        if (!flights.TryGetValue(character, out Flight ended)) return NoFall;
        flights.Remove(character);
        // Falls longer than 10 seconds are dropped.
        if (Time.time - ended.Started > LongestFall) return NoFall;
        // Landing above the highest point recorded, such as on a ledge, gives 0, not a negative
        // height.
        return Mathf.Max(NoFall, ended.Highest - y);
    }

    internal static void Land(Character character, float height)
    {
        // Height 12: (12 - 4) / 16 = 0.5, times 100 is 50, and times the default 0.5 is 25. Falls
        // of 20 or more reach the full 100 before the multiplier.
        if (height <= SafeFallHeight || character.IsDead()) return;
        float damage = Mathf.Clamp01((height - SafeFallHeight) / LethalFallRange) * MostFallDamage
            * MobMultiplier.Value;
        // Status effects get their say before the tamed cap, so the cap applies to what is left.
        character.GetSEMan().ModifyFallDamage(damage, ref damage);
        // A tamed creature loses at most a share of its current health.
        if (character.IsTamed())
            damage = Mathf.Min(damage, character.GetHealth() * TamedMostHealthLost.Value);
        if (damage <= NoFall) return;

        HitData hit = new HitData();
        hit.m_damage.m_damage = damage;
        // The point and direction come from the character's last ground contact.
        hit.m_point = landingPoint(character);
        hit.m_dir = landingNormal(character);
        hit.m_hitType = HitData.HitType.Fall;
        character.Damage(hit);
    }
}

/// <summary>
/// Tracks the fall before the game updates ground contact, and deals its damage after.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
internal static class MobFallDamagePatch
{
    /// <summary>
    /// Harmony hands this __state to the Postfix of the same call. A height of 0 means no landing
    /// to deal with.
    /// </summary>
    private static void Prefix(Character __instance, out float __state)
    {
        __state = FallDamage.Track(__instance);
    }

    private static void Postfix(Character __instance, float __state)
    {
        FallDamage.Land(__instance, __state);
    }
}
