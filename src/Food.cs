/*
 * Changes how food fades, how fast it runs down, and two item definitions. Each frame, the Harmony
 * prefix on Player.UpdateFood records the local player's food timers. The transpiled UpdateFood
 * then asks Strength, in place of Mathf.Pow, how strong each food is, and the postfix hands back
 * part of the time that passed according to DrainRate. Pulled Bear's stats and the poison mead
 * base recipe are rewritten in ObjectDB.instance after ObjectDB.Awake and CopyOtherDB, and again
 * whenever their settings change, keeping enough state to restore what they replaced. Bind has to
 * run before any patch, since every method here reads the config entries it creates.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Food changes:
    ///   - Food gives its full health, eitr and stamina for the first part of its timer, then
    ///     falls off evenly over the rest
    ///   - Foods that mostly give stamina or eitr run down slower than foods that mostly give health
    ///   - Pulled Bear gives more than vanilla
    ///   - The poison resistance mead base takes another item instead of Coal
    ///
    /// Foods are told apart by what they give rather than by name.  Only Pulled Bear's numbers
    /// are changed, and those are restored from vanilla when they're off.
    ///
    /// The falloff is a Harmony transpiler that swaps Mathf.Pow in Player.UpdateFood for
    /// Strength below, rather than replacing the whole method.
    /// </summary>
    internal static class Food
    {
        private const string Section = "13 - Food";
        private const float DefaultFullStrength = 0.65f;
        private const float MinFullStrength = 0.0f;
        /// <summary>
        /// Capped below 1 so that Strength's divisor, 1 minus this share, never reaches zero; at
        /// 0.95, food falls off over the last 5% of its timer.
        /// </summary>
        private const float MaxFullStrength = 0.95f;
        private const float FullFood = 1.0f;
        private const float DefaultSlowerDrain = 0.75f;
        /// <summary>
        /// Lower bound for both drain settings, with NormalDrain as the upper bound, so a food's
        /// timer can be slowed to a tenth of normal but never sped up.
        /// </summary>
        private const float MinDrain = 0.1f;
        private const float MaxDrain = 1.0f;
        private const float NoDrain = 0.0f;
        private const float NormalDrain = 1.0f;
        private const string PulledBearPrefab = "PulledBear";
        // Vanilla Pulled Bear is 37 HP, less than the Cooked Bear Meat it's made from.  48 puts it
        // above Deer Stew and below Sausages.
        private const float DefaultPulledBearHealth = 48f;
        private const float DefaultPulledBearStamina = 16f;
        private const float MinFoodStat = 0f;
        private const float MaxFoodStat = 200f;
        private const string PoisonMeadBase = "MeadBasePoisonResist";
        /// <summary>
        /// Matched against requirement item names in the mead base recipe, and also the item put
        /// back when the swap is turned off or its ingredient name is blanked.
        /// </summary>
        private const string ReplacedIngredient = "Coal";
        private const string DefaultReplacement = "Pukeberries";
        private const int DefaultReplacementAmount = 5;
        private const int MinIngredientAmount = 1;
        private const int MaxIngredientAmount = 50;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> SlowerDrain;
        internal static ConfigEntry<bool> PulledBearBuff;
        internal static ConfigEntry<bool> PoisonMeadRecipe;
        /// <summary>
        /// Read on every call to Strength, so a change takes effect on the next food update without
        /// any hook.
        /// </summary>
        internal static ConfigEntry<float> FullStrengthShare;
        internal static ConfigEntry<float> StaminaFoodDrain;
        internal static ConfigEntry<float> EitrFoodDrain;
        internal static ConfigEntry<float> PulledBearHealth;
        internal static ConfigEntry<float> PulledBearStamina;
        internal static ConfigEntry<string> PoisonMeadIngredient;
        internal static ConfigEntry<int> PoisonMeadIngredientAmount;

        /// <summary>
        /// Creates the settings through the plugin's BindShared and hooks the ones that change item
        /// data so they reapply at once. The falloff and drain settings need no hook, because
        /// Strength and DrainRate read them each time they run.
        /// </summary>
        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "FullStrengthThenFalloff", true,
                "Food gives its full health, stamina and eitr for the first part of its timer, then "
                + "falls off evenly over the rest, instead of the vanilla curve that starts fading right away.");
            FullStrengthShare = plugin.BindShared(Section, "FullStrengthShare", DefaultFullStrength,
                new ConfigDescription(
                    "How much of the food timer gives full stats. 0.65 is the first 65%, then it falls off over the last 35%.",
                    new AcceptableValueRange<float>(MinFullStrength, MaxFullStrength)));
            SlowerDrain = plugin.BindShared(Section, "SlowerStaminaAndEitrFoods", true,
                "Foods that mostly give stamina or eitr run down slower than health foods, "
                + "set by StaminaFoodDrain and EitrFoodDrain.");
            PulledBearBuff = plugin.BindShared(Section, "PulledBearBuff", true,
                "Pulled Bear gives more than vanilla, set by PulledBearHealth and PulledBearStamina.");
            PoisonMeadRecipe = plugin.BindShared(Section, "PoisonMeadRecipe", true,
                "The poison resistance mead base takes PoisonMeadIngredient instead of Coal.");
            StaminaFoodDrain = plugin.BindShared(Section, "StaminaFoodDrain", DefaultSlowerDrain,
                new ConfigDescription(
                    "How fast foods that mostly give stamina run down, compared to health foods. "
                    + "0.75 makes them last a third longer.",
                    new AcceptableValueRange<float>(MinDrain, NormalDrain)));
            EitrFoodDrain = plugin.BindShared(Section, "EitrFoodDrain", DefaultSlowerDrain,
                new ConfigDescription(
                    "How fast foods that mostly give eitr run down, compared to health foods. "
                    + "0.75 makes them last a third longer.",
                    new AcceptableValueRange<float>(MinDrain, NormalDrain)));
            PulledBearHealth = plugin.BindShared(Section, "PulledBearHealth", DefaultPulledBearHealth,
                new ConfigDescription(
                    "Health from Pulled Bear. Vanilla is 37, less than the Cooked Bear Meat it's made from. "
                    + "48 puts it above Deer Stew and below Sausages.",
                    new AcceptableValueRange<float>(MinFoodStat, MaxFoodStat)));
            PulledBearStamina = plugin.BindShared(Section, "PulledBearStamina", DefaultPulledBearStamina,
                new ConfigDescription(
                    "Stamina from Pulled Bear. Vanilla is 16.",
                    new AcceptableValueRange<float>(MinFoodStat, MaxFoodStat)));
            PoisonMeadIngredient = plugin.BindShared(Section, "PoisonMeadIngredient", DefaultReplacement,
                "Item used instead of Coal in the poison resistance mead base. "
                + "Leave empty to keep Coal.");
            PoisonMeadIngredientAmount = plugin.BindShared(Section, "PoisonMeadIngredientAmount",
                DefaultReplacementAmount,
                new ConfigDescription(
                    "How many of PoisonMeadIngredient the poison resistance mead base takes. "
                    + "Coal keeps its vanilla amount.",
                    new AcceptableValueRange<int>(MinIngredientAmount, MaxIngredientAmount)));
            PoisonMeadRecipe.SettingChanged += delegate { ApplyPoisonMead(); };
            PulledBearBuff.SettingChanged += delegate { ApplyPulledBear(); };
            PoisonMeadIngredient.SettingChanged += delegate { ApplyPoisonMead(); };
            PoisonMeadIngredientAmount.SettingChanged += delegate { ApplyPoisonMead(); };
            PulledBearHealth.SettingChanged += delegate { ApplyPulledBear(); };
            PulledBearStamina.SettingChanged += delegate { ApplyPulledBear(); };
        }

        // Track which item the base currently takes, so the originals are only read once no matter
        // how many times it's applied.
        private static string swappedIn;
        /// <summary>
        /// Requirement amount Coal had when it was first seen, restored whenever Coal goes back in.
        /// </summary>
        private static int originalAmount;
        /// <summary>
        /// The requirement the swap moved, so a recipe's own requirement for the same item is never
        /// taken for it.
        /// </summary>
        private static Piece.Requirement swappedSlot;

        /// <summary>
        /// Points the poison mead base's Coal requirement at the wanted item, or back at Coal. With
        /// the defaults, the first run finds Coal, stores its amount, sets 5 Pukeberries and leaves
        /// swappedIn as Pukeberries. Turning the setting off makes Coal the wanted item, and the
        /// loop then matches the moved requirement through swappedSlot and restores Coal with the
        /// stored amount.
        /// </summary>
        internal static void ApplyPoisonMead()
        {
            ObjectDB db = ObjectDB.instance;
            // Does nothing until an ObjectDB exists; the ObjectDB patches at the end of this file
            // call it again once one does.
            if (db == null)
            {
                return;
            }

            // Matches on the name of the recipe's result item, and only the first matching recipe
            // is changed.
            Recipe mead = db.m_recipes.Find(delegate (Recipe entry)
            {
                return entry != null && entry.m_item != null && entry.m_item.name == PoisonMeadBase;
            });
            if (mead == null || mead.m_resources == null)
            {
                return;
            }

            // A name that is empty or only whitespace counts as off and selects Coal, so blanking
            // the setting restores the vanilla ingredient.
            string wanted = PoisonMeadRecipe.Value
                && !string.IsNullOrWhiteSpace(PoisonMeadIngredient.Value)
                ? PoisonMeadIngredient.Value.Trim() : ReplacedIngredient;
            GameObject prefab = db.GetItemPrefab(wanted);
            ItemDrop replacement = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An unknown item name leaves both the recipe and swappedIn untouched, so a later
            // valid name still finds the requirement it has to move.
            if (replacement == null)
            {
                CoreOverhaulPlugin.Log.LogWarning("PoisonMeadIngredient: no item called " + wanted
                    + "; the poison resistance mead base keeps its recipe.");
                return;
            }

            // Find whichever requirement is held now, by Coal or by the item it was swapped to,
            // and put it back to Coal or move it to the new item.
            foreach (Piece.Requirement resource in mead.m_resources)
            {
                if (resource == null || resource.m_resItem == null)
                {
                    continue;
                }

                string current = resource.m_resItem.name;
                // Only the requirement currently holding Coal or the one swapped earlier is touched;
                // the recipe's other ingredients stay as they are, even the same item.
                if (current != ReplacedIngredient && resource != swappedSlot)
                {
                    continue;
                }

                // Coal's amount is only read before any swap, so reapplying never mistakes a
                // configured amount for the vanilla one.
                if (current == ReplacedIngredient && swappedIn == null)
                {
                    originalAmount = resource.m_amount;
                }
                resource.m_resItem = replacement;
                swappedSlot = resource;
                // Coal goes back with its stored amount; any other item takes the configured
                // count, including when one replacement is swapped straight for another.
                resource.m_amount = replacement.name == ReplacedIngredient && originalAmount > 0
                    ? originalAmount : PoisonMeadIngredientAmount.Value;
            }
            // Stores the prefab name; set from the first run on, so Coal's amount is read only then.
            swappedIn = replacement.name;
        }

        private static ItemDrop.ItemData.SharedData pulledBear;
        private static float vanillaPulledBearHealth;
        private static float vanillaPulledBearStamina;

        /// <summary>
        /// Writes the configured health and stamina into Pulled Bear's shared item data, or writes
        /// back the values it had before the first change when the buff is off.
        /// </summary>
        internal static void ApplyPulledBear()
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(PulledBearPrefab) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                // No Pulled Bear item yet: ObjectDB.Awake and CopyOtherDB apply this again.
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // When a different SharedData object turns up, its current numbers are kept as
            // vanilla; repeated calls on the same object never overwrite them with buffed values.
            // Trace: 37 is stored and 48 written, and turning the buff off writes 37 back.
            if (shared != pulledBear)
            {
                pulledBear = shared;
                vanillaPulledBearHealth = shared.m_food;
                vanillaPulledBearStamina = shared.m_foodStamina;
            }
            shared.m_food = PulledBearBuff.Value ? PulledBearHealth.Value : vanillaPulledBearHealth;
            shared.m_foodStamina = PulledBearBuff.Value
                ? PulledBearStamina.Value : vanillaPulledBearStamina;
        }

        // How fast a food runs down: foods that give more eitr or stamina than health use their
        // own setting, everything else drains normally.
        private static float DrainRate(ItemDrop.ItemData item)
        {
            // Eitr wins only when it is strictly above both health and stamina, while stamina only
            // has to beat health. For example, 10 health, 30 stamina and 0 eitr gives
            // StaminaFoodDrain, and equal health and stamina drains normally.
            ItemDrop.ItemData.SharedData shared = item != null ? item.m_shared : null;
            if (!SlowerDrain.Value || shared == null)
            {
                return NormalDrain;
            }
            if (shared.m_foodEitr > shared.m_food && shared.m_foodEitr > shared.m_foodStamina)
            {
                return EitrFoodDrain.Value;
            }
            if (shared.m_foodStamina > shared.m_food)
            {
                return StaminaFoodDrain.Value;
            }
            return NormalDrain;
        }

        /// <summary>
        /// Reaches Player's private m_foods field and yields the list object the player holds, so
        /// timers changed through it change the player's food.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, List<Player.Food>> eaten
            = AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
        /// <summary>
        /// Each food entry's timer before this frame's UpdateFood, keyed by the entry object
        /// itself; RememberTimers fills it and SlowDrain empties it.
        /// </summary>
        private static readonly Dictionary<Player.Food, float> timersBefore
            = new Dictionary<Player.Food, float>();

        // Run before Player.UpdateFood: read each food's timer and remember it, so SlowDrain can
        // tell how much of it passed this frame.
        internal static void RememberTimers(Player player)
        {
            // Cleared first so that another player's update leaves it empty, and SlowDrain then
            // does nothing.
            timersBefore.Clear();
            if (player != Player.m_localPlayer)
            {
                return;
            }

            List<Player.Food> foods = eaten(player);
            if (foods == null)
            {
                return;
            }

            foreach (Player.Food entry in foods)
            {
                timersBefore[entry] = entry.m_time;
            }
        }

        // Run after Player.UpdateFood: pull each food's timer back by the slice of it that
        // passed, stretched by the item's drain rate.
        internal static void SlowDrain(Player player)
        {
            // Also returns when RememberTimers stored nothing, which covers other players and an
            // empty food list.
            if (player != Player.m_localPlayer || timersBefore.Count == 0)
            {
                return;
            }

            foreach (Player.Food food in eaten(player))
            {
                // Foods eaten during this UpdateFood have no stored timer and are left as the game
                // set them.
                if (!timersBefore.TryGetValue(food, out float before))
                {
                    continue;
                }

                float passed = before - food.m_time;
                // A timer that didn't go down, such as one reset by eating the same food again, is
                // left alone.
                if (passed <= NoDrain)
                {
                    continue;
                }

                // Example: a timer of 1000 before and 999 after with a rate of 0.75 gives passed =
                // 1, and the timer is set to 999.25, so the food loses three quarters of the time
                // it would have.
                food.m_time = before - (passed * DrainRate(food.m_item));
            }
            timersBefore.Clear();
        }

        // Stands in for Mathf.Pow in Player.UpdateFood: full strength until the last part of the
        // timer, then an even falloff to nothing.
        internal static float Strength(float remaining, float vanillaCurve)
        {
            if (!Enabled.Value)
            {
                // With the falloff off, the original curve runs on UpdateFood's own arguments, so
                // behaviour matches vanilla.
                return Mathf.Pow(remaining, vanillaCurve);
            }

            // With the default 0.65, the falloff span is 0.35. A remaining value of 0.5 gives 0.5
            // / 0.35 ≈ 1.43, clamped to 1, and 0.175 gives 0.5. A share of 0 makes strength equal
            // to remaining all the way down, and the second argument is ignored.
            float falloff = FullFood - FullStrengthShare.Value;
            return Mathf.Clamp01(remaining / falloff);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FoodFalloffPatch
    {
        /// <summary>
        /// Rewrites every Mathf.Pow call in UpdateFood into a call to Food.Strength, which takes
        /// the same two floats and returns a float, so the code around each call works unchanged.
        /// If no Pow call is found, the method stays as it was.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo pow = AccessTools.Method(typeof(Mathf), "Pow");
            MethodInfo strength = AccessTools.Method(typeof(Food), "Strength");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(pow))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = strength;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FoodDrainPatch
    {
        /// <summary>
        /// RememberTimers must run before, and SlowDrain after, the same UpdateFood call, because
        /// the shared dictionary holds only one player's timers at a time.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            Food.RememberTimers(__instance);
        }

        private static void Postfix(Player __instance)
        {
            Food.SlowDrain(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class PulledBearAwakePatch
    {
        /// <summary>
        /// Reapplies both item changes once the database exists, since ApplyPulledBear and
        /// ApplyPoisonMead return early while ObjectDB.instance or their items are missing.
        /// </summary>
        private static void Postfix()
        {
            Food.ApplyPulledBear();
            Food.ApplyPoisonMead();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class PulledBearCopyPatch
    {
        /// <summary>
        /// Same as after Awake, for a database filled through CopyOtherDB.
        /// </summary>
        private static void Postfix()
        {
            Food.ApplyPulledBear();
            Food.ApplyPoisonMead();
        }
    }
}
