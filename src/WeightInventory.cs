using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace CoreOverhaul
{
    // Your inventory rows track how much you're carrying. They grow a row at a time
    // while your weight allows it, and shrink again as those rows empty out. With
    // Elrivia UI it uses Elrivia's own extra rows, up to Elrivia's limit. Without it the
    // rows are set on the player's own inventory. Equipment and Quickslots, Azu
    // Extended Player Inventory and Extra Slots all add rows of their own, so with
    // one of those installed it stays out of the way.
    internal static class WeightInventory
    {
        private const string Section         = "14 - Inventory";
        private const string DebugSection    = "Debug";

        // The player key holding how many rows count as bought. Missing, it's the
        // vanilla four.
        private const string PurchasedRowsKey = "invrows";

        private const int VanillaRows   = 4;
        /// <summary>
        /// Without Elrivia the grid tops out here. Four bought rows leave nine extra, the same as
        /// MaxExtraRows.
        /// </summary>
        private const int VanillaMostRows = 13;
        private const int DefaultMostExtraRows   = 1;
        private const int MinExtraRows           = 1;
        private const int MaxExtraRows           = 9;

        // Checked on a clock so opening the inventory to shuffle an item around
        // doesn't count as your weight changing.
        private const float SettleInterval = 1f;

        // Elrivia's extra rows, reached by name because it's an optional dependency.
        private const string ElriviaAssembly  = "ElriviaUI";
        private const string ElriviaRowsType  = "Elrivia.UI.ExtraRows";
        private const string ElriviaExtraField = "Extra";
        private const string ElriviaBaseField  = "Base";
        private const string ElriviaAppliedField = "_applied";
        private const string ElriviaBusyField    = "_busy";
        private const string ElriviaApplyMethod  = "Apply";

        /// <summary>
        /// ElriviaInt's answer when a field is missing or not an int. Any negative applied count
        /// means Elrivia hasn't applied its rows.
        /// </summary>
        private const int NotApplied = -1;
        private const int NoRows     = 0;
        private const int OneRow     = 1;

        // OverloadAllowance is how far past a player's carry weight they can go, as a
        // share of it, before they're over encumbered and a bench won't let them rest.
        // SpeedAtLimit is the share of normal speed they run and jog at once a player
        // reaches it, falling to that evenly from the moment they go past their carry
        // weight. 0 turns the overload off and keeps the vanilla cut-off at 100%.
        private const float DefaultOverloadAllowance = 0.2f;
        private const float MinAllowance            = 0f;
        private const float MaxAllowance            = 1f;
        private const float DefaultSpeedAtLimit     = 0.6f;
        private const float MinShare                = 0.1f;
        private const float MaxShare                = 1f;
        private const float FullSpeed               = 1f;
        private const float FullLoad                = 1f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MostExtraRows;

        internal static ConfigEntry<bool>  GradualEncumbrance;
        internal static ConfigEntry<float> OverloadAllowance;
        internal static ConfigEntry<float> SpeedAtLimit;

        internal static ConfigEntry<bool> LogRows;

        // The other mods that give a player their own inventory rows. With one of
        // these installed they stay in charge of the rows, so this feature does
        // nothing rather than fight over them. Checked when it's needed, because
        // ConfigEntry binds before the other plugins have started.
        private static readonly string[] SlotMods =
        {
            "randyknapp.mods.equipmentandquickslots",
            "Azumatt.AzuExtendedPlayerInventory",
            "shudnal.ExtraSlots"
        };

        /// <summary>
        /// Null until first asked, then fixed for the rest of the session.
        /// </summary>
        private static bool? slotModInstalled;

        private static Type  elriviaRowsClass;
        private static bool  lookedForElrivia;
        private static bool  elriviaCheckDue;
        /// <summary>
        /// Set while Resize runs, so an inventory change raised by its own resizing returns at once
        /// instead of resizing again.
        /// </summary>
        private static bool  adjusting;
        /// <summary>
        /// The Time.time before which Settle skips its clock work.
        /// </summary>
        private static float nextSettle;
        private static string lastReport;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "WeightBasedInventory", true,
                "Your inventory grows a row whenever every slot is full but you're still under your carry weight, and shrinks again as those rows empty. You start with your normal rows, including any bought from Haldor. With Elrivia UI it uses Elrivia's own extra rows, up to Elrivia's limit of 4. Turns itself off when Equipment and Quickslots, Azu Extended Player Inventory or Extra Slots is installed, since they add their own rows.");

            MostExtraRows = plugin.BindShared(Section, "MostExtraRows", DefaultMostExtraRows,
                new ConfigDescription(
                    "The most rows that can be added this way. With Elrivia UI it can be at most 4.",
                    new AcceptableValueRange<int>(MinExtraRows, MaxExtraRows)));

            GradualEncumbrance = plugin.BindShared(Section, "GradualEncumbrance", true,
                "You can carry past your carry weight, slowing down with every kilogram over it, before you become over encumbered.");

            OverloadAllowance = plugin.BindShared(Section, "OverloadAllowance", DefaultOverloadAllowance,
                new ConfigDescription(
                    "How far past your carry weight you can go before you're over encumbered, as a share of it. 0.2 is 20%, so 360 with a 300 carry weight.",
                    new AcceptableValueRange<float>(MinAllowance, MaxAllowance)));

            SpeedAtLimit = plugin.BindShared(Section, "SpeedBeforeOverEncumbered", DefaultSpeedAtLimit,
                new ConfigDescription(
                    "Your running and jogging speed right before you become over encumbered, as a share of normal. You slow down evenly from full speed at your carry weight to this.",
                    new AcceptableValueRange<float>(MinShare, FullSpeed)));
        }

        internal static void BindDebug(CoreOverhaulPlugin plugin)
        {
            LogRows = plugin.Config.Bind(DebugSection, "LogInventoryRows", false,
                "Log what the weight based inventory sees each time it changes: rows, free cells, weight and whether Elrivia UI is ready.");
        }

        // Goes to the log once per change, so a quiet log means it's settled rather
        // than that the adjusting isn't working.
        private static void Report(string report)
        {
            if (!LogRows.Value || report == lastReport) return;

            lastReport = report;
            CoreOverhaulPlugin.Log.LogInfo(report);
        }

        // How much of a player's speed is left once they're carrying past their
        // weight. Nothing is taken off until they're past their carry weight.
        internal static float LoadSpeed(Player player)
        {
            // Other players' speed is left to their own client.
            if (!GradualEncumbrance.Value || player != Player.m_localPlayer) return FullSpeed;
            // With no overload there is no stretch to slow down over.
            if (OverloadAllowance.Value <= 0f) return FullSpeed;

            // Carried weight divided by the carry weight: FullLoad at the weight, and
            // on up past FullLoad as they're carrying more than it.
            float load = player.GetInventory().GetTotalWeight() / player.GetMaxCarryWeight();

            // How far past FullLoad they are, as a share of the overload, so the slowdown
            // reaches SpeedAtLimit right at the top of it rather than somewhere in the middle.
            float past = Mathf.InverseLerp(FullLoad, FullLoad + OverloadAllowance.Value, load);

            // InverseLerp and Lerp both clamp, so under the carry weight is full speed and past
            // the allowance it stays at SpeedAtLimit. With a carry weight of 300, 330 carried and
            // an allowance of 0.2, load is 1.1 and past is 0.5, giving 0.8 of normal speed at a
            // 0.6 limit.
            return Mathf.Lerp(FullSpeed, SpeedAtLimit.Value, past);
        }

        // The weight a player can carry before they're over encumbered, the carry
        // weight plus the overload allowance. The carry weight itself with the feature
        // off.
        internal static float EncumberedAt(Player player)
        {
            float carryWeight = player.GetMaxCarryWeight();

            if (!GradualEncumbrance.Value) return carryWeight;

            // A carry weight of 300 with 0.2 gives 360. At an allowance of 0 this equals the carry
            // weight.
            return carryWeight * (FullLoad + OverloadAllowance.Value);
        }

        // Carrying up to the allowance past the carry weight isn't encumbered. Past
        // that they are.
        internal static bool Encumbered(Player player, ref bool encumbered)
        {
            // Returning true lets the vanilla check decide. Returning false skips it and keeps the
            // result set here.
            if (!GradualEncumbrance.Value || player.GetInventory() == null) return true;

            // Strictly above, so carrying exactly the limit is not encumbered.
            encumbered = player.GetInventory().GetTotalWeight() > EncumberedAt(player);
            return false;
        }

        private static bool Active
        {
            get
            {
                if (!Enabled.Value) return false;

                // Matched by GUID against BepInEx's loaded plugins on first use, then cached. Any
                // one match turns the feature off.
                return !(slotModInstalled ?? (slotModInstalled
                    = SlotMods.Any(Chainloader.PluginInfos.ContainsKey))).Value;
            }
        }

        private static Type ElriviaRowsClass
        {
            get
            {
                // A missing Elrivia is cached too, so the lookup by name happens only once.
                if (lookedForElrivia) return elriviaRowsClass;

                lookedForElrivia = true;
                elriviaRowsClass = ModTypes.Find(ElriviaAssembly, ElriviaRowsType);
                return elriviaRowsClass;
            }
        }

        private static bool WithElrivia => ElriviaRowsClass != null && ElriviaState.Running;

        private static ConfigEntry<int> ElriviaExtra
            => AccessTools.Field(ElriviaRowsClass, ElriviaExtraField)?.GetValue(null) as ConfigEntry<int>;

        private static int ElriviaInt(string field)
        {
            return AccessTools.Field(ElriviaRowsClass, field)?.GetValue(null) is int value ? value : NotApplied;
        }

        private static bool ElriviaBusy
            => AccessTools.Field(ElriviaRowsClass, ElriviaBusyField)?.GetValue(null) is bool busy && busy;

        private static bool ElriviaReady
        {
            get
            {
                if (ElriviaBusy) return false;

                // Ready means Elrivia has applied its rows (zero or more) and its Extra setting can
                // be reached.
                return ElriviaInt(ElriviaAppliedField) >= NoRows && ElriviaExtra != null;
            }
        }

        // With Elrivia the bought rows are Elrivia's base; without it they're the rows
        // kept under the player's key, or the vanilla four when nothing is kept.
        private static int PurchasedRows(Player player)
        {
            if (WithElrivia) return ElriviaInt(ElriviaBaseField);

            if (player.TryGetUniqueKeyValue(PurchasedRowsKey, out string kept)
                && int.TryParse(kept, out int rows))
            {
                return rows;
            }

            return VanillaRows;
        }

        private static int ExtraRows(Player player)
        {
            // Without Elrivia, the rows beyond the bought ones, never below zero.
            return WithElrivia
                ? ElriviaInt(ElriviaAppliedField)
                : Mathf.Max(NoRows, player.GetInventory().GetHeight() - PurchasedRows(player));
        }

        // How many rows this can add: MostExtraRows, kept within Elrivia's own limit,
        // or without Elrivia within the thirteen rows the inventory can have at all.
        private static int MostRows(Player player)
        {
            if (WithElrivia)
            {
                // When Elrivia's setting carries no int range, MostExtraRows alone is the limit.
                int elriviaMost = ElriviaExtra.Description.AcceptableValues is AcceptableValueRange<int> range
                    ? range.MaxValue
                    : MostExtraRows.Value;

                return Mathf.Min(MostExtraRows.Value, elriviaMost);
            }

            // With 4 bought rows, at most 9 extra rows. With 11 bought rows, at most 2.
            return Mathf.Min(MostExtraRows.Value, VanillaMostRows - PurchasedRows(player));
        }

        private static void SetExtraRows(Player player, int extra)
        {
            if (WithElrivia)
            {
                // Elrivia applies the new value itself, so nothing is resized here.
                ElriviaExtra.Value = extra;
                return;
            }

            int height = PurchasedRows(player) + extra;

            player.GetInventory().SetHeight(height);

            // The GUI grid is sized to match the new height.
            if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(height);
        }

        private static int FreeCells(Inventory inventory, int rows)
        {
            int used = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Only items inside the first rows count, and items below them are ignored.
                if (item.m_gridPos.y >= NoRows && item.m_gridPos.y < rows) used++;
            }

            // Each item takes one cell. A width of 8 and 5 rows gives 40 cells, and 38 items there
            // leave 2 free.
            return inventory.GetWidth() * rows - used;
        }

        private static bool RowEmpty(Inventory inventory, int row)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos.y == row) return false;
            }

            return true;
        }

        // Called on every inventory change. With Elrivia the check is only flagged and
        // done from Settle; without it the rows are resized right away.
        internal static void Adjust(Player player)
        {
            if (adjusting || !Active || player == null || player != Player.m_localPlayer) return;

            if (WithElrivia)
            {
                // Elrivia may still be setting up or busy, so the check waits for Settle.
                elriviaCheckDue = true;
                return;
            }

            Resize(player);
        }

        private static void Resize(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            adjusting = true;
            try
            {
                int extra = ExtraRows(player);
                int rows = PurchasedRows(player) + extra;

                // Grow only when every cell in the current rows is taken.
                bool full = FreeCells(inventory, rows) == 0;
                // Measured against the over-encumbered limit, not the carry weight, so rows can
                // still grow inside the overload.
                bool underWeight = inventory.GetTotalWeight() < EncumberedAt(player);

                Report($"Inventory rows: Elrivia {WithElrivia}, bought {PurchasedRows(player)}, extra {extra}, "
                    + $"most {MostRows(player)}, height {inventory.GetHeight()}, free cells {FreeCells(inventory, rows)}, "
                    + $"weight {Mathf.RoundToInt(inventory.GetTotalWeight())}/{Mathf.RoundToInt(player.GetMaxCarryWeight())}");

                // Adds one row per call. The return stops the same pass from giving the row back.
                if (full && underWeight && extra < MostRows(player))
                {
                    SetExtraRows(player, extra + OneRow);
                    return;
                }

                // Give back the last added row only when it's empty and the rows above
                // it still have a free cell, so the row doesn't bounce away and back.
                if (extra > NoRows && RowEmpty(inventory, rows - OneRow)
                    && FreeCells(inventory, rows - OneRow) > NoRows)
                {
                    SetExtraRows(player, extra - OneRow);
                }
            }
            finally
            {
                // Reset in finally, so an exception can't leave every later Adjust ignored.
                adjusting = false;
            }
        }

        // Prompted from the player's tick, so Elrivia coming online a few seconds in
        // still turns the feature on.
        internal static void Settle(Player player)
        {
            if (!Active || player != Player.m_localPlayer) return;

            // A due check runs as soon as Elrivia is ready, without waiting for the clock.
            if (WithElrivia && elriviaCheckDue && ElriviaReady)
            {
                elriviaCheckDue = false;
                Resize(player);
                return;
            }

            // Everything below runs at most once per SettleInterval.
            if (Time.time < nextSettle) return;
            nextSettle = Time.time + SettleInterval;

            if (WithElrivia && !ElriviaReady)
            {
                Report($"Inventory rows: waiting on Elrivia, busy {ElriviaBusy}, applied {ElriviaInt(ElriviaAppliedField)}, setting found {ElriviaExtra != null}");
                StartElriviaRows(player);
            }

            // Without Elrivia the rows are already there and check their own items on
            // every change; doing it here as well just catches anything missed.
            if (WithElrivia) elriviaCheckDue = true;
            else Resize(player);
        }

        // Applies Elrivia's rows through its own entry point, while Elrivia is neither
        // busy nor has applied them yet.
        private static void StartElriviaRows(Player player)
        {
            // Apply runs only from the not-yet-applied state while Elrivia is idle.
            if (ElriviaBusy || ElriviaInt(ElriviaAppliedField) >= NoRows) return;

            MethodInfo apply = AccessTools.Method(ElriviaRowsClass, ElriviaApplyMethod, Type.EmptyTypes);
            if (apply == null) return;

            // Remembers the vanilla rows as the bought ones when nothing is kept yet.
            if (!player.TryGetUniqueKeyValue(PurchasedRowsKey, out string _))
                player.AddUniqueKeyValue(PurchasedRowsKey, VanillaRows.ToString());

            // Static and parameterless. The key is written first so the bought rows read as four.
            apply.Invoke(null, null);
        }

        // Without Elrivia, makes the grid tall enough for the lowest saved item, within
        // the rows this can add. This only ever grows it; the next change gives back
        // any row left empty.
        internal static void FitSavedItems(Humanoid humanoid)
        {
            if (!Active || WithElrivia || humanoid is not Player player || player != Player.m_localPlayer) return;

            Inventory inventory = player.GetInventory();

            // Starting at -1, an empty inventory needs no extra rows.
            int lowest = -1;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                lowest = Mathf.Max(lowest, item.m_gridPos.y);

            // An item on zero-based row 6 with 4 bought rows needs 6 + 1 - 4 = 3 extra rows,
            // capped at MostRows.
            int needed = Mathf.Clamp(lowest + OneRow - PurchasedRows(player), NoRows, MostRows(player));

            // Only grows here.
            if (needed > ExtraRows(player)) SetExtraRows(player, needed);
        }
    }

    // Over encumbered only past the overload allowance, so a player carries a little
    // more before a bench turns them away.
    [HarmonyPatch(typeof(Player), nameof(Player.IsEncumbered))]
    internal static class OverloadEncumberedPatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
            => WeightInventory.Encumbered(__instance, ref __result);
    }

    // Slower as they carry more, with nothing taken off until they're at their carry
    // weight.
    [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
    internal static class LoadJogPatch
    {
        /// <summary>
        /// Multiplies the vanilla factor, so other slowdowns still apply.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
            => __result *= WeightInventory.LoadSpeed(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
    internal static class LoadRunPatch
    {
        private static void Postfix(Player __instance, ref float __result)
            => __result *= WeightInventory.LoadSpeed(__instance);
    }

    // Where the gaining and losing happens. With Elrivia the check is flagged here
    // and done from the player's tick.
    [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
    internal static class InventoryChangedPatch
    {
        private static void Postfix(Player __instance)
            => WeightInventory.Adjust(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class InventorySettlePatch
    {
        private static void Postfix(Player __instance)
        {
            // Updates of remote players are ignored.
            if (__instance != Player.m_localPlayer) return;
            WeightInventory.Settle(__instance);
            Burdened.Refresh(__instance);
        }
    }

    // Makes the grid tall enough for the saved items before items outside it are
    // dropped.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
    internal static class KeepSavedRowsPatch
    {
        /// <summary>
        /// Runs before the drop, so items on rows past the current height are kept.
        /// </summary>
        private static void Prefix(Humanoid __instance)
            => WeightInventory.FitSavedItems(__instance);
    }
}
