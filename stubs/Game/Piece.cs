// Stand-in for the game's build pieces, their requirements, and the crafting stations that cover them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new();
    public long m_creator;

    public void Awake() => s_allPieces.Add(this);

    public bool IsPlacedByPlayer() => m_creator != 0L;

    // Gathers the pieces within radius of p.
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Level 1 is crafting at m_amount; each upgrade level costs m_amountPerLevel per level above 1.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new();
    public string m_name = "";
    public float m_rangeBuild;
    public float m_extraRangePerLevel;
    public List<GameObject> m_extensions = new();
    private CircleProjector m_areaMarkerCircle;

    public void Awake() => m_allStations.Add(this);

    public List<GameObject> GetExtensions() => m_extensions;

    // Base range plus the per-level range for each level above 1 (one level per extension); the extensions are looked up first.
    public float GetStationBuildRange() => m_rangeBuild + GetExtensions().Count * m_extraRangePerLevel;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && InRange(station, point)) return station;
        return null;
    }

    public static void UpdateKnownStationsInRange(Player player)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && InRange(station, player.transform.position)) player.AddKnownStation(station);
    }

    private static bool InRange(CraftingStation station, Vector3 point)
        => Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange();

    public void ShowAreaMarker()
    {
        if (m_areaMarkerCircle != null) m_areaMarkerCircle.gameObject.SetActive(true);
    }
}
