using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul;

/// <summary>
/// Marks a tooltip owner whose tooltip is shown beside it, to the right of its top-right
/// corner, rather than at the cursor.
/// </summary>
internal sealed class SideTooltip : MonoBehaviour
{
    /// <summary>
    /// GetWorldCorners fills the corners in the order bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private const int TopRightCorner = 2;
    private const int CornerCount = 4;
    private const float Gap = 10f;

    /// <summary>
    /// One buffer shared by every call, so it is used from the main thread only.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[CornerCount];

    /// <summary>Moves the shown tooltip beside the owner's top-right corner, kept on screen.</summary>
    internal static void PlaceBeside(UITooltip tooltip, GameObject shown)
    {
        // Child 0 of the shown tooltip is the rect kept on screen, so the tooltip needs at least
        // one child.
        if (shown == null || shown.transform.childCount == 0) return;
        if (tooltip.GetComponent<SideTooltip>() == null) return;
        RectTransform bar = tooltip.transform as RectTransform;
        if (bar == null) return;

        bar.GetWorldCorners(corners);
        // The gap is scaled by the bar's world scale, so it stays 10 units in the bar's own canvas
        // at any UI scale.
        shown.transform.position = corners[TopRightCorner]
            + Vector3.right * (Gap * bar.lossyScale.x);
        Utils.ClampUIToScreen(shown.transform.GetChild(0) as RectTransform);
    }
}

[HarmonyPatch(typeof(UITooltip), "AnchorTooltip")]
internal static class SideTooltipPatch
{
    private static readonly AccessTools.FieldRef<GameObject> Shown =
        AccessTools.StaticFieldRefAccess<GameObject>(
            AccessTools.Field(typeof(UITooltip), "m_tooltip"));
    private static readonly AccessTools.FieldRef<UITooltip> Current =
        AccessTools.StaticFieldRefAccess<UITooltip>(
            AccessTools.Field(typeof(UITooltip), "m_current"));
    private static readonly AccessTools.FieldRef<UITooltip, RectTransform> Anchor =
        AccessTools.FieldRefAccess<UITooltip, RectTransform>("m_anchor");

    private static void Postfix(UITooltip __instance)
    {
        // The tooltip object is shared, so only its current owner may move it.
        if (Current() != __instance) return;
        // Only when there is no anchor; anchored tooltips keep the game's position.
        if (Anchor(__instance) != null) return;
        SideTooltip.PlaceBeside(__instance, Shown());
    }
}

/// <summary>
/// Elrivia is an optional dependency, so its stat card is found by reflection and each of
/// these patches is skipped when it is missing.
/// </summary>
[HarmonyPatch]
internal static class ElriviaLoadBarBuildPatch
{
    /// <summary>
    /// When this is false, Harmony skips the patch, so TargetMethod never runs with a null type.
    /// </summary>
    private static bool Prepare() => EquipLoadDisplay.ElriviaStats != null;

    /// <summary>
    /// Patches the first instance constructor only. First throws if the card has none.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.GetDeclaredConstructors(EquipLoadDisplay.ElriviaStats)
            .First(constructor => !constructor.IsStatic);

    private static void Postfix(object __instance)
    {
        EquipLoadDisplay.BuildElrivia(__instance);
    }
}

[HarmonyPatch]
internal static class ElriviaLoadBarHeightPatch
{
    private static bool Prepare() => EquipLoadDisplay.ElriviaStats != null;

    private static MethodBase TargetMethod() =>
        AccessTools.PropertyGetter(EquipLoadDisplay.ElriviaStats, "Height");

    /// <summary>
    /// Must add the same amount the rows were moved in BuildElrivia, or the card's height and
    /// contents disagree.
    /// </summary>
    private static void Postfix(ref float __result)
    {
        __result += EquipLoadDisplay.ElriviaExtraHeight;
    }
}

[HarmonyPatch]
internal static class ElriviaLoadBarRefreshPatch
{
    private static bool Prepare() => EquipLoadDisplay.ElriviaStats != null;

    private static MethodBase TargetMethod() => AccessTools.Method(
        EquipLoadDisplay.ElriviaStats, "Tick");

    private static void Postfix()
    {
        EquipLoadDisplay.RefreshElrivia();
    }
}
