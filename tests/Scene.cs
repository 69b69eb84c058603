using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CoreOverhaul.Tests
{
    // What each test class shares: the plug-in started; after each test the undo steps run (last first), the objects
    // made are destroyed, and the game's instances and list of live characters are put back.
    public abstract class Scene : IDisposable
    {
        protected readonly List<Action> undo = [];
        protected readonly List<GameObject> made = [];
        private readonly (Player, ObjectDB, ZNetScene, InventoryGui, DamageText, ZoneSystem) before;
        private readonly List<Character> characters;

        protected Scene()
        {
            _ = Started.Plugin;
            before = (Player.m_localPlayer, ObjectDB.instance, ZNetScene.instance, InventoryGui.instance, DamageText.instance, ZoneSystem.instance);
            characters = [.. Character.s_characters];
        }

        public virtual void Dispose()
        {
            undo.Reverse();
            undo.ForEach(action => action());
            made.ForEach(UnityEngine.Object.Destroy);
            (Player.m_localPlayer, ObjectDB.instance, ZNetScene.instance, InventoryGui.instance, DamageText.instance, ZoneSystem.instance) = before;
            Character.s_characters.Clear();
            Character.s_characters.AddRange(characters);
        }

        // A setting changed for this test only.
        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        // A component on a new object at the given spot, destroyed after the test.
        protected T Make<T>(string name = null, Vector3 at = default) where T : Component
        {
            var gameObject = new GameObject(name ?? typeof(T).Name);
            gameObject.transform.position = at;
            made.Add(gameObject);
            return gameObject.AddComponent<T>();
        }

        // The upgrade tab with a sword (35 slash, 6.123 more per level) of quality 1 selected.
        protected InventoryGui UpgradeTab()
        {
            var sword = Make<ItemDrop>("SwordIron");
            sword.m_itemData.m_shared = new() { m_maxQuality = 4, m_damages = new() { m_slash = 35 }, m_damagesPerLevel = new() { m_slash = 6.123f } };
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = sword;
            var gui = Make<InventoryGui>();
            gui.m_recipeDecription = gui.gameObject.AddComponent<TextMeshProUGUI>();
            gui.m_inUpgradeTab = true;
            gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(recipe, new ItemDrop.ItemData { m_shared = sword.m_itemData.m_shared, m_quality = 1 });
            return gui;
        }

        // Hovers the tooltip's object and gives the tooltip shown; the game's shown tooltip goes back after the test.
        protected GameObject Hover(UITooltip tooltip)
        {
            foreach (FieldInfo field in new[] { "m_tooltip", "m_current" }.Select(name => AccessTools.Field(typeof(UITooltip), name)))
            {
                object before = field.GetValue(null);
                undo.Add(() => field.SetValue(null, before));
            }
            tooltip.OnHoverStart(tooltip.gameObject);
            return (GameObject)AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null);
        }

        protected Player Local() => Player.m_localPlayer = Make<Player>();

        // Prefabs are inactive, so their components do not wake as live ones would.
        protected static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }
    }
}
