/*
 * Replaces the hammer's single-piece repair with an area repair when the local player repairs in
 * build mode. HammerRepair binds the settings, registers the hammer with the tool upgrade path,
 * and turns the hammer's quality into a radius. AreaRepair.Run gathers pieces around the chosen
 * center and filters them by health, builder, crafting station, ward and cost. It repairs them
 * nearest first, then animates, pays and reports once per swing. The Player.Repair prefix calls
 * Run and skips the vanilla method; in every other case it lets vanilla run.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Where the repair circle is centered (HammerRepair.Center).
    internal enum RepairCenter { HoveredPieceOrPlayer, HoveredPiece, Player }

    // Whether stamina and durability are paid once per swing or for every piece (HammerRepair.Cost).
    internal enum RepairCost { PerSwing, PerPiece }

    // The hammer repairs a radius of pieces instead of one, follows the tool upgrade
    // path with more radius per level at a rising crafting station level, and plays
    // its repair sounds and particles a few times per swing instead of once per piece.
    internal static class HammerRepair
    {
        private const string Section = "26 - Hammer Repair";
        private const string HammerPrefab = "Hammer";
        /// <summary>
        /// Second test in IsHammer, used when the drop prefab is missing or named differently.
        /// </summary>
        private const string HammerName = "$item_hammer";

        private const float DefaultBaseRadius = 5f;
        private const float DefaultRadiusPerLevel = 1f;
        /// <summary>
        /// 0 is both the no-cap value of MaxRadius and the floor for the radius.
        /// </summary>
        private const float NoLimit = 0f;
        private const int DefaultMostEffects = 10;
        /// <summary>
        /// Levels below 1 count as 1 in Radius.
        /// </summary>
        private const int FirstLevel = 1;
        /// <summary>
        /// Level 4 is the highest level listed here, which makes 4 the hammer's highest level by
        /// default.
        /// </summary>
        private const string DefaultUpgradeCosts =
            "2=FineWood:10,Flint:5; 3=ElderBark:15,FineWood:10; 4=YggdrasilWood:20,ElderBark:10";

        internal static ConfigEntry<bool> AreaRepair;
        internal static ConfigEntry<float> BaseRadius;
        internal static ConfigEntry<float> RadiusPerLevel;
        internal static ConfigEntry<float> MaxRadius;
        internal static ConfigEntry<RepairCenter> Center;
        internal static ConfigEntry<bool> RequireCraftingStation;
        internal static ConfigEntry<bool> RespectWards;
        internal static ConfigEntry<bool> OnlyPlayerBuiltPieces;
        internal static ConfigEntry<bool> RespectEnemyStructures;
        internal static ConfigEntry<RepairCost> Cost;
        internal static ConfigEntry<bool> Upgrades;
        internal static ConfigEntry<string> UpgradeCosts;
        internal static ConfigEntry<int> MostEffects;
        internal static ConfigEntry<bool> RadiusInTooltip;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            AreaRepair = plugin.BindShared(Section, "AreaRepair", true,
                "The hammer repairs every damaged piece in a radius instead of just one.");
            BaseRadius = plugin.BindShared(Section, "BaseRadius", DefaultBaseRadius,
                "Repair radius in meters before the hammer's level. The radius is BaseRadius plus " +
                "RadiusPerLevel for each hammer level, so a level 1 hammer repairs within 6 m and a level 4 hammer within 9 m.");
            RadiusPerLevel = plugin.BindShared(Section, "RadiusPerLevel", DefaultRadiusPerLevel,
                "Extra meters of radius for each hammer level.");
            MaxRadius = plugin.BindShared(Section, "MaxRadius", NoLimit,
                "The largest the radius can get, in meters. 0 means no limit.");
            Center = plugin.BindShared(Section, "RepairCenter", RepairCenter.HoveredPieceOrPlayer,
                "Where the repair circle is centered. HoveredPieceOrPlayer is the piece you aim at, or yourself if you " +
                "aim at nothing. HoveredPiece only repairs when you aim at a piece, like vanilla. Player is always centered on you.");
            RequireCraftingStation = plugin.BindShared(Section, "RequireCraftingStation", true,
                "Like vanilla, a piece is only repaired if the crafting station it was built with is in range of you.");
            RespectWards = plugin.BindShared(Section, "RespectWards", true,
                "Pieces inside wards you don't have access to are skipped.");
            OnlyPlayerBuiltPieces = plugin.BindShared(Section, "OnlyPlayerBuiltPieces", false,
                "Only pieces a player built are repaired, so dungeon and enemy structures are skipped.");
            RespectEnemyStructures = plugin.BindShared(Section, "RespectRepairEnemyStructuresStations", true,
                "If Repair Enemy Structures is installed, its crafting station requirements are used for area repairs too.");
            Cost = plugin.BindShared(Section, "CostMode", RepairCost.PerSwing,
                "PerSwing pays stamina and durability once per swing, like a single vanilla repair. " +
                "PerPiece pays for every piece repaired and stops when you run out.");
            Upgrades = plugin.BindShared(Section, "HammerUpgrades", true,
                "The hammer can be upgraded at the workbench to grow its repair radius. " +
                "Each level needs a higher workbench level.");
            UpgradeCosts = plugin.BindShared(Section, "UpgradeCosts", DefaultUpgradeCosts,
                "What each upgrade costs, as level=Item:amount pairs, with levels separated by semicolons. " +
                "The highest level listed is the hammer's highest level.");
            // Bound through plugin.Config directly, unlike the settings above that go through
            // BindShared.
            MostEffects = plugin.Config.Bind(Section, "MaxEffectsPerSwing", DefaultMostEffects,
                "The most repair sounds and particles played per swing, so big repairs don't get loud. 0 plays none.");
            RadiusInTooltip = plugin.Config.Bind(Section, "ShowRadiusInTooltip", true,
                "Shows the repair radius in the hammer's tooltip, including the next level's radius when upgrading.");
            // Registered last, after both entries it reads are bound.
            ToolUpgrades.Register(HammerPrefab, Upgrades, UpgradeCosts);
        }

        internal static bool IsHammer(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            // A matching drop prefab name is enough; the shared name is only checked otherwise.
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == HammerPrefab)
            {
                return true;
            }

            return item.m_shared != null && item.m_shared.m_name == HammerName;
        }

        internal static float Radius(int level)
        {
            // With the defaults, level 3 gives 5 + 1 × 3 = 8 m, and quality 0 counts as level 1
            // for 6 m.
            float radius = BaseRadius.Value + RadiusPerLevel.Value * Mathf.Max(FirstLevel, level);

            // A positive MaxRadius caps the radius: a cap of 7 turns 8 m into 7 m.
            if (MaxRadius.Value > NoLimit)
            {
                radius = Mathf.Min(radius, MaxRadius.Value);
            }

            // Negative settings can push the sum below zero, so the result is floored at 0.
            return Mathf.Max(NoLimit, radius);
        }
    }

    // Repairs every damaged piece in the radius, nearest first, through the same
    // stamina, durability, placement effect and animation as one vanilla repair.
    internal static class AreaRepair
    {
        /// <summary>
        /// A health percentage at or above 1 counts as undamaged.
        /// </summary>
        private const float FullHealth = 1f;
        private const float AnyRadius = 0f;
        private const float EffectScale = 1f;
        private const int AnyVariant = -1;
        private const string RepairedOne = "$msg_repaired";
        private const string RepairedMany = "Repaired {0} pieces";
        private const string NeedsStation = "Requires a nearby {0} to repair";
        private const string AnyStation = "crafting station";
        private const string WardBlocked = "$msg_privatezone";
        /// <summary>
        /// Appended to the hovered piece's name token, which is why it starts with a space.
        /// </summary>
        private const string NothingToRepair = " $msg_doesnotneedrepair";
        private const string NothingNearby = "Nothing nearby needs repair";
        // Repair Enemy Structures, for its crafting station requirement on its pieces.
        private const string EnemyStationAssembly = "RepairEnemyStructures";
        private const string EnemyStationType = "RepairEnemyStructures.RepairRequiresStation";
        private const string EnemyStationField = "StationName";

        /// <summary>
        /// Reads Character's private animator field so the attack animation can be triggered
        /// without the vanilla repair.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> animator =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// When this private player flag is set, the vanilla station gate is skipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> noPlacementCost =
            AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");

        /// <summary>
        /// Bound once to Player's private GetBuildStamina. Its value is read once per swing and
        /// used for every piece.
        /// </summary>
        private static readonly System.Func<Player, float> buildStamina =
            AccessTools.MethodDelegate<System.Func<Player, float>>(
                AccessTools.Method(typeof(Player), "GetBuildStamina"));

        /// <summary>
        /// Shared across swings so no new list is made each time. It is cleared before filling and
        /// again afterward.
        /// </summary>
        private static readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// Set before the lookup, so the other mod's type is searched for only once, even when it
        /// is absent.
        /// </summary>
        private static bool lookedForEnemyStations;
        private static System.Type enemyStation;
        private static FieldInfo enemyStationName;

        internal static void Run(Player player, ItemDrop.ItemData tool)
        {
            // In HoveredPiece mode nothing happens without a hovered piece. HoveredPieceOrPlayer
            // falls back to the player's position, and Player mode always uses it.
            Piece hovered = player.GetHoveringPiece();

            if (HammerRepair.Center.Value == RepairCenter.HoveredPiece && hovered == null)
            {
                return;
            }

            Vector3 center = (HammerRepair.Center.Value == RepairCenter.Player || hovered == null)
                ? player.transform.position
                : hovered.transform.position;
            // The hammer's quality is its upgrade level.
            float radius = HammerRepair.Radius(tool.m_quality);

            pieces.Clear();
            // The list is sorted nearest first because PerPiece mode stops when the player can't
            // pay and effects play only for the first repairs, so both favor the closest pieces.
            Piece.GetAllPiecesInRadius(center, radius, pieces);
            // Sort by squared distance instead of distance: same order with no square roots.
            pieces.Sort((a, b) => (a.transform.position - center).sqrMagnitude
                .CompareTo((b.transform.position - center).sqrMagnitude));

            // PerSwing pays once after the loop; PerPiece checks and pays for each piece inside
            // it.
            bool perPiece = HammerRepair.Cost.Value == RepairCost.PerPiece;
            float stamina = buildStamina(player);
            int repaired = 0;
            int blockedByStation = 0;
            int blockedByWard = 0;
            bool unpaid = false;
            string station = null;
            Piece lastRepaired = null;

            foreach (Piece piece in pieces)
            {
                if (piece == null)
                {
                    continue;
                }

                WearNTear wnt = piece.GetComponent<WearNTear>();

                // Pieces without WearNTear, or at full health, are skipped without being counted,
                // so they never trigger a blocked message.
                if (wnt == null || wnt.GetHealthPercentage() >= FullHealth)
                {
                    continue;
                }

                if (HammerRepair.OnlyPlayerBuiltPieces.Value && !piece.IsPlacedByPlayer())
                {
                    continue;
                }

                // A non-null result is the missing station's name; the first one found is kept for
                // the message.
                string missing = MissingStation(player, piece);

                if (missing != null)
                {
                    blockedByStation++;
                    station = station ?? missing;
                    continue;
                }

                // Checked per piece at its own position, with zero radius and no flash; the flash
                // is kept for the final message.
                if (HammerRepair.RespectWards.Value &&
                    !PrivateArea.CheckAccess(piece.transform.position, AnyRadius, flash: false, wardsOnly: false))
                {
                    blockedByWard++;
                    continue;
                }

                // A failed check ends the whole loop, not just this piece, because each later
                // piece would cost the same amount.
                if (perPiece && !CanAfford(player, tool, stamina))
                {
                    unpaid = true;
                    break;
                }

                // A repair that returns false is neither counted nor charged.
                if (!wnt.Repair())
                {
                    continue;
                }

                repaired++;
                lastRepaired = piece;

                // Effects play only for the first MostEffects repairs. With 10 and 25 pieces
                // repaired, pieces 11 to 25 repair silently; a setting of 0 plays none.
                if (repaired <= HammerRepair.MostEffects.Value)
                {
                    piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation,
                        null, EffectScale, AnyVariant, player.GetZDOID());
                }

                if (perPiece)
                {
                    Pay(player, tool, stamina);
                }
            }

            // Cleared so the static list doesn't hold piece references until the next swing.
            pieces.Clear();

            // The animation, the PerSwing payment and the message happen once per swing, however
            // many pieces were repaired.
            if (repaired > 0)
            {
                player.FaceLookDirection();
                ZSyncAnimation animation = animator(player);

                if (animation != null)
                {
                    // Triggers the hammer's own attack animation.
                    animation.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                }

                if (!perPiece)
                {
                    Pay(player, tool, stamina);
                }

                // A single repair uses the vanilla localized message with the piece's name; more
                // than one uses a count.
                string message = repaired == 1
                    ? Localization.instance.Localize(RepairedOne, lastRepaired.m_name)
                    : string.Format(RepairedMany, repaired);

                player.Message(MessageHud.MessageType.TopLeft, message);
                return;
            }

            // Only the first matching message is shown, in this order: repairs, a missing station,
            // a ward, then nothing to repair unless a piece was left for want of payment.
            if (blockedByStation > 0)
            {
                string name = station != null ? Localization.instance.Localize(station) : AnyStation;

                player.Message(MessageHud.MessageType.Center, string.Format(NeedsStation, name));
                return;
            }

            if (blockedByWard > 0)
            {
                // Flashes the wards across the whole repair circle so the player sees what blocked
                // the repair.
                PrivateArea.CheckAccess(center, radius, flash: true, wardsOnly: false);
                player.Message(MessageHud.MessageType.Center, WardBlocked);
                return;
            }

            if (unpaid)
            {
                return;
            }

            // The hovered piece's name is used when there is one; otherwise the message covers the
            // whole area.
            player.Message(MessageHud.MessageType.TopLeft,
                hovered != null ? hovered.m_name + NothingToRepair : NothingNearby);
        }

        // The vanilla crafting station gate for one piece, and Repair Enemy Structures
        // pieces too when its requirement is read. Null means repairable.
        private static string MissingStation(Player player, Piece piece)
        {
            Vector3 position = player.transform.position;

            // Follows the vanilla station check. It is skipped when the setting is off, when the
            // player has no placement cost, when the piece has no station or one is in range of
            // the player, or when the world's NoWorkbench key is set.
            if (HammerRepair.RequireCraftingStation.Value && !noPlacementCost(player) &&
                piece.m_craftingStation != null &&
                CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position) == null &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                // Returns the station's name token; Run localizes it for the message.
                return piece.m_craftingStation.m_name;
            }

            if (!HammerRepair.RespectEnemyStructures.Value)
            {
                return null;
            }

            // The other mod's type and field are looked up once and cached, even when they aren't
            // found.
            if (!lookedForEnemyStations)
            {
                lookedForEnemyStations = true;
                enemyStation = ModTypes.Find(EnemyStationAssembly, EnemyStationType);
                enemyStationName = enemyStation != null ? AccessTools.Field(enemyStation, EnemyStationField) : null;
            }

            if (enemyStationName == null)
            {
                return null;
            }

            // Pieces without that component, or with an empty station name, have no extra
            // requirement.
            Component component = piece.GetComponent(enemyStation);
            string name = component != null ? enemyStationName.GetValue(component) as string : null;

            // Range is measured from the player, as in the vanilla gate.
            if (string.IsNullOrEmpty(name) || CraftingStation.HaveBuildStationInRange(name, position) != null)
            {
                return null;
            }

            return name;
        }

        /// <summary>
        /// Called before each piece in PerPiece mode. Eitr is only required when the attack uses
        /// some, and durability only matters for tools that use it.
        /// </summary>
        private static bool CanAfford(Player player, ItemDrop.ItemData tool, float stamina)
        {
            if (!player.HaveStamina(stamina))
            {
                return false;
            }

            float eitr = tool.m_shared.m_attack.m_attackEitr;

            if (eitr > 0f && !player.HaveEitr(eitr))
            {
                return false;
            }

            return !tool.m_shared.m_useDurability || tool.m_durability > 0f;
        }

        /// <summary>
        /// Charges one repair: the stamina, the attack's eitr and durability. With durability 100,
        /// a drain of 1 and a rate of 1, 99 is left; durability never drops below 0.
        /// </summary>
        private static void Pay(Player player, ItemDrop.ItemData tool, float stamina)
        {
            player.UseStamina(stamina);
            player.UseEitr(tool.m_shared.m_attack.m_attackEitr);

            if (tool.m_shared.m_useDurability)
            {
                tool.m_durability = Mathf.Max(0f,
                    tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class AreaRepairPatch
    {
        // Runs before Repair Enemy Structures and replaces the single-piece repair
        // with an area repair; that mod's station requirement is read for its pieces.
        private const string RepairEnemyStructuresGuid = "com.drabevex.repairenemystructures";

        [HarmonyPriority(Priority.LowerThanNormal)]
        [HarmonyBefore(RepairEnemyStructuresGuid)]
        private static bool Prefix(Player __instance, ItemDrop.ItemData __0, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, this one does nothing and keeps
            // it skipped.
            if (!__runOriginal)
            {
                return false;
            }

            // Other players, repairs outside build mode, tools that aren't a hammer, or area
            // repair being switched off all fall through to the vanilla repair.
            if (!HammerRepair.AreaRepair.Value ||
                __instance != Player.m_localPlayer ||
                !__instance.InPlaceMode() ||
                !HammerRepair.IsHammer(__0))
            {
                return true;
            }

            // Returning false skips the vanilla single-piece repair.
            AreaRepair.Run(__instance, __0);
            return false;
        }
    }
}
