// Stand-in for the game's map: the minimap with its pins, the cartography table and its read switch, and the platform user id pins carry.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Player, None }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public long m_ownerID;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public MapMode m_mode;
    public bool[] m_visibleIconTypes = { true, true, true, true, true, true, true };
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    // The world point under the mouse pointer (tests set it).
    public Vector3 m_pointerPos;

    private void Awake() => instance = this;
    public void Update() { }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    // A No Map world keeps the large map shut.
    public void SetMapMode(MapMode mode)
    {
        if (mode == MapMode.Large && Game.m_noMap) return;
        m_mode = mode;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    // Removes the pin nearest to the pointer.
    public void RemovePinUnderPointer()
    {
        PinData nearest = null;
        foreach (PinData pin in m_pins)
            if (nearest == null || Vector3.Distance(pin.m_pos, m_pointerPos) < Vector3.Distance(nearest.m_pos, m_pointerPos))
                nearest = pin;
        if (nearest != null) RemovePin(nearest);
    }

    // Puts pins shared by other players on the map.
    public void AddSharedMapData(List<PinData> sharedPins)
    {
        m_pins.AddRange(sharedPins);
        m_pinUpdateRequired = true;
    }
}

// Reading the table puts the pins shared on it on the map.
public class MapTable : MonoBehaviour
{
    public string m_name = "";
    public Switch m_readSwitch;
    public List<Minimap.PinData> m_sharedPins = new List<Minimap.PinData>();

    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (Minimap.instance != null) Minimap.instance.AddSharedMapData(m_sharedPins);
        return true;
    }

    public string GetReadHoverText() => m_name;
}

public class Switch : MonoBehaviour { }

namespace Splatform
{
    public struct PlatformUserID { }
}
