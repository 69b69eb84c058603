/*
 * Speeds up the rest of the local player's kick once it lands. The Harmony postfix on
 * Attack.OnAttackTrigger passes every triggered attack to Landed, which stores it in the shared
 * landedKick field only when it is the local player's current secondary unarmed attack.
 * RecoverySpeedFor is called with a character and returns a factor taken from the Fists skill
 * while that stored attack is still current; it clears the field once the attack is over. Bind
 * must run before either method, because both read Enabled.Value.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Once the local player's kick lands, the rest of that attack plays out
    // faster, so there is time to follow up on a staggered enemy. The speedup
    // rises with the Fists (Unarmed) skill from KickRecoverySpeed to
    // KickRecoverySpeedAtMaxSkill.
    internal static class Kick
    {
        private const string Section = "02 - Kicking";

        private const float DefaultRecoverySpeed = 1.25f;
        private const float DefaultMaxSkillRecoverySpeed = 1.75f;

        // Vanilla speed.
        private const float NormalSpeed = 1f;

        /// <summary>
        /// Both config ranges run from NormalSpeed up to this value, so a setting can never make
        /// the kick slower than vanilla.
        /// </summary>
        private const float MaxRecoverySpeed = 3f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> RecoverySpeed;
        internal static ConfigEntry<float> MaxSkillRecoverySpeed;

        /// <summary>
        /// These read the private Attack and Humanoid fields by name. The accessors are built once,
        /// when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Character> AttackerRef = AccessTools.FieldRefAccess<Attack, Character>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponRef = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttackRef = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryRef = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        // The kick that has landed and is still playing out.
        private static Attack landedKick;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "FasterKickRecovery", true,
                "You recover faster once your kick lands, so you have time to follow up on a staggered " +
                "enemy, set by KickRecoverySpeed and KickRecoverySpeedAtMaxSkill.");
            RecoverySpeed = plugin.BindShared(Section, "KickRecoverySpeed", DefaultRecoverySpeed,
                new ConfigDescription(
                    "How much faster you recover after your kick lands at Fists skill 0, so you have time to " +
                    "follow up on a staggered enemy. It rises with your Fists skill up to " +
                    "KickRecoverySpeedAtMaxSkill. 1 is vanilla.",
                    new AcceptableValueRange<float>(NormalSpeed, MaxRecoverySpeed)));
            MaxSkillRecoverySpeed = plugin.BindShared(Section, "KickRecoverySpeedAtMaxSkill", DefaultMaxSkillRecoverySpeed,
                new ConfigDescription(
                    "How much faster you recover after your kick lands at Fists skill 100.",
                    new AcceptableValueRange<float>(NormalSpeed, MaxRecoverySpeed)));
        }

        // Called when an attack triggers. Only the local player's secondary
        // fists attack that is still the current attack counts as a kick.
        internal static void Landed(Attack attack)
        {
            // The cheap checks come first: the feature is on, the attacker is the local player,
            // and the attack in progress is the secondary one.
            if (!Enabled.Value || AttackerRef(attack) is not Player player || player != Player.m_localPlayer
                || !SecondaryRef(player))
                return;

            // The attack must still be the player's current one and use the player's own unarmed
            // weapon. A secondary attack with any other weapon is never treated as a kick.
            if (CurrentAttackRef(player) != attack || !IsFists(player, WeaponRef(attack)))
                return;

            // Only one kick is remembered at a time, and a newer landed kick replaces the older
            // one.
            landedKick = attack;
        }

        // The speed factor for the character's attack: the kick bonus while the
        // landed kick is still the current attack, otherwise normal speed.
        internal static float RecoverySpeedFor(Character character)
        {
            // Other characters, and the local player when no kick is stored, always get 1, so
            // their attacks play at normal speed.
            if (!Enabled.Value || landedKick == null || character is not Player player
                || player != Player.m_localPlayer)
                return NormalSpeed;

            // Once the kick is over, or another attack has replaced it, the bonus ends.
            if (!player.InAttack() || CurrentAttackRef(player) != landedKick)
            {
                // The stored kick is cleared lazily, on the first query after it ends, not at the
                // moment the attack finishes.
                landedKick = null;
                return NormalSpeed;
            }

            // Lerp clamps the skill factor to 0–1. With the defaults 1.25 and 1.75 and a skill
            // factor of 0.5, the kick recovers at 1.5 times normal speed.
            return Mathf.Lerp(RecoverySpeed.Value, MaxSkillRecoverySpeed.Value, player.GetSkillFactor(Skills.SkillType.Unarmed));
        }

        // Whether the weapon is the player's own unarmed weapon.
        private static bool IsFists(Player player, ItemDrop.ItemData weapon)
        {
            // The check compares shared item data rather than item instances, so any ItemData
            // built from the unarmed weapon's shared data matches.
            ItemDrop fists = player.m_unarmedWeapon;
            return weapon != null && fists != null && fists.m_itemData != null
                && weapon.m_shared == fists.m_itemData.m_shared;
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class KickLandedPatch
    {
        /// <summary>
        /// Runs for every attack trigger by any character. Landed does all the filtering.
        /// </summary>
        private static void Postfix(Attack __instance)
        {
            Kick.Landed(__instance);
        }
    }
}
