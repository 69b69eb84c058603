using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
/// The load bar's two hosts. Vanilla's inventory pins it below the player panel; on the Elrivia
/// stat card the bar is its own child, pushes the rows below it down, and adds its height.
/// </summary>
internal static class EquipLoadDisplay
{
    private const float VanillaWidth = 200f;
    private const float VanillaGapBelowPanel = 6f;
    private const float VanillaRightInset = 0f;

    // Where the bar sits on the Elrivia card, measured from its top-left.
    private const float NoShift = 0f;
    private const float ElriviaX = 0f;
    private const float ElriviaY = 118f;
    private const float ElriviaGap = 4f;
    private const float ElriviaWidth = 240f;
    private const string ElriviaAssembly = "ElriviaUI";
    private const string ElriviaStatsType = "Elrivia.UI.StatsCard";
    private const string ElriviaRoot = "_root";
    // An existing label to clone for the bar's own, so its font and size match the card's.
    private const string ElriviaLabelToCopy = "ResistLabel";
    // The card's rows below the bar, moved down to make room for it.
    private static readonly string[] ElriviaBelowBar =
        ["ResistLabel", "Resist", "EffectsLabel", "Effects"];

    private static EquipLoadBar vanilla;
    private static EquipLoadBar elrivia;
    // How far the rows below the bar move, and what the bar adds to the card's height.
    internal const float ElriviaExtraHeight = 26f;

    // Looked up once; null when Elrivia isn't installed.
    private static bool lookedForElrivia;
    private static Type elriviaStats;
    internal static Type ElriviaStats
    {
        get
        {
            if (!lookedForElrivia)
            {
                lookedForElrivia = true;
                elriviaStats = ModTypes.Find(ElriviaAssembly, ElriviaStatsType);
            }
            return elriviaStats;
        }
    }

    /// <summary>
    /// With either argument null, no vanilla bar is made and RefreshVanilla does nothing. The zero
    /// position is replaced at once by PinBelowRight.
    /// </summary>
    internal static void BuildVanilla(TMP_Text armor, RectTransform playerPanel)
    {
        if (armor == null || playerPanel == null) return;
        vanilla = EquipLoadBar.Create(playerPanel, armor, Vector2.zero, VanillaWidth);
        vanilla.PinBelowRight(VanillaRightInset, VanillaGapBelowPanel);
    }

    internal static void RefreshVanilla(Player player)
    {
        // Alive turns false once the player panel holding the bar is destroyed.
        if (vanilla == null || !vanilla.Alive) return;
        // Elrivia's card shows its own bar, so the vanilla one stays hidden while it runs.
        if (ElriviaState.Running) { vanilla.Hide(); return; }
        vanilla.Refresh(player);
    }

    internal static void BuildElrivia(object card)
    {
        // Read by reflection. A missing field, or a value that isn't a RectTransform, leaves the
        // card untouched.
        RectTransform root = AccessTools.Field(card.GetType(), ElriviaRoot)
            ?.GetValue(card) as RectTransform;
        if (root == null) return;

        // Moves the rows on every call, so it relies on running once per card, from the
        // constructor patch. Rows that aren't found are skipped.
        foreach (string name in ElriviaBelowBar)
        {
            RectTransform row = root.Find(name) as RectTransform;
            if (row != null) row.anchoredPosition -= new Vector2(NoShift, ElriviaExtraHeight);
        }
        Armor.BuildElrivia(root);

        TMP_Text model = root.Find(ElriviaLabelToCopy)?.GetComponent<TMP_Text>();
        if (model == null) return;
        elrivia = EquipLoadBar.Create(root, model, new Vector2(ElriviaX, ElriviaY), ElriviaWidth);
    }

    internal static void RefreshElrivia()
    {
        // Null until a card has been built.
        elrivia?.Refresh(Player.m_localPlayer);
    }
}
