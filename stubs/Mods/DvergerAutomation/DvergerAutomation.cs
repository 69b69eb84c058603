// Stand-in for the Dverger Automation mod: its autosorter hubs, each with a range and the crafting stations linked to it.
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    public static class ContainerNetwork
    {
        public static List<Hub> Hubs = new();
    }

    public class Hub : MonoBehaviour
    {
        public List<CraftingStation> LinkedStations = new();
        public float EffectiveRadius { get; set; }
        public bool IsDormant { get; set; }
    }
}
