/*
 * Retunes one staff, found by prefab name, in two ways: what each of its levels costs to cast, and
 * which undead each level raises. Apply captures the staff's shared data and its vanilla costs,
 * then ResetCosts writes the level-1 baseline into that data. At cast time the eitr and health
 * patches replace the game's computed cost with a per-level one. The tooltip patch swaps one
 * level's costs in and restores the baseline afterwards. Summons come from private prefab copies
 * built once by ApplySummons, and the SpawnAbility.Setup prefix points each cast at its level's
 * tier, cloning the ability for any second creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

internal static class DeadRaiser
{
    internal const string Prefab = "StaffSkeleton";
    private const string FriendlySkeletonPrefab = "Skeleton_Friendly";
    private const string SkeletonPrefab = "Skeleton";
    private const string DraugrPrefab = "Draugr";
    private const string DraugrElitePrefab = "Draugr_Elite";

    private const string WarriorSummonPrefab = CoreOverhaulPlugin.PluginNamespace + "_SkeletonWarrior";
    private const string ArcherSummonPrefab = CoreOverhaulPlugin.PluginNamespace + "_SkeletonArcher";
    private const string DraugrSummonPrefab = CoreOverhaulPlugin.PluginNamespace + "_DraugrSummon";
    private const string DraugrEliteSummonPrefab = CoreOverhaulPlugin.PluginNamespace + "_DraugrEliteSummon";

    /// <summary>
    /// Staff levels at which each tier begins; Tier compares with &gt;=, so every level from
    /// DraugrEliteLevel up raises the draugr elite.
    /// </summary>
    private const int FirstLevel = 1;
    private const int ArcherLevel = 2;
    private const int DraugrLevel = 3;
    private const int DraugrEliteLevel = 4;

    // How many creatures each upgrade summons.
    private const int SingleSummon = 1;

    // The level whose eitr cost is set on its own.
    private const int SecondLevel = 2;

    // What the lowest levels cost by default while the cheaper staff's cost is on.
    private const float DefaultFirstLevelEitr = 10f;
    private const float DefaultSecondLevelEitr = 15f;
    private const float DefaultBaseHealthCost = 10f;

    private const float MinCost = 0f;
    private const float MaxEitrCost = 200f;
    private const float MaxHealthCost = 100f;
    /// <summary>
    /// Health costs are held as percentages, so they are divided by this before multiplying current
    /// health.
    /// </summary>
    private const float PercentScale = 100f;

    // Matches the skill discount casting already applies, so the tooltip and the cost agree.
    private const float SkillDiscount = 0.33f;

    // How much tougher the summoned draugr are than a normal draugr or draugr elite.
    private const float DefaultDraugrHealth = 2f;
    private const float DefaultDraugrEliteHealth = 3f;
    private const float MinSummonHealth = 0.5f;
    private const float MaxSummonHealth = 10f;

    internal static ConfigEntry<bool> StrongerSummons;
    internal static ConfigEntry<float> FirstLevelEitr;
    internal static ConfigEntry<float> SecondLevelEitr;
    internal static ConfigEntry<float> BaseHealthCost;
    internal static ConfigEntry<bool> NormalSkeletons;
    internal static ConfigEntry<float> DraugrHealth;
    internal static ConfigEntry<float> DraugrEliteHealth;

    /// <summary>
    /// The staff's shared item data as found in the ObjectDB; ResetCosts writes the baseline costs
    /// into it and IsStaff matches items against its name.
    /// </summary>
    private static ItemDrop.ItemData.SharedData shared;
    /// <summary>
    /// The costs the staff had when its shared data was first seen, used as the top of each level's
    /// cost curve and restored when the cheaper costs are off.
    /// </summary>
    private static float vanillaEitrCost;
    private static float vanillaHealthCost;

    // The creatures each upgrade summons.
    private static GameObject warrior;
    private static GameObject archer;
    private static GameObject draugr;
    private static GameObject draugrElite;
    /// <summary>
    /// Every prefab copy MakeSkeleton and MakeDraugr have built; while it is empty, ApplySummons
    /// knows the copies still need building.
    /// </summary>
    private static readonly List<GameObject> summons = new List<GameObject>();

    /// <summary>
    /// Looked up by reflection so PrepareSummon can run Setup again on a cloned ability with the
    /// original call's arguments.
    /// </summary>
    private static readonly MethodInfo setupSpawn = AccessTools.Method(typeof(SpawnAbility), "Setup");

    /// <summary>
    /// Item types counted as weapons when a skeleton's loadout is stripped and re-armed; anything
    /// else, such as armour, is kept.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData.ItemType> weaponTypes = new HashSet<ItemDrop.ItemData.ItemType>
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
        ItemDrop.ItemData.ItemType.Bow,
    };

    // Set while SpawnAbility.Setup re-runs for the extra summons, so they aren't split again.
    private static bool splitting;

    /// <summary>
    /// Besides registering the options, hooks their changes: summon health or skeleton kind refresh
    /// the prefab stats, and cost settings rewrite the baseline costs, so both take effect without
    /// a restart.
    /// </summary>
    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        FirstLevelEitr = plugin.BindShared("10 - Early Magic", "DeadRaiserLevel1EitrCost", DefaultFirstLevelEitr, new ConfigDescription("Eitr a level 1 Dead Raiser costs to cast, so it works with the 20 eitr from a lesser eitr mead.", new AcceptableValueRange<float>(MinCost, MaxEitrCost)));
        SecondLevelEitr = plugin.BindShared("10 - Early Magic", "DeadRaiserLevel2EitrCost", DefaultSecondLevelEitr, new ConfigDescription("Eitr a level 2 Dead Raiser costs to cast. Higher levels rise evenly from this until they match vanilla's 100 at the highest level.", new AcceptableValueRange<float>(MinCost, MaxEitrCost)));
        BaseHealthCost = plugin.BindShared("10 - Early Magic", "DeadRaiserHealthCost", DefaultBaseHealthCost, new ConfigDescription("Percent of your current health a level 1 Dead Raiser costs to cast. It rises evenly with each level until it matches vanilla's 40% at the highest level.", new AcceptableValueRange<float>(MinCost, MaxHealthCost)));
        StrongerSummons = plugin.BindShared("10 - Early Magic", "DeadRaiserLevelSummons", true, "The Dead Raiser summons stronger undead as it levels up: a skeleton, then a skeleton and an archer, then a draugr, then a draugr elite. Off, it summons like vanilla at every level.");
        NormalSkeletons = plugin.BindShared("10 - Early Magic", "DeadRaiserNormalSkeletons", true, "The skeletons a level 1 or 2 Dead Raiser summons have a normal skeleton's health, weapons and resistances, instead of the much tougher skeleton the vanilla staff summons. Applies to skeletons summoned from then on.");
        DraugrHealth = plugin.BindShared("10 - Early Magic", "DeadRaiserDraugrHealth", DefaultDraugrHealth, new ConfigDescription("Health of the draugr a level 3 Dead Raiser summons, as a multiple of a normal draugr's. Applies to draugr summoned from then on.", new AcceptableValueRange<float>(MinSummonHealth, MaxSummonHealth)));
        DraugrEliteHealth = plugin.BindShared("10 - Early Magic", "DeadRaiserDraugrEliteHealth", DefaultDraugrEliteHealth, new ConfigDescription("Health of the draugr elite a level 4 Dead Raiser summons, as a multiple of a normal draugr elite's. Applies to draugr elites summoned from then on.", new AcceptableValueRange<float>(MinSummonHealth, MaxSummonHealth)));

        NormalSkeletons.SettingChanged += (sender, args) => ApplySummons();
        DraugrHealth.SettingChanged += (sender, args) => ApplySummons();
        DraugrEliteHealth.SettingChanged += (sender, args) => ApplySummons();

        FirstLevelEitr.SettingChanged += (sender, args) => ResetCosts();
        SecondLevelEitr.SettingChanged += (sender, args) => ResetCosts();
        BaseHealthCost.SettingChanged += (sender, args) => ResetCosts();
    }

    /// <summary>
    /// Runs against each ObjectDB; vanilla costs are recorded only when a different shared data
    /// object turns up, because on a repeat call for the same one its fields already hold this
    /// mod's costs and would otherwise be taken as vanilla.
    /// </summary>
    internal static void Apply(ObjectDB db)
    {
        var found = EarlyMagic.SharedOf(db, Prefab);
        if (found?.m_attack != null && found != shared)
        {
            shared = found;
            vanillaEitrCost = found.m_attack.m_attackEitr;
            vanillaHealthCost = found.m_attack.m_attackHealthPercentage;
        }

        ResetCosts();
        ApplySummons();
    }

    // Sets the staff's costs back to their baseline.
    internal static void ResetCosts()
    {
        // The baseline is the level-1 cost with the cheaper costs on, or the recorded vanilla cost
        // with them off; the tooltip finalizer calls back here to restore it after ShowLevelCosts.
        // Before Apply has found the staff there is nothing to write.
        if (shared?.m_attack == null)
        {
            return;
        }

        var cheaper = EarlyMagic.CheaperStaffs.Value;
        shared.m_attack.m_attackEitr = cheaper ? FirstLevelEitr.Value : vanillaEitrCost;
        shared.m_attack.m_attackHealthPercentage = cheaper ? BaseHealthCost.Value : vanillaHealthCost;
    }

    internal static bool IsStaff(ItemDrop.ItemData item)
    {
        // Items are matched by their shared name rather than by reference, and nothing matches
        // until Apply has found the staff.
        return item?.m_shared != null && shared != null && item.m_shared.m_name == shared.m_name;
    }

    private static int Level(ItemDrop.ItemData item)
    {
        // A quality below 1 is treated as level 1.
        return Mathf.Max(FirstLevel, item.m_quality);
    }

    private static float Progress(int level)
    {
        return EarlyMagic.LevelProgress(level, shared.m_maxQuality);
    }

    // Even rise from the lowest value up to vanilla's 100 at the highest level.
    private static float EitrCost(int level)
    {
        // Levels 1 and 2 have their own settings, and a staff whose highest level is 2 or less
        // never goes past the level-2 cost, which also keeps the denominator below at 1 or more.
        if (level <= FirstLevel)
        {
            return FirstLevelEitr.Value;
        }

        if (level == SecondLevel || shared.m_maxQuality <= SecondLevel)
        {
            return SecondLevelEitr.Value;
        }

        // From level 2 the cost climbs linearly to vanilla at the top level: with a highest level
        // of 4 and a vanilla cost of 100, level 3 gives progress (3 - 2) / (4 - 2) = 0.5 and costs
        // 15 + 0.5 × (100 - 15) = 57.5 at the default settings.
        var progress = Mathf.Clamp01((float)(level - SecondLevel) / (shared.m_maxQuality - SecondLevel));
        return Mathf.Lerp(SecondLevelEitr.Value, vanillaEitrCost, progress);
    }

    // Even rise from the lowest value up to vanilla's 40 at the highest level.
    private static float HealthCost(int level)
    {
        // There is no separate level-2 setting here; the weight comes from Progress, and
        // Mathf.Lerp clamps it to 0 to 1, so the cost stays between the base setting and vanilla.
        return Mathf.Lerp(BaseHealthCost.Value, vanillaHealthCost, Progress(level));
    }

    // Mirrors Attack.GetAttackEitr/GetAttackHealth after their skill discount is taken off.
    private static float AfterSkill(float cost, Character character, ItemDrop.ItemData weapon)
    {
        // Reapplies the skill reduction to the replacement cost: a cost of 10 with a skill factor
        // of 0.5 becomes 10 - 10 × 0.33 × 0.5 = 8.35.
        return cost - (cost * SkillDiscount * character.GetSkillFactor(weapon.m_shared.m_skillType));
    }

    internal static void ScaleEitrCost(Character character, ItemDrop.ItemData weapon, ref float cost)
    {
        // The game's result is replaced only for this staff while the cheaper costs are on;
        // otherwise it passes through unchanged.
        if (!EarlyMagic.CheaperStaffs.Value || character == null || !IsStaff(weapon))
        {
            return;
        }

        // The level comes from the item's own quality, so each level is charged its own cost
        // although the shared data holds only the level-1 one.
        cost = AfterSkill(EitrCost(Level(weapon)), character, weapon);
    }

    // The vanilla staffs spend a flat amount of health plus a share of it, so the flat part is added in.
    internal static void ScaleHealthCost(Character character, ItemDrop.ItemData weapon, float flatHealth, ref float cost)
    {
        if (!EarlyMagic.CheaperStaffs.Value || character == null || !IsStaff(weapon))
        {
            return;
        }

        // A share of current health, not maximum: with a flat part of 5, 50 health and a 10%
        // setting, 5 + 50 × 10 / 100 = 10 before the skill reduction.
        var health = flatHealth + (character.GetHealth() * HealthCost(Level(weapon)) / PercentScale);
        cost = AfterSkill(health, character, weapon);
    }

    internal static void ShowLevelCosts(ItemDrop.ItemData item, int level)
    {
        // With the cheaper costs off the tooltip shows what the shared data already holds, which
        // ResetCosts set to vanilla.
        if (!EarlyMagic.CheaperStaffs.Value || !IsStaff(item) || item.m_shared.m_attack == null)
        {
            return;
        }

        item.m_shared.m_attack.m_attackEitr = EitrCost(Mathf.Max(FirstLevel, level));
        item.m_shared.m_attack.m_attackHealthPercentage = HealthCost(Mathf.Max(FirstLevel, level));
    }

    // Builds the prefabs every summon is made from, once, and refreshes their stats.
    private static void ApplySummons()
    {
        // Needs the scene's prefabs, so it does nothing before ZNetScene exists; Apply and the
        // setting handlers call it again later.
        var scene = ZNetScene.instance;
        if (scene == null)
        {
            return;
        }

        // Copies are built only once. If the friendly skeleton is missing nothing is built and
        // summons stays empty, so the next call tries again. A draugr whose source prefab is
        // missing stays null and is not added to summons.
        if (summons.Count == 0)
        {
            var friendly = scene.GetPrefab(FriendlySkeletonPrefab);
            if (friendly == null)
            {
                return;
            }

            warrior = MakeSkeleton(friendly, WarriorSummonPrefab);
            archer = MakeSkeleton(friendly, ArcherSummonPrefab);
            draugr = MakeDraugr(scene.GetPrefab(DraugrPrefab), friendly, DraugrSummonPrefab);
            draugrElite = MakeDraugr(scene.GetPrefab(DraugrElitePrefab), friendly, DraugrEliteSummonPrefab);
        }

        // Stats are refreshed on every call, which is how setting changes reach the existing
        // copies, and every copy is passed to EarlyMagic.Register each time.
        ApplySummonStats(scene);
        foreach (var summon in summons)
        {
            EarlyMagic.Register(summon);
        }
    }

    private static void ApplySummonStats(ZNetScene scene)
    {
        var friendly = scene.GetPrefab(FriendlySkeletonPrefab);
        var normal = scene.GetPrefab(SkeletonPrefab);
        if (friendly == null)
        {
            return;
        }

        // With NormalSkeletons on and a plain skeleton available, the plain skeleton supplies
        // weapons, health and resistances; otherwise the friendly skeleton does.
        var source = NormalSkeletons.Value && normal != null ? normal : friendly;
        // The source is passed first, so its weapons lead the list and are the ones FindWeapon
        // picks; the other two follow as fallbacks, and a null plain skeleton is skipped.
        var equipment = Weapons(source, friendly, normal);
        // The warrior gets the first sword, or else the first weapon that isn't a bow; the archer
        // gets the first bow. If a weapon isn't found, Equip changes nothing and that summon keeps
        // its previous loadout.
        var main = FindWeapon(equipment, item => item.m_skillType == Skills.SkillType.Swords)
                   ?? FindWeapon(equipment, item => item.m_itemType != ItemDrop.ItemData.ItemType.Bow);
        var bow = FindWeapon(equipment, item => item.m_itemType == ItemDrop.ItemData.ItemType.Bow);

        Equip(warrior, friendly, source, main);
        Equip(archer, friendly, source, bow);
        Toughen(draugr, scene.GetPrefab(DraugrPrefab), DraugrHealth.Value);
        Toughen(draugrElite, scene.GetPrefab(DraugrElitePrefab), DraugrEliteHealth.Value);
    }

    // Keeps the friendly skeleton's armour and swaps its weapon, and gives it the health and resistances of the skeleton it's modelled on.
    private static void Equip(GameObject summon, GameObject friendly, GameObject like, GameObject weapon)
    {
        if (summon == null || weapon == null)
        {
            return;
        }

        // Starting from the friendly prefab's list each time, not the summon's own, means repeated
        // calls replace the weapon instead of piling weapons up.
        var defaults = (friendly.GetComponent<Humanoid>().m_defaultItems ?? Array.Empty<GameObject>())
            .Where(item => !IsWeapon(item))
            .ToList();
        defaults.Add(weapon);
        summon.GetComponent<Humanoid>().m_defaultItems = defaults.ToArray();

        // Taken from like, so the same summon switches between plain and friendly skeleton
        // toughness when the setting changes.
        var character = like.GetComponent<Character>();
        var made = summon.GetComponent<Character>();
        made.m_health = character.m_health;
        made.m_damageModifiers = character.m_damageModifiers;
    }

    // The draugr and draugr elite only have their health scaled up from the creature they're copied from.
    private static void Toughen(GameObject summon, GameObject source, float healthMultiplier)
    {
        // Health is always computed from the unchanged source, so a new multiplier sets it afresh
        // rather than compounding: a source with 100 health and the default 2 gives 200.
        var made = summon != null ? summon.GetComponent<Character>() : null;
        var character = source != null ? source.GetComponent<Character>() : null;
        if (made != null && character != null)
        {
            made.m_health = character.m_health * healthMultiplier;
        }
    }

    /// <summary>
    /// Gathers fixed items, random weapons and random set items from each creature in the order
    /// given, then keeps only weapons; duplicates stay and the order is preserved.
    /// </summary>
    private static List<GameObject> Weapons(params GameObject[] creatures)
    {
        var found = new List<GameObject>();
        foreach (var creature in creatures)
        {
            var humanoid = creature != null ? creature.GetComponent<Humanoid>() : null;
            if (humanoid == null)
            {
                continue;
            }

            if (humanoid.m_defaultItems != null)
            {
                found.AddRange(humanoid.m_defaultItems);
            }

            if (humanoid.m_randomWeapon != null)
            {
                found.AddRange(humanoid.m_randomWeapon);
            }

            if (humanoid.m_randomSets != null)
            {
                foreach (var set in humanoid.m_randomSets)
                {
                    if (set?.m_items != null)
                    {
                        found.AddRange(set.m_items);
                    }
                }
            }
        }

        return found.Where(IsWeapon).ToList();
    }

    private static bool IsWeapon(GameObject item)
    {
        // Items without an ItemDrop are not weapons, which lets FindWeapon read the ItemDrop of
        // anything in the filtered list without a check.
        var drop = item != null ? item.GetComponent<ItemDrop>() : null;
        return drop != null && weaponTypes.Contains(drop.m_itemData.m_shared.m_itemType);
    }

    private static GameObject FindWeapon(List<GameObject> weapons, Func<ItemDrop.ItemData.SharedData, bool> match)
    {
        return weapons.FirstOrDefault(weapon => match(weapon.GetComponent<ItemDrop>().m_itemData.m_shared));
    }

    // A friendly skeleton rolls one of its random weapons, and so does the vanilla staff, so
    // the summon is given its own weapon instead.
    private static GameObject MakeSkeleton(GameObject friendly, string name)
    {
        var summon = UnityEngine.Object.Instantiate(friendly, EarlyMagic.Container().transform);
        summon.name = name;

        var humanoid = summon.GetComponent<Humanoid>();
        if (humanoid.m_randomWeapon != null)
        {
            // Array.Resize gives the copy a new empty array, leaving the friendly prefab's arrays
            // as they were; with nothing random left, the only weapon is the one Equip adds to the
            // default items.
            Array.Resize(ref humanoid.m_randomWeapon, 0);
        }

        if (humanoid.m_randomSets != null)
        {
            Array.Resize(ref humanoid.m_randomSets, 0);
        }

        summons.Add(summon);
        return summon;
    }

    // The draugr are copied from themselves, which keeps their look and damage resistances,
    // and the friendly skeleton supplies the faction, AI and taming that make them fight for you.
    private static GameObject MakeDraugr(GameObject source, GameObject friendly, string name)
    {
        if (source == null)
        {
            return null;
        }

        var summon = UnityEngine.Object.Instantiate(source, EarlyMagic.Container().transform);
        summon.name = name;

        // Only the faction comes from the friendly skeleton; the rest of the draugr's stats stay
        // its own until Toughen scales its health.
        var character = summon.GetComponent<Character>();
        var friendlyCharacter = friendly.GetComponent<Character>();
        if (character != null && friendlyCharacter != null)
        {
            character.m_faction = friendlyCharacter.m_faction;
        }

        var ai = summon.GetComponent<MonsterAI>();
        var friendlyAi = friendly.GetComponent<MonsterAI>();
        if (ai != null && friendlyAi != null)
        {
            // These AI flags take the friendly skeleton's values, so the draugr treat players and
            // their buildings as the friendly skeleton does.
            ai.m_enableHuntPlayer = friendlyAi.m_enableHuntPlayer;
            ai.m_attackPlayerObjects = friendlyAi.m_attackPlayerObjects;
        }

        // Each component is added if the draugr lacks it and given the friendly skeleton's
        // serialized settings.
        CopyComponent<Tameable>(friendly, summon);
        CopyComponent<CharacterTimedDestruction>(friendly, summon);

        // Summons drop no loot.
        foreach (var drops in summon.GetComponents<CharacterDrop>())
        {
            // DestroyImmediate removes the component at once, where Destroy would wait for the end
            // of the frame.
            UnityEngine.Object.DestroyImmediate(drops);
        }

        summons.Add(summon);
        return summon;
    }

    private static void CopyComponent<T>(GameObject from, GameObject to) where T : Component
    {
        var component = from.GetComponent<T>();
        if (component == null)
        {
            return;
        }

        var copy = to.GetComponent<T>();
        if (copy == null)
        {
            copy = to.AddComponent<T>();
        }

        var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        foreach (var field in typeof(T).GetFields(flags))
        {
            // Copies the fields Unity would serialize: public ones not marked NonSerialized, and
            // any marked SerializeField; other fields keep the values the component already had.
            if ((field.IsPublic && !field.IsNotSerialized) || field.IsDefined(typeof(SerializeField), true))
            {
                field.SetValue(copy, field.GetValue(component));
            }
        }
    }

    private static GameObject[] Tier(int level)
    {
        GameObject[] tier;
        // Highest tier first: levels 1, 2, 3 and 4 or more raise the warrior, the warrior and
        // archer, the draugr, and the draugr elite.
        if (level >= DraugrEliteLevel)
        {
            tier = new[] { draugrElite };
        }
        else if (level >= DraugrLevel)
        {
            tier = new[] { draugr };
        }
        else if (level >= ArcherLevel)
        {
            tier = new[] { warrior, archer };
        }
        else
        {
            tier = new[] { warrior };
        }

        // Creatures whose copy could not be built are dropped, so a tier can come back shorter or
        // empty.
        return tier.Where(summon => summon != null).ToArray();
    }

    // The cast summons the tier's first creature; each further one gets a copy of the ability,
    // which is set up again on its own.
    internal static void PrepareSummon(SpawnAbility ability, ItemDrop.ItemData weapon, object[] setupArgs)
    {
        // splitting is true while Setup runs on a clone below, so the clone keeps the single
        // creature given to it instead of splitting again.
        if (!StrongerSummons.Value || splitting || ability == null || !IsStaff(weapon))
        {
            return;
        }

        var tier = Tier(Level(weapon));
        if (tier.Length == 0)
        {
            return;
        }

        // The original ability keeps the first creature; each later one gets a clone placed where
        // the original is.
        Summon(ability, tier[0]);
        for (var i = 1; i < tier.Length; i++)
        {
            var extra = UnityEngine.Object.Instantiate(ability.gameObject, ability.transform.position, ability.transform.rotation);
            var copy = extra.GetComponent<SpawnAbility>();
            Summon(copy, tier[i]);

            splitting = true;
            try
            {
                // The clone is set up with the same arguments as the original call. finally clears
                // splitting even if Setup throws; otherwise every later cast would be skipped.
                setupSpawn.Invoke(copy, setupArgs);
            }
            finally
            {
                splitting = false;
            }
        }
    }

    private static void Summon(SpawnAbility ability, GameObject prefab)
    {
        // Replaces the prefab list and pins the count, so each ability raises exactly one of the
        // given creature.
        ability.m_spawnPrefab = new[] { prefab };
        ability.m_minToSpawn = SingleSummon;
        ability.m_maxToSpawn = SingleSummon;
    }
}

// The eitr a cast costs.
[HarmonyPatch]
internal static class DeadRaiserEitrPatch
{
    private const int ParameterCount = 2;

    private static MethodBase TargetMethod()
    {
        // Chosen by its two parameters, which reach the postfix by position as the character and
        // the weapon.
        return AccessTools.GetDeclaredMethods(typeof(Attack)).First(method => method.Name == "GetAttackEitr" && method.GetParameters().Length == ParameterCount);
    }

    private static void Postfix(Character __0, ItemDrop.ItemData __1, ref float __result)
    {
        DeadRaiser.ScaleEitrCost(__0, __1, ref __result);
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackHealth")]
internal static class DeadRaiserHealthPatch
{
    /// <summary>
    /// The triple-underscore parameters read the Attack's own m_character, m_weapon and
    /// m_attackHealth fields; m_attackHealth is the flat part of the health cost.
    /// </summary>
    private static void Postfix(Character ___m_character, ItemDrop.ItemData ___m_weapon, float ___m_attackHealth, ref float __result)
    {
        DeadRaiser.ScaleHealthCost(___m_character, ___m_weapon, ___m_attackHealth, ref __result);
    }
}

// The hover on a staff reads its cost from its own shared data, so each level's cost is swapped onto
// that, and put back once the tooltip is built.
[HarmonyPatch]
internal static class DeadRaiserTooltipPatch
{
    private static MethodBase TargetMethod()
    {
        // The static GetTooltip is chosen; its first two arguments, the item and the level shown,
        // reach the prefix by position.
        return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)).First(method => method.Name == "GetTooltip" && method.IsStatic);
    }

    private static void Prefix(ItemDrop.ItemData __0, int __1)
    {
        DeadRaiser.ShowLevelCosts(__0, __1);
    }

    private static void Finalizer(ItemDrop.ItemData __0)
    {
        // A finalizer runs even if building the tooltip throws, so the staff's baseline costs are
        // always put back.
        if (DeadRaiser.IsStaff(__0))
        {
            DeadRaiser.ResetCosts();
        }
    }
}

// Staffs raise from a prefab list on the spawned ability, so the list is edited before the ability sets up.
[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
internal static class DeadRaiserSummonPatch
{
    /// <summary>
    /// __4 is Setup's fifth argument, the weapon used for the cast, and __args is the whole
    /// argument array that PrepareSummon passes on to its clones.
    /// </summary>
    private static void Prefix(SpawnAbility __instance, ItemDrop.ItemData __4, object[] __args)
    {
        DeadRaiser.PrepareSummon(__instance, __4, __args);
    }
}
