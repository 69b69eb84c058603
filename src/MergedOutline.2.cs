/*
 * Draws one merged outline around a group of crafting stations by placing segment objects along
 * each station's range circle and skipping any point that lies inside another station's range. A
 * single shared instance, made on the first Show, keeps a pool of segments cloned from the
 * template projector's prefab. Each Draw positions as many as it needs and hides the rest. Callers
 * must keep calling Show to keep it visible, because Update hides the container once half a second
 * passes without a call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CoreOverhaul
{
  internal class MergedOutline : MonoBehaviour
  {
    /// <summary>
    /// Created by the first Show and reused for every later group.
    /// </summary>
    private static MergedOutline instance;
    private readonly List<GameObject> segments = new List<GameObject>();

    private GameObject container;
    private GameObject segmentPrefab;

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
      container.SetActive(true);

      // A different template prefab destroys the pool, so every pooled segment comes from the
      // current prefab.
      if (segmentPrefab != template.m_prefab)
      {
        segmentPrefab = template.m_prefab;
        DestroySegments();
      }

      float radius = Mathf.Max(template.m_radius, SmallestTemplateRadius);
      // Spacing matches the template's arc spacing: radius 5 with 20 segments gives 2π × 5 / 20 ≈
      // 1.57 units between segments.
      float spacing = template.m_nrOfSegments > 0 ? FullTurn * radius / template.m_nrOfSegments : FallbackSegmentSpacing;
      // Speed becomes a distance per second; dividing by each station's range below turns it into
      // an angular speed, so every circle moves at the same pace along its edge.
      float speed = template.m_speed * radius;
      float offset = template.m_start * Mathf.Deg2Rad;
      int drawn = 0;

      foreach (CraftingStation station in group)
      {
        if (station == null) continue;
        float rangeOfStation = LinkedStations.Range(station);
        if (rangeOfStation <= NoRange) continue;
        Vector3 heightOfStation = station.transform.position;

        // Count is circumference over spacing with a floor of 8: range 10 at spacing 1.57 gives 40
        // segments.
        int countOfCircle = Mathf.Max(FewestSegmentsPerCircle, Mathf.CeilToInt(FullTurn * rangeOfStation / spacing));
        float stepOfCircle = FullTurn / countOfCircle;
        float startOfCircle = offset + Time.time * speed / rangeOfStation;

        for (int i = NoSegments; i < countOfCircle; i++)
        {
          float angleOfPoint = startOfCircle + i * stepOfCircle;
          Vector3 xzOfPoint = heightOfStation + new Vector3(Mathf.Sin(angleOfPoint) * rangeOfStation, NoRange, Mathf.Cos(angleOfPoint) * rangeOfStation);

          // The covered check runs before ground snapping, at the station's own height.
          if (CoveredByOther(xzOfPoint, station, group)) continue;

          if (ZoneSystem.instance != null) xzOfPoint.y = ZoneSystem.instance.GetSolidHeight(xzOfPoint);
          Transform segment = Segment(drawn++).transform;
          segment.position = xzOfPoint;
          // Faces each segment along the circle's tangent at its angle.
          segment.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angleOfPoint), NoRange, -Mathf.Sin(angleOfPoint)), Vector3.up);
        }
      }

      // Segments left over from a larger earlier draw are hidden, not destroyed.
      for (int i = drawn; i < segments.Count; i++)
      {
        if (segments[i] != null && segments[i].activeSelf) segments[i].SetActive(false);
      }
    }

    private static bool CoveredByOther(Vector3 point, CraftingStation own, List<CraftingStation> group)
    {
      foreach (CraftingStation other in group)
      {
        if (other == null || other == own) continue;
        // The tolerance keeps points lying on another station's edge, so touching circles are both
        // drawn where they meet.
        if (LinkedStations.FlatDistance(point, other) < LinkedStations.Range(other) - CoveredTolerance) return true;
      }

      return false;
    }

    private GameObject Segment(int index)
    {
      // Grows the pool on demand; indexes are filled in order, so at most one segment is added per
      // call.
      while (segments.Count <= index)
        segments.Add(Instantiate(segmentPrefab, Vector3.zero, Quaternion.identity, container.transform));

      GameObject segment = segments[index];
      if (!segment.activeSelf) segment.SetActive(true);
      return segment;
    }

    private void DestroySegments()
    {
      foreach (GameObject segment in segments)
      {
        if (segment != null) Object.Destroy(segment);
      }

      segments.Clear();
    }

    private void Update()
    {
      // Hides the container about 0.5 seconds after the last Draw.
      if (container != null && container.activeSelf && Time.time - lastShown > HideAfter) container.SetActive(false);
    }

    private const float HideAfter = 0.5f;
    private const float SmallestTemplateRadius = 1f;
    private const float FallbackSegmentSpacing = 1.5f;
    private const int FewestSegmentsPerCircle = 8;
    private const float CoveredTolerance = 0.01f;
    private const float FullTurn = 6.2831855f;
    private const float NoRange = 0f;
    private const int NoSegments = 0;
    private const string HolderName = "CoreOverhaul_LinkedStationsOutline";
    private const string SegmentsName = "Segments";
  }
}
