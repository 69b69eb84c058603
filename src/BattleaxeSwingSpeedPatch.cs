/*
 * Scales the player's animator speed after each fixed update while a battleaxe is being swung,
 * then tags the result so later updates leave it alone.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
    internal static class BattleaxeSwingSpeedPatch
    {
        private const double MarkerScale = 1e7;
        private const double MarkerRange = 100;
        private const double MarkerMin = 10;
        private const double MarkerMax = 30;
        private const float Marker = 1.9e-6f;
        private const double Precision = 1e-5;
        private const float PausedSpeed = 0.001f;

        private static bool changed;

        private static bool IsMarked(float speed)
        {
            // Reads the sixth and seventh decimal digits; for example, 1.0000019 becomes 10000019,
            // leaving a remainder of 19, so it counts as marked, while 1.0 leaves 0.
            var remainder = speed * MarkerScale % MarkerRange;

            return remainder > MarkerMin && remainder < MarkerMax;
        }

        private static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            float speed = ___m_animator.speed;

            if (speed <= PausedSpeed || IsMarked(speed)) return;

            if (!TwoHandedWeapons.IsSwingingBattleaxe(___m_character, out var player)) return;
            
            double newSpeed = speed * TwoHandedWeapons.SwingSpeedFor(player);

            // Truncating to five decimals clears the digits that the marker uses.
            ___m_animator.speed = (float)(newSpeed - newSpeed % Precision);

            // Tells the Finalizer that it should add the marker.
            changed = true;
        }

        private static void Finalizer(Animator ___m_animator)
        {
            if (!changed) return;

            changed = false;

            // The check keeps the marker from being added twice.
            if (!IsMarked(___m_animator.speed)) ___m_animator.speed += Marker;
        }
    }
}
