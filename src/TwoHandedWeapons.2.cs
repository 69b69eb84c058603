/*
 * Retunes two-handed melee weapons in the item database: battleaxes get a set knockback, shove
 * knockback, turning during the swing and a capped movement penalty, and greatswords a scaled
 * thrust stamina cost. Weapons are recognised by item type and animation state, not by name, so
 * any item using those animations is affected. Apply walks every item after ObjectDB wakes or
 * copies another database and again on any setting change; values set outright are overwritten,
 * while the two derived from the weapon's own come from originals captured the first time it is
 * seen, so repeated runs don't compound.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Tweaks for the two-handed weapons: the battleaxe's knockback, turning and movement penalty,
    // and the stamina cost of the greatsword's secondary thrust.
    internal static class TwoHandedWeapons
    {
        private const string Section = "26 - Two-Handed Weapons";
        private const float DefaultBattleaxeKnockback = 40f;
        private const float DefaultBattleaxeShoveKnockback = 50f;
        private const float MinKnockback = 0f;
        private const float MaxKnockback = 200f;
        private const float DefaultBattleaxeTurning = 0.7f;
        private const float MinTurning = 0f;
        private const float MaxTurning = 1f;
        private const float DefaultBattleaxeMovementPenalty = 10f;
        private const float MinMovementPenalty = 0f;
        // Vanilla axes carry 15%, only the Nord Greataxe is heavier. The cap stays above that, so a
        // modded battleaxe heavier than the greataxe keeps its own penalty rather than losing some.
        private const float MaxMovementPenalty = 30f;
        // Vanilla's greatsword thrust costs double the swing
        private const float DefaultGreatswordThrustStamina = 0.75f;
        private const float MinStaminaMultiplier = 0.1f;
        private const float MaxStaminaMultiplier = 2f;
        private const float Percent = 100f;
        private const float NoKnockback = 0f;
        private const float NoPush = 0f;

        internal static ConfigEntry<float> BattleaxeKnockback;
        internal static ConfigEntry<float> BattleaxeShoveKnockback;
        internal static ConfigEntry<float> BattleaxeTurning;
        internal static ConfigEntry<float> BattleaxeMovementPenalty;
        internal static ConfigEntry<float> GreatswordThrustStamina;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            BattleaxeKnockback = plugin.BindShared(Section, "BattleaxeKnockback", DefaultBattleaxeKnockback,
                new ConfigDescription("How far a battleaxe's swing knocks enemies back. Vanilla is 70, which often pushes them out of reach of the rest of the combo.", new AcceptableValueRange<float>(MinKnockback, MaxKnockback)));

            BattleaxeShoveKnockback = plugin.BindShared(Section, "BattleaxeShoveKnockback", DefaultBattleaxeShoveKnockback,
                new ConfigDescription("How far a battleaxe's secondary shove knocks enemies back. Vanilla is 140. Its stagger is unchanged, so a staggered enemy stays in reach.", new AcceptableValueRange<float>(MinKnockback, MaxKnockback)));

            BattleaxeTurning = plugin.BindShared(Section, "BattleaxeTurning", DefaultBattleaxeTurning,
                new ConfigDescription("How much you can turn while swinging a battleaxe, from 0 (locked in place) to 1 (turn freely). Vanilla is 0.3, which makes it hard to follow an enemy through the combo.", new AcceptableValueRange<float>(MinTurning, MaxTurning)));

            BattleaxeMovementPenalty = plugin.BindShared(Section, "BattleaxeMovementPenalty", DefaultBattleaxeMovementPenalty,
                new ConfigDescription("Movement speed penalty in percent for carrying a battleaxe. Vanilla is 15, and 20 for the Nord Greataxe. Greatswords are 5. A battleaxe that's already lighter than this keeps its own penalty.", new AcceptableValueRange<float>(MinMovementPenalty, MaxMovementPenalty)));

            GreatswordThrustStamina = plugin.BindShared(Section, "GreatswordThrustStamina", DefaultGreatswordThrustStamina,
                new ConfigDescription("Multiplies the stamina cost of a greatsword's secondary thrust. Vanilla costs 40, double the swing, so 0.75 makes it 30.", new AcceptableValueRange<float>(MinStaminaMultiplier, MaxStaminaMultiplier)));

            // Every setting reapplies to all weapons at once, so a change takes effect without
            // reloading the database.
            BattleaxeKnockback.SettingChanged += (object sender, System.EventArgs args) => Apply();
            BattleaxeShoveKnockback.SettingChanged += (object sender, System.EventArgs args) => Apply();
            BattleaxeTurning.SettingChanged += (object sender, System.EventArgs args) => Apply();
            BattleaxeMovementPenalty.SettingChanged += (object sender, System.EventArgs args) => Apply();
            GreatswordThrustStamina.SettingChanged += (object sender, System.EventArgs args) => Apply();
        }

        // A two-handed weapon trained by one of the melee skills
        internal static bool IsTwoHandedMelee(ItemDrop.ItemData item)
        {
            // Null item or shared data gives false, and a two-handed item trained by a skill
            // outside the set below is excluded.
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && meleeSkills.Contains(item.m_shared.m_skillType);
        }

        private static bool IsBattleaxe(ItemDrop.ItemData.SharedData shared)
        {
            // Battleaxes and greatswords share the TwoHandedWeapon type, so only the animation
            // state tells them apart.
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe;
        }

        private static bool IsGreatsword(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && shared.m_animationState == ItemDrop.ItemData.AnimationState.Greatsword;
        }

        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }

            foreach (GameObject entry in db.m_items)
            {
                ItemDrop drop = entry != null ? entry.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
                // Items lacking either attack are skipped, since the settings write into the
                // secondary attack of both kinds.
                if (shared == null || shared.m_attack == null || shared.m_secondaryAttack == null)
                {
                    continue;
                }

                if (IsBattleaxe(shared))
                {
                    // OriginalOf runs before ApplyBattleaxe changes anything, so a first capture
                    // holds the weapon's own values.
                    ApplyBattleaxe(shared, OriginalOf(shared));
                }
                else if (IsGreatsword(shared))
                {
                    ApplyGreatsword(shared, OriginalOf(shared));
                }
            }
        }

        // The vanilla values are captured the first time each weapon is seen, keyed by the shared
        // data, so the settings always apply to them rather than to already changed values
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Original> originals = new Dictionary<ItemDrop.ItemData.SharedData, Original>();
        private static readonly HashSet<Skills.SkillType> meleeSkills = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Polearms, Skills.SkillType.Knives
        };

        /// <summary>
        /// Only the two values that are capped or scaled from the weapon's own need keeping; the
        /// rest are set outright.
        /// </summary>
        private struct Original
        {
            internal float Movement;
            internal float ThrustStamina;
        }

        private static Original OriginalOf(ItemDrop.ItemData.SharedData shared)
        {
            Original original;
            if (!originals.TryGetValue(shared, out original))
            {
                // A shared data object not seen before has its current values captured; entries
                // are never removed.
                original = new Original { Movement = shared.m_movementModifier, ThrustStamina = shared.m_secondaryAttack.m_attackStamina };
                originals[shared] = original;
            }

            return original;
        }

        /// <summary>
        /// Movement modifiers are negative fractions, so a penalty of 10 becomes -0.1 and Max keeps
        /// the smaller penalty: an original -0.15 becomes -0.1, while an original -0.05 stays.
        /// </summary>
        private static void ApplyBattleaxe(ItemDrop.ItemData.SharedData shared, Original original)
        {
            float knockback = BattleaxeKnockback.Value;
            // The shove's multiplier is the ratio of the two settings: 50 / 40 = 1.25 gives a
            // shove of 40 × 1.25 = 50. A knockback of 0 would divide by zero, so the shove then
            // gets no push.
            shared.m_attackForce = knockback;
            // The secondary uses its own knockback field, as a multiplier on the same attack force
            shared.m_secondaryAttack.m_forceMultiplier = knockback > NoKnockback ? BattleaxeShoveKnockback.Value / knockback : NoPush;
            // Only the primary swing's turning is changed; the secondary attack keeps its own.
            shared.m_attack.m_speedFactorRotation = BattleaxeTurning.Value;
            // Only ever softens the penalty, so a lighter-than-vanilla battleaxe keeps its own
            shared.m_movementModifier = Mathf.Max(original.Movement, -BattleaxeMovementPenalty.Value / Percent);
        }

        private static void ApplyGreatsword(ItemDrop.ItemData.SharedData shared, Original original)
        {
            // Scaling the captured cost gives 40 × 0.75 = 30 however often Apply runs; scaling the
            // current value would shrink it every time.
            shared.m_secondaryAttack.m_attackStamina = original.ThrustStamina * GreatswordThrustStamina.Value;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class TwoHandedAwakePatch
    {
        private static void Postfix()
        {
            // Applies once the database has woken; the CopyOtherDB patch reapplies after a copy.
            TwoHandedWeapons.Apply();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class TwoHandedCopyPatch
    {
        private static void Postfix()
        {
            TwoHandedWeapons.Apply();
        }
    }
}
