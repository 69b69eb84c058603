/*
 * Replaces the flat armor subtraction for players with a share of each hit that shrinks as the hit
 * grows, and shows that share as example hits in armor tooltips. During a hit, ArmorHitPatch
 * stores the character being hit in the shared target field for the length of its damage call.
 * PercentArmorPatch then asks Apply whether that character is a player; if so, Apply scales the
 * damage by what Blocked lets through and skips the vanilla step. The inventory stat and every
 * stat card with a ElriviaArmorHover both reach Fill, which writes HitsYouCanTake into a UITooltip.
 * ArmorTooltipWidthPatch widens that tooltip once when a line is too long, and the same Blocked
 * formula drives both the hit and the tooltip.
 */
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CoreOverhaul;

/// <summary>
///     The player's armor blocks a share of every hit, instead of a flat amount. Hard hits get through far more of it than
///     soft ones, and armor never reaches total immunity, unlike the vanilla, flat formula.
/// </summary>
internal static class Armor
{
    private const string Section = "03 - Armor";
    private const float DefaultHalvedHitPerArmor = 1.25f;
    private const float MinHalvedHitPerArmor = 0.25f;
    private const float MaxHalvedHitPerArmor = 10f;
    private const float DefaultMostReduction = 0.75f;
    private const float MinMostReduction = 0.5f;
    private const float MaxMostReduction = 0.99f;

    private const float NoArmor = 0f;
    private const float NoDamage = 0f;
    private const float FullDamage = 1f;
    /// <summary>
    /// Turns the 0 to 1 share into the whole percent the tooltip prints.
    /// </summary>
    private const float PercentScale = 100f;

    /// <summary>
    /// The name of the child that holds the text inside a shown tooltip, searched for by
    /// FitTooltip.
    /// </summary>
    private const string TooltipTextName = "Text";
    /// <summary>
    /// Extra width kept beyond the longest line's preferred width when deciding whether a tooltip
    /// must grow.
    /// </summary>
    private const float TooltipTextPadding = 4f;

    private const string TooltipTopic = "$item_armor";
    /// <summary>
    /// Filled with the hit, the rounded HP that gets through, and the blocked share as a whole
    /// percent.
    /// </summary>
    private const string TooltipHit = "{0} damage hit: you take <color=orange>{1}</color> ({2:0}% blocked)";
    private const string LineBreak = "\n";
    /// <summary>
    /// The child of a stat card that holds its armor number, and the name given to the hover so
    /// that a card only ever gets one.
    /// </summary>
    private const string ElriviaArmorText = "Left";
    private const string ElriviaHoverName = "CoreOverhaul_ArmorHover";

    /// <summary> Whether the player's armor blocks a share of each hit instead of a flat amount. </summary>
    internal static ConfigEntry<bool> PercentArmor;

    /// <summary>The damage at which armor is cut in half: a hit this many times your armor. Scales with armor.</summary>
    internal static ConfigEntry<float> HalvedHitPerArmor;

    /// <summary> The most of a hit armor can ever block, so even strong armor always takes some damage. </summary>
    internal static ConfigEntry<float> MostReduction;

    /// <summary> The hits the tooltip is worked out for. </summary>
    private static readonly float[] ExampleHits = [20f, 50f, 100f, 200f];

    /// <summary> The character a hit is being applied to, set around the armor step of it. </summary>
    private static Character target;

    /// <summary>
    /// The settings are read on every hit and every tooltip fill, so a change takes effect on the
    /// next one.
    /// </summary>
    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        PercentArmor = plugin.BindShared(Section, "PercentArmor", true,
            "Your armor blocks a share of every hit, and the share depends on how hard the hit is next to your armor: light hits are "
            + "mostly blocked, heavy hits less, and armor never stops mattering. Creatures' armor stays vanilla.");
        HalvedHitPerArmor = plugin.BindShared(Section, "HalvedHitPerArmor", DefaultHalvedHitPerArmor,
            new ConfigDescription(
                "A hit this many times your armor is cut in half. With 1.25 and 40 armor, a 50 damage hit is halved, a 25 damage hit is "
                + "blocked by two thirds and a 100 damage hit by a third. Higher makes armor stronger.",
                new AcceptableValueRange<float>(MinHalvedHitPerArmor, MaxHalvedHitPerArmor)));
        MostReduction = plugin.BindShared(Section, "MostDamageBlocked", DefaultMostReduction,
            new ConfigDescription("The most of a hit armor can ever block. 0.75 means you always take at least 25%.",
                new AcceptableValueRange<float>(MinMostReduction, MaxMostReduction)));
    }

    /// <summary> The damage at which this much armor is cut in half. </summary>
    private static float HalvedHit(float armor) => armor * HalvedHitPerArmor.Value;

    /// <summary> The share of a hit this much armor blocks, 0 to 1. Full blocking is never reached. </summary>
    internal static float Blocked(float armor, float damage)
    {
        // No armor or no damage blocks nothing, which also keeps the division below away from zero
        // over zero.
        if (armor <= NoArmor || damage <= NoDamage)
        {
            return NoDamage;
        }

        // The share falls towards zero as the hit grows and towards 1 as it shrinks, hence the
        // cap. With 40 armor and 1.25, halved is 50: a 20 damage hit gives 50/70, about 71%, and a
        // 100 damage hit gives 50/150, a third. A 10 damage hit would give 83% but is held to the
        // default 0.75.
        float halved = HalvedHit(armor);
        return Mathf.Min(MostReduction.Value, halved / (halved + damage));
    }

    /// <summary> Shows how much each example hit would get through, without needing to count HP in your head. </summary>
    internal static void ShowBlocked(Player player, TMP_Text armorText)
    {
        // A missing player or label leaves the stat as it is.
        if (player == null || armorText == null)
        {
            return;
        }

        UITooltip tooltip = armorText.GetComponent<UITooltip>();
        // With the percent setting off, an existing tooltip is only disabled, not removed, so
        // turning the setting back on reuses it.
        if (!PercentArmor.Value)
        {
            if (tooltip != null)
            {
                tooltip.enabled = false;
            }

            return;
        }

        float armor = player.GetBodyArmor();
        // The tooltip and its SideTooltip are added once on the label and found again on later
        // updates.
        if (tooltip == null)
        {
            tooltip = armorText.gameObject.AddComponent<UITooltip>();
        }

        if (tooltip.GetComponent<SideTooltip>() == null)
        {
            tooltip.gameObject.AddComponent<SideTooltip>();
        }

        // The tooltip needs the label to take raycasts too, not only the small icon beside it.
        armorText.raycastTarget = true;
        // Refilled on every stat update, so the example hits follow armor changes.
        Fill(tooltip, armor);
    }

    /// <summary> Turns the example hits into the tooltip: what still gets through, in HP, so there is nothing to work out. </summary>
    internal static void Fill(UITooltip tooltip, float armor)
    {
        // The ArmorTooltip marker is what lets FitTooltip pick this tooltip out from all others
        // when one is shown.
        if (tooltip.GetComponent<ArmorTooltip>() == null)
        {
            tooltip.gameObject.AddComponent<ArmorTooltip>();
        }

        // A prefab that is already set is kept; only a tooltip without one gets one from
        // EquipLoadBar.
        if (tooltip.m_tooltipPrefab == null)
        {
            tooltip.m_tooltipPrefab = EquipLoadBar.TooltipPrefab();
        }

        // Enabled follows the setting, which lets ElriviaArmorHover detect a toggle by comparing
        // the two.
        tooltip.enabled = PercentArmor.Value;
        tooltip.m_topic = Localization.instance.Localize(TooltipTopic);
        tooltip.m_text = HitsYouCanTake(armor);
    }

    /// <summary> Puts an armor hover over the armor number of a stat card whose armor sits in its Left stat. </summary>
    internal static void BuildElrivia(RectTransform card)
    {
        // A missing armor label, or a hover already under it, ends here, so calling this again for
        // the same card adds nothing.
        TMP_Text armor = card.Find(ElriviaArmorText)?.GetComponent<TMP_Text>();
        if (armor == null || armor.transform.Find(ElriviaHoverName) != null)
        {
            return;
        }

        // The Image gives the hover a surface that receives the pointer; the UITooltip on it is
        // filled later by ElriviaArmorHover, not here.
        GameObject hover = new(ElriviaHoverName, typeof(RectTransform), typeof(Image), typeof(UITooltip), typeof(ElriviaArmorHover));
        hover.transform.SetParent(armor.transform, false);

        Image hitArea = hover.GetComponent<Image>();
        // Transparent, so the rectangle catches the hover without hiding the number.
        hitArea.color = Color.clear;
        hitArea.raycastTarget = true;
        hover.GetComponent<ElriviaArmorHover>().Stats = armor;
    }

    /// <summary> Widens a shown armor tooltip once, when its longest line does not fit the prefab's text box. </summary>
    internal static void FitTooltip(UITooltip tooltip, GameObject shown)
    {
        // Only tooltips marked with ArmorTooltip are touched, and a shown object without children
        // has no background to grow.
        if (tooltip == null || tooltip.GetComponent<ArmorTooltip>() == null || shown == null || shown.transform.childCount == 0)
        {
            return;
        }

        // Growing happens once per shown object, so hovering again over the same object does not
        // widen it further.
        if (shown.GetComponent<FittedTooltip>() != null)
        {
            return;
        }

        TMP_Text text = shown.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(candidate => candidate.name == TooltipTextName);
        // The first child of the shown object is taken as the background that gets wider.
        if (text == null || shown.transform.GetChild(0) is not RectTransform background)
        {
            return;
        }

        // The line's width without wrapping, plus padding, minus the box it has: a 300 wide line
        // in a 280 wide box gives 24 missing.
        float missing = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x + TooltipTextPadding
            - text.rectTransform.rect.width;
        if (missing <= 0f)
        {
            return;
        }

        Vector2 grow = new(missing, 0f);
        background.sizeDelta += grow;
        // A text anchored at a single x point has a fixed width and must grow with the background;
        // a stretched one already follows the background through its anchors.
        if (Mathf.Approximately(text.rectTransform.anchorMin.x, text.rectTransform.anchorMax.x))
        {
            text.rectTransform.sizeDelta += grow;
        }

        shown.AddComponent<FittedTooltip>();
        // Widening can push the tooltip past the screen edge, so it is pulled back in after
        // growing.
        Utils.ClampUIToScreen(background);
    }

    /// <summary> Every example hit on one line each, with what gets through, so there is nothing left to work out. </summary>
    private static string HitsYouCanTake(float armor)
    {
        // With 40 armor the 20 damage line reads "20 damage hit: you take 6 (71% blocked)", since
        // 20 × (1 − 0.714) is 5.7, which rounds to 6.
        StringBuilder text = new();
        foreach (float damage in ExampleHits)
        {
            float blocked = Blocked(armor, damage);
            // Line breaks go only between lines, so none is left at the end.
            if (text.Length > 0)
            {
                text.Append(LineBreak);
            }

            text.AppendFormat(TooltipHit, damage, Mathf.RoundToInt(damage * (FullDamage - blocked)), blocked * PercentScale);
        }

        return text.ToString();
    }

    /// <summary> Remembers the character a hit is applied to, since the armor step only sees the damage. </summary>
    internal static Character StartHit(Character character)
    {
        // The previous target is handed back, so a hit applied during another hit restores the
        // outer character when it ends rather than clearing it.
        Character outer = target;
        target = character;
        return outer;
    }

    /// <summary>
    /// Called from the finalizer, so the target is restored even when the damage call throws.
    /// </summary>
    internal static void EndHit(Character outer) => target = outer;

    /// <summary>
    ///     Blocks a share of the hit instead of a flat amount, for players only.
    ///     Returns false when vanilla's flat block should not run.
    /// </summary>
    internal static bool Apply(HitData hit, float armor)
    {
        // Creatures, and every hit while the setting is off, keep the vanilla flat block by
        // letting it run; no target also means no player.
        if (!PercentArmor.Value || target is not Player)
        {
            return true;
        }

        // The share comes from the total blockable damage, and Modify is given what gets through:
        // 100 blockable damage against 40 armor blocks a third, so Modify gets about 0.67.
        hit.m_damage.Modify(FullDamage - Blocked(armor, hit.m_damage.GetTotalBlockableDamage()));
        // False skips the vanilla ApplyArmor, so the flat block is not taken on top of this one.
        return false;
    }
}

/// <summary> Marks a shown tooltip that has already been widened to fit. </summary>
internal sealed class FittedTooltip : MonoBehaviour;

/// <summary> The armor stat's tooltip, so the tooltip resizing can widen it when a line is longer than usual. </summary>
internal sealed class ArmorTooltip : MonoBehaviour;

/// <summary>
///     A hover placed over the armor number of a stat card, so the example hits can be shown there too.
/// </summary>
internal sealed class ElriviaArmorHover : MonoBehaviour
{
    /// <summary>
    /// Only the first line of the stat is covered by the hover.
    /// </summary>
    private const int ArmorLine = 0;

    /// <summary> The stat label the number belongs to, set when the card is built. </summary>
    internal TMP_Text Stats;

    /// <summary> The armor the tooltip was last filled with. </summary>
    private float shownArmor = float.NaN;

    private UITooltip tooltip;
    private Image hitArea;
    private RectTransform area;

    private void Awake()
    {
        // Caches the components that BuildElrivia created together with this one.
        this.tooltip = GetComponent<UITooltip>();
        this.hitArea = GetComponent<Image>();
        this.area = (RectTransform)this.transform;

        // The pivot carries into anchoredPosition below, which is then set in the stat's own space.
        this.area.pivot = Vector2.zero;
    }

    /// <summary> LateUpdate, after the layout group has positioned this card's children for the frame. </summary>
    private void LateUpdate()
    {
        // The card is filled from the local player's armor; with no local player there is nothing
        // to show.
        Player player = Player.m_localPlayer;
        if (this.Stats == null || player == null)
        {
            return;
        }

        TMP_TextInfo info = this.Stats.textInfo;
        // An empty label, or one not laid out yet, has no lines and gets no hover.
        bool showing = info is { lineCount: > 0 };

        // No rectangle behind an empty stat, or one the armor toggle is turned off for.
        this.hitArea.enabled = showing && Armor.PercentArmor.Value;
        if (!showing)
        {
            return;
        }

        TMP_LineInfo line = info.lineInfo[ArmorLine];
        RectTransform stats = this.Stats.rectTransform;
        Rect rect = stats.rect;

        // In the stat's space, covering its first line across the stat's width.
        this.area.anchorMin = this.area.anchorMax = stats.pivot;
        // With the anchors at the stat's pivot and this pivot at zero, the position is the
        // bottom-left corner in the same coordinates as rect and the line metrics, so xMin and the
        // line's descender place it directly.
        this.area.anchoredPosition = new Vector2(rect.xMin, line.descender);
        this.area.sizeDelta = new Vector2(rect.width, line.ascender - line.descender);

        float current = player.GetBodyArmor();
        // shownArmor starts as NaN, which equals nothing, so the first frame always fills; after
        // that, a refill happens only when the armor changes or the setting no longer matches the
        // tooltip's enabled state.
        if (current == this.shownArmor && this.tooltip.enabled == Armor.PercentArmor.Value)
        {
            return;
        }

        this.shownArmor = current;
        Armor.Fill(this.tooltip, current);
    }
}

/// <summary> Widens the armor tooltip when it is shown, so its longest line fits. </summary>
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
internal static class ArmorTooltipWidthPatch
{
    /// <summary>
    /// m_tooltip is read as a static field of UITooltip and is what FitTooltip receives as the
    /// shown object.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> Shown = AccessTools.StaticFieldRefAccess<GameObject>(
        AccessTools.Field(typeof(UITooltip), "m_tooltip"));

    /// <summary>
    /// Runs after the hover has started, so the shown object exists and its text can be measured.
    /// </summary>
    private static void Postfix(UITooltip __instance) => Armor.FitTooltip(__instance, Shown());
}

/// <summary> Records the character a hit is applied to, restored again by the finalizer. </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class ArmorHitPatch
{
    /// <summary>
    /// The previous target goes into __state and is put back by the finalizer, which runs even when
    /// RPC_Damage throws.
    /// </summary>
    private static void Prefix(Character __instance, out Character __state) => __state = Armor.StartHit(__instance);

    private static void Finalizer(Character __state) => Armor.EndHit(__state);
}

/// <summary> Adds the example hits tooltip to the inventory's armor stat. </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCharacterStats))]
internal static class ArmorStatsPatch
{
    /// <summary>
    /// __0 is the player the stats are updated for and ___m_armor is the armor label, both taken
    /// from the patched method.
    /// </summary>
    private static void Postfix(Player __0, TMP_Text ___m_armor) => Armor.ShowBlocked(__0, ___m_armor);
}

/// <summary> Replaces the flat armor subtraction with the percent block. </summary>
[HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor))]
internal static class PercentArmorPatch
{
    /// <summary>
    /// __0 is the armor value, and the prefix's result decides whether the vanilla ApplyArmor runs.
    /// </summary>
    private static bool Prefix(HitData __instance, float __0) => Armor.Apply(__instance, __0);

    /// <summary>
    /// Postfixes run even when the prefix skipped the original, so Shields sees the hit after
    /// either armor step.
    /// </summary>
    private static void Postfix(HitData __instance) => Shields.AfterArmor(__instance);
}
