/*
 * Changes how eaten food behaves and retunes two items in the game's object database. A transpiler
 * swaps every Mathf.Pow call in Player.UpdateFood for Strength, so a food gives its full stats
 * until a configured share of its timer is left and then falls off linearly to zero. A prefix and
 * postfix on the same method bracket it: the prefix snapshots the local player's food timers into
 * timersBefore, and the postfix scales back part of what the method took off, so stamina-heavy and
 * eitr-heavy foods last longer. After ObjectDB.Awake and CopyOtherDB, and whenever their settings
 * change, Pulled Bear's stats and the poison resistance mead base's Coal slot are rewritten.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class Food
    {
        private const string Section = "12 - Food";

        private const float DefaultFullStrength = 0.65f;
        private const float MinFullStrength = 0f;
        /// <summary>
        /// The upper bound of 0.95 keeps the falloff span in Strength at 0.05 or more, so it never
        /// divides by zero.
        /// </summary>
        private const float MaxFullStrength = 0.95f;
        private const float FullFood = 1f;

        private const float DefaultSlowerDrain = 0.75f;
        private const float MinDrain = 0.1f;
        private const float MaxDrain = 1f;
        private const float NoDrain = 0f;
        private const float NormalDrain = 1f;

        private const string PulledBearPrefab = "PulledBear";
        private const float DefaultPulledBearHealth = 48f;
        private const float DefaultPulledBearStamina = 16f;
        private const float MinFoodStat = 0f;
        private const float MaxFoodStat = 200f;

        private const string PoisonMeadBase = "MeadBasePoisonResist";
        private const string ReplacedIngredient = "Coal";
        private const string DefaultReplacement = "Pukeberries";
        private const int DefaultReplacementAmount = 5;
        private const int MinIngredientAmount = 1;
        private const int MaxIngredientAmount = 50;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> FullStrengthShare;
        internal static ConfigEntry<float> StaminaFoodDrain;
        internal static ConfigEntry<float> EitrFoodDrain;
        internal static ConfigEntry<float> PulledBearHealth;
        internal static ConfigEntry<float> PulledBearStamina;
        internal static ConfigEntry<string> PoisonMeadIngredient;
        internal static ConfigEntry<int> PoisonMeadIngredientAmount;

        /// <summary>
        /// Reads the player's private m_foods list; RememberTimers and SlowDrain both walk that
        /// same list through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, List<Player.Food>> eaten =
            AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");

        /// <summary>
        /// Each food's timer as it stood before UpdateFood ran, keyed by the food object itself;
        /// RememberTimers fills it and SlowDrain empties it within one call of that method.
        /// </summary>
        private static readonly Dictionary<Player.Food, float> timersBefore = new Dictionary<Player.Food, float>();

        /// <summary>
        /// Every ConfigEntry here stays null until this runs, and Strength, DrainRate and the apply
        /// methods all read their values.
        /// </summary>
        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(
                Section,
                "FullStrengthThenFalloff",
                true,
                "Food gives its full health, stamina and eitr for the first part of its timer, then falls off evenly over the rest, instead of the vanilla curve that starts fading right away.");
            FullStrengthShare = plugin.BindShared(
                Section,
                "FullStrengthShare",
                DefaultFullStrength,
                new ConfigDescription("How much of the food timer gives full stats. 0.65 is the first 65%, then it falls off over the last 35%.", new AcceptableValueRange<float>(MinFullStrength, MaxFullStrength)));
            StaminaFoodDrain = plugin.BindShared(
                Section,
                "StaminaFoodDrain",
                DefaultSlowerDrain,
                new ConfigDescription("How fast foods that mostly give stamina run down, compared to health foods. 0.75 makes them last a third longer.", new AcceptableValueRange<float>(MinDrain, NormalDrain)));
            EitrFoodDrain = plugin.BindShared(
                Section,
                "EitrFoodDrain",
                DefaultSlowerDrain,
                new ConfigDescription("How fast foods that mostly give eitr run down, compared to health foods. 0.75 makes them last a third longer.", new AcceptableValueRange<float>(MinDrain, NormalDrain)));
            PulledBearHealth = plugin.BindShared(
                Section,
                "PulledBearHealth",
                DefaultPulledBearHealth,
                new ConfigDescription("Health from Pulled Bear. Vanilla is 37, less than the Cooked Bear Meat it's made from. 48 puts it above Deer Stew and below Sausages.", new AcceptableValueRange<float>(MinFoodStat, MaxFoodStat)));
            PulledBearStamina = plugin.BindShared(
                Section,
                "PulledBearStamina",
                DefaultPulledBearStamina,
                new ConfigDescription("Stamina from Pulled Bear. Vanilla is 16.", new AcceptableValueRange<float>(MinFoodStat, MaxFoodStat)));
            PoisonMeadIngredient = plugin.BindShared(
                Section,
                "PoisonMeadIngredient",
                DefaultReplacement,
                "Item used instead of Coal in the poison resistance mead base. Leave empty to keep Coal.");
            PoisonMeadIngredientAmount = plugin.BindShared(
                Section,
                "PoisonMeadIngredientAmount",
                DefaultReplacementAmount,
                new ConfigDescription("How many of PoisonMeadIngredient the poison resistance mead base takes. Coal keeps its vanilla amount.", new AcceptableValueRange<int>(MinIngredientAmount, MaxIngredientAmount)));

            // Item and stat changes take effect at once by re-running the apply methods, which
            // return early while the database or prefab cannot be found.
            PoisonMeadIngredient.SettingChanged += (sender, args) => ApplyPoisonMead();
            PoisonMeadIngredientAmount.SettingChanged += (sender, args) => ApplyPoisonMead();
            PulledBearHealth.SettingChanged += (sender, args) => ApplyPulledBear();
            PulledBearStamina.SettingChanged += (sender, args) => ApplyPulledBear();
        }

        /// <summary>
        /// Name of the item now in the Coal slot. It stays null until the first swap, so Coal's
        /// amount is read only then.
        /// </summary>
        private static string swappedIn;
        /// <summary>
        /// Coal's amount in the slot as first read, used to put it back when the setting points to
        /// Coal again.
        /// </summary>
        private static int originalAmount;
        /// <summary>
        /// The requirement the swap moved, so the recipe's own requirement for the same item is
        /// never taken for it.
        /// </summary>
        private static Piece.Requirement swappedSlot;

        /// <summary>
        /// Finds the recipe by its output item's name and puts the configured item into its Coal
        /// slot. Example: with Pukeberries and 5, the Coal slot becomes 5 Pukeberries; clearing the
        /// setting later finds that slot through swappedSlot and turns it back into Coal at
        /// originalAmount.
        /// </summary>
        internal static void ApplyPoisonMead()
        {
            ObjectDB database = ObjectDB.instance;
            if (database == null)
            {
                return;
            }

            Recipe recipe = database.m_recipes.Find(entry => entry != null && entry.m_item != null && entry.m_item.name == PoisonMeadBase);
            if (recipe == null || recipe.m_resources == null)
            {
                return;
            }

            string replacement = string.IsNullOrWhiteSpace(PoisonMeadIngredient.Value) ? ReplacedIngredient : PoisonMeadIngredient.Value.Trim();
            GameObject ingredientPrefab = database.GetItemPrefab(replacement);
            ItemDrop ingredient = ingredientPrefab != null ? ingredientPrefab.GetComponent<ItemDrop>() : null;
            if (ingredient == null)
            {
                CoreOverhaulPlugin.Log.LogWarning("PoisonMeadIngredient: no item called " + replacement + "; the poison resistance mead base keeps its recipe.");
                return;
            }

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem == null)
                {
                    continue;
                }

                string current = requirement.m_resItem.name;
                // Matches Coal or the slot an earlier call swapped, so repeated calls keep working on
                // the same slot.
                if (current != ReplacedIngredient && requirement != swappedSlot)
                {
                    continue;
                }

                // Coal's amount is read only before any swap; on later calls a slot holding Coal
                // was put back by this method.
                if (current == ReplacedIngredient && swappedIn == null)
                {
                    originalAmount = requirement.m_amount;
                }

                requirement.m_resItem = ingredient;
                swappedSlot = requirement;
                // Coal returns at its recorded amount; any other item takes the configured amount,
                // as does Coal if no amount was ever recorded.
                requirement.m_amount = ingredient.name == ReplacedIngredient && originalAmount > 0 ? originalAmount : PoisonMeadIngredientAmount.Value;
            }

            // Set even when no slot matched, so a Coal amount is never recorded after the first
            // call.
            swappedIn = ingredient.name;
        }

        /// <summary>
        /// Writes the configured health and stamina into the Pulled Bear prefab's shared item data.
        /// </summary>
        internal static void ApplyPulledBear()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PulledBearPrefab) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                return;
            }

            item.m_itemData.m_shared.m_food = PulledBearHealth.Value;
            item.m_itemData.m_shared.m_foodStamina = PulledBearStamina.Value;
        }

        /// <summary>
        /// Classifies a food by its largest stat: eitr wins only when it beats both health and
        /// stamina, stamina only when it beats health, and ties or missing data get the normal rate
        /// of 1. Example: 20 health and 40 stamina returns StaminaFoodDrain; 30 and 30 returns 1.
        /// </summary>
        private static float DrainRate(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null)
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
        /// Runs as the UpdateFood prefix. Clearing first means a call for any other player leaves
        /// the map empty, so the matching SlowDrain returns at once.
        /// </summary>
        internal static void RememberTimers(Player player)
        {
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

            foreach (Player.Food food in foods)
            {
                timersBefore[food] = food.m_time;
            }
        }

        /// <summary>
        /// Runs as the UpdateFood postfix and gives back part of each timer's loss. Example: a
        /// stamina food at 100 lowered to 99, with rate 0.75, ends at 99.25. Foods with no
        /// snapshot, and timers that did not fall, are left as UpdateFood set them.
        /// </summary>
        internal static void SlowDrain(Player player)
        {
            if (player != Player.m_localPlayer || timersBefore.Count == 0)
            {
                return;
            }

            foreach (Player.Food food in eaten(player))
            {
                if (!timersBefore.TryGetValue(food, out float before))
                {
                    continue;
                }

                float lost = before - food.m_time;
                if (lost <= NoDrain)
                {
                    continue;
                }

                food.m_time = before - lost * DrainRate(food.m_item);
            }

            timersBefore.Clear();
        }

        /// <summary>
        /// Called in place of Mathf.Pow with the same two arguments, the first read as the share of
        /// the timer left. When enabled the exponent is ignored: with FullStrengthShare 0.65 the
        /// span is 0.35, so 0.7 left gives 2, clamped to 1, and 0.175 left gives 0.5. A share of 0
        /// makes the falloff plainly linear.
        /// </summary>
        internal static float Strength(float remaining, float vanillaCurve)
        {
            if (!Enabled.Value)
            {
                return Mathf.Pow(remaining, vanillaCurve);
            }

            float falloff = FullFood - FullStrengthShare.Value;
            return Mathf.Clamp01(remaining / falloff);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FoodFalloffPatch
    {
        /// <summary>
        /// Both methods are static and take two floats and return one, so redirecting the call
        /// leaves the evaluation stack as it was.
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
        /// Both edits are re-applied here so they hold in the database that has just been set up.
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
        private static void Postfix()
        {
            Food.ApplyPulledBear();
            Food.ApplyPoisonMead();
        }
    }
}
