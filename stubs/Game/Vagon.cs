// Stand-in for the game's vehicles and mechanisms: carts, ships, the ballista turret and the grappling hook's attach point.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();
    public float m_baseMass = 20f;
    // The mass SetMass last gave the cart.
    public float m_mass;
    // The character pulling the cart.
    public Character m_attachedTo;

    private void Awake() => m_instances.Add(this);
    public void SetMass(float mass) => m_mass = mass;
    public bool IsAttached(Character character) => character != null && m_attachedTo == character;
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> Instances = new List<Ship>();
    private void Awake() => Instances.Add(this);
}

// An empty target list means the turret shoots every enemy.
public class Turret : MonoBehaviour
{
    [Serializable]
    public class TrophyTarget
    {
        public ItemDrop m_item;
        public List<Character> m_targets = new List<Character>();
        public string m_nameOverride = "";
    }

    public string m_name = "";
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();
    public List<ItemDrop> m_targetItems = new List<ItemDrop>();
    public List<Character> m_targetCharacters = new List<Character>();
    public string m_targetsText = "";

    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void ReadTargets() { }
    public void UpdateTarget(float dt) { }
    public string GetHoverText() => m_name;
}

public class GrapplingPoint : MonoBehaviour
{
    public bool CanAttach(GameObject target) => target != null;
    public void Activate(Character character) { }
}
