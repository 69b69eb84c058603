/*
 * Links this mod to Jewelcrafting. It reads Jewelcrafting's Wisplight gem toggle and re-runs
 * WisplightUpgrade.Apply whenever the toggle changes. It hooks Jewelcrafting's socket save and
 * load so WisplightSockets can store and restore Wisplight levels. It also works out a gem's
 * cutting chance and shows it in the crafting panel. The skill factor, skill raising and the gem
 * chance display flag are reached by reflection, each looked up once and cached in the static
 * fields. When a lookup finds nothing, the skill factor counts as 0 and raising the skill does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ItemDataManager;
using UnityEngine;
using Jewelcrafting;

namespace CoreOverhaul
{
    // All Jewelcrafting wiring lives here, so its assembly is only resolved when one of
    // these methods actually runs.
    internal static class WisplightJewelcrafting
    {
        private const float Percent = 100f;
        private const float NoChance = 0f;
        private const float CertainChance = 1f;
        private const float NoSkill = 0f;
        private const float SkillGain = 1f;
        /// <summary>
        /// The recipe description is made this much shorter and moved up by half of it, which
        /// leaves room for the warning line.
        /// </summary>
        private const float DescriptionShrink = 30f;
        private const float HalfShare = 0.5f;
        private const TMPro.TextWrappingModes WrapNormally = TMPro.TextWrappingModes.Normal;
        private const string SkillName = "Jewelcrafting";
        private const string SkillExtensions = "SkillManager.SkillExtensions";

        /// <summary>
        /// The '+' is reflection's separator for a nested type: ChangeDisplay is declared inside
        /// GemStones.
        /// </summary>
        private const string ChangeDisplay = "Jewelcrafting.GemStones+ChangeDisplay";
        private const string DisplayGemChance = "displayGemChance";
        private const string CuttingWarning = "$jc_gem_cutting_warning";

        /// <summary>
        /// Cached reflection results. Each Done flag is set before its lookup, so a failed lookup
        /// is never tried again.
        /// </summary>
        private static MethodInfo factorMethod;
        private static MethodInfo raiseMethod;
        private static bool skillLookupDone;
        private static FieldInfo displayGemChanceField;
        private static bool displayLookupDone;

        // True unless the admin turned the Wisplight gem setting off.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool WisplightIsGem()
        {
            ConfigEntry<Jewelcrafting.Jewelcrafting.Toggle> entry = Jewelcrafting.Jewelcrafting.wisplightGem;
            // A missing config entry counts as on.
            return entry == null || entry.Value == Jewelcrafting.Jewelcrafting.Toggle.On;
        }

        // Re-applies the upgrade when the setting changes mid-session, so the toggle is live,
        // not read once at startup.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WatchWisplightGem()
        {
            try
            {
                ConfigEntry<Jewelcrafting.Jewelcrafting.Toggle> entry = Jewelcrafting.Jewelcrafting.wisplightGem;
                // Each call adds one more handler to the event.
                if (entry != null)
                    entry.SettingChanged += (object sender, EventArgs args) => WisplightUpgrade.Apply();
            }
            catch (Exception) { }
        }

        // Remembers which levels the host's Jewelcrafting gem sockets carry, alongside
        // Jewelcrafting's own save and load of the socket inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PatchSockets(Harmony harmony)
        {
            try
            {
                // The patched methods and both postfixes are found by name. Any exception is
                // swallowed, so a failed patch leaves socket levels unrecorded without raising an
                // error.
                MethodInfo save = AccessTools.Method(typeof(Socketable), "SaveSocketsInventory");
                MethodInfo read = AccessTools.Method(typeof(Socketable), "ReadInventory");
                harmony.Patch(save, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(WisplightJewelcrafting), "SaveSocketsPostfix")));
                harmony.Patch(read, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(WisplightJewelcrafting), "ReadSocketsPostfix")));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// NoInlining keeps this body, and its reference to Jewelcrafting's types, from being
        /// inlined into a caller. Harmony fills inv from the patched method's parameter of that
        /// name. The host item's levels are written only after Jewelcrafting has finished its own
        /// save.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SaveSocketsPostfix(Socketable __instance, Inventory inv)
        {
            try { WisplightSockets.Save(__instance.Item, inv); } catch (Exception) { }
        }

        /// <summary>
        /// __result is the inventory Jewelcrafting just read, and the stored levels are put back on
        /// its Wisplights. Exceptions are swallowed so a bad entry cannot break Jewelcrafting's
        /// load.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadSocketsPostfix(Socketable __instance, Inventory __result)
        {
            try { WisplightSockets.Restore(__instance.Item, __result); } catch (Exception) { }
        }

        // Shows the cutting chance warning; only a shortfall is named - a chance of 100% shows nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ShowCuttingChance(InventoryGui gui, float chance)
        {
            if (!displayLookupDone)
            {
                displayLookupDone = true;
                Type holder = typeof(Jewelcrafting.Jewelcrafting).Assembly.GetType(ChangeDisplay);
                displayGemChanceField = holder != null
                    ? AccessTools.Field(holder, DisplayGemChance)
                    : null;
            }

            // Example: a chance of 0.734 gives 73, which is shown in the warning; 0.996 rounds to
            // 100 and clears the text instead.
            int percent = Mathf.RoundToInt(chance * Percent);
            string warning = percent >= Percent
                ? ""
                : Localization.instance.Localize(CuttingWarning,
                    new string[] { percent.ToString(CultureInfo.InvariantCulture) });
            // The craft type line is reused for the warning and forced visible. Normal wrapping
            // lets a long localized text break across lines.
            gui.m_itemCraftType.text = warning;
            gui.m_itemCraftType.gameObject.SetActive(true);
            gui.m_itemCraftType.textWrappingMode = WrapNormally;

            // Jewelcrafting's static displayGemChance flag records that the description has
            // already been moved. While it is false, the description is shortened by 30 and raised
            // by 15, then the flag is set so the shift is not repeated. If the field was never
            // found, the layout is left alone.
            if (displayGemChanceField == null || (bool)displayGemChanceField.GetValue(null))
                return;

            RectTransform rect = gui.m_recipeDecription.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, rect.sizeDelta.y - DescriptionShrink);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y + DescriptionShrink / 2f);
            displayGemChanceField.SetValue(null, true);
        }

        // The Jewelcrafting Gemcutter's Table; null when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static CraftingStation GemcuttersTable()
        {
            GameObject prefab = Jewelcrafting.API.GetGemcuttersTable();
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        // The prefab names of the gems socketed into an item, in socket order: empty slots
        // null. Empty when Jewelcrafting cannot report them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<string> SocketedGemPrefabs(ItemDrop.ItemData item)
        {
            List<string> names = new List<string>();
            List<Jewelcrafting.API.GemInfo> gems = Jewelcrafting.API.GetGems(item);
            if (gems == null)
                return names;
            // A missing gem is kept as a null entry so each index still matches its socket;
            // WisplightSockets.HighestLevel looks gems up by slot index.
            foreach (Jewelcrafting.API.GemInfo gem in gems)
                names.Add(gem != null ? gem.gemPrefab : null);
            return names;
        }

        // WispLight power of the wearing player, 0 when none is known - callers then keep
        // their own radius.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static float WisplightPower(Player player)
        {
            return Jewelcrafting.Utils.GetEffect(player, Jewelcrafting.GemEffects.Effect.wisplight);
        }

        // Cut chance of one gem under the player's skill and gematurgy.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static float CuttingChance(Player player, string gemName)
        {
            ConfigEntry<float> chanceEntry;
            // A gem missing from the configured chances is certain to cut and gets no skill or
            // gematurgy bonus. A known gem's configured percent is clamped to 0..100 before
            // dividing.
            bool known = Jewelcrafting.Jewelcrafting.gemUpgradeChances.TryGetValue(gemName, out chanceEntry);
            float chance = known ? Mathf.Clamp(chanceEntry.Value, NoChance, Percent) / Percent : CertainChance;
            if (!known || player == null)
                return chance;
            // Example: a configured 50 gives 0.5. A skill factor of 0.4 with an increase of 50
            // gives a share of 0.4 * 50 / 100 = 0.2. Additive mode then yields 0.7 and
            // multiplicative mode yields 0.5 * 1.2 = 0.6.
            float skillShare = SkillFactor(player) * Jewelcrafting.Jewelcrafting.upgradeChanceIncrease.Value / Percent;
            if (Jewelcrafting.Jewelcrafting.additiveSkillBonus.Value == Jewelcrafting.Jewelcrafting.Toggle.On)
                chance += skillShare;
            else
                chance *= CertainChance + skillShare;
            // Gematurgy is a percent added on top, so 5 adds 0.05. The sum is not clamped here;
            // WisplightUpgrade.SuccessChance clamps it to 0..1.
            return chance + Jewelcrafting.Utils.GetEffect(player, Jewelcrafting.GemEffects.Effect.gematurgy) / Percent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FindSkillMethods()
        {
            if (skillLookupDone)
                return;
            skillLookupDone = true;
            // Looks up static GetSkillFactor(Character, string) and RaiseSkill(Character, string,
            // float) in Jewelcrafting's own assembly, with public static binding only.
            Type extensions = typeof(Jewelcrafting.Jewelcrafting).Assembly.GetType(SkillExtensions);
            factorMethod = extensions?.GetMethod("GetSkillFactor",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(Character), typeof(string) }, null);
            raiseMethod = extensions?.GetMethod("RaiseSkill",
                BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(Character), typeof(string), typeof(float) }, null);
        }

        private static float SkillFactor(Player player)
        {
            FindSkillMethods();
            // Without the method, the skill adds nothing to the chance.
            return factorMethod != null
                ? (float)factorMethod.Invoke(null, new object[] { player, SkillName })
                : NoSkill;
        }

        internal static void RaiseSkill(Player player)
        {
            FindSkillMethods();
            // Raises the Jewelcrafting skill by 1 per call; does nothing when the method was not
            // found.
            raiseMethod?.Invoke(null, new object[] { player, SkillName, SkillGain });
        }
    }
}
