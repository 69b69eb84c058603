// Stand-in for the game's inventory and crafting panel, its item grid, hover tooltips and the skills dialog.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public RectTransform m_player;
    public TMP_Text m_armor;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public bool m_inUpgradeTab;
    public RecipeDataPair m_selectedRecipe;
    public List<RecipeDataPair> m_availableRecipes = new();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item)
        {
            Recipe = recipe;
            ItemData = item;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
    }

    public void Awake() => instance = this;

    public bool InUpradeTab() => m_inUpgradeTab;

    public void UpdateCharacterStats(Player player)
    {
        if (m_armor != null) m_armor.text = Mathf.RoundToInt(player.GetBodyArmor()).ToString();
    }

    // Fills the description with the selected recipe's tooltip, at the next level in the upgrade tab.
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null || recipe.m_item == null || m_recipeDecription == null) return;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        m_recipeDecription.text = Localization.instance.Localize(
            ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, quality, true, Game.m_worldLevel, recipe.m_amount, false));
    }

    // An upgrade takes the recipe's materials for the next quality and raises the item to it (WisplightUpgrade.cs).
    public void DoCrafting(Player player)
    {
        if (m_craftUpgradeItem == null) return;
        player.ConsumeResources(m_craftRecipe.m_resources, m_craftUpgradeItem.m_quality + 1);
        m_craftUpgradeItem.m_quality++;
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
        => m_availableRecipes.Add(new RecipeDataPair(recipe, item));

    // An item is repaired at the station its recipe is made at, compared by name.
    public bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        return item.m_shared.m_canBeReparied && station != null && recipe != null && recipe.m_craftingStation != null
            && recipe.m_craftingStation.m_name == station.m_name;
    }

    public void SetInventorySize(int height) { }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;
    private static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public string m_topic = "";
    public string m_text = "";

    // Shows a copy of the prefab with its "Topic" and "Text" labels filled, then places it.
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_current = this;
        m_tooltip = m_tooltipPrefab != null ? Instantiate(m_tooltipPrefab) : null;
        if (m_tooltip == null) return;
        foreach (TMP_Text label in m_tooltip.GetComponentsInChildren<TMP_Text>(true))
        {
            if (label.name == "Topic") label.text = m_topic;
            if (label.name == "Text") label.text = m_text;
        }
        AnchorTooltip();
    }

    public void AnchorTooltip()
    {
        if (m_tooltip != null && m_anchor != null) m_tooltip.transform.position = m_anchor.position;
    }
}

public class SkillsDialog : MonoBehaviour
{
    public void Setup(Player player) { }
}
