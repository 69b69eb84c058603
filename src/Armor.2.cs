using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CoreOverhaul;

// Player only. Creature armor curves and resistances are vanilla.
internal static class Armor
{
    private const string Section = "02 - Armor";
    /// <summary>
    /// Default 1.25: with 40 armor the halving point is 40 × 1.25 = 50, so a 50 damage hit is
    /// halved.
    /// </summary>
    private const float DefaultHalvedHitPerArmor = 1.25f;
    private const float MinHalvedHitPerArmor = 0.25f;
    private const float MaxHalvedHitPerArmor = 10f;
    private const float DefaultMostReduction = 0.75f;
    private const float MinMostReduction = 0.5f;
    private const float MaxMostReduction = 0.99f;
    private const float NoArmor = 0f;
    private const float NoDamage = 0f;
    private const float FullDamage = 1f;
    private const float PercentScale = 100f;

    // The game's tooltip names its text element this.
    private const string TooltipTextName = "Text";
    private const float TooltipTextPadding = 4f;

    // The topic is the game's, only the body lines are ours.
    private const string TooltipTopic = "$item_armor";
    private static readonly float[] ExampleHits = [20f, 50f, 100f, 200f];
    private const string TooltipHit = "{0} damage hit: you take <color=orange>{1}</color> ({2:0}% blocked)";
    private const string LineBreak = "\n";

    // Elrivia rearranged the character panel: the armor number sits in its equipment row and the vanilla
    // Armor and Defense labels are hidden.
    private const string ElriviaArmorText = "Left";
    private const string ElriviaHoverName = "CoreOverhaul_ArmorHover";

    internal static ConfigEntry<bool> PercentArmor = null!;
    internal static ConfigEntry<float> HalvedHitPerArmor = null!;
    internal static ConfigEntry<float> MostReduction = null!;

    internal static void Bind(CoreOverhaulPlugin plugin)
    {
        PercentArmor = plugin.BindShared(Section, "PercentArmor", true,
            "Your armor blocks a share of every hit, and the share depends on how hard the hit is next to your armor: light " +
            "hits are mostly blocked, heavy hits less, and armor never stops mattering. Creatures' armor stays vanilla.");
        HalvedHitPerArmor = plugin.BindShared(Section, "HalvedHitPerArmor", DefaultHalvedHitPerArmor, new ConfigDescription(
            "A hit this many times your armor is cut in half. With 1.25 and 40 armor, a 50 damage hit is halved, a 25 damage " +
            "hit is blocked by two thirds and a 100 damage hit by a third. Higher makes armor stronger.",
            new AcceptableValueRange<float>(MinHalvedHitPerArmor, MaxHalvedHitPerArmor)));
        MostReduction = plugin.BindShared(Section, "MostDamageBlocked", DefaultMostReduction, new ConfigDescription(
            "The most of a hit armor can ever block. 0.75 means you always take at least 25%.",
            new AcceptableValueRange<float>(MinMostReduction, MaxMostReduction)));
    }

    // Armor only matters next to the size of the hit it is stopping. A hit this many times your armor
    // is cut in half, so light hits are mostly blocked, heavy hits much less and no armor touches a
    // huge one.
    private static float HalvedHit(float armor) => armor * HalvedHitPerArmor.Value;

    /// <summary>
    /// Gives the share of a hit that is blocked, from 0 up to MostReduction. With 40 armor and 1.25
    /// the halving point is 50. A 100 damage hit gives 50 / 150 = 0.33, and a 10 damage hit gives
    /// 50 / 60 = 0.83, which is capped to the default 0.75.
    /// </summary>
    internal static float Blocked(float armor, float damage)
    {
        // No armor, or a hit of zero or less, blocks nothing. This also keeps hit + damage above
        // zero for the division below.
        if (armor <= NoArmor || damage <= NoDamage)
        {
            return NoDamage;
        }

        var hit = HalvedHit(armor);
        // The share falls as the hit grows but never reaches zero, so armor always counts for
        // something.
        return Mathf.Min(MostReduction.Value, hit / (hit + damage));
    }

    // Hangs our tooltip on the armor number of the game's character stats, telling you what your armor
    // blocks of hits of several sizes.
    internal static void ShowBlocked(Player player, TMP_Text? armorText)
    {
        if (player == null || armorText == null)
        {
            return;
        }

        var tooltip = armorText.GetComponent<UITooltip>();
        // With the option off, a tooltip already in place is only disabled and none is added.
        if (!PercentArmor.Value)
        {
            if (tooltip != null)
            {
                tooltip.enabled = false;
            }

            return;
        }

        var armor = player.GetBodyArmor();
        if (tooltip == null)
        {
            tooltip = armorText.gameObject.AddComponent<UITooltip>();
        }

        // The game's stat box and item tooltips are centered on the mouse. This is not.
        if (tooltip.GetComponent<SideTooltip>() == null)
        {
            tooltip.gameObject.AddComponent<SideTooltip>();
        }

        // It ignores mouse raycasts by default, which would leave the tooltip with nothing to trigger it.
        armorText.raycastTarget = true;
        Fill(tooltip, armor);
    }

    // Marks the tooltip as ours and fills in the topic and the example hits.
    internal static void Fill(UITooltip tooltip, float armor)
    {
        if (tooltip.GetComponent<ArmorTooltip>() == null)
        {
            tooltip.gameObject.AddComponent<ArmorTooltip>();
        }

        // A newly added tooltip has no prefab to show. One is set only when empty, so a prefab
        // already there is kept.
        if (tooltip.m_tooltipPrefab == null)
        {
            tooltip.m_tooltipPrefab = EquipLoadBar.TooltipPrefab();
        }

        // This is set on every fill, so turning the option off hides a tooltip that is already
        // hooked up.
        tooltip.enabled = PercentArmor.Value;
        tooltip.m_topic = Localization.instance.Localize(TooltipTopic);
        tooltip.m_text = HitsYouCanTake(armor);
    }

    // Elrivia rearranged the character panel and took the game's stat box with it. The number lives in
    // Elrivia's equipment row, so we hang our tooltip on it instead.
    internal static void BuildElrivia(RectTransform card)
    {
        var armorText = card.Find(ElriviaArmorText)?.GetComponent<TMP_Text>();
        // Returns when the hover already exists, so building again does not stack a second one.
        if (armorText == null || armorText.transform.Find(ElriviaHoverName) != null)
        {
            return;
        }

        // Stats is assigned after the components exist, so ElriviaArmorHover checks it for null
        // before using it.
        var hover = new GameObject(ElriviaHoverName, typeof(RectTransform), typeof(Image), typeof(UITooltip), typeof(ElriviaArmorHover));
        hover.transform.SetParent(armorText.transform, false);

        // A clear image gives the pointer something to hit without drawing anything.
        var image = hover.GetComponent<Image>();
        image.color = Color.clear;
        image.raycastTarget = true;
        hover.GetComponent<ElriviaArmorHover>().Stats = armorText;
    }

    // Our lines can be wider than the game's tooltip text box. The background grows to the right by
    // what the text overflows, so the lines are not squeezed.
    internal static void FitTooltip(UITooltip? tooltip, GameObject? shown)
    {
        if (tooltip == null || tooltip.GetComponent<ArmorTooltip>() == null || shown == null || shown.transform.childCount == 0)
        {
            return;
        }

        // A shown tooltip is widened only once. The marker stops a later hover from growing it
        // again.
        if (shown.GetComponent<FittedTooltip>() != null)
        {
            return;
        }

        var text = shown.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(candidate => candidate.name == TooltipTextName);

        // Casting to RectTransform does not throw, it returns null, and this patch is global.
        if (text == null || shown.transform.GetChild(0) is not RectTransform background)
        {
            return;
        }

        // Unbounded width and height give the width of the longest unwrapped line, plus a small
        // margin.
        var preferred = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x + TooltipTextPadding;
        var overflow = preferred - text.rectTransform.rect.width;
        if (overflow <= 0f)
        {
            return;
        }

        var grow = new Vector2(overflow, 0);
        background.sizeDelta += grow;

        // With equal horizontal anchors the text box keeps its own width, so it has to grow too.
        // Stretched anchors follow the background already.
        if (Mathf.Approximately(text.rectTransform.anchorMin.x, text.rectTransform.anchorMax.x))
        {
            text.rectTransform.sizeDelta += grow;
        }

        shown.AddComponent<FittedTooltip>();

        // Growing can push the tooltip off screen, so it is clamped back.
        Utils.ClampUIToScreen(background);
    }

    private static string HitsYouCanTake(float armor)
    {
        var lines = new StringBuilder();
        foreach (var hit in ExampleHits)
        {
            var blocked = Blocked(armor, hit);
            if (lines.Length > 0)
            {
                lines.Append(LineBreak);
            }

            // Damage taken is rounded to whole points. With 40 armor and 1.25, a 20 damage hit
            // blocks 50 / 70 = 0.71, so you take 6 and 71% is blocked.
            lines.AppendFormat(TooltipHit, hit, Mathf.RoundToInt(hit * (FullDamage - blocked)), blocked * PercentScale);
        }

        return lines.ToString();
    }

    // Who is being hit right now, set around the character's RPC_Damage so armor knows whether the
    // target is a player.
    internal static Character? StartHit(Character character)
    {
        // Returns the previous target so nested damage calls can put it back through EndHit.
        var outer = target;
        target = character;
        return outer;
    }

    internal static void EndHit(Character? outer)
    {
        target = outer;
    }

    /// <summary>
    /// This is null outside RPC_Damage, so armor applied anywhere else stays vanilla.
    /// </summary>
    private static Character? target;

    internal static bool Apply(HitData hit, float armor)
    {
        // Returning true lets the game's ApplyArmor run, and false replaces it.
        if (!PercentArmor.Value || target is not Player)
        {
            return true;
        }

        // Every damage type is scaled by the same factor, worked out from the total blockable
        // damage, so a mixed hit is judged by its full size.
        hit.m_damage.Modify(FullDamage - Blocked(armor, hit.m_damage.GetTotalBlockableDamage()));
        return false;
    }
}

internal sealed class FittedTooltip : MonoBehaviour;

// Marks a tooltip as the armor one, so only ours gets widened.
internal sealed class ArmorTooltip : MonoBehaviour;

// An invisible hover area over the armor line of Elrivia's card, carrying our tooltip. It never paints
// anything.
internal sealed class ElriviaArmorHover : MonoBehaviour
{
    private const int ArmorLine = 0;

    // The armor text this area sits over.
    internal TMP_Text Stats = null!;

    private UITooltip tooltip = null!;
    private Image hitArea = null!;
    private RectTransform area = null!;
    private float shownArmor = float.NaN;

    private void Awake()
    {
        tooltip = GetComponent<UITooltip>();
        hitArea = GetComponent<Image>();
        area = (RectTransform)transform;
        // A zero pivot makes anchoredPosition the bottom-left corner of the area.
        area.pivot = Vector2.zero;
    }

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (Stats == null || player == null)
        {
            return;
        }

        // Only the armor line should catch the pointer.
        var info = Stats.textInfo;
        // lineCount stays 0 until the text has been laid out.
        var hasArmorLine = info != null && info.lineCount > 0;
        hitArea.enabled = hasArmorLine && Armor.PercentArmor.Value;
        if (!hasArmorLine)
        {
            return;
        }

        var line = info.lineInfo[ArmorLine];
        var text = Stats.rectTransform;
        var textRect = text.rect;

        // Pinned to the text's pivot and sized to the line, so it follows the text wherever it moves.
        area.anchorMin = area.anchorMax = text.pivot;
        // Positions are relative to the text's pivot, set as the anchor above, so xMin and the
        // line's descender put the corner at the start of the first line.
        area.anchoredPosition = new Vector2(textRect.xMin, line.descender);
        area.sizeDelta = new Vector2(textRect.width, line.ascender - line.descender);

        var armor = player.GetBodyArmor();
        // Refills only when the armor or the option changed. shownArmor starts as NaN, which
        // equals nothing, so the first frame always fills.
        if (armor == shownArmor && tooltip.enabled == Armor.PercentArmor.Value)
        {
            return;
        }

        shownArmor = armor;
        Armor.Fill(tooltip, armor);
    }
}

// Widens our tooltip once the game has shown it.
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
internal static class ArmorTooltipWidthPatch
{
    /// <summary>
    /// m_tooltip is static and holds the one tooltip object currently shown.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> Shown = AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

    private static void Postfix(UITooltip __instance)
    {
        Armor.FitTooltip(__instance, Shown());
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class ArmorHitPatch
{
    private static void Prefix(Character __instance, out Character? __state)
    {
        __state = Armor.StartHit(__instance);
    }

    /// <summary>
    /// A finalizer runs even when RPC_Damage throws, so the previous target is always restored.
    /// </summary>
    private static void Finalizer(Character? __state)
    {
        Armor.EndHit(__state);
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
internal static class ArmorStatsPatch
{
    /// <summary>
    /// __0 is the player whose stats are being drawn.
    /// </summary>
    private static void Postfix(Player __0, TMP_Text ___m_armor)
    {
        Armor.ShowBlocked(__0, ___m_armor);
    }
}

[HarmonyPatch(typeof(HitData), "ApplyArmor")]
internal static class PercentArmorPatch
{
    /// <summary>
    /// __0 is the armor value that ApplyArmor was given.
    /// </summary>
    private static bool Prefix(HitData __instance, float __0)
    {
        return Armor.Apply(__instance, __0);
    }

    /// <summary>
    /// Harmony runs postfixes even when the prefix skipped the original, so this follows both
    /// vanilla and percent armor.
    /// </summary>
    private static void Postfix(HitData __instance)
    {
        Shields.AfterArmor(__instance);
    }
}
