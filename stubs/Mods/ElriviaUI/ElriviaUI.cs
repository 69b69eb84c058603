// Stand-in for the Elrivia UI mod: its plug-in, stat card, extra inventory rows, item tip and extra equipment slots.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace Elrivia.UI
{
    [BepInPlugin("elrivia.ui", "Elrivia UI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            ExtraRows.Extra = Config.Bind("Inventory", "ExtraRows", 0, new ConfigDescription("Rows added below the bought ones.", new AcceptableValueRange<int>(0, 4)));
            // A changed setting is applied at once.
            ExtraRows.Extra.SettingChanged += (_, _) => ExtraRows.Apply();
        }
    }

    // The inventory's stat card: its rows live under _root, and its height is the root's.
    public class StatsCard
    {
        public RectTransform _root;

        // Builds the card's text rows under the root, 240 wide and 24 high in an 18 font, placed from its top-left down:
        // the armor number (Left) at 94, then the resistances and the effects, each a label over its values.
        public StatsCard(RectTransform root)
        {
            _root = root;
            string[] rows = ["Left", "ResistLabel", "Resist", "EffectsLabel", "Effects"];
            for (int i = 0; i < rows.Length; i++)
            {
                var text = new GameObject(rows[i], typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                text.fontSize = 18f;
                RectTransform row = text.rectTransform;
                row.SetParent(root, false);
                row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 1f);
                (row.anchoredPosition, row.sizeDelta) = (new Vector2(0f, -94f - 24f * i), new Vector2(240f, 24f));
            }
        }

        public float Height => _root.sizeDelta.y;

        // Redraws the card's stats each frame: the local player's armor in Left.
        public void Tick() => _root.Find("Left").GetComponent<TMP_Text>().text = $"{Player.m_localPlayer.GetBodyArmor():0}";
    }

    // Rows added below the bought ones (Base); _applied is the count applied, -1 until Apply first runs.
    public static class ExtraRows
    {
        public static ConfigEntry<int> Extra;
        public static int Base;
        public static int _applied = -1;
        public static bool _busy;

        // Reads the bought rows from the player's "invrows" key and sizes the local player's inventory.
        public static void Apply()
        {
            Player player = Player.m_localPlayer;
            if (player.TryGetUniqueKeyValue("invrows", out string rows)) Base = int.Parse(rows);
            _applied = Extra.Value;
            player.GetInventory().SetHeight(Base + _applied);
        }
    }

    // The item tooltip's line naming the station a quality of the item is made at.
    public static class ItemTip
    {
        public static string Station(ItemDrop.ItemData item, int quality) => ObjectDB.instance.GetRecipe(item)?.GetRequiredStation(quality)?.m_name;
    }

    // The extra equipment slots, outside the inventory's equipped items.
    public static class ModSlots
    {
        public static readonly List<ItemDrop.ItemData> Items = new();

        public static List<ItemDrop.ItemData> Worn(Player player) => Items;
    }
}
