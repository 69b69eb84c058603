/*
 * Reworks reloading weapons in three parts. Crossbows rescales crossbow reload time and damage
 * from captured vanilla values whenever a multiplier changes, and a RaiseSkill prefix scales
 * Crossbows experience. ReloadProgress saves the elapsed time of a cancelled reload in prefixes on
 * the cancel and queue-clear methods, then writes it into the next reload queued for the same
 * item. KeepLoaded marks a weapon in its custom data when it is set loaded and clears the mark
 * when it is fired. When a marked weapon is equipped again, it is set loaded at once instead of
 * reloading, and a flag raised during unequip keeps that reset from counting as a shot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Multiplies the crossbow's base reload time and damage, and its skill gain.
    internal static class Crossbows
    {
        private const string Section = "07 - Crossbows";
        private const float DefaultReload = 1.3f;
        private const float MinReload = 0.25f;
        private const float MaxReload = 3f;
        private const float DefaultDamage = 1.5f;
        private const float MinDamage = 0.25f;
        private const float MaxDamage = 5f;
        private const float DefaultSkillGain = 3f;
        private const float MinSkillGain = 1f;
        private const float MaxSkillGain = 10f;

        internal static ConfigEntry<float> ReloadMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> SkillGain;
        internal static ConfigEntry<bool> KeepReloadProgress;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            ReloadMultiplier = plugin.BindShared(Section, "ReloadTimeMultiplier", DefaultReload,
                new ConfigDescription(
                    "Multiplies the crossbow's base reload time. Vanilla is 3.5 seconds, so 1.3 makes it about 4.5. The Crossbows skill still halves it at level 100.",
                    new AcceptableValueRange<float>(MinReload, MaxReload)));
            DamageMultiplier = plugin.BindShared(Section, "DamageMultiplier", DefaultDamage,
                new ConfigDescription(
                    "Multiplies the crossbow's own damage. Bolts add their damage on top as usual.",
                    new AcceptableValueRange<float>(MinDamage, MaxDamage)));
            SkillGain = plugin.BindShared(Section, "SkillGainMultiplier", DefaultSkillGain,
                new ConfigDescription(
                    "Multiplies Crossbows skill experience. A crossbow fires about a third as often as a bow, so 3 levels it at the bow's pace.",
                    new AcceptableValueRange<float>(MinSkillGain, MaxSkillGain)));
            KeepReloadProgress = plugin.BindShared(Section, "KeepReloadProgress", true,
                "An interrupted reload, from sprinting, jumping or swapping weapons, picks up where it left off instead of starting over.");
            KeepLoaded.Crossbow = plugin.BindShared(Section, "KeepLoaded", true,
                "A loaded crossbow stays loaded when you put it away or drop it, until you fire it.");

            // Changes to either multiplier are reapplied at once. SkillGain needs no hook, because
            // the RaiseSkill prefix reads its value on every call.
            ReloadMultiplier.SettingChanged += delegate { Apply(); };
            DamageMultiplier.SettingChanged += delegate { Apply(); };
        }

        // A crossbow rather than the grappling hook, which also needs reloading.
        private static bool IsCrossbow(ItemDrop.ItemData item)
        {
            // Requires the Crossbows skill, an attack that needs reloading, and an item that is
            // not the hook. A null item, or missing shared data or attack, gives false.
            return item != null && item.m_shared != null
                && item.m_shared.m_skillType == Skills.SkillType.Crossbows
                && item.m_shared.m_attack != null
                && item.m_shared.m_attack.m_requiresReload
                && !GrapplingHook.IsHook(item);
        }

        // Scales each crossbow from its vanilla values on every change, so neither
        // multiplier compounds with its last apply. Vanilla values are captured once,
        // the first time a crossbow is applied.
        internal static void Apply()
        {
            ObjectDB instance = ObjectDB.instance;
            // Does nothing until ObjectDB and its item list exist; nothing is captured or changed
            // before then.
            if (instance == null || instance.m_items == null)
            {
                return;
            }
            foreach (GameObject prefab in instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || !IsCrossbow(drop.m_itemData))
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                Original original;
                // Keyed by the SharedData reference, so the first capture for each shared object
                // is kept and every later apply starts from it.
                if (!originals.TryGetValue(shared, out original))
                {
                    original = new Original
                    {
                        Reload = shared.m_attack.m_reloadTime,
                        Damage = shared.m_damages.Clone(),
                        DamagePerLevel = shared.m_damagesPerLevel.Clone()
                    };
                    originals[shared] = original;
                }
                // With a captured reload of 3.5, a multiplier of 1.3 gives 4.55. Changing the
                // multiplier to 2 then gives 7, not 4.55 times 2.
                shared.m_attack.m_reloadTime = original.Reload * ReloadMultiplier.Value;
                // Damage and per-level damage restart from a Clone of the captured values each
                // time, and only then are scaled by the damage multiplier.
                shared.m_damages = original.Damage.Clone();
                shared.m_damages.Modify(DamageMultiplier.Value);
                shared.m_damagesPerLevel = original.DamagePerLevel.Clone();
                shared.m_damagesPerLevel.Modify(DamageMultiplier.Value);
            }
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Original> originals =
            new Dictionary<ItemDrop.ItemData.SharedData, Original>();

        /// <summary>
        /// Holds the captured reload time and damage values for one crossbow's shared data.
        /// </summary>
        private sealed class Original
        {
            internal float Reload;
            internal HitData.DamageTypes Damage;
            internal HitData.DamageTypes DamagePerLevel;
        }
    }

    // RaiseSkill is the one path Crossbows skill experience goes through, so this is
    // the whole gain-rate setting.
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class CrossbowSkillPatch
    {
        /// <summary>
        /// __1 is RaiseSkill's second argument and is scaled before the original method runs. At
        /// the default multiplier a raise of 1 becomes 3, and other skills pass through unchanged.
        /// </summary>
        private static void Prefix(Skills.SkillType __0, ref float __1)
        {
            if (__0 == Skills.SkillType.Crossbows)
            {
                __1 *= Crossbows.SkillGain.Value;
            }
        }
    }

    // Remembers how far a reload got when it is cancelled, and puts that back when the
    // same weapon starts reloading again, stopping just short of done.
    internal static class ReloadProgress
    {
        /// <summary>
        /// Compared with each queued action's m_type, converted to int, to pick out the reload
        /// action.
        /// </summary>
        private const int ReloadAction = 2;
        /// <summary>
        /// The fraction of the reload duration that a restored time is capped at.
        /// </summary>
        private const float AlmostDone = 0.95f;

        /// <summary>
        /// Holds a single saved reload. A newer cancel overwrites it, and it is cleared by a
        /// successful restore or by any weapon finishing loading.
        /// </summary>
        private static ItemDrop.ItemData savedItem;
        private static float savedTime;

        /// <summary>
        /// Reads the player's private action queue and returns its first reload action. Returns
        /// null when the queue field or its value is missing, or when no reload is queued. Field
        /// lookups run per action through AccessTools.
        /// </summary>
        private static object FindReload(Player player)
        {
            IList queue = Queue?.GetValue(player) as IList;
            if (queue == null)
            {
                return null;
            }
            foreach (object action in queue)
            {
                if (action == null)
                {
                    continue;
                }
                object type = AccessTools.Field(action.GetType(), "m_type")?.GetValue(action);
                if (type != null && Convert.ToInt32(type) == ReloadAction)
                {
                    return action;
                }
            }
            return null;
        }

        private static float Read(object action, string field)
        {
            // Unboxes the field's value as a float, which throws if the field does not exist or
            // does not hold a float.
            return (float)AccessTools.Field(action.GetType(), field).GetValue(action);
        }

        /// <summary>
        /// Runs in prefixes of CancelReloadAction and ClearActionQueue, so the reload action is
        /// still in the queue when its item and elapsed time are read.
        /// </summary>
        internal static void Remember(Player player)
        {
            if (!Crossbows.KeepReloadProgress.Value || player != Player.m_localPlayer)
            {
                return;
            }
            object action = FindReload(player);
            if (action == null)
            {
                return;
            }
            savedItem = AccessTools.Field(action.GetType(), "m_item").GetValue(action) as ItemDrop.ItemData;
            savedTime = Read(action, "m_time");
        }

        /// <summary>
        /// Runs after QueueReloadAction, when the new action is already in the queue. A reload for
        /// a different item leaves the saved progress in place for its own weapon.
        /// </summary>
        internal static void Restore(Player player)
        {
            if (!Crossbows.KeepReloadProgress.Value || player != Player.m_localPlayer || savedItem == null)
            {
                return;
            }
            object action = FindReload(player);
            if (action == null)
            {
                return;
            }
            if (AccessTools.Field(action.GetType(), "m_item").GetValue(action) != savedItem)
            {
                return;
            }
            float duration = Read(action, "m_duration");
            // With a duration of 4.55 the cap is 4.3225. A saved 2.0 comes back as 2.0, while a
            // saved 4.5 is cut to 4.3225, so the reload still has to finish on its own.
            AccessTools.Field(action.GetType(), "m_time").SetValue(action, Mathf.Min(savedTime, duration * AlmostDone));
            savedItem = null;
        }

        internal static void Forget()
        {
            savedItem = null;
        }

        /// <summary>
        /// Looked up once. If the field does not exist this is null, and FindReload returns null.
        /// </summary>
        private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
    }

    [HarmonyPatch(typeof(Player), "CancelReloadAction")]
    internal static class CancelReloadPatch
    {
        private static void Prefix(Player __instance)
        {
            ReloadProgress.Remember(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "ClearActionQueue")]
    internal static class ClearQueuePatch
    {
        private static void Prefix(Player __instance)
        {
            ReloadProgress.Remember(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    internal static class QueueReloadPatch
    {
        private static void Postfix(Player __instance)
        {
            ReloadProgress.Restore(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class LoadedPatch
    {
        private static void Postfix(ItemDrop.ItemData __0)
        {
            // Any weapon becoming loaded drops the saved progress, whichever item that progress
            // belonged to.
            if (__0 != null)
            {
                ReloadProgress.Forget();
            }
        }
    }

    // Marks a loaded weapon in its custom data, so it is still loaded the next time it is
    // equipped, until it is fired.
    internal static class KeepLoaded
    {
        /// <summary>
        /// Only the key's presence matters; the value is never read.
        /// </summary>
        private const string LoadedKey = "KeepLoaded_Loaded";
        private const string LoadedValue = "1";

        internal static ConfigEntry<bool> Crossbow;
        internal static ConfigEntry<bool> Hook;
        /// <summary>
        /// Raised by the UnequipItem prefix and lowered in its finalizer, so a ResetLoadedWeapon
        /// call during an unequip does not clear the mark.
        /// </summary>
        internal static bool Unequipping;

        /// <summary>
        /// Only weapons that need reloading qualify. The hook follows the Hook setting, and every
        /// other reloading weapon follows the Crossbow setting, whatever its skill.
        /// </summary>
        internal static bool Applies(ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_attack == null || !item.m_shared.m_attack.m_requiresReload)
            {
                return false;
            }
            if (!GrapplingHook.IsHook(item))
            {
                return Crossbow.Value;
            }
            return Hook.Value;
        }

        internal static bool IsLoaded(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.ContainsKey(LoadedKey);
        }

        /// <summary>
        /// Does nothing when the item has no custom data dictionary.
        /// </summary>
        internal static void MarkLoaded(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null)
            {
                item.m_customData[LoadedKey] = LoadedValue;
            }
        }

        internal static void MarkUnloaded(ItemDrop.ItemData item)
        {
            if (item != null)
            {
                item.m_customData?.Remove(LoadedKey);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
    internal static class KeepLoadedMarkPatch
    {
        /// <summary>
        /// Also runs when KeepLoadedRestorePatch sets a weapon loaded, rewriting a mark that is
        /// already there.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData __0)
        {
            if (__instance == Player.m_localPlayer && __0 != null && KeepLoaded.Applies(__0))
            {
                KeepLoaded.MarkLoaded(__0);
            }
        }
    }

    // Putting a weapon away resets its loaded state in vanilla, which must not count as firing it.
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class KeepLoadedUnequipPatch
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            KeepLoaded.Unequipping = true;
            // A weapon that was marked while its setting was on loses the mark when it is put away
            // after that setting has been turned off.
            if (KeepLoaded.IsLoaded(__0) && !KeepLoaded.Applies(__0))
            {
                KeepLoaded.MarkUnloaded(__0);
            }
        }

        /// <summary>
        /// A finalizer runs even when UnequipItem throws, so the flag cannot stay raised and stop
        /// later shots from clearing their marks.
        /// </summary>
        private static void Finalizer()
        {
            KeepLoaded.Unequipping = false;
        }
    }

    [HarmonyPatch(typeof(Player), "ResetLoadedWeapon")]
    internal static class KeepLoadedFiredPatch
    {
        /// <summary>
        /// ___m_weaponLoaded is the player's private loaded-weapon field, read before the reset
        /// happens. Outside an unequip, a reset means the weapon was fired, so its mark is removed.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData ___m_weaponLoaded)
        {
            if (__instance == Player.m_localPlayer && !KeepLoaded.Unequipping)
            {
                KeepLoaded.MarkUnloaded(___m_weaponLoaded);
            }
        }
    }

    // A weapon marked loaded skips the reload and is set loaded straight away.
    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    internal static class KeepLoadedRestorePatch
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData __0, ItemDrop.ItemData ___m_weaponLoaded)
        {
            // Lets vanilla run for other players, for a null weapon, or when this weapon is
            // already the loaded one.
            if (__instance != Player.m_localPlayer || __0 == null || ___m_weaponLoaded == __0)
            {
                return true;
            }
            if (!KeepLoaded.Applies(__0) || !KeepLoaded.IsLoaded(__0))
            {
                return true;
            }
            // Cancels any reload in progress, then sets the weapon loaded; returning false skips
            // vanilla loading for this call. The delegates call the patched methods, so reload
            // progress is remembered and then forgotten, and the mark is rewritten.
            cancelReload(__instance);
            setLoaded(__instance, __0);
            return false;
        }

        /// <summary>
        /// Open-instance delegates are built once from private Player methods, so no reflection is
        /// needed on each call.
        /// </summary>
        private static readonly Action<Player> cancelReload =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "CancelReloadAction"));

        private static readonly Action<Player, ItemDrop.ItemData> setLoaded =
            AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(AccessTools.Method(typeof(Player), "SetWeaponLoaded"));
    }
}
