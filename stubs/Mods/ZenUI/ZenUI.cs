// Stand-in for the ZenUI mod's crafting panel: the recipe list it fills and the item copy it shows for a recipe.
using System.Collections.Generic;

namespace ZenUI.Section
{
    public class CraftingPanel
    {
        public List<(Recipe, ItemDrop.ItemData)> m_recipes = new();

        public void InventoryGui_AddRecipeToList(Recipe recipe, ItemDrop.ItemData item) => m_recipes.Add((recipe, item));
        public ItemDrop.ItemData GetRecipeItemClone(Recipe recipe) => new() { m_shared = recipe.m_item.m_itemData.m_shared };
    }
}
