/*
 * Replaces the separate area circles of a linked group with one shared outline. The prefix on
 * ShowAreaMarker lets vanilla run unless MergedOutline is on, the station belongs to a group of at
 * least two, and some station in the group has a marker circle with a prefab; otherwise it calls
 * MergedOutline.Show and skips the original. Show creates a single holder object on first use, and
 * each Draw lays out segments from a pool reused by index. The holder's Update hides the segments
 * once the game stops asking for the marker.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Draws one merged outline around a linked group instead of a circle per
    // station, built from the same segment prefab the game's own area marker
    // uses, so it looks like the rest of the build area markers.
    //
    // Each station's circle is laid out from its position and range, and a
    // segment is skipped wherever another station's circle covers it, so only
    // the outer edge of the group is drawn. Segments are placed on the solid
    // ground height at their point.
    [HarmonyPatch(typeof(CraftingStation), "ShowAreaMarker")]
    internal static class MergedOutlinePatch
    {
        private static readonly AccessTools.FieldRef<CraftingStation, CircleProjector> areaMarker = AccessTools.FieldRefAccess<CraftingStation, CircleProjector>("m_areaMarkerCircle");

        /// <summary>
        /// Returning false skips vanilla ShowAreaMarker, so this station's own circle is not drawn.
        /// </summary>
        private static bool Prefix(CraftingStation __instance)
        {
            if (!LinkedStations.MergedOutline.Value)
                return true;

            List<CraftingStation> group = LinkedStations.GroupOf(__instance);
            if (group == null || group.Count < LinkedStations.SmallestGroup)
                return true;

            // The template may come from another station in the group, not necessarily the one
            // being shown.
            CircleProjector template = Template(group);
            if (template == null || template.m_prefab == null)
                return true;

            MergedOutline.Show(group, template);

            return false;
        }

        // The area marker circle of the first station in the group that has one.
        private static CircleProjector Template(List<CraftingStation> group)
        {
            foreach (CraftingStation station in group)
            {
                CircleProjector circle = station != null ? areaMarker(station) : null;
                if (circle != null)
                    return circle;
            }

            return null;
        }
    }

    /// <summary>
    /// One instance draws the outline of whichever group was shown last. It keeps a pool of segment
    /// objects under a child container and reuses them from call to call.
    /// </summary>
    internal class MergedOutline : MonoBehaviour
    {
        private const float HideAfter = 0.5f;
        private const float SmallestTemplateRadius = 1f;
        private const float FallbackSegmentSpacing = 1.5f;
        private const int FewestSegmentsPerCircle = 8;
        private const float CoveredTolerance = 0.01f;
        private const float FullTurn = Mathf.PI * 2f;
        private const float NoRange = 0f;
        private const int NoSegments = 0;
        private const string HolderName = "CoreOverhaul_LinkedStationsOutline";
        private const string SegmentsName = "Segments";

        /// <summary>
        /// Unity's == treats a destroyed holder as null, so Show creates a new one after that.
        /// </summary>
        private static MergedOutline instance;

        private readonly List<GameObject> segments = new List<GameObject>();

        private GameObject container;
        private GameObject segmentPrefab;
        /// <summary>
        /// Measured in Time.time, and compared against HideAfter in Update.
        /// </summary>
        private float lastShown;

        internal static void Show(List<CraftingStation> group, CircleProjector template)
        {
            if (instance == null)
                instance = Create();

            instance.Draw(group, template);
        }

        private static MergedOutline Create()
        {
            var holder = new GameObject(HolderName);
            var outline = holder.AddComponent<MergedOutline>();

            outline.container = new GameObject(SegmentsName);
            outline.container.transform.SetParent(holder.transform, false);

            return outline;
        }

        private void Draw(List<CraftingStation> group, CircleProjector template)
        {
            lastShown = Time.time;
            // Brings the segments back if Update has hidden them.
            container.SetActive(true);

            // Segments made from another prefab no longer match, so start over.
            if (segmentPrefab != template.m_prefab)
            {
                segmentPrefab = template.m_prefab;
                DestroySegments();
            }

            // Spacing is one template segment's arc length. For example, a template of radius 10
            // with 40 segments gives 2π·10/40 ≈ 1.57 m. The minimum radius of 1 keeps a tiny
            // template from giving near-zero spacing.
            float circleRadius = Mathf.Max(template.m_radius, SmallestTemplateRadius);

            // The same arc length per segment as the template circle.
            float segmentSpacing = template.m_nrOfSegments > NoSegments
                ? FullTurn * circleRadius / template.m_nrOfSegments
                : FallbackSegmentSpacing;

            // The template's speed and start angle, turned into a speed along
            // the arc so every circle moves at the same pace.
            float arcSpeed = template.m_speed * circleRadius;
            // m_start is in degrees, and Sin and Cos need radians.
            float arcOffset = template.m_start * Mathf.Deg2Rad;

            // Counts the segments used in this call and serves as the next index into the pool.
            int drawn = NoSegments;

            foreach (CraftingStation station in group)
            {
                if (station == null)
                    continue;

                float radius = LinkedStations.Range(station);
                if (radius <= NoRange)
                    continue;

                Vector3 center = station.transform.position;
                // With 2 m spacing, a range of 20 needs ceil(125.7/2) = 63 segments, while a range
                // of 1 gives ceil(3.1) = 4, which is raised to 8.
                int nrOfSegments = Mathf.Max(FewestSegmentsPerCircle, Mathf.CeilToInt(FullTurn * radius / segmentSpacing));
                float anglePerSegment = FullTurn / nrOfSegments;
                // Dividing by this circle's radius turns the arc speed into an angle, so segments
                // on every circle move the same distance per second.
                float startAngle = arcOffset + Time.time * arcSpeed / radius;

                for (int index = 0; index < nrOfSegments; index++)
                {
                    float angle = startAngle + index * anglePerSegment;
                    // x uses Sin and z uses Cos, so angle 0 points along +z.
                    Vector3 point = center + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);

                    // Drawn only where no other station's circle covers it, so
                    // only the group's outer edge shows.
                    if (CoveredByOther(point, station, group))
                        continue;

                    // Without a ZoneSystem the segment stays at the station's height.
                    if (ZoneSystem.instance != null)
                        point.y = ZoneSystem.instance.GetSolidHeight(point);

                    Transform segment = Segment(drawn++).transform;
                    segment.position = point;
                    // (cos, −sin) is the derivative of (sin, cos), so each segment faces along the
                    // circle's tangent.
                    segment.rotation = Quaternion.LookRotation(
                        new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle)),
                        Vector3.up);
                }
            }

            // Hides pooled segments left over from an earlier, larger drawing.
            for (int index = drawn; index < segments.Count; index++)
                if (segments[index] != null && segments[index].activeSelf)
                    segments[index].SetActive(false);
        }

        // Whether the point lies inside any other station's range in the group.
        private static bool CoveredByOther(Vector3 point, CraftingStation own, List<CraftingStation> group)
        {
            foreach (CraftingStation other in group)
            {
                if (other == null || other == own)
                    continue;

                // A point must be inside another circle by more than the tolerance to count as
                // covered, so points lying on the edge of another circle are still drawn.
                if (LinkedStations.FlatDistance(point, other) < LinkedStations.Range(other) - CoveredTolerance)
                    return true;
            }

            return false;
        }

        // Segments only ever grow; anything past what the current drawing
        // needs is deactivated rather than destroyed, so later drawings reuse
        // the same instances.
        private GameObject Segment(int index)
        {
            // The pool only grows. New segments are parented under the container, so hiding the
            // container hides them all.
            while (segments.Count <= index)
                segments.Add(Instantiate(segmentPrefab, Vector3.zero, Quaternion.identity, container.transform));

            GameObject segment = segments[index];
            if (!segment.activeSelf)
                segment.SetActive(true);

            return segment;
        }

        private void DestroySegments()
        {
            // Unity's Destroy takes effect at the end of the frame, and Clear forgets the
            // references right away.
            foreach (GameObject segment in segments)
                if (segment != null)
                    Destroy(segment);

            segments.Clear();
        }

        // Hides the outline once it has not been shown for a short while.
        private void Update()
        {
            // Nothing else hides the outline. Once Draw has not run for more than half a second,
            // the whole container is switched off.
            if (container != null && container.activeSelf && Time.time - lastShown > HideAfter)
                container.SetActive(false);
        }
    }
}
