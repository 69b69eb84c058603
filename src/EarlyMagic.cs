/*
 * Brings magic in earlier: it clones eitr meads into the item database, sends the staffs' level-2
 * upgrade and repair to the forge, and adds staffs and meads to Haldor's stock. Harmony postfixes
 * on ObjectDB and ZNetScene call Apply, which rebuilds the meads, refills the shared staffRecipes
 * set, runs DeadRaiser and EmberStaff, and updates every Haldor. The station, repair,
 * recipe-offer, tooltip and list patches all read staffRecipes, so they fall back to vanilla
 * behaviour until Apply has run on a loaded database. Mead eitr comes from a GetTotalFoodValue
 * postfix that checks for an active mead effect. Bind must run before any of this, and later
 * setting changes run Apply again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class EarlyMagicAwakePatch
    {
        /// <summary>
        /// Apply is hooked from three places because the database and the scene can become ready in
        /// either order: Apply returns at once without items, and Register and ApplyHaldor do
        /// nothing without ZNetScene.instance.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            EarlyMagic.Apply();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class EarlyMagicCopyPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            EarlyMagic.Apply();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class EarlyMagicScenePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            EarlyMagic.Apply();
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class EitrMeadPatch
    {
        /// <summary>
        /// The third argument is the eitr total that vanilla has already computed, so the mead's
        /// eitr is added on top of food eitr.
        /// </summary>
        private static void Postfix(Player __instance, ref float __2)
        {
            EarlyMagic.AddMeadEitr(__instance, ref __2);
        }
    }

    [HarmonyPatch(typeof(Recipe), "GetRequiredStation")]
    internal static class StaffUpgradeStationPatch
    {
        /// <summary>
        /// The first argument is the quality being crafted, and only quality 2 of a staff recipe is
        /// redirected.
        /// </summary>
        private static void Postfix(Recipe __instance, int __0, ref CraftingStation __result)
        {
            __result = EarlyMagic.RequiredStation(__instance, __0, __result);
        }
    }

    [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
    internal static class StaffUpgradeStationLevelPatch
    {
        private static void Postfix(Recipe __instance, int __0, ref int __result)
        {
            __result = EarlyMagic.RequiredStationLevel(__instance, __0, __result);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
    internal static class StaffForgeRepairPatch
    {
        /// <summary>
        /// This only ever turns a vanilla refusal into a yes and never the other way round, and it
        /// applies only to items marked repairable.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0, ref bool __result)
        {
            if (!__result && __0 != null && __0.m_shared.m_canBeReparied)
            {
                __result = EarlyMagic.CanRepairAtForge(__0);
            }
        }
    }

    /// <summary>Owning a staff does not imply knowing its recipe, and so does not
    /// open the forge's upgrade slot on its own. Surface the staff's next level
    /// on the forge when the player owns one and has not found the recipe.</summary>
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class StaffUpgradeOfferPatch
    {
        /// <summary>
        /// The first argument is the recipe list being filled, and OfferUpgrades adds to it in
        /// place.
        /// </summary>
        private static void Postfix(Player __instance, ref List<Recipe> __0)
        {
            EarlyMagic.OfferUpgrades(__instance, __0);
        }
    }

    [HarmonyPatch]
    internal static class StaffElriviaStationPatch
    {
        private const string StationMethod = "Station";

        /// <summary>
        /// When the Elrivia tooltip type cannot be found, returning false here makes Harmony skip
        /// this patch, so the game runs without that UI.
        /// </summary>
        private static bool Prepare()
        {
            return EarlyMagic.ElriviaTooltip != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(EarlyMagic.ElriviaTooltip, StationMethod);
        }

        /// <summary>
        /// The second argument is the quality the tooltip asks about, and raising it before the
        /// original runs makes the tooltip name the next level's station.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData __0, ref int __1)
        {
            EarlyMagic.ShowNextUpgradeStation(__0, ref __1);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class StaffUpgradeListPatch
    {
        /// <summary>
        /// Returning false skips the original AddRecipeToList, which hides that recipe from the
        /// station's list.
        /// </summary>
        private static bool Prefix(Player player, Recipe recipe, ItemDrop.ItemData item)
        {
            return EarlyMagic.ShowRecipe(player, recipe, item);
        }
    }

    /// <summary>
    /// Early magic, in three linked parts.
    ///
    /// Eitr meads are copies of the vanilla eitr meads that add max eitr while
    /// they last. Haldor sells the lesser one once The Elder is defeated and the
    /// medium one once Moder is defeated.
    ///
    /// The Dead Raiser and Staff of Embers upgrade to level 2 at the forge, and
    /// can be repaired there up to that level. The costs are settings.
    ///
    /// Haldor sells each player one of each staff after The Elder.
    /// </summary>
    internal static class EarlyMagic
    {
        internal const string Section = "10 - Early Magic";

        private const string ContainerName = "CoreOverhaul_MagicPrefabs";

        private const string ElderKey = "defeated_gdking";
        private const string ModerKey = "defeated_dragon";
        private const string HaldorPrefab = "Haldor";
        private const string ForgePrefab = "forge";
        private const string ElriviaAssembly = "ElriviaUI";
        private const string ElriviaTooltipType = "Elrivia.UI.ItemTip";

        /// <summary>
        /// Joined with a staff prefab name to make a per-staff buy key, for example
        /// "CoreOverhaul_Bought_StaffSkeleton".
        /// </summary>
        private const string BoughtKeyPrefix = "CoreOverhaul_Bought_";
        private const string NoBuyLimit = "";

        /// <summary>
        /// Both meads clone their status effect from this prefab, and the lesser mead also takes
        /// its look from it.
        /// </summary>
        private const string MeadSourcePrefab = "MeadEitrMinor";

        private const string MeadPrefab = "CoreOverhaul_MeadEitr";
        private const string MeadEffectName = "CoreOverhaul_EitrMead";
        private const string MeadCategory = "CoreOverhaul_EitrMead";
        private const string MeadName = "Lesser eitr mead";
        private const string MeadDescription =
            "A thin mead brewed with a trace of eitr. While it lasts, even those who " +
            "have never eaten a mage's meal can draw on a small pool of eitr, which " +
            "refills on its own.";
        private const string MediumMeadLookPrefab = "MeadEitrLingering";
        private const string MediumMeadPrefab = "CoreOverhaul_MeadEitrMedium";
        private const string MediumMeadEffectName = "CoreOverhaul_EitrMeadMedium";
        private const string MediumMeadName = "Medium eitr mead";
        private const string MediumMeadDescription =
            "A stronger mead brewed with eitr. While it lasts, even those who have never " +
            "eaten a mage's meal can draw on a pool of eitr, which refills on its own.";
        private const string MeadTooltipFormat = "Max eitr: <color=orange>+{0}</color>";

        /// <summary>
        /// Used as the default for both staffs' cost settings, which are handed to
        /// ToolUpgrades.Register.
        /// </summary>
        private const string DefaultUpgradeCosts =
            "2=DragonTear:1,Silver:10; " +
            "3=Eitr:10,YggdrasilWood:10; " +
            "4=Eitr:20,BlackCore:1";
        private const string UpgradeCostsDescription =
            "What each upgrade costs, as level=Item:amount pairs, with levels " +
            "separated by semicolons. Level 2 is made at the forge, and every level " +
            "after that at the galdr table like vanilla.";

        private const int FirstLevel = 1;
        /// <summary>
        /// This is the only upgrade quality that is moved to the forge; lower and higher levels
        /// keep the vanilla station.
        /// </summary>
        private const int ForgeLevel = 2;
        private const int FirstStationLevel = 1;
        private const int SingleItem = 1;
        private const int DefaultStaffPrice = 1500;
        private const int DefaultMeadPrice = 60;
        private const int DefaultMediumMeadPrice = 80;
        private const int MinPrice = 1;
        private const int MaxPrice = 10000;
        private const float DefaultMeadEitr = 20f;
        private const float DefaultMediumMeadEitr = 40f;
        private const float MinMeadEitr = 1f;
        private const float MaxMeadEitr = 200f;
        private const float DefaultMeadDuration = 600f;
        private const float MinMeadDuration = 30f;
        private const float MaxMeadDuration = 3600f;
        private const float NoEitr = 0f;
        /// <summary>
        /// Added together with the active mead's eitr, so a 20-eitr mead raises the total by 20.5.
        /// </summary>
        private const float CastingMargin = 0.5f;
        private const float FullProgress = 1f;

        /// <summary>
        /// These reflection handles are null when the member cannot be found, and the callers use
        /// ?.Invoke or ?.GetValue, so a missing member skips that step without throwing.
        /// </summary>
        private static readonly MethodInfo addKnownRecipe =
            AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) });
        private static readonly MethodInfo updateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly FieldInfo namedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// The order matters: index 0 is paired with the Dead Raiser price and costs, and index 1
        /// with the Staff of Embers.
        /// </summary>
        private static readonly string[] staffPrefabs = { "StaffSkeleton", "StaffFireball" };
        /// <summary>
        /// Cleared and refilled on every Apply with recipe objects from the current database, which
        /// are then matched by reference.
        /// </summary>
        private static readonly HashSet<Recipe> staffRecipes = new HashSet<Recipe>();

        private static readonly EitrMead lesserMead = new EitrMead(MeadSourcePrefab,
            MeadPrefab, MeadEffectName, MeadName, MeadDescription, ElderKey);

        /// <summary>
        /// This mead looks like its own source prefab, but CreateMead always clones its status
        /// effect from MeadSourcePrefab.
        /// </summary>
        private static readonly EitrMead mediumMead = new EitrMead(MediumMeadLookPrefab,
            MediumMeadPrefab, MediumMeadEffectName, MediumMeadName, MediumMeadDescription,
            ModerKey);

        /// <summary>
        /// AddMeadEitr stops at the first active mead, so if both were somehow active, only the
        /// lesser one's eitr would count.
        /// </summary>
        private static readonly EitrMead[] meads = { lesserMead, mediumMead };

        internal static ConfigEntry<bool> HaldorSellsStaffs;
        internal static ConfigEntry<bool> EitrMeads;
        internal static ConfigEntry<bool> ForgeUpgrades;
        internal static ConfigEntry<bool> CheaperStaffs;
        internal static ConfigEntry<int> DeadRaiserPrice;
        internal static ConfigEntry<int> EmberStaffPrice;
        internal static ConfigEntry<float> MeadDuration;
        internal static ConfigEntry<string> DeadRaiserUpgradeCosts;
        internal static ConfigEntry<string> EmberStaffUpgradeCosts;

        private static GameObject container;

        /// <summary>
        /// Must run before any Apply: ApplyMead, AddMeadEitr and ApplyHaldor read these entries'
        /// values, and the meads' Price and Eitr stay null until they are set here.
        /// </summary>
        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            HaldorSellsStaffs = plugin.BindShared(Section, "HaldorSellsStaffs", true,
                "Once The Elder is defeated, Haldor sells each player one Dead Raiser " +
                "and one Staff of Embers, set by DeadRaiserPrice and StaffOfEmbersPrice.");
            EitrMeads = plugin.BindShared(Section, "HaldorSellsEitrMeads", true,
                "Haldor sells the lesser eitr mead once The Elder is defeated and the " +
                "medium eitr mead once Moder is defeated. Meads you already have still " +
                "work when this is off.");
            ForgeUpgrades = plugin.BindShared(Section, "ForgeStaffUpgrades", true,
                "The Dead Raiser and Staff of Embers upgrade to level 2 at the forge, " +
                "can be repaired there up to level 2, and cost DeadRaiserUpgradeCosts " +
                "and StaffOfEmbersUpgradeCosts. Off, they upgrade and repair like vanilla.");
            CheaperStaffs = plugin.BindShared(Section, "CheaperEarlyStaffs", true,
                "Low level Dead Raisers and Staffs of Embers cost less eitr, and the " +
                "Dead Raiser less health, rising to vanilla at the highest level. Set " +
                "by the EitrCost and HealthCost settings.");
            DeadRaiserPrice = plugin.BindShared(Section, "DeadRaiserPrice", DefaultStaffPrice,
                new ConfigDescription(
                    "What Haldor charges for the Dead Raiser once The Elder is defeated. " +
                    "He only sells each player one.",
                    new AcceptableValueRange<int>(MinPrice, MaxPrice)));
            EmberStaffPrice = plugin.BindShared(Section, "StaffOfEmbersPrice", DefaultStaffPrice,
                new ConfigDescription(
                    "What Haldor charges for the Staff of Embers once The Elder is " +
                    "defeated. He only sells each player one.",
                    new AcceptableValueRange<int>(MinPrice, MaxPrice)));
            lesserMead.Price = plugin.BindShared(Section, "EitrMeadPrice", DefaultMeadPrice,
                new ConfigDescription("What Haldor charges for a lesser eitr mead once The Elder is "
                    + "defeated.", new AcceptableValueRange<int>(MinPrice, MaxPrice)));
            lesserMead.Eitr = plugin.BindShared(Section, "EitrMeadEitr", DefaultMeadEitr,
                new ConfigDescription("Max eitr the lesser eitr mead gives while it lasts. It refills "
                    + "on its own like eitr from food.",
                    new AcceptableValueRange<float>(MinMeadEitr, MaxMeadEitr)));
            mediumMead.Price = plugin.BindShared(Section, "MediumEitrMeadPrice", DefaultMediumMeadPrice,
                new ConfigDescription("What Haldor charges for a medium eitr mead once Moder is "
                    + "defeated.", new AcceptableValueRange<int>(MinPrice, MaxPrice)));
            mediumMead.Eitr = plugin.BindShared(Section, "MediumEitrMeadEitr", DefaultMediumMeadEitr,
                new ConfigDescription("Max eitr the medium eitr mead gives while it lasts. It "
                    + "refills on its own like eitr from food.",
                    new AcceptableValueRange<float>(MinMeadEitr, MaxMeadEitr)));
            MeadDuration = plugin.BindShared(Section, "EitrMeadDuration", DefaultMeadDuration,
                new ConfigDescription(
                    "How many seconds the lesser and medium eitr meads last. Only one of them " +
                    "can be active at a time.",
                    new AcceptableValueRange<float>(MinMeadDuration, MaxMeadDuration)));
            DeadRaiserUpgradeCosts = plugin.BindShared(Section, "DeadRaiserUpgradeCosts",
                DefaultUpgradeCosts, UpgradeCostsDescription);
            EmberStaffUpgradeCosts = plugin.BindShared(Section, "StaffOfEmbersUpgradeCosts",
                DefaultUpgradeCosts, UpgradeCostsDescription);

            ToolUpgrades.Register(staffPrefabs[0], ForgeUpgrades, DeadRaiserUpgradeCosts);
            ToolUpgrades.Register(staffPrefabs[1], ForgeUpgrades, EmberStaffUpgradeCosts);

            // Apply can safely run again because every step first checks whether its item, effect,
            // prefab or trade entry is already there, so re-running only refreshes values.
            HaldorSellsStaffs.SettingChanged += (sender, args) => Apply();
            EitrMeads.SettingChanged += (sender, args) => Apply();
            // This setting only resets the Dead Raiser's costs and does not rebuild the meads or
            // the trader lists.
            CheaperStaffs.SettingChanged += (sender, args) => DeadRaiser.ResetCosts();
            DeadRaiserPrice.SettingChanged += (sender, args) => Apply();
            EmberStaffPrice.SettingChanged += (sender, args) => Apply();
            foreach (EitrMead mead in meads)
            {
                mead.Price.SettingChanged += (sender, args) => Apply();
                mead.Eitr.SettingChanged += (sender, args) => Apply();
            }
            MeadDuration.SettingChanged += (sender, args) => Apply();
        }

        /// <summary>
        /// Meads are built before ApplyHaldor, because Sell skips a mead whose Item is still null.
        /// </summary>
        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }

            foreach (EitrMead mead in meads)
            {
                ApplyMead(db, mead);
            }

            FindStaffRecipes(db);
            DeadRaiser.Apply(db);
            EmberStaff.Apply(db);
            ApplyHaldor(db);
        }

        /// <summary>
        /// Created once and then reused. Because the holder is inactive, clones parented to it stay
        /// inactive and never act in the world, and DontDestroyOnLoad keeps them, and so every
        /// mead.Item, valid across scene loads.
        /// </summary>
        internal static GameObject Container()
        {
            if (container != null)
            {
                return container;
            }

            container = new GameObject(ContainerName);
            container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(container);
            return container;
        }

        /// <summary>
        /// Makes a cloned prefab known to the scene both in its prefab list and in the name-hash
        /// lookup, so it can be found by name. It does nothing before ZNetScene exists, which is
        /// why Apply also runs on ZNetScene Awake.
        /// </summary>
        internal static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null)
            {
                return;
            }

            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            Dictionary<int, GameObject> names = namedPrefabs?.GetValue(scene) as
                Dictionary<int, GameObject>;
            if (names != null)
            {
                // Assigning through the indexer overwrites any earlier entry instead of throwing
                // on a duplicate key.
                names[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        /// <summary>
        /// Returns null when the prefab or its ItemDrop is missing, so callers must check for null.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData SharedOf(ObjectDB db, string prefab)
        {
            GameObject obj = db.GetItemPrefab(prefab);
            ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Maps a quality to the range 0 to 1, so level 2 of 4 gives (2-1)/(4-1) ≈ 0.33, level 1
        /// gives 0, and an item whose highest level is 1 gives 1. The clamp keeps a level above the
        /// highest at 1.
        /// </summary>
        internal static float LevelProgress(int level, int highestLevel)
        {
            return highestLevel > FirstLevel
                ? Mathf.Clamp01((float)(level - FirstLevel) / (highestLevel - FirstLevel))
                : FullProgress;
        }

        /// <summary>
        /// Returns the crafting station component of a scene prefab, or null while the scene is not
        /// ready or the prefab is missing.
        /// </summary>
        private static CraftingStation Station(string prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject obj = scene != null ? scene.GetPrefab(prefab) : null;
            return obj != null ? obj.GetComponent<CraftingStation>() : null;
        }

        /// <summary>
        /// The clone is made only once, but every call copies the current duration and eitr
        /// settings into it, for example an eitr of 20.4 shows as +20. A database built later by
        /// CopyOtherDB lacks the clone, so it is added again there, and UpdateRegisters is called
        /// so that lookups by name find it.
        /// </summary>
        private static void ApplyMead(ObjectDB db, EitrMead mead)
        {
            if (mead.Item == null && !CreateMead(db, mead))
            {
                return;
            }

            mead.Effect.m_ttl = MeadDuration.Value;
            mead.Effect.m_tooltip = string.Format(MeadTooltipFormat,
                Mathf.RoundToInt(mead.Eitr.Value));

            if (!db.m_items.Contains(mead.Item))
            {
                db.m_items.Add(mead.Item);
                updateRegisters?.Invoke(db, null);
            }

            if (!db.m_StatusEffects.Contains(mead.Effect))
            {
                db.m_StatusEffects.Add(mead.Effect);
            }

            Register(mead.Item);
        }

        /// <summary>
        /// Returns false when the source mead is missing, which leaves Item null so that a later
        /// Apply tries again. If the look prefab is missing or has no ItemDrop, the source mead's
        /// look is used.
        /// </summary>
        private static bool CreateMead(ObjectDB db, EitrMead mead)
        {
            GameObject source = db.GetItemPrefab(MeadSourcePrefab);
            ItemDrop sourceDrop = source != null ? source.GetComponent<ItemDrop>() : null;
            if (sourceDrop == null)
            {
                return false;
            }

            GameObject look = db.GetItemPrefab(mead.LookPrefab);
            if (look == null || look.GetComponent<ItemDrop>() == null)
            {
                look = source;
            }

            // Cloning the source's consume effect keeps its settings; if the source has none, a
            // blank SE_Stats is created.
            SE_Stats baseEffect = sourceDrop.m_itemData.m_shared.m_consumeStatusEffect as SE_Stats;
            mead.Effect = baseEffect != null
                ? UnityEngine.Object.Instantiate(baseEffect)
                : ScriptableObject.CreateInstance<SE_Stats>();
            mead.Effect.name = mead.EffectName;
            mead.Effect.m_name = mead.Name;
            // Both meads share this category, and the duration setting relies on that to keep only
            // one mead active at a time.
            mead.Effect.m_category = MeadCategory;
            // The vanilla eitr refill is zeroed, so the mead's only effect on eitr is the max eitr
            // that AddMeadEitr adds.
            mead.Effect.m_eitrUpFront = NoEitr;
            mead.Effect.m_eitrOverTime = NoEitr;

            // The clone is parented under the inactive holder so that it never appears in the
            // world, and it is renamed so that its name hash matches mead.Prefab when it is
            // registered.
            mead.Item = UnityEngine.Object.Instantiate(look, Container().transform);
            mead.Item.name = mead.Prefab;

            ItemDrop drop = mead.Item.GetComponent<ItemDrop>();
            // Pointing the drop prefab at the clone makes a dropped mead spawn as the new item
            // rather than as the prefab it was copied from.
            drop.m_itemData.m_dropPrefab = mead.Item;
            drop.m_itemData.m_shared.m_name = mead.Name;
            drop.m_itemData.m_shared.m_description = mead.Description;
            drop.m_itemData.m_shared.m_consumeStatusEffect = mead.Effect;
            return true;
        }

        /// <summary>
        /// Adds the eitr of the first mead whose effect is active, plus CastingMargin; for example
        /// an active medium mead at 40 adds 40.5. Nothing is added when the player or their status
        /// effect manager is missing, or while a mead's Effect has not been created.
        /// </summary>
        internal static void AddMeadEitr(Player player, ref float eitr)
        {
            if (player == null || player.GetSEMan() == null)
            {
                return;
            }

            foreach (EitrMead mead in meads)
            {
                if (mead.Effect != null && player.GetSEMan().HaveStatusEffect(mead.Effect.NameHash()))
                {
                    eitr += mead.Eitr.Value + CastingMargin;
                    return;
                }
            }
        }

        /// <summary>
        /// Takes, for each staff, the first recipe whose item is that staff's ItemDrop. A staff
        /// with no prefab or no recipe is left out, so every recipe kept here has a non-null
        /// m_item.
        /// </summary>
        private static void FindStaffRecipes(ObjectDB db)
        {
            staffRecipes.Clear();
            foreach (string prefab in staffPrefabs)
            {
                GameObject obj = db.GetItemPrefab(prefab);
                ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                Recipe recipe = drop != null ? db.m_recipes.FirstOrDefault(
                    entry => entry != null && entry.m_item == drop) : null;
                if (recipe != null)
                {
                    staffRecipes.Add(recipe);
                }
            }
        }

        /// <summary>
        /// Only quality 2 of a staff recipe, with the setting on, goes to the forge. If the forge
        /// prefab cannot be found, the vanilla station is kept.
        /// </summary>
        internal static CraftingStation RequiredStation(Recipe recipe, int quality,
            CraftingStation vanilla)
        {
            if (!ForgeUpgrades.Value || quality != ForgeLevel || recipe == null
                || !staffRecipes.Contains(recipe))
            {
                return vanilla;
            }

            CraftingStation forge = Station(ForgePrefab);
            return forge != null ? forge : vanilla;
        }

        /// <summary>
        /// Allows repair only for a staff of quality 2 or lower, and only while the local player
        /// stands at a forge; a level-3 staff gets false here. Stations are compared by m_name
        /// because the player's station is a live instance, not the prefab.
        /// </summary>
        internal static bool CanRepairAtForge(ItemDrop.ItemData item)
        {
            if (!ForgeUpgrades.Value || item == null || item.m_quality > ForgeLevel
                || ObjectDB.instance == null)
            {
                return false;
            }

            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null || !staffRecipes.Contains(recipe))
            {
                return false;
            }

            CraftingStation current = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            CraftingStation forge = Station(ForgePrefab);
            return current != null && forge != null && current.m_name == forge.m_name;
        }

        /// <summary>
        /// For the level-2 staff upgrade, a level-1 forge is enough; every other recipe and quality
        /// keeps the vanilla level.
        /// </summary>
        internal static int RequiredStationLevel(Recipe recipe, int quality, int vanilla)
        {
            return ForgeUpgrades.Value && quality == ForgeLevel && recipe != null
                && staffRecipes.Contains(recipe) ? FirstStationLevel : vanilla;
        }

        /// <summary>
        /// A staff recipe the player does not yet know is added to their known recipes once any
        /// inventory item carries the same shared name. Nothing happens if AddKnownRecipe could not
        /// be found.
        /// </summary>
        private static void LearnOwnedStaffs(Player player)
        {
            foreach (Recipe recipe in staffRecipes)
            {
                ItemDrop.ItemData.SharedData shared = recipe.m_item != null
                    ? recipe.m_item.m_itemData.m_shared : null;
                if (shared == null || player.IsRecipeKnown(shared.m_name))
                {
                    continue;
                }

                bool owns = player.GetInventory().GetAllItems().Any(
                    item => item.m_shared.m_name == shared.m_name);
                if (owns)
                {
                    addKnownRecipe?.Invoke(player, new object[] { recipe });
                }
            }
        }

        /// <summary>
        /// Owned staffs are learned even when forge upgrades are off or no station is in use; only
        /// the adding of recipes to the list depends on the setting and the station.
        /// </summary>
        internal static void OfferUpgrades(Player player, List<Recipe> available)
        {
            if (player != null)
            {
                LearnOwnedStaffs(player);
            }

            CraftingStation current = player != null ? player.GetCurrentCraftingStation() : null;
            if (!ForgeUpgrades.Value || current == null || available == null)
            {
                return;
            }

            foreach (Recipe recipe in staffRecipes)
            {
                // Recipes already in the list are skipped, so the list never gets duplicates.
                if (available.Contains(recipe) || !CanUpgradeHere(player, recipe, current))
                {
                    continue;
                }

                available.Add(recipe);
            }
        }

        /// <summary>Offer only when one of the owned staffs can actually be taken
        /// another level at this station, so the plain forge does not get the
        /// galdr table's list.</summary>
        private static bool CanUpgradeHere(Player player, Recipe recipe, CraftingStation current)
        {
            // The recipe's m_item is never null here, because FindStaffRecipes only keeps recipes
            // whose item matched.
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name != shared.m_name || item.m_quality >= shared.m_maxQuality)
                {
                    continue;
                }

                // For example, a level-1 staff at the forge needs the forge for quality 2 and
                // returns true, while a level-2 staff needs the vanilla station for quality 3 and
                // does not match the forge.
                CraftingStation needed = recipe.GetRequiredStation(item.m_quality + 1);
                if (needed != null && needed.m_name == current.m_name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looked up again on every access, and null when the type is absent, which Prepare relies
        /// on.
        /// </summary>
        internal static Type ElriviaTooltip => ModTypes.Find(ElriviaAssembly, ElriviaTooltipType);

        /// <summary>For a staff that can still be upgraded, Elrivia's item tip is
        /// asked for the station of the next level instead of the current one.</summary>
        internal static void ShowNextUpgradeStation(ItemDrop.ItemData item, ref int quality)
        {
            // Only a request for the item's own current quality is changed, and only below its
            // maximum; a level-1 staff's tooltip then asks about quality 2, which is the forge.
            if (!ForgeUpgrades.Value || item?.m_shared == null || quality != item.m_quality
                || quality >= item.m_shared.m_maxQuality)
            {
                return;
            }

            if (staffRecipes.Any(recipe => recipe.m_item != null
                && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name))
            {
                quality += 1;
            }
        }

        /// <summary>A staff recipe is listed only at the station its next level
        /// needs, so the forge offers the level-2 upgrade and the galdr table the
        /// levels after it.</summary>
        internal static bool ShowRecipe(Player player, Recipe recipe, ItemDrop.ItemData item)
        {
            if (!ForgeUpgrades.Value || recipe == null || player == null
                || !staffRecipes.Contains(recipe))
            {
                return true;
            }

            CraftingStation current = player.GetCurrentCraftingStation();
            if (current == null)
            {
                return true;
            }

            // With no item, as when crafting a new staff, quality 1 is checked. A level-2 staff at
            // the forge checks quality 3, whose station does not match, so it is hidden.
            int quality = item != null ? item.m_quality + 1 : FirstLevel;
            CraftingStation needed = recipe.GetRequiredStation(quality);
            return needed == null || needed.m_name == current.m_name;
        }

        /// <summary>
        /// The Dead Raiser and Staff of Embers appear only after the Elder key and carry a
        /// per-staff buy key; the meads appear after their own key with no buy key. Nothing happens
        /// until the Haldor prefab is in the scene.
        /// </summary>
        private static void ApplyHaldor(ObjectDB db)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject haldorPrefab = scene != null ? scene.GetPrefab(HaldorPrefab) : null;
            Trader prefab = haldorPrefab != null ? haldorPrefab.GetComponent<Trader>() : null;
            if (prefab == null)
            {
                return;
            }

            // Haldors already in the world keep their own item lists, so they are
            // updated along with the prefab.
            List<Trader> traders = UnityEngine.Object.FindObjectsByType<Trader>(
                    FindObjectsSortMode.None).Where(live => Utils.GetPrefabName(live.gameObject)
                        == HaldorPrefab).ToList();
            // The prefab is updated as well, so that Haldors spawned later start with the same
            // stock.
            traders.Add(prefab);
            foreach (Trader trader in traders)
            {
                if (trader == null || trader.m_items == null)
                {
                    continue;
                }

                Sell(trader, db.GetItemPrefab(staffPrefabs[0]), HaldorSellsStaffs.Value,
                    DeadRaiserPrice.Value, ElderKey, BoughtKey(staffPrefabs[0]));
                Sell(trader, db.GetItemPrefab(staffPrefabs[1]), HaldorSellsStaffs.Value,
                    EmberStaffPrice.Value, ElderKey, BoughtKey(staffPrefabs[1]));
                foreach (EitrMead mead in meads)
                {
                    Sell(trader, mead.Item, EitrMeads.Value, mead.Price.Value,
                        mead.SoldAfter, NoBuyLimit);
                }
            }
        }

        internal static string BoughtKey(string prefab)
        {
            return BoughtKeyPrefix + prefab;
        }

        /// <summary>
        /// Entries are matched by their ItemDrop. When selling is off, any entry is removed; when
        /// it is on, a missing entry is added as a single item, and price and keys are written
        /// every time so setting changes reach entries that already exist.
        /// </summary>
        private static void Sell(Trader trader, GameObject prefab, bool selling, int price,
            string requiredKey, string boughtKey)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                return;
            }

            Trader.TradeItem entry = trader.m_items.FirstOrDefault(
                existing => existing != null && existing.m_prefab == item);
            if (!selling)
            {
                if (entry != null)
                {
                    trader.m_items.Remove(entry);
                }
                return;
            }

            if (entry == null)
            {
                entry = new Trader.TradeItem
                {
                    m_prefab = item,
                    m_stack = SingleItem,
                    m_buyPlayerEffects = new EffectList(),
                    m_name = "",
                    m_tooltip = ""
                };
                trader.m_items.Add(entry);
            }

            entry.m_price = price;
            entry.m_requiredGlobalKey = requiredKey;
            entry.m_buyKey = boughtKey;
        }

        /// <summary>
        /// Holds one mead's fixed names and its gating key. Price and Eitr are set in Bind, while
        /// Item and Effect stay null until CreateMead succeeds.
        /// </summary>
        private sealed class EitrMead
        {
            internal readonly string LookPrefab;
            internal readonly string Prefab;
            internal readonly string EffectName;
            internal readonly string Name;
            internal readonly string Description;
            internal readonly string SoldAfter;
            internal ConfigEntry<int> Price;
            internal ConfigEntry<float> Eitr;
            internal GameObject Item;
            internal SE_Stats Effect;

            internal EitrMead(string lookPrefab, string prefab, string effectName, string name,
                string description, string soldAfter)
            {
                LookPrefab = lookPrefab;
                Prefab = prefab;
                EffectName = effectName;
                Name = name;
                Description = description;
                SoldAfter = soldAfter;
            }
        }
    }
}
