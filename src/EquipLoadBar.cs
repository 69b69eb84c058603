/*
 * Builds and updates the equipment load bar. Create assembles the widget: a root with an invisible
 * raycast Image and a tooltip, a label cloned from the given text, and a track holding a fill and
 * two ticks. Refresh is called repeatedly and rewrites visibility, label, fill width and colour,
 * tick positions and tooltip text from the current EquipLoad values. The tooltip prefab may still
 * be missing when the bar is built, so Refresh keeps retrying the lookup until one is found.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CoreOverhaul;

/// <summary>One load bar: a thin track whose fill tracks <see cref="EquipLoad.SpeedPenalty"/>,
/// a comparison line at each threshold, a one-line label, and a tooltip that breaks the shown
/// speed penalty down into what it moves. Vanilla and Elrivia each host their own copy of this.</summary>
internal sealed class EquipLoadBar
{
    /// <summary>
    /// Sets the bar's full-scale value in Refresh as max(heavy × 1.5, 1). For example, a heavy
    /// threshold of 20 gives a maximum of 30, so the heavy tick lands at two thirds of the track.
    /// </summary>
    private const float ScaleAboveHeavy = 1.5f;

    private const float BarHeight = 6f;
    private const float TickWidth = 2f;
    private const float LabelHeight = 14f;
    private const float LabelGap = 2f;
    private const float LabelSize = 11f;

    private const float Empty = 0f;
    private const float Full = 1f;
    private const float Half = 0.5f;
    private const float NoSpacing = 0f;

    private const string LightName = "Light";
    private const string MediumName = "Medium";
    private const string HeavyName = "Heavy";
    private const string LabelFormat = "{0} · -{1:0.#}% speed";
    private const string NoPenaltyFormat = "{0} · no speed penalty";

    private const string TooltipTopic = "{0} gear";
    private const string TooltipFormat =
        "Speed penalty: <color=orange>{0}</color>\n" +
        "Dodge stamina cost: <color=orange>{1:0}%</color>\n" +
        "Dodge distance: <color=orange>{2:0}%</color>\n" +
        "Dodge invincibility: <color=orange>{3:0}%</color>\n" +
        "Stagger taken: <color=orange>{4:0}%</color>";
    private const string PenaltyFormat = "-{0:0.#}%";
    private const string NoPenaltyText = "none";
    private const float PercentScale = 100f;

    private static readonly Color TrackColor = new Color(0, 0, 0, 0.5f);
    private static readonly Color LightColor = new Color(0.45f, 0.8f, 0.45f);
    private static readonly Color MediumColor = new Color(0.95f, 0.8f, 0.35f);
    private static readonly Color HeavyColor = new Color(0.9f, 0.4f, 0.3f);
    private static readonly Color TickColor = new Color(1, 1, 1, 0.8f);
    // The hover area needs something to raycast against; it draws nothing.
    private static readonly Color HoverArea = new Color(0, 0, 0, 0);

    /// <summary>
    /// The label (14) sits on top, then a 2 gap, then the 6-high track, for 22 in all; this is the
    /// size Create gives the root.
    /// </summary>
    internal const float TotalHeight = LabelHeight + LabelGap + BarHeight;

    private readonly RectTransform root;
    private readonly TMP_Text label;
    private readonly RectTransform fill;
    private readonly Image fillImage;
    private readonly RectTransform lightTick;
    private readonly RectTransform heavyTick;
    private readonly UITooltip tooltip;

    private EquipLoadBar(RectTransform root, TMP_Text label, RectTransform fill, Image fillImage,
        RectTransform lightTick, RectTransform heavyTick, UITooltip tooltip)
    {
        this.tooltip = tooltip;
        this.root = root;
        this.label = label;
        this.fill = fill;
        this.fillImage = fillImage;
        this.lightTick = lightTick;
        this.heavyTick = heavyTick;
    }

    /// <summary>
    /// Unity's overloaded null check treats a destroyed object as null, so this turns false once
    /// the root GameObject has been destroyed with its panel.
    /// </summary>
    internal bool Alive => root != null;

    /// <summary>Pins the top-right corner <paramref name="rightInset"/> in from the right edge
    /// of the panel and <paramref name="gap"/> below its bottom edge.</summary>
    internal void PinBelowRight(float rightInset, float gap)
    {
        // Anchors the bar to the parent's bottom-right corner with a top-right pivot, replacing
        // the top-left placement from Create. A positive inset moves the bar left and a positive
        // gap moves it down.
        root.anchorMin = root.anchorMax = new Vector2(1, 0);
        root.pivot = new Vector2(1, 1);
        root.anchoredPosition = new Vector2(-rightInset, -gap);
    }

    /// <summary>Hides the whole bar.</summary>
    internal void Hide() => root.gameObject.SetActive(false);

    internal static EquipLoadBar Create(Transform parent, TMP_Text textToCopy,
        Vector2 topLeft, float width)
    {
        RectTransform root = new GameObject("CoreOverhaul_EquipLoad",
            typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(parent, false);
        Place(root, topLeft, new Vector2(width, TotalHeight));
        Image hover = root.gameObject.AddComponent<Image>();
        hover.color = HoverArea;
        hover.raycastTarget = true;
        UITooltip tooltip = root.gameObject.AddComponent<UITooltip>();
        // This may be null if the inventory isn't built yet; Refresh fills it in later.
        tooltip.m_tooltipPrefab = TooltipPrefab();
        // Shows the tooltip beside the bar rather than at the cursor.
        root.gameObject.AddComponent<SideTooltip>();

        // Cloned from the given text, so the label uses the panel's font.
        TMP_Text label = UnityEngine.Object.Instantiate(textToCopy.gameObject, root, false)
            .GetComponent<TMP_Text>();
        label.name = "Label";
        label.fontSize = LabelSize;
        label.alignment = TextAlignmentOptions.Left;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        label.characterSpacing = NoSpacing;
        Place(label.rectTransform, Vector2.zero, new Vector2(width, LabelHeight));

        RectTransform track = MakeRect("Track", root, TrackColor, out _);
        // The track starts at y = 16, just below the label and the gap.
        Place(track, new Vector2(0, LabelHeight + LabelGap), new Vector2(width, BarHeight));

        RectTransform fill = MakeRect("Fill", track, LightColor, out Image fillImage);
        // The fill stretches the full track height from the left edge, with zero offsets. Refresh
        // sets anchorMax.x to the fill share, so that share alone sets the fill's width. Until
        // then the width is zero.
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = new Vector2(0, 1);
        fill.pivot = new Vector2(0, Half);
        fill.offsetMin = Vector2.zero;
        fill.offsetMax = Vector2.zero;

        RectTransform lightTick = MakeTick(track);
        RectTransform heavyTick = MakeTick(track);

        // Both ticks start at the track's left edge until the first Refresh places them.
        return new EquipLoadBar(root, label, fill, fillImage, lightTick, heavyTick, tooltip);
    }

    /// <summary>The game's tooltip prefab, taken from the inventory. Null if the inventory
    /// isn't built yet.</summary>
    internal static GameObject TooltipPrefab()
    {
        if (InventoryGui.instance == null) return null;
        GameObject slot = InventoryGui.instance.m_playerGrid != null
            ? InventoryGui.instance.m_playerGrid.m_elementPrefab
            : null;
        // The slot's own tooltip carries the tooltip prefab the grid's tooltips are made of.
        UITooltip slotTooltip = slot != null ? slot.GetComponentInChildren<UITooltip>(true) : null;
        // The prefab on the grid slot's tooltip is preferred; the wider search below is only a
        // fallback.
        if (slotTooltip != null && slotTooltip.m_tooltipPrefab != null) return slotTooltip.m_tooltipPrefab;
        // Failing that, any tooltip in the inventory that has one.
        foreach (UITooltip any in InventoryGui.instance.GetComponentsInChildren<UITooltip>(true))
        {
            if (any.m_tooltipPrefab != null) return any.m_tooltipPrefab;
        }
        return null;
    }

    /// <summary>
    /// Zero or a negative value shows as "none" instead of a percentage.
    /// </summary>
    private static string Percent(float value) =>
        value > 0f ? string.Format(PenaltyFormat, value) : NoPenaltyText;

    private static void Place(RectTransform rect, Vector2 topLeft, Vector2 size)
    {
        // The anchor and pivot are both top-left, and y is negated, so topLeft.y counts downward
        // from the parent's top edge.
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
        rect.sizeDelta = size;
    }

    private static RectTransform MakeRect(string name, Transform parent, Color color, out Image image)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
        obj.transform.SetParent(parent, false);
        image = obj.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return obj.GetComponent<RectTransform>();
    }

    private static RectTransform MakeTick(Transform track)
    {
        RectTransform tick = MakeRect("Tick", track, TickColor, out _);
        tick.anchorMin = new Vector2(0, 0);
        tick.anchorMax = new Vector2(0, 1);
        tick.pivot = new Vector2(Half, Half);
        // The anchors span the track's full height, so a zero height delta makes each tick exactly
        // as tall as the track, at 2 wide.
        tick.sizeDelta = new Vector2(TickWidth, 0);
        return tick;
    }

    private static void PlaceTick(RectTransform tick, float share)
    {
        // The min and max anchors share the same x, and the pivot is centred, so the tick is
        // centred on that fraction of the track width.
        tick.anchorMin = new Vector2(share, 0);
        tick.anchorMax = new Vector2(share, 1);
        tick.anchoredPosition = Vector2.zero;
    }

    internal void Refresh(Player player)
    {
        if (!Alive) return;
        // Visibility is set on every call, so turning the feature back on, or gaining a player,
        // shows the bar again.
        bool show = EquipLoad.Enabled.Value && player != null;
        root.gameObject.SetActive(show);
        if (!show) return;

        float light = EquipLoad.LightPenalty.Value;
        float heavy = EquipLoad.HeavyPenalty.Value;
        // Room above the Heavy threshold, so a heavy load doesn't fill the bar outright.
        float maximum = Mathf.Max(heavy * ScaleAboveHeavy, 1f);
        float value = EquipLoad.SpeedPenalty(player);

        // The band boundaries are inclusive. With light 10 and heavy 30, a value of 10 is Light,
        // 30 is Heavy and 20 is Medium. The colour below follows the same tests.
        string band = value <= light ? LightName : value >= heavy ? HeavyName : MediumName;
        Color color = value <= light ? LightColor : value >= heavy ? HeavyColor : MediumColor;
        // A value of 12.34 shows as "Medium · -12.3% speed". A value of 0 or less shows the
        // no-penalty text instead.
        label.text = value > 0f
            ? string.Format(LabelFormat, band, value)
            : string.Format(NoPenaltyFormat, band);
        // With heavy 30 the maximum is 45, so a value of 20 fills 20 / 45 ≈ 44% of the track. A
        // value above the maximum is clamped to a full bar.
        fill.anchorMax = new Vector2(Mathf.Clamp01(value / maximum), 1);

        // Heaviness drives the four dodge and stagger figures. Each figure is scaled by 100 and
        // shown without decimals, so 1.25 reads as 125%.
        float heaviness = EquipLoad.Heaviness(player);
        // Re-fetch when empty: the inventory may not have been built when the bar was.
        if (tooltip.m_tooltipPrefab == null) tooltip.m_tooltipPrefab = TooltipPrefab();
        tooltip.m_topic = string.Format(TooltipTopic, band);
        tooltip.m_text = string.Format(TooltipFormat,
            Percent(value),
            EquipLoad.DodgeCostAt(heaviness) * PercentScale,
            EquipLoad.DodgeDistanceAt(heaviness) * PercentScale,
            EquipLoad.DodgeWindowAt(heaviness) * PercentScale,
            EquipLoad.StaggerTakenAt(heaviness) * PercentScale);

        fillImage.color = color;
        // The ticks are recomputed on every call, so they follow the thresholds whenever those
        // values change.
        PlaceTick(lightTick, Mathf.Clamp01(light / maximum));
        PlaceTick(heavyTick, Mathf.Clamp01(heavy / maximum));
    }
}
