// Stand-in for the Repair Enemy Structures mod: the component naming the crafting station a piece needs for repairs.
using UnityEngine;

namespace RepairEnemyStructures
{
    public class RepairRequiresStation : MonoBehaviour
    {
        public string StationName;
    }
}
