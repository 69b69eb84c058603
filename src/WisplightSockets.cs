/*
 * Stores the quality of upgraded Wisplights sitting in a host item's gem sockets, as text in the
 * host's m_customData such as "0:3,2:2", meaning slot 0 at quality 3 and slot 2 at quality 2. Save
 * writes this text after Jewelcrafting saves the socket inventory. Restore applies it again after
 * Jewelcrafting reads that inventory back. Both map an item to its slot from its grid position, so
 * they must agree on the width rule. HighestLevel reads the same text and checks it against the
 * gems Jewelcrafting reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using ItemDataManager;
using UnityEngine;

namespace CoreOverhaul
{
    // Which level each Wisplight in a host's gem sockets carries, kept as slot:quality
    // pairs in the host's own custom data, since Jewelcrafting does not store it.
    internal static class WisplightSockets
    {
        private const string Key = "WisplightUpgrades_SocketLevels";
        private const char EntrySeparator = ',';
        private const char SlotMark = ':';
        private const string EntryJoin = ",";
        private const int PairParts = 2;
        private const int BaseQuality = 1;
        private const int NarrowestGrid = 1;
        /// <summary>
        /// NoLevel is 0 and also serves as the empty count.
        /// </summary>
        private const int NoLevel = BaseQuality - 1;
        private static int SlotIndex(ItemDrop.ItemData item, int width)
        {
            // Row-major slot number: position (1,1) in a grid 3 wide gives 1 + 1 * 3 = 4.
            return item.m_gridPos.x + item.m_gridPos.y * width;
        }

        internal static Dictionary<int, int> Read(ItemDrop.ItemData host)
        {
            Dictionary<int, int> levels = new Dictionary<int, int>();
            // A null host, missing custom data or no stored entry all yield an empty map.
            if (host?.m_customData == null
                || !host.m_customData.TryGetValue(Key, out string text))
                return levels;

            foreach (string entry in text.Split(EntrySeparator))
            {
                string[] parts = entry.Split(SlotMark);
                // Malformed pairs and levels of 1 or below are dropped; a repeated slot keeps its
                // last level.
                if (parts.Length == PairParts
                    && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                    && level > BaseQuality)
                    levels[slot] = level;
            }
            return levels;
        }

        // Called after Jewelcrafting has saved the socket inventory.
        internal static void Save(ItemDrop.ItemData host, Inventory inventory)
        {
            if (host?.m_customData == null || inventory == null)
                return;

            // The width is floored at 1; Restore uses the same rule so the slot numbers match.
            int width = Mathf.Max(NarrowestGrid, inventory.GetWidth());
            List<string> entries = new List<string>();
            // Only Wisplights above quality 1 are recorded, since plain ones need no entry.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (WisplightUpgrade.IsWisplight(item) && item.m_quality > BaseQuality)
                    entries.Add(SlotIndex(item, width).ToString(CultureInfo.InvariantCulture)
                        + SlotMark + item.m_quality.ToString(CultureInfo.InvariantCulture));

            // When there is nothing to record, the key is removed so an old level string cannot be
            // restored later.
            if (entries.Count == NoLevel)
                host.m_customData.Remove(Key);
            else
                host.m_customData[Key] = string.Join(EntryJoin, entries.ToArray());
        }

        // Called after Jewelcrafting has read the socket inventory back.
        internal static void Restore(ItemDrop.ItemData host, Inventory inventory)
        {
            if (inventory == null)
                return;
            Dictionary<int, int> levels = Read(host);
            // If nothing is stored, the inventory is left as Jewelcrafting built it.
            if (levels.Count == NoLevel)
                return;

            int width = Mathf.Max(NarrowestGrid, inventory.GetWidth());
            // A Wisplight whose slot has no entry keeps its quality.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (WisplightUpgrade.IsWisplight(item) && levels.TryGetValue(SlotIndex(item, width), out int level))
                    item.m_quality = level;
        }

        // The highest level of a Wisplight socketed into this host - 0 when none.
        internal static int HighestLevel(ItemDrop.ItemData host)
        {
            Dictionary<int, int> levels = Read(host);
            if (levels.Count == NoLevel)
                return NoLevel;
            // A stored slot counts only while Jewelcrafting still reports the Wisplight prefab in
            // that socket; slots outside the gem list are skipped. Example: "1:3" with gems [null,
            // Demister] gives level 3 - 1 = 2.
            List<string> gems = WisplightJewelcrafting.SocketedGemPrefabs(host);
            int best = NoLevel;
            foreach (KeyValuePair<int, int> entry in levels)
                if (entry.Key < NoLevel || entry.Key >= gems.Count)
                    continue;
                else if (gems[entry.Key] == WisplightUpgrade.PrefabName)
                    best = Mathf.Max(best, entry.Value - BaseQuality);
            return best;
        }
    }
}
