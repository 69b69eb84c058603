using System;
using System.Collections.Generic;
using BepInEx.Configuration;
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
