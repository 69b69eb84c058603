/*
 * Rebalances crossbows in the item database and speeds up Crossbows skill gain. Apply rewrites
 * reload time and damage on each crossbow's shared item data from a stored vanilla snapshot, so
 * calling it again after a setting changes never compounds earlier multipliers. ReloadProgress and
 * the Player patches save how far a reload got when it is cancelled or the action queue is
 * cleared, then write that progress back when the same item queues its next reload. A completed
 * load discards any saved progress. Only the local player's reloads are tracked, and only one
 * interrupted reload is remembered at a time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class Crossbows
    {
        private const string Section = "09 - Crossbows";

        private const float DefaultReload = 1.3f, MinReload = 0.25f, MaxReload = 3f;
        private const float DefaultDamage = 1.5f, MinDamage = 0.25f, MaxDamage = 5f;
        private const float DefaultSkillGain = 3f, MinSkillGain = 1f, MaxSkillGain = 10f;
        /// <summary>
        /// Used in place of a multiplier when Rebalance is off, which gives back the vanilla
        /// values.
        /// </summary>
        private const float Unchanged = 1f;

        internal static ConfigEntry<bool> Rebalance, FasterSkill;
        internal static ConfigEntry<float> ReloadMultiplier, DamageMultiplier;
        internal static ConfigEntry<float> SkillGain;
        internal static ConfigEntry<bool> KeepReloadProgress;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Rebalance = plugin.BindShared(Section, "DamageAndReload", true,
                "Crossbows hit harder and reload slower, set by DamageMultiplier and ReloadTimeMultiplier.");
            FasterSkill = plugin.BindShared(Section, "FasterSkillGain", true,
                "The Crossbows skill levels faster, set by SkillGainMultiplier.");
            ReloadMultiplier = plugin.BindShared(Section, "ReloadTimeMultiplier", DefaultReload,
                new ConfigDescription("Multiplies the crossbow's base reload time. Vanilla is 3.5 seconds, so 1.3 makes it about 4.5. " +
                    "The Crossbows skill still halves it at level 100.",
                    new AcceptableValueRange<float>(MinReload, MaxReload)));
            DamageMultiplier = plugin.BindShared(Section, "DamageMultiplier", DefaultDamage,
                new ConfigDescription("Multiplies the crossbow's own damage. Bolts add their damage on top as usual.",
                    new AcceptableValueRange<float>(MinDamage, MaxDamage)));
            SkillGain = plugin.BindShared(Section, "SkillGainMultiplier", DefaultSkillGain,
                new ConfigDescription("Multiplies Crossbows skill experience. A crossbow fires about a third as often as a bow, so 3 levels it at the bow's pace.",
                    new AcceptableValueRange<float>(MinSkillGain, MaxSkillGain)));
            KeepReloadProgress = plugin.BindShared(Section, "KeepReloadProgress", true,
                "An interrupted reload, from sprinting, jumping or swapping weapons, picks up where it left off instead of starting over.");
            // The KeepLoaded option for crossbows lives in this section but is stored on
            // KeepLoaded, where its patches read it.
            KeepLoaded.Crossbow = plugin.BindShared(Section, "KeepLoaded", true,
                "A loaded crossbow stays loaded when you put it away or drop it, until you fire it.");

            // SkillGain and FasterSkill need no handler because the skill patch reads them on
            // every RaiseSkill call.
            Rebalance.SettingChanged += (s, e) => Apply();
            ReloadMultiplier.SettingChanged += (s, e) => Apply();
            DamageMultiplier.SettingChanged += (s, e) => Apply();
        }

        /// <summary>
        /// Needs the Crossbows skill and an attack that requires reloading; items that
        /// GrapplingHook.IsHook reports are left out so they are never rebalanced here.
        /// </summary>
        private static bool IsCrossbow(ItemDrop.ItemData item)
            => item != null && item.m_shared != null
                && item.m_shared.m_skillType == Skills.SkillType.Crossbows
                && item.m_shared.m_attack != null && item.m_shared.m_attack.m_requiresReload
                && !GrapplingHook.IsHook(item);

        internal static void Apply()
        {
            var odb = ObjectDB.instance;
            // Returns without effect until the item database exists.
            if (odb == null || odb.m_items == null)
                return;

            foreach (var prefab in odb.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || !IsCrossbow(drop.m_itemData))
                    continue;

                var shared = drop.m_itemData.m_shared;
                // The snapshot is taken the first time each SharedData is seen. Later runs read
                // from it, never from the already-modified fields.
                if (!originals.TryGetValue(shared, out var vanilla))
                {
                    vanilla = new Original
                    {
                        Reload = shared.m_attack.m_reloadTime,
                        Damage = shared.m_damages.Clone(),
                        DamagePerLevel = shared.m_damagesPerLevel.Clone()
                    };
                    originals[shared] = vanilla;
                }

                var reloadScale = Rebalance.Value ? ReloadMultiplier.Value : Unchanged;
                var damageScale = Rebalance.Value ? DamageMultiplier.Value : Unchanged;

                // For example, a 3.5 s base with multiplier 1.3 gives 4.55 s. Changing the
                // multiplier to 1.5 gives 5.25 s from the same base, not 4.55 × 1.5.
                shared.m_attack.m_reloadTime = vanilla.Reload * reloadScale;
                // Cloned again on each run, so Modify scales a fresh copy and the snapshot stays
                // unchanged.
                shared.m_damages = vanilla.Damage.Clone();
                shared.m_damages.Modify(damageScale);
                // Without this the per-level bonus would stay at the vanilla size while the crossbow
                // itself got heavier.
                shared.m_damagesPerLevel = vanilla.DamagePerLevel.Clone();
                shared.m_damagesPerLevel.Modify(damageScale);
            }
        }

        private sealed class Original
        {
            internal float Reload;
            internal HitData.DamageTypes Damage;
            internal HitData.DamageTypes DamagePerLevel;
        }
        /// <summary>
        /// Keyed by SharedData reference, so every item that shares one SharedData gets the change
        /// once.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Original> originals = new();
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    internal static class CrossbowSkillPatch
    {
        /// <summary>
        /// __0 is the skill and __1 the experience factor, passed by ref so the change reaches the
        /// original method. A factor of 1 with SkillGainMultiplier 3 becomes 3.
        /// </summary>
        private static void Prefix(Skills.SkillType __0, ref float __1)
        {
            if (__0 == Skills.SkillType.Crossbows && Crossbows.FasterSkill.Value)
                __1 *= Crossbows.SkillGain.Value;
        }
    }

    // Remembers how far an interrupted reload got and puts that back when the same weapon
    // queues its next reload.
    internal static class ReloadProgress
    {
        /// <summary>
        /// Read by reflection; if the field is not found, FindReload returns null and nothing is
        /// saved or restored.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
        private const int ReloadAction = 2;
        private const float AlmostDone = 0.95f;

        private static ItemDrop.ItemData savedItem;
        private static float savedTime;

        /// <summary>
        /// Returns the first queued action whose m_type equals ReloadAction, or null. The enum
        /// value is compared through Convert.ToInt32 because the action type is only reached by
        /// reflection.
        /// </summary>
        private static object FindReload(Player player)
        {
            if (!(Queue?.GetValue(player) is System.Collections.IList queue))
                return null;
            foreach (var action in queue)
            {
                if (action == null)
                    continue;
                var type = AccessTools.Field(action.GetType(), "m_type")?.GetValue(action);
                if (type != null && System.Convert.ToInt32(type) == ReloadAction)
                    return action;
            }
            return null;
        }

        private static float Read(object action, string field)
            => (float)AccessTools.Field(action.GetType(), field).GetValue(action);

        /// <summary>
        /// Overwrites any earlier saved progress, so only the most recent interrupted reload is
        /// kept.
        /// </summary>
        internal static void Remember(Player player)
        {
            if (!Crossbows.KeepReloadProgress.Value || player != Player.m_localPlayer)
                return;

            var action = FindReload(player);
            if (action == null)
                return;

            savedItem = AccessTools.Field(action.GetType(), "m_item").GetValue(action) as ItemDrop.ItemData;
            savedTime = Read(action, "m_time");
        }

        internal static void Restore(Player player)
        {
            if (!Crossbows.KeepReloadProgress.Value || player != Player.m_localPlayer || savedItem == null)
                return;

            var action = FindReload(player);
            if (action == null)
                return;
            // Progress only carries over to the very same item instance. If another weapon starts
            // reloading, the saved value is kept for later.
            if (AccessTools.Field(action.GetType(), "m_item").GetValue(action) != savedItem)
                return;

            // A restored reload never starts out already finished.
            var duration = Read(action, "m_duration");
            // The time is capped at AlmostDone of the new duration. For example, with a 4.55 s
            // duration, a saved 4.0 s stays at 4.0 s, while a saved 4.5 s is cut to about 4.32 s.
            AccessTools.Field(action.GetType(), "m_time").SetValue(action, UnityEngine.Mathf.Min(savedTime, duration * AlmostDone));
            savedItem = null;
        }

        internal static void Forget() => savedItem = null;
    }

    [HarmonyPatch(typeof(Player), "CancelReloadAction")]
    internal static class CancelReloadPatch
    {
        /// <summary>
        /// Has to be a prefix, because the reload action is still in the queue only before the
        /// original removes it.
        /// </summary>
        private static void Prefix(Player __instance) => ReloadProgress.Remember(__instance);
    }

    [HarmonyPatch(typeof(Player), "ClearActionQueue")]
    internal static class ClearQueuePatch
    {
        private static void Prefix(Player __instance) => ReloadProgress.Remember(__instance);
    }

    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    internal static class QueueReloadPatch
    {
        /// <summary>
        /// Has to be a postfix, so the newly queued reload action is already in the queue when
        /// Restore looks for it.
        /// </summary>
        private static void Postfix(Player __instance) => ReloadProgress.Restore(__instance);
    }

    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class LoadedPatch
    {
        /// <summary>
        /// Only a real item being loaded discards saved progress; a call with null does not.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0)
        {
            if (__0 != null)
                ReloadProgress.Forget();
        }
    }
}
