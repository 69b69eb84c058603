/*
 * Declares and binds the parry, stagger, shield and debug settings. Bind, BindShields and
 * BindDebug must run before any entry is read, since every field stays null until its method runs.
 * Most entries go through the plugin's BindShared, while LogStagger is bound directly on the
 * plugin's Config. Change handlers reapply shield or parry adrenaline data, or clear
 * CreatureTier's caches, so edited values take effect in a running game.
 */
using BepInEx.Configuration;

namespace CoreOverhaul
{
  internal static class ParryConfig
  {
    internal static ConfigEntry<float> ParryWindow, ParryStaminaCost;
    internal static ConfigEntry<bool> ParryNegatesDamage, AnyBlockerCanParry, FistsCanParry, LogStagger, StaggerNeedsBlockSkill;

    /// <summary>
    /// Both strings are parsed by CreatureTier into cached dictionaries, which change handlers in
    /// Bind clear so they are parsed again on the next lookup.
    /// </summary>
    internal static ConfigEntry<string> StaggerSkill, CreatureBiomes;
    internal static ConfigEntry<int> StaggerChanceLevels;
    internal static ConfigEntry<float> StaggerChancePerBlockLevel, StaggerNearChance, StaggerSizeLevels;
    /// <summary>
    /// Used in CreatureTier.SizeLevels as the plus or minus bound on size levels.
    /// </summary>
    internal static ConfigEntry<int> StaggerSizeLimit;
    internal static ConfigEntry<float> StaggerWoundedChance;

    internal static ConfigEntry<bool> ShieldArmorWhileBlocking, WeaponArmorWhileBlocking, RemoveShieldParryBonus, AdrenalineFromAnyParry;
    internal static ConfigEntry<float> ShieldArmorMultiplier, WeaponArmorMultiplier;
    internal static ConfigEntry<float> BucklerPenalty, RoundPenalty, TowerPenalty;

    /// <summary>
    /// Binds the parrying and stagger entries and hooks their change handlers.
    /// </summary>
    internal static void Bind(CoreOverhaulPlugin plugin)
    {
      // Default 0.15 seconds, allowed range 0.05 to 0.5.
      ParryWindow = plugin.BindShared(CombatSection, "ParryWindow", DefaultParryWindow,
          new ConfigDescription("Seconds after raising your block that a hit counts as a parry. Vanilla is 0.25.",
              new AcceptableValueRange<float>(MinParryWindow, MaxParryWindow)));
      // Allowed range 0 to 3, default 1.
      ParryStaminaCost = plugin.BindShared(CombatSection, "ParryStaminaCost", DefaultParryStaminaCost,
          new ConfigDescription("Stamina a parry costs, as a share of what blocking the same hit would cost. 1 is the same as a block and 0 makes parries free. Without enough stamina the hit is blocked normally instead of parried.",
              new AcceptableValueRange<float>(MinParryStaminaCost, MaxParryStaminaCost)));
      ParryNegatesDamage = plugin.BindShared(CombatSection, "ParryNegatesDamage", true,
          "A successful parry, with any weapon or shield, stops all of the hit's damage.");
      AnyBlockerCanParry = plugin.BindShared(CombatSection, "AnyBlockerCanParry", true,
          "Every weapon and shield can parry, including tower shields and anything else with no parry bonus.");
      FistsCanParry = plugin.BindShared(CombatSection, "FistsCanParry", false,
          "Allows parrying while blocking with your bare fists, with no weapon or shield in your hands.");

      // CreatureTier.Levels reads this; biomes missing from the list need level 0, and pairs that
      // fail to parse are skipped.
      StaggerSkill = plugin.BindShared(CombatSection, "StaggerBlockSkill",
          "Meadows=10,BlackForest=20,Swamp=30,Mountain=40,Plains=50,Mistlands=60,AshLands=70,DeepNorth=80,Ocean=30",
          "Comma separated Biome=Level pairs. The Block skill a parry needs to always stagger a creature from that biome, before its size is counted.");
      // Allowed range 0 to 100 levels, default 20.
      StaggerChanceLevels = plugin.BindShared(CombatSection, "StaggerChanceLevels", DefaultStaggerChanceLevels,
          new ConfigDescription("How many levels below what a creature needs your parries start getting the extra chance from StaggerNearChance. 0 turns the extra chance off.",
              new AcceptableValueRange<int>(MinStaggerChanceLevels, MaxStaggerChanceLevels)));
      // Allowed range 0 to 0.01 per level, default 0.003, so Block 100 gives 0.3.
      StaggerChancePerBlockLevel = plugin.BindShared(CombatSection, "StaggerChancePerBlockLevel", DefaultStaggerChancePerBlockLevel,
          new ConfigDescription("Below what a creature needs, every parry still has a small chance to stagger it, like a critical hit. This is the chance for each level of Block skill. 0.003 is 3% at Block 10, 15% at Block 50 and 30% at Block 100.",
              new AcceptableValueRange<float>(MinStaggerChancePerBlockLevel, MaxStaggerChancePerBlockLevel)));
      // Allowed range 0 to 1, default 0.25.
      StaggerNearChance = plugin.BindShared(CombatSection, "StaggerNearChance", DefaultStaggerNearChance,
          new ConfigDescription("Extra chance to stagger as your Block skill closes in on what a creature needs. It grows from nothing at StaggerChanceLevels below to this much just under the level. 0.25 is up to 25% more.",
              new AcceptableValueRange<float>(MinStaggerNearChance, MaxStaggerNearChance)));
      // Read by CreatureTier.SizeLevels as the multiplier on log2 of health over the biome's
      // typical health: a tenfold ratio gives log2(10) ≈ 3.32, times the default 5 ≈ 16.6 levels.
      // Allowed range 0 to 20.
      StaggerSizeLevels = plugin.BindShared(CombatSection, "StaggerSizeLevels", DefaultStaggerSizeLevels,
          new ConfigDescription("Levels added to what a creature needs for every time its health doubles over a typical creature from its biome, and taken off for every time it halves. Stars count toward its health. A troll has about ten times the health of a typical Black Forest creature, so with 5 it needs about 17 more levels. 0 ignores size.",
              new AcceptableValueRange<float>(MinStaggerSizeLevels, MaxStaggerSizeLevels)));
      // Allowed range 0 to 50, default 20.
      StaggerSizeLimit = plugin.BindShared(CombatSection, "StaggerSizeLimit", DefaultStaggerSizeLimit,
          new ConfigDescription("The most levels size can add to or take off what a creature needs.",
              new AcceptableValueRange<int>(MinStaggerSizeLimit, MaxStaggerSizeLimit)));
      // CreatureTier.WoundedChance scales this by the share of health lost: the default 0.15 at
      // half health gives 0.075. Allowed range 0 to 1.
      StaggerWoundedChance = plugin.BindShared(CombatSection, "StaggerWoundedChance", DefaultStaggerWoundedChance,
          new ConfigDescription("Extra chance to stagger a creature as its health runs down, on top of the chance from your Block skill. A creature at half health gives half of this. Wounds only raise the chance; they never make a stagger certain on their own. 0 ignores wounds.",
              new AcceptableValueRange<float>(MinStaggerWoundedChance, MaxStaggerWoundedChance)));

      StaggerNeedsBlockSkill = plugin.BindShared(CombatSection, "StaggerNeedsBlockSkill", true,
          "While you block, attackers are staggered only as your Block skill allows. Off lets every stagger through.");
      // Overrides are read before spawn data in CreatureTier.BiomeOf, and also replace a
      // creature's spawn biome when typical biome health is measured.
      CreatureBiomes = plugin.BindShared(CombatSection, "CreatureBiomes", "Neck=Meadows",
          "Comma separated CreaturePrefab=Biome pairs that set which biome a creature counts as. Creatures not listed use the toughest biome they spawn in naturally, or else the biome they are standing in.");

      // The multiplier below scales the armor this adds, from 0 to 5.
      WeaponArmorWhileBlocking = plugin.BindShared(CombatSection, "WeaponArmorWhileBlocking", true,
          "While you block with a weapon, its block armor is added to your armor, like a shield.");
      WeaponArmorMultiplier = plugin.BindShared(CombatSection, "WeaponArmorMultiplier", DefaultArmorMultiplier,
          new ConfigDescription("The weapon's block armor is multiplied by this before it is added to your armor.",
              new AcceptableValueRange<float>(MinArmorMultiplier, MaxArmorMultiplier)));
      // Toggling this reapplies parry adrenaline to items at once.
      AdrenalineFromAnyParry = plugin.BindShared(CombatSection, "AdrenalineFromAnyParry", true,
          "Every weapon and shield you can parry with gives parry adrenaline. Anything without its own amount gives as much as an average shield, and its tooltip shows it.");
      AdrenalineFromAnyParry.SettingChanged += (sender, args) => ParryAdrenaline.Apply();

      // Both handlers clear CreatureTier's parsed and measured caches so new pairs apply on the
      // next lookup.
      StaggerSkill.SettingChanged += (sender, args) => CreatureTier.Clear();
      CreatureBiomes.SettingChanged += (sender, args) => CreatureTier.Clear();
    }

    /// <summary>
    /// Binds the shield entries; each entry that changes item data reapplies Shields when it
    /// changes.
    /// </summary>
    internal static void BindShields(CoreOverhaulPlugin plugin)
    {
      ShieldArmorWhileBlocking = plugin.BindShared(ShieldSection, "ArmorWhileBlocking", true,
          "While you hold a shield up, its block armor is added to your armor.");
      // Allowed range 0 to 5, default 1.
      ShieldArmorMultiplier = plugin.BindShared(ShieldSection, "ArmorMultiplier", DefaultArmorMultiplier,
          new ConfigDescription("The shield's block armor is multiplied by this before it is added to your armor.",
              new AcceptableValueRange<float>(MinArmorMultiplier, MaxArmorMultiplier)));
      RemoveShieldParryBonus = plugin.BindShared(ShieldSection, "RemoveParryBonus", true,
          "Shields lose their parry bonus. Parrying with a shield still stops the hit, the bonus just no longer adds to the block.");
      // Penalties are percent values from 0 to 50, with defaults 3, 5 and 8 for buckler, round and
      // tower.
      BucklerPenalty = plugin.BindShared(ShieldSection, "BucklerMovementPenalty", DefaultBucklerMovementPenalty,
          new ConfigDescription("Movement speed penalty, in percent, while a buckler is equipped.",
              new AcceptableValueRange<float>(MinMovementPenalty, MaxMovementPenalty)));
      RoundPenalty = plugin.BindShared(ShieldSection, "RoundShieldMovementPenalty", DefaultRoundShieldMovementPenalty,
          new ConfigDescription("Movement speed penalty, in percent, while a round shield is equipped.",
              new AcceptableValueRange<float>(MinMovementPenalty, MaxMovementPenalty)));
      TowerPenalty = plugin.BindShared(ShieldSection, "TowerShieldMovementPenalty", DefaultTowerShieldMovementPenalty,
          new ConfigDescription("Movement speed penalty, in percent, while a tower shield is equipped.",
              new AcceptableValueRange<float>(MinMovementPenalty, MaxMovementPenalty)));
      // ShieldArmorWhileBlocking and ShieldArmorMultiplier have no handler here.
      RemoveShieldParryBonus.SettingChanged += (sender, args) => Shields.Apply();
      BucklerPenalty.SettingChanged += (sender, args) => Shields.Apply();
      RoundPenalty.SettingChanged += (sender, args) => Shields.Apply();
      TowerPenalty.SettingChanged += (sender, args) => Shields.Apply();
    }

    /// <summary>
    /// Bound with Config.Bind instead of BindShared, unlike the other entries.
    /// </summary>
    internal static void BindDebug(CoreOverhaulPlugin plugin)
    {
      LogStagger = plugin.Config.Bind(DebugSection, "LogStagger", false,
          "Log every parry's Block skill check: your skill, the skill the attacker needs, and whether it was staggered.");
    }

    /// <summary>
    /// Defaults and allowed ranges used by the AcceptableValueRange checks above.
    /// </summary>
    private const float DefaultArmorMultiplier = 1f;
    private const float MinArmorMultiplier = 0;
    private const float MaxArmorMultiplier = 5;
    private const float DefaultBucklerMovementPenalty = 3;
    private const float DefaultRoundShieldMovementPenalty = 5;
    private const float DefaultTowerShieldMovementPenalty = 8;
    private const float MinMovementPenalty = 0;
    private const float MaxMovementPenalty = 50;

    /// <summary>
    /// Section names group the entries in the config file.
    /// </summary>
    private const string CombatSection = "01 - Parrying";
    private const float DefaultParryWindow = 0.15f;
    private const float DefaultParryStaminaCost = 1;
    private const float MinParryStaminaCost = 0;
    private const float MaxParryStaminaCost = 3;
    private const float MinParryWindow = 0.05f;
    private const float MaxParryWindow = 0.5f;
    private const string DebugSection = "Debug";
    private const string ShieldSection = "04 - Shields";
    private const int DefaultStaggerChanceLevels = 20;
    private const int MinStaggerChanceLevels = 0;
    private const int MaxStaggerChanceLevels = 100;
    private const float DefaultStaggerChancePerBlockLevel = 0.003f;
    private const float MinStaggerChancePerBlockLevel = 0;
    private const float MaxStaggerChancePerBlockLevel = 0.01f;
    private const float DefaultStaggerNearChance = 0.25f;
    private const float MinStaggerNearChance = 0;
    private const float MaxStaggerNearChance = 1;
    private const float DefaultStaggerSizeLevels = 5;
    private const float MinStaggerSizeLevels = 0;
    private const float MaxStaggerSizeLevels = 20;
    private const int DefaultStaggerSizeLimit = 20;
    private const int MinStaggerSizeLimit = 0;
    private const int MaxStaggerSizeLimit = 50;
    private const float DefaultStaggerWoundedChance = 0.15f;
    private const float MinStaggerWoundedChance = 0;
    private const float MaxStaggerWoundedChance = 1;
  }
}
