// Stand-in for the game's status effects: SEMan (a character's list of effects), StatusEffect and its kinds.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect != null ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : null;
    }

    // Adds a copy set up on the character in place of any active effect of its category; an effect already present
    // only has its time reset when asked.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect held = GetStatusEffect(statusEffect.NameHash());
        if (held != null)
        {
            if (resetTime) held.ResetTime();
            return held;
        }
        if (statusEffect.m_category.Length > 0) m_statusEffects.RemoveAll(effect => effect.m_category == statusEffect.m_category);
        StatusEffect copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;

    /// <summary>
    /// These three Modify methods leave the value as passed in this stub, unlike the game, where
    /// each active effect may change it.
    /// </summary>
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public void ModifyFallDamage(float baseDamage, ref float damage) { }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, bool minZero = true) { }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;
    public float m_time;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public void ResetTime() => m_time = 0f;
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => "";
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    // Adds this effect's regen bonus on top of the others.
    public void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier += m_healthRegenMultiplier - 1f;
}

public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;

    // Counts the time spent in comfort and grants Rested once it is long enough.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_time > m_delay && m_character != null) m_character.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
    }
}

public class SE_Rested : SE_Stats
{
    public static int s_comfortLevel = 1;
    /// <summary>
    /// Ignores both arguments in this stub and gives the fixed s_comfortLevel, unlike the game,
    /// which counts the comfort of the pieces around the position.
    /// </summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position) => s_comfortLevel;
}

public class SE_Harpooned : StatusEffect
{
    public Character m_attacker;
    public float m_staminaDrain = 4f;

    // The attacker holding the line pays stamina while it pulls.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_attacker != null) m_attacker.UseStamina(m_staminaDrain * dt);
    }
}

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public GameObject m_ballInstance;

    // The orb is spawned from m_ballPrefab at the character and kept in m_ballInstance (WisplightUpgrade.cs).
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ballInstance == null && m_ballPrefab != null && m_character != null)
            m_ballInstance = Object.Instantiate(m_ballPrefab, m_character.transform.position, Quaternion.identity);
    }
}
