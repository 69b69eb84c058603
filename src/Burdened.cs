/*
 * Manages a Burdened status effect for players who are slowed by weight but not yet over
 * encumbered. Register creates a single BurdenedEffect once and adds it to each ObjectDB after
 * Awake and after CopyOtherDB, taking the encumbered effect's icon. Refresh adds the effect to a
 * player or removes it as their load changes. The effect computes its text from the slowed share
 * whenever it is displayed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Adds a Burdened status effect for when what you carry is past your carry weight and slows you down, using the encumbered icon.
    /// </summary>
    internal static class Burdened
    {
        private const string Section = "14 - Inventory";

        private const string EffectName = "CoreOverhaul_BurdenedEncumbered";
        private const string DisplayName = "Burdened";

        /// <summary>
        /// SlowedShare subtracts the load speed factor from this. Example: a LoadSpeed of 0.85
        /// gives 0.15, which shows as 15% slower.
        /// </summary>
        private const float FullSpeed = 1f;

        internal static ConfigEntry<bool> ShowEffect;

        /// <summary>
        /// One instance shared by every database and player, created on the first Register.
        /// </summary>
        private static BurdenedEffect effect;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            ShowEffect = plugin.BindLocal(Section, "BurdenedStatusEffect", true,
                "Show a Burdened status effect, with the encumbered icon, while being past your carry weight slows you down. Its tooltip shows how much slower you are. It goes away once you're over encumbered, where the game's own effect takes over.");
        }

        /// <summary>
        /// Registers the effect in the database, with the encumbered icon.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            if (effect == null)
            {
                effect = ScriptableObject.CreateInstance<BurdenedEffect>();
                effect.name = EffectName;
                effect.m_name = DisplayName;
                // Keeps the runtime instance from being unloaded as an unused asset while moving
                // between databases.
                effect.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }

            StatusEffect encumbered = db.GetStatusEffect(SEMan.s_statusEffectEncumbered);

            if (encumbered != null)
            {
                effect.m_icon = encumbered.m_icon;
            }

            // Both Awake and CopyOtherDB call this, so the Contains check keeps one entry per
            // list.
            if (!db.m_StatusEffects.Contains(effect))
            {
                db.m_StatusEffects.Add(effect);
            }
        }

        /// <summary>
        /// Keeps the effect on or off to match the player's current load, where it shows how much it's slowing them.
        /// </summary>
        internal static void Refresh(Player player)
        {
            SEMan seMan = player.GetSEMan();

            if (effect == null || seMan == null || player.GetInventory() == null)
            {
                return;
            }

            // Shown only while the load slows the player and they aren't over encumbered, where
            // the game's own effect applies. It is added or removed only when that changes, so
            // repeated calls leave it alone.
            bool wanted = ShowEffect.Value && SlowedShare(player) > 0f && !player.IsEncumbered();
            bool shown = seMan.HaveStatusEffect(effect.NameHash());

            if (wanted && !shown)
            {
                seMan.AddStatusEffect(effect, false, 0, 0f, -1);
            }
            else if (!wanted && shown)
            {
                seMan.RemoveStatusEffect(effect.NameHash(), true);
            }
        }

        internal static float SlowedShare(Player player)
        {
            return FullSpeed - WeightInventory.LoadSpeed(player);
        }
    }

    /// <summary>
    /// Shows how much your load is slowing you down, both in its tooltip and on its icon.
    /// </summary>
    internal sealed class BurdenedEffect : StatusEffect
    {
        private const string TooltipFormat =
            "Carrying more than your carry weight slows your running and jogging.\n\n" +
            "Movement speed: <color=orange>-{0}%</color>\n" +
            "Over encumbered at: <color=orange>{1}</color>";

        private const string IconTextFormat = "-{0}%";

        private const float Percent = 100f;

        /// <summary>
        /// Null when the effect sits on a character that isn't a player, which makes both texts
        /// read 0.
        /// </summary>
        private Player Owner
        {
            get
            {
                return m_character as Player;
            }
        }

        private int SlowedPercent
        {
            get
            {
                // Example: a slowed share of 0.154 gives 15.4, which rounds to 15.
                return Owner != null ? Mathf.RoundToInt(Burdened.SlowedShare(Owner) * Percent) : 0;
            }
        }

        public override string GetTooltipString()
        {
            int encumberedAt = Owner != null ? Mathf.RoundToInt(WeightInventory.EncumberedAt(Owner)) : 0;

            return string.Format(TooltipFormat, SlowedPercent, encumberedAt);
        }

        public override string GetIconText()
        {
            return string.Format(IconTextFormat, SlowedPercent);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class BurdenedAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Burdened.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class BurdenedCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Burdened.Register(__instance);
        }
    }
}
