/*
 * Grows the hoe's and cultivator's terrain area with the upgrade level of the tool in the player's
 * right hand. Placing a piece brackets the work: the PlacePiece prefix stores a scale in
 * placingScale, every TerrainOp woken meanwhile has its radii multiplied by it, and the finalizer
 * puts it back to 1. The placement ghost is grown separately when it is set up, so the preview
 * matches the area that will change. Both tools also register with ToolUpgrades so their higher
 * levels can be crafted.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    internal static class TerrainTools
    {
        private const string Section = "25 - Terrain Tools";
        private const string HoePrefab = "Hoe";
        private const string CultivatorPrefab = "Cultivator";
        private const string DefaultHoeCosts = "2=FineWood:10,Flint:5; 3=ElderBark:15,Bronze:5; 4=YggdrasilWood:20,BlackMetal:5";
        private const string DefaultCultivatorCosts = "2=FineWood:10,Bronze:5; 3=ElderBark:15,Iron:5; 4=YggdrasilWood:20,BlackMetal:5";
        private const float DefaultGrowthPerLevel = 0.25f;
        private const float MinGrowthPerLevel = 0f;
        private const float MaxGrowthPerLevel = 1f;
        private const float NormalSize = 1f;
        private const int FirstLevel = 1;
        private const string GhostPreview = "_GhostOnly";

        internal static ConfigEntry<bool> HoeUpgrades;
        internal static ConfigEntry<string> HoeCosts;
        internal static ConfigEntry<bool> CultivatorUpgrades;
        internal static ConfigEntry<string> CultivatorCosts;
        internal static ConfigEntry<float> GrowthPerLevel;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            HoeUpgrades = plugin.BindShared(Section, "HoeUpgrades", true, "The hoe can be upgraded at the workbench, and each level makes the area it levels, raises and paints bigger.");
            HoeCosts = plugin.BindShared(Section, "HoeUpgradeCosts", DefaultHoeCosts, "What each hoe upgrade costs, as level=Item:amount pairs, with levels separated by semicolons. The highest level listed is the hoe's highest level.");
            CultivatorUpgrades = plugin.BindShared(Section, "CultivatorUpgrades", true, "The cultivator can be upgraded at the forge, and each level makes the area it cultivates bigger.");
            CultivatorCosts = plugin.BindShared(Section, "CultivatorUpgradeCosts", DefaultCultivatorCosts, "What each cultivator upgrade costs, as level=Item:amount pairs, with levels separated by semicolons. The highest level listed is the cultivator's highest level.");
            GrowthPerLevel = plugin.BindShared(Section, "RadiusGrowthPerLevel", DefaultGrowthPerLevel, new ConfigDescription("How much bigger the radius gets with each level. 0.25 makes a level 4 tool reach 75% further than level 1.", new AcceptableValueRange<float>(MinGrowthPerLevel, MaxGrowthPerLevel)));

            ToolUpgrades.Register(HoePrefab, HoeUpgrades, HoeCosts);
            ToolUpgrades.Register(CultivatorPrefab, CultivatorUpgrades, CultivatorCosts);
        }

        /// <summary>
        /// True only for a tool whose drop prefab is named exactly Hoe or Cultivator with that
        /// tool's switch on; a null tool or one without a drop prefab is false and keeps normal
        /// size.
        /// </summary>
        private static bool Upgradable(ItemDrop.ItemData tool)
        {
            string prefab = tool?.m_dropPrefab != null ? tool.m_dropPrefab.name : null;
            return (prefab == HoePrefab && HoeUpgrades.Value) || (prefab == CultivatorPrefab && CultivatorUpgrades.Value);
        }

        // Amount to scale the radius by, from the level of the tool the player is holding
        internal static float Scale(Player player)
        {
            ItemDrop.ItemData tool = player != null ? rightHand(player) : null;
            if (!Upgradable(tool))
            {
                return NormalSize;
            }

            // Level 1 gives 1 and each level above adds the growth: with 0.25 a level 4 tool gives
            // 1 + 0.25 × 3 = 1.75. A quality below 1 counts as 1, so the scale never drops under
            // normal size.
            return NormalSize + GrowthPerLevel.Value * (Mathf.Max(FirstLevel, tool.m_quality) - FirstLevel);
        }

        /// <summary>
        /// Shared by the PlacePiece prefix, TerrainOp.Awake and the finalizer; it is 1 outside a
        /// placement, which makes Grow do nothing.
        /// </summary>
        private static float placingScale = NormalSize;
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> rightHand = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        // Only the terrain operations created while the local player places a piece are grown
        internal static void StartPlacing(Player player)
        {
            // Another player's placement leaves the scale at 1.
            placingScale = player == Player.m_localPlayer ? Scale(player) : NormalSize;
        }

        internal static void StopPlacing()
        {
            placingScale = NormalSize;
        }

        /// <summary>
        /// Runs before TerrainOp.Awake, so the operation works with the grown radii; a level radius
        /// of 2 becomes 3.5 at scale 1.75.
        /// </summary>
        internal static void Grow(TerrainOp operation)
        {
            if (placingScale == NormalSize)
            {
                return;
            }

            operation.m_settings.m_levelRadius *= placingScale;
            operation.m_settings.m_raiseRadius *= placingScale;
            operation.m_settings.m_smoothRadius *= placingScale;
            operation.m_settings.m_paintRadius *= placingScale;
        }

        // The placement ghost is grown on its own: the preview child if it has one, otherwise
        // every projector in the ghost
        internal static void GrowGhost(Player player, GameObject ghost)
        {
            if (ghost == null || player != Player.m_localPlayer)
            {
                return;
            }

            float scale = Scale(player);
            if (scale == NormalSize)
            {
                return;
            }

            Transform preview = ghost.transform.Find(GhostPreview);
            if (preview != null)
            {
                // Returning here means the projectors are not grown as well when a preview child
                // exists.
                preview.localScale *= scale;
                return;
            }

            // The true argument includes inactive projectors, so hidden ones are grown too.
            foreach (CircleProjector circle in ghost.GetComponentsInChildren<CircleProjector>(true))
            {
                circle.m_radius *= scale;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class TerrainPlacePatch
    {
        private static void Prefix(Player __instance)
        {
            TerrainTools.StartPlacing(__instance);
        }

        /// <summary>
        /// A finalizer runs whether PlacePiece returns or throws, so a failed placement can't leave
        /// later terrain operations grown.
        /// </summary>
        private static void Finalizer()
        {
            TerrainTools.StopPlacing();
        }
    }

    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class TerrainGrowPatch
    {
        /// <summary>
        /// Low priority runs this after normal-priority prefixes, so it multiplies whatever radii
        /// they have set.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(TerrainOp __instance)
        {
            TerrainTools.Grow(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class TerrainGhostPatch
    {
        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            TerrainTools.GrowGhost(__instance, ___m_placementGhost);
        }
    }
}
