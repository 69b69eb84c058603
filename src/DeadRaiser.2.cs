/*
 * Reworks the skeleton staff so its eitr cost, health cost and summons depend on the item's
 * quality level. Bind registers config entries whose changes re-run ResetCosts or ApplySummons,
 * and Apply, given the ObjectDB, remembers the staff's vanilla costs, resets the shared costs to
 * level 1 values and builds the summon prefabs. Harmony postfixes on the attack cost getters pass
 * through ScaleEitrCost and ScaleHealthCost, which swap in the level's cost less a skill discount.
 * A tooltip prefix writes the level's costs onto the item's shared data, and its finalizer calls
 * ResetCosts afterwards. A prefix on SpawnAbility.Setup points the ability at the level's first
 * summon and, for each further summon, clones the ability and invokes Setup on the clone under a
 * reentrancy flag.
 */
namespace CoreOverhaul;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// Tunes the skeleton staff. Each level has its own eitr and health cost and
/// raises its own summons, which are copies of creatures the game already has,
/// so every animation, collider and behaviour is the game's own.
internal static class DeadRaiser {
  internal const string Prefab = "StaffSkeleton";
  private const string FriendlySkeletonPrefab = "Skeleton_Friendly";
  private const string SkeletonPrefab = "Skeleton";
  private const string DraugrPrefab = "Draugr";
  private const string DraugrElitePrefab = "Draugr_Elite";
  /// <summary>
  /// Names given to the cloned prefabs, each of which is passed to EarlyMagic.Register.
  /// </summary>
  private const string WarriorSummonPrefab = "CoreOverhaul_SkeletonWarrior";
  private const string ArcherSummonPrefab = "CoreOverhaul_SkeletonArcher";
  private const string DraugrSummonPrefab = "CoreOverhaul_DraugrSummon";
  private const string DraugrEliteSummonPrefab = "CoreOverhaul_DraugrEliteSummon";
  /// <summary>
  /// Thresholds read by Tier: level 1 raises a warrior, 2 adds an archer, 3 raises a draugr, and 4
  /// or higher a draugr elite.
  /// </summary>
  private const int FirstLevel = 1;
  private const int ArcherLevel = 2;
  private const int DraugrLevel = 3;
  private const int DraugrEliteLevel = 4;
  private const int SingleSummon = 1;
  private const int SecondLevel = 2;
  private const float DefaultFirstLevelEitr = 10f;
  private const float DefaultSecondLevelEitr = 15f;
  private const float DefaultBaseHealthCost = 10f;
  private const float MinCost = 0f;
  private const float MaxEitrCost = 200f;
  private const float MaxHealthCost = 100f;
  private const float PercentScale = 100f;
  /// <summary>
  /// AfterSkill removes cost times this times the skill factor, so a full factor of 1 cuts 15 to
  /// 10.05.
  /// </summary>
  private const float SkillDiscount = 0.33f;
  private const float DefaultDraugrHealth = 2f;
  private const float DefaultDraugrEliteHealth = 3f;
  private const float MinSummonHealth = 0.5f;
  private const float MaxSummonHealth = 10f;

  internal static ConfigEntry<float> FirstLevelEitr = null!;
  internal static ConfigEntry<float> SecondLevelEitr = null!;
  internal static ConfigEntry<float> BaseHealthCost = null!;
  internal static ConfigEntry<bool> NormalSkeletons = null!;
  internal static ConfigEntry<float> DraugrHealth = null!;
  internal static ConfigEntry<float> DraugrEliteHealth = null!;
  /// <summary>
  /// Handle to SpawnAbility.Setup, which PrepareSummon invokes on each extra ability clone.
  /// </summary>
  private static readonly MethodInfo setupSpawn =
      AccessTools.Method(typeof(SpawnAbility), "Setup");
  /// <summary>
  /// Item types counted as weapons. Other items, such as armour, are never stripped from default
  /// items and never chosen as a summon's weapon.
  /// </summary>
  private static readonly HashSet<ItemDrop.ItemData.ItemType> weaponTypes = new() {
    ItemDrop.ItemData.ItemType.OneHandedWeapon,
    ItemDrop.ItemData.ItemType.TwoHandedWeapon,
    ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
    ItemDrop.ItemData.ItemType.Bow,
  };
  /// <summary>
  /// Every cloned summon prefab. Empty means nothing is built yet, so ApplySummons builds the
  /// clones only on its first successful call.
  /// </summary>
  private static readonly List<GameObject> summons = [];

  /// <summary>
  /// The staff's shared data, found by Apply. While it is null, IsStaff is false and every patch
  /// leaves the game's values alone.
  /// </summary>
  private static ItemDrop.ItemData.SharedData? shared;
  /// <summary>
  /// Costs read before this class overwrote them. They are the end points the level interpolation
  /// reaches at the highest level.
  /// </summary>
  private static float vanillaEitrCost;
  private static float vanillaHealthCost;
  private static GameObject? warrior;
  private static GameObject? archer;
  private static GameObject? draugr;
  private static GameObject? draugrElite;
  /// <summary>
  /// True only while PrepareSummon invokes Setup on a clone, so the prefix that call re-enters
  /// returns at once instead of splitting again.
  /// </summary>
  private static bool splitting;

  /// <summary>
  /// The entries stay null until this runs, so it has to come before Apply or any patch. Cost
  /// settings call ResetCosts and summon settings call ApplySummons, so edits take effect while the
  /// game runs.
  /// </summary>
  internal static void Bind(CoreOverhaulPlugin plugin) {
    string magic = "08 - Early Magic";
    FirstLevelEitr = plugin.BindShared(magic, "DeadRaiserLevel1EitrCost",
        DefaultFirstLevelEitr,
        new ConfigDescription(
            "Eitr a level 1 Dead Raiser costs to cast, so it works with " +
            "the 20 eitr from a lesser eitr mead.",
            new AcceptableValueRange<float>(MinCost, MaxEitrCost)));
    SecondLevelEitr = plugin.BindShared(magic, "DeadRaiserLevel2EitrCost",
        DefaultSecondLevelEitr,
        new ConfigDescription(
            "Eitr a level 2 Dead Raiser costs to cast. Higher levels rise " +
            "evenly from this until they match vanilla's 100 at " +
            "the highest level.",
            new AcceptableValueRange<float>(MinCost, MaxEitrCost)));
    BaseHealthCost = plugin.BindShared(magic, "DeadRaiserHealthCost",
        DefaultBaseHealthCost,
        new ConfigDescription(
            "Percent of your current health a level 1 Dead Raiser costs to " +
            "cast. It rises evenly with each level until it matches " +
            "vanilla's 40% at the highest level.",
            new AcceptableValueRange<float>(MinCost, MaxHealthCost)));
    NormalSkeletons = plugin.BindShared(magic, "DeadRaiserNormalSkeletons",
        true,
        $"The skeletons a level 1 or {SecondLevel} Dead Raiser summons have " +
        "a normal skeleton's health, weapons and resistances, instead of " +
        "the much tougher skeleton the vanilla staff summons. Applies to " +
        "skeletons summoned from then on.");
    DraugrHealth = plugin.BindShared(magic, "DeadRaiserDraugrHealth",
        DefaultDraugrHealth,
        new ConfigDescription(
            "Health of the draugr a level " +
            $"{DraugrLevel} Dead Raiser summons, as a multiple of a normal " +
            "draugr's. Applies to draugr summoned from then on.",
            new AcceptableValueRange<float>(MinSummonHealth,
                                            MaxSummonHealth)));
    DraugrEliteHealth = plugin.BindShared(magic, "DeadRaiserDraugrEliteHealth",
        DefaultDraugrEliteHealth,
        new ConfigDescription(
            "Health of the draugr elite a level " +
            $"{DraugrEliteLevel} Dead Raiser summons, as a multiple of a " +
            "normal draugr elite's. Applies to draugr elites summoned from " +
            "then on.",
            new AcceptableValueRange<float>(MinSummonHealth,
                                            MaxSummonHealth)));
    NormalSkeletons.SettingChanged +=
        (_, _) => ApplySummons();
    DraugrHealth.SettingChanged +=
        (_, _) => ApplySummons();
    DraugrEliteHealth.SettingChanged +=
        (_, _) => ApplySummons();
    FirstLevelEitr.SettingChanged +=
        (_, _) => ResetCosts();
    SecondLevelEitr.SettingChanged +=
        (_, _) => ResetCosts();
    BaseHealthCost.SettingChanged +=
        (_, _) => ResetCosts();
  }

  /// <summary>
  /// New shared data is only adopted when it has an attack and differs from the remembered object.
  /// Repeated calls with the same data keep the first vanilla costs instead of reading back this
  /// mod's level 1 values.
  /// </summary>
  internal static void Apply(ObjectDB db) {
    ItemDrop.ItemData.SharedData? data = EarlyMagic.SharedOf(db, Prefab);
    if (data?.m_attack != null && data != shared) {
      // remember the vanilla cost now, before this mod changes it, so every
      // refresh works from the vanilla cost rather than from one it already
      // changed
      shared = data;
      vanillaEitrCost = data.m_attack.m_attackEitr;
      vanillaHealthCost = data.m_attack.m_attackHealthPercentage;
    }
    // Runs even when the data is unchanged, so the level 1 values always end up on the shared
    // data.
    ResetCosts();
    ApplySummons();
  }

  /// Puts the shared cost back to the level 1 values.
  internal static void ResetCosts() {
    if (shared?.m_attack == null) {
      return;
    }
    // The shared data holds only level 1 values. Higher levels come from the cost patches at cast
    // time and from ShowLevelCosts in the tooltip.
    shared.m_attack.m_attackEitr = FirstLevelEitr.Value;
    shared.m_attack.m_attackHealthPercentage = BaseHealthCost.Value;
  }

  /// Whether an item is our staff, by the name its shared data carries.
  internal static bool IsStaff(ItemDrop.ItemData? item) {
    // Compares by m_name, so an item counts as the staff whenever its shared name matches, even if
    // it carries a separate SharedData object.
    return item?.m_shared != null && shared != null &&
           item.m_shared.m_name == shared.m_name;
  }

  private static int Level(ItemDrop.ItemData item) {
    // A quality of 0 or less is treated as level 1.
    return Mathf.Max(FirstLevel, item.m_quality);
  }

  private static float Progress(int level) {
    return EarlyMagic.LevelProgress(level, shared!.m_maxQuality);
  }

  // levels 1 and 2 have their own costs; higher levels rise evenly from
  // level 2's cost to vanilla's at the highest level
  private static float EitrCost(int level) {
    if (level <= FirstLevel) {
      return FirstLevelEitr.Value;
    }
    // When the highest level is 2 or less, every level above 1 uses level 2's cost, and the
    // division below never gets a zero or negative divisor.
    if (level == SecondLevel || shared!.m_maxQuality <= SecondLevel) {
      return SecondLevelEitr.Value;
    }
    // For example, with a highest level of 4, level 3 gives t = (3 - 2) / (4 - 2) = 0.5, halfway
    // between the level 2 cost and vanilla's, and level 4 gives exactly vanilla's.
    float t = Mathf.Clamp01((float)(level - SecondLevel) /
                            (shared!.m_maxQuality - SecondLevel));
    return Mathf.Lerp(SecondLevelEitr.Value, vanillaEitrCost, t);
  }

  private static float HealthCost(int level) {
    // Unlike eitr, health has no separate level 2 step: it runs from the base percentage to
    // vanilla's by EarlyMagic.LevelProgress against the highest level.
    return Mathf.Lerp(BaseHealthCost.Value, vanillaHealthCost, Progress(level));
  }

  /// <summary>
  /// For example, a cost of 10 with a skill factor of 0.5 becomes 10 - 10 * 0.33 * 0.5 = 8.35.
  /// </summary>
  private static float AfterSkill(float cost, Character character, ItemDrop.ItemData weapon) {
    return cost - (cost * SkillDiscount *
                   character.GetSkillFactor(weapon.m_shared.m_skillType));
  }

  /// Swaps the eitr the staff costs for the level's own.
  internal static void ScaleEitrCost(Character? character,
                                     ItemDrop.ItemData? weapon,
                                     ref float cost) {
    // For any other weapon, the cost the game computed stays as it is.
    if (character == null || !IsStaff(weapon)) {
      return;
    }
    // keeps the skill discount vanilla applies
    cost = AfterSkill(EitrCost(Level(weapon!)), character, weapon!);
  }

  /// Swaps the health the staff costs for the level's own.
  internal static void ScaleHealthCost(Character? character,
                                       ItemDrop.ItemData? weapon,
                                       float flatHealth,
                                       ref float cost) {
    // Non-staff attacks keep the game's health cost.
    if (character == null || !IsStaff(weapon)) {
      return;
    }
    // replaces the whole cost rather than a piece of it
    float full = flatHealth +
                 character.GetHealth() * HealthCost(Level(weapon!)) / PercentScale;
    // For example, with no flat cost, 50 current health and a 10% level cost, full is 5, and a
    // skill factor of 0.2 brings it to 5 - 5 * 0.33 * 0.2 = 4.67.
    cost = AfterSkill(full, character, weapon!);
  }

  /// Puts the level's costs on an (upgraded) item instance so the tooltip shows
  /// them.
  internal static void ShowLevelCosts(ItemDrop.ItemData? item, int level) {
    // These values are written into the item's shared data. The tooltip patch's finalizer calls
    // ResetCosts once the tooltip is built.
    if (!IsStaff(item) || item!.m_shared.m_attack == null) {
      return;
    }
    // Uses the level the tooltip asks for, not the item's quality, raised to at least 1.
    item.m_shared.m_attack.m_attackEitr = EitrCost(Mathf.Max(FirstLevel, level));
    item.m_shared.m_attack.m_attackHealthPercentage =
        HealthCost(Mathf.Max(FirstLevel, level));
  }

  private static void ApplySummons() {
    ZNetScene? scene = ZNetScene.instance;
    // Without a scene nothing happens. A later Apply or setting change tries again.
    if (scene == null) {
      return;
    }
    // If the friendly skeleton is missing, this returns before any clone exists, so the next call
    // retries. A missing draugr source leaves that clone null, and Tier skips it.
    if (summons.Count == 0) {
      GameObject? friendly = scene.GetPrefab(FriendlySkeletonPrefab);
      if (friendly == null) {
        return;
      }
      warrior = MakeSkeleton(friendly, WarriorSummonPrefab);
      archer = MakeSkeleton(friendly, ArcherSummonPrefab);
      draugr = MakeDraugr(scene.GetPrefab(DraugrPrefab), friendly,
                          DraugrSummonPrefab);
      draugrElite = MakeDraugr(scene.GetPrefab(DraugrElitePrefab), friendly,
                               DraugrEliteSummonPrefab);
    }
    // Stats are re-applied on every call, so a changed setting reaches the existing clones.
    ApplySummonStats(scene);
    foreach (GameObject summon in summons) {
      EarlyMagic.Register(summon);
    }
  }

  /// Gives each skeleton a normal skeleton's loadout and health, or the
  /// friendly skeleton's when the change is off, and toughens the draugr.
  private static void ApplySummonStats(ZNetScene scene) {
    GameObject? friendly = scene.GetPrefab(FriendlySkeletonPrefab);
    GameObject? skeleton = scene.GetPrefab(SkeletonPrefab);
    if (friendly == null) {
      return;
    }
    // The normal skeleton serves as the model only when the setting is on and its prefab exists.
    // Otherwise the friendly skeleton is the model, which undoes the change.
    GameObject like = NormalSkeletons.Value && skeleton != null
        ? skeleton : friendly;
    // Candidates come from the model first, then the friendly and normal skeletons. Because
    // FindWeapon takes the first match, the model's weapons win.
    List<GameObject> weapons = Weapons(like, friendly, skeleton);
    // Takes the first sword, or failing that, the first weapon that is not a bow.
    GameObject? sword = FindWeapon(weapons,
        item => item.m_skillType == Skills.SkillType.Swords)
        ?? FindWeapon(weapons, item => item.m_itemType !=
                                       ItemDrop.ItemData.ItemType.Bow);
    GameObject? bow = FindWeapon(weapons,
        item => item.m_itemType == ItemDrop.ItemData.ItemType.Bow);
    // Changes go onto the prefab clones, so only creatures raised afterwards are affected.
    Equip(warrior!, friendly, like, sword);
    Equip(archer!, friendly, like, bow);
    // For example, a multiplier of 2 gives the clone twice the game draugr's health.
    Toughen(draugr!, scene.GetPrefab(DraugrPrefab), DraugrHealth.Value);
    Toughen(draugrElite!, scene.GetPrefab(DraugrElitePrefab),
            DraugrEliteHealth.Value);
  }

  /// <summary>
  /// Starts from the friendly skeleton's list each time, not the summon's current one, so repeated
  /// calls never pile up weapons. Nothing changes when no weapon was found.
  /// </summary>
  private static void Equip(GameObject summon, GameObject friendly,
                            GameObject like, GameObject? weapon) {
    if (summon == null || weapon == null) {
      return;
    }
    // the default weapons are replaced rather than added to, or ours would
    // stand beside the friendly skeleton's own; the armour stays
    List<GameObject> defaults =
        (friendly.GetComponent<Humanoid>().m_defaultItems ?? new GameObject[0])
            .Where(item => !IsWeapon(item)).ToList();
    defaults.Add(weapon);
    Humanoid realize = summon.GetComponent<Humanoid>();
    realize.m_defaultItems = defaults.ToArray();
    Character source = like.GetComponent<Character>();
    Character owner = summon.GetComponent<Character>();
    // Health and damage modifiers come from the model, so turning the setting off restores the
    // friendly skeleton's values.
    owner.m_health = source.m_health;
    owner.m_damageModifiers = source.m_damageModifiers;
  }

  private static void Toughen(GameObject summon, GameObject? source,
                              float healthMultiplier) {
    // Skips silently if either object or its Character is missing.
    Character? owner = summon != null
        ? summon.GetComponent<Character>() : null;
    Character? basic = source != null
        ? source.GetComponent<Character>() : null;
    if (owner != null && basic != null) {
      owner.m_health = basic.m_health * healthMultiplier;
    }
  }

  /// <summary>
  /// Gathers default items, random weapons and items from every random set, skipping null creatures
  /// and non-humanoids, then keeps only weapon types. The list may be empty.
  /// </summary>
  private static List<GameObject> Weapons(params GameObject?[] creatures) {
    List<GameObject> found = new();
    foreach (GameObject? creature in creatures) {
      Humanoid? humanoid = creature != null ? creature.GetComponent<Humanoid>()
                                            : null;
      if (humanoid == null) {
        continue;
      }
      if (humanoid.m_defaultItems != null) {
        found.AddRange(humanoid.m_defaultItems);
      }
      if (humanoid.m_randomWeapon != null) {
        found.AddRange(humanoid.m_randomWeapon);
      }
      if (humanoid.m_randomSets != null) {
        foreach (Humanoid.ItemSet set in humanoid.m_randomSets) {
          if (set?.m_items != null) {
            found.AddRange(set.m_items);
          }
        }
      }
    }
    return found.Where(IsWeapon).ToList();
  }

  private static bool IsWeapon(GameObject? item) {
    ItemDrop? drop = item != null ? item.GetComponent<ItemDrop>() : null;
    return drop != null && weaponTypes.Contains(drop.m_itemData.m_shared.m_itemType);
  }

  /// <summary>
  /// Every entry has already passed IsWeapon, so it has an ItemDrop. Returns null when nothing
  /// matches.
  /// </summary>
  private static GameObject? FindWeapon(List<GameObject> weapons,
                                        Func<ItemDrop.ItemData.SharedData, bool> match) {
    return weapons.FirstOrDefault(weapon =>
        match(weapon.GetComponent<ItemDrop>().m_itemData.m_shared));
  }

  /// <summary>
  /// Clones the friendly skeleton under EarlyMagic's container. Its random weapons and sets are
  /// emptied, so only the default items that Equip sets decide its loadout.
  /// </summary>
  private static GameObject MakeSkeleton(GameObject friendly, string name) {
    GameObject skeleton = UnityEngine.Object.Instantiate(friendly,
                                                         EarlyMagic.Container().transform);
    skeleton.name = name;
    Humanoid humanoid = skeleton.GetComponent<Humanoid>();
    if (humanoid.m_randomWeapon != null) {
      Array.Resize(ref humanoid.m_randomWeapon, 0);
    }
    if (humanoid.m_randomSets != null) {
      Array.Resize(ref humanoid.m_randomSets, 0);
    }
    summons.Add(skeleton);
    return skeleton;
  }

  /// <summary>
  /// Clones the game's draugr and gives it the friendly skeleton's faction and player-targeting
  /// flags, so it sides with the player. Returns null when the source prefab is absent.
  /// </summary>
  private static GameObject? MakeDraugr(GameObject? source, GameObject friendly,
                                        string name) {
    if (source == null) {
      return null;
    }
    GameObject summon = UnityEngine.Object.Instantiate(source,
                                                       EarlyMagic.Container().transform);
    summon.name = name;
    Character character = summon.GetComponent<Character>();
    Character owner = friendly.GetComponent<Character>();
    if (character != null && owner != null) {
      character.m_faction = owner.m_faction;
    }
    MonsterAI brain = summon.GetComponent<MonsterAI>();
    MonsterAI to = friendly.GetComponent<MonsterAI>();
    if (brain != null && to != null) {
      brain.m_enableHuntPlayer = to.m_enableHuntPlayer;
      brain.m_attackPlayerObjects = to.m_attackPlayerObjects;
    }
    // the summon takes the friendly skeleton's taming and timed end, and
    // drops nothing
    CopyComponent<Tameable>(friendly, summon);
    CopyComponent<CharacterTimedDestruction>(friendly, summon);
    foreach (CharacterDrop drop in summon.GetComponents<CharacterDrop>()) {
      UnityEngine.Object.DestroyImmediate(drop);
    }
    summons.Add(summon);
    return summon;
  }

  /// <summary>
  /// Adds the component to the target if it lacks one, then copies each field Unity would
  /// serialize: public fields not marked NonSerialized, and fields marked SerializeField. The Unity
  /// bool check treats a missing source as absent.
  /// </summary>
  private static void CopyComponent<T>(GameObject from, GameObject to)
      where T : Component {
    T? source = from.GetComponent<T>();
    if (!source) {
      return;
    }
    T copy = to.GetComponent<T>();
    if (!copy) {
      copy = to.AddComponent<T>();
    }
    foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance |
                                                    BindingFlags.Public |
                                                    BindingFlags.NonPublic)) {
      if ((field.IsPublic && !field.IsNotSerialized) ||
          field.IsDefined(typeof(UnityEngine.SerializeField), inherit: true)) {
        field.SetValue(copy, field.GetValue(source));
      }
    }
  }

  // level 2 adds an archer to the warrior; the top two levels raise a single
  // draugr instead
  private static GameObject[] Tier(int level) {
    // For example, level 2 gives [warrior, archer] and level 5 gives [draugrElite]. Clones that
    // were never built are dropped, so the result can be empty.
    GameObject?[] tier = level >= DraugrEliteLevel ? [draugrElite]
                       : level >= DraugrLevel ? [draugr]
                       : level >= ArcherLevel ? [warrior, archer]
                       : [warrior];
    return tier.Where(summon => summon != null).ToArray()!;
  }

  /// Raises one copy of the ability per extra summon, by setting up a whole
  /// ability for each, so everything the game does to an ability on cast
  /// happens for every copy.
  internal static void PrepareSummon(SpawnAbility ability, ItemDrop.ItemData? weapon,
                                     object[] setupArgs) {
    // Re-entered calls from a clone's Setup return here, so each clone goes through the game's
    // setup unchanged.
    if (splitting || ability == null || !IsStaff(weapon)) {
      return;
    }
    GameObject[] summons = Tier(Level(weapon!));
    if (summons.Length == 0) {
      return;
    }
    // The original ability keeps the first summon, and the game's Setup continues on it after this
    // prefix. Each extra is a clone of the ability's object at the same position, given one summon
    // and set up with the same argument array.
    Summon(ability, summons[0]);
    for (int i = 1; i < summons.Length; i++) {
      SpawnAbility extra = UnityEngine.Object.Instantiate(ability.gameObject,
          ability.transform.position, ability.transform.rotation)
          .GetComponent<SpawnAbility>();
      Summon(extra, summons[i]);
      splitting = true;
      try {
        setupSpawn.Invoke(extra, setupArgs);
      } finally {
        // Cleared in finally, so a throwing Setup cannot leave splitting stuck on and block later
        // casts.
        splitting = false;
      }
    }
  }

  private static void Summon(SpawnAbility ability, GameObject prefab) {
    // Each ability spawns exactly one of its one prefab.
    ability.m_spawnPrefab = [prefab];
    ability.m_minToSpawn = SingleSummon;
    ability.m_maxToSpawn = SingleSummon;
  }
}

/// Overrides the eitr a staff summon costs, so each level's own is paid.
[HarmonyPatch]
internal static class DeadRaiserEitrPatch {
  /// <summary>
  /// Selects the two-parameter GetAttackEitr, whose arguments are read by position as the character
  /// and the weapon.
  /// </summary>
  private const int ParameterCount = 2;

  private static MethodBase TargetMethod() {
    return AccessTools.GetDeclaredMethods(typeof(Attack))
        .First(method => method.Name == nameof(Attack.GetAttackEitr) &&
                         method.GetParameters().Length == ParameterCount);
  }

  private static void Postfix(Character __0, ItemDrop.ItemData __1, ref float __result) {
    DeadRaiser.ScaleEitrCost(__0, __1, ref __result);
  }
}

/// Overrides the health the staff costs, so each level's own is paid.
[HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackHealth))]
internal static class DeadRaiserHealthPatch {
  /// <summary>
  /// The triple-underscore names read the Attack instance's own fields. The flat health field is
  /// passed as the fixed part of the cost.
  /// </summary>
  private static void Postfix(Character ___m_character, ItemDrop.ItemData ___m_weapon,
                              float ___m_attackHealth, ref float __result) {
    DeadRaiser.ScaleHealthCost(___m_character, ___m_weapon, ___m_attackHealth, ref __result);
  }
}

/// Shows the level's own costs in the inventory tooltip, and puts the shared
/// costs back afterwards.
[HarmonyPatch]
internal static class DeadRaiserTooltipPatch {
  /// <summary>
  /// Targets the static GetTooltip, whose first two arguments are read as the item and the quality
  /// level.
  /// </summary>
  private static MethodBase TargetMethod() {
    return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
        .First(method => method.Name == nameof(ItemDrop.ItemData.GetTooltip) &&
                         method.IsStatic);
  }

  private static void Prefix(ItemDrop.ItemData __0, int __1) {
    DeadRaiser.ShowLevelCosts(__0, __1);
  }

  /// <summary>
  /// A finalizer runs even if the tooltip throws, so the level 1 costs always return, but only when
  /// the item is the staff.
  /// </summary>
  private static void Finalizer(ItemDrop.ItemData __0) {
    if (DeadRaiser.IsStaff(__0)) {
      DeadRaiser.ResetCosts();
    }
  }
}

/// Makes the staff summon more than one creature, by raising one copy per
/// extra creature from the ability before vanilla's setup runs, so every copy
/// goes through the same setup.
[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
internal static class DeadRaiserSummonPatch {
  /// <summary>
  /// The fifth Setup argument is read as the weapon. The whole argument array is kept so each clone
  /// can be set up with the same values.
  /// </summary>
  private static void Prefix(SpawnAbility __instance, ItemDrop.ItemData __4,
                             object[] __args) {
    DeadRaiser.PrepareSummon(__instance, __4, __args);
  }
}
