// Stand-in for the game's Inventory: a grid of items, and the grid position type Vector2i.
using System.Collections.Generic;
using System.Linq;

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name = "", int w = 0, int h = 0)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();
    public float GetTotalWeight() => m_inventory.Sum(item => item.m_shared.m_weight * item.m_stack);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    // Takes the amount from the stacks of that name, emptied stacks leaving the grid.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
        {
            int taken = System.Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    // Adds a stack of the prefab's item.
    public ItemDrop.ItemData AddItem(UnityEngine.GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = new() { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab, m_stack = amount };
        m_inventory.Add(item);
        return item;
    }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
