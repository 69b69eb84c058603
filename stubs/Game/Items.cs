// Stand-in for the game's smaller item and building types: traders, containers, texts, messages, the console, piece health and other destructibles, wards, effects and drop tables.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public EffectList m_buyPlayerEffects = new();
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new();
    public EffectList m_openEffects = new();
    public EffectList m_closeEffects = new();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, m_width, m_height);

    // Opens on a press; holding does nothing.
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

// Words are kept without their "$"; unknown tokens stay as written.
public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_translations = new();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
        => Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public List<string> m_output = new();

    public void InitTerminal() { }

    public void AddString(string text) => m_output.Add(text);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    // A command registers itself under its name when it is made.
    public class ConsoleCommand
    {
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    // The typed line split at spaces; index 0 is the command itself.
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
}

public interface IDestructible { }

public class Destructible : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
}

public class MineRock : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public float m_healthPercentage = 1f;

    public float GetHealthPercentage() => m_healthPercentage;

    public bool Repair()
    {
        if (m_healthPercentage >= 1f) return false;
        m_healthPercentage = 1f;
        return true;
    }
}

// A ward refuses access to points within its radius.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius;

    public void Awake() => m_allAreas.Add(this);

    /// <summary>
    /// This stub refuses any point inside a ward's radius plus the given radius for everyone and
    /// ignores flash and wardsOnly, unlike the game, where players permitted on an enabled ward get
    /// access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardsOnly = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area != null && Vector3.Distance(area.transform.position, point) < area.m_radius + radius) return false;
        return true;
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores scale, variant and owner and instantiates every prefab, unlike the game,
    /// which can scale effects and pick them by variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        List<GameObject> created = new();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_prefab != null) created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent));
        return created.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class CircleProjector : MonoBehaviour
{
    public GameObject m_prefab;
    public float m_radius;
    public int m_nrOfSegments;
    public float m_speed;
    public float m_start;
}

[Serializable]
public class DropTable { }
