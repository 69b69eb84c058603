// Stand-in for the game's HitData: one hit's damage, direction and attacker.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { EnemyHit, PlayerHit, Fall }
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        /// <summary>
        /// Lists only blunt, slash, pierce, fire and frost as plain numbers, while the game's
        /// tooltip covers every damage type.
        /// </summary>
        public string GetTooltipString(Skills.SkillType skillType)
        {
            string text = "";
            if (m_blunt != 0f) text += "\n$inventory_blunt: " + m_blunt;
            if (m_slash != 0f) text += "\n$inventory_slash: " + m_slash;
            if (m_pierce != 0f) text += "\n$inventory_pierce: " + m_pierce;
            if (m_fire != 0f) text += "\n$inventory_fire: " + m_fire;
            if (m_frost != 0f) text += "\n$inventory_frost: " + m_frost;
            return text;
        }
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost,
            DamageType.Lightning => m_lightning, DamageType.Poison => m_poison, _ => m_spirit,
        };
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public bool m_ranged;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    // The flat armor the plug-in replaces for players: the armor value comes off the blockable damage.
    public void ApplyArmor(float ac) => BlockDamage(ac);

    // Takes the given amount off the blockable damage, spread over its types.
    public void BlockDamage(float damage)
    {
        // ApplyArmor also lands here, so armor comes off flat down to zero: 10 blockable damage
        // against 10 armor leaves 0, while the game's armor formula leaves 10·10/(4·10) = 2.5.
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float factor = System.Math.Max(0f, total - damage) / total;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor; m_damage.m_fire *= factor;
        m_damage.m_frost *= factor; m_damage.m_lightning *= factor; m_damage.m_poison *= factor; m_damage.m_spirit *= factor;
    }
}
