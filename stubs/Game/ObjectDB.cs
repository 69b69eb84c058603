// Stand-in for the game's ObjectDB (the item, recipe and status-effect database) and its Recipe.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    // The database has loaded its items once Awake ends.
    public void Awake() => instance = this;

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    // Look-ups read m_items directly, so there is no register to rebuild.
    private void UpdateRegisters() { }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.NameHash() == nameHash);

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(recipe => recipe != null && recipe.m_item != null
        && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
    // Each quality above the first asks one station level more.
    public int GetRequiredStationLevel(int quality) => m_minStationLevel + quality - 1;
}
