// Stand-in for the game's ItemDrop: a dropped item's component and the item data with its shared definition.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Holds each copy's state in ItemData and the item's definition in SharedData. GetDamage adds the
/// per-level damages once for each quality level above 1, so quality 3 with 10 slash and 5 per
/// level gives 20 slash. GetTooltip builds its text from those damages and the attack and block
/// values.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new();

        // The base damage plus the per-level damage for each level above 1.
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages, l = m_shared.m_damagesPerLevel;
            float n = Mathf.Max(0, quality - 1);
            d.m_damage += l.m_damage * n; d.m_blunt += l.m_blunt * n; d.m_slash += l.m_slash * n; d.m_pierce += l.m_pierce * n;
            d.m_chop += l.m_chop * n; d.m_pickaxe += l.m_pickaxe * n; d.m_fire += l.m_fire * n; d.m_frost += l.m_frost * n;
            d.m_lightning += l.m_lightning * n; d.m_poison += l.m_poison * n; d.m_spirit += l.m_spirit * n;
            return d;
        }
        public float GetWeaponLoadingTime() => m_shared.m_attack != null ? m_shared.m_attack.m_reloadTime : 0f;
        /// <summary>
        /// This stub ignores the skill factor and the quality and returns the shared block power,
        /// unlike the game, where block power grows with item quality and blocking skill.
        /// </summary>
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower;
        public float GetDeflectionForce() => m_shared.m_deflectionForce;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;

        // The tooltip lists the item's values as "$label: value" lines, unlocalized.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compare)
        {
            SharedData shared = item.m_shared;
            StringBuilder text = new(shared.m_description);
            text.Append(item.GetDamage(qualityLevel, worldLevel).GetTooltipString(shared.m_skillType));
            if (shared.m_attack != null && shared.m_attack.m_attackEitr > 0f)
                text.Append($"\n$item_eitruse: <color=orange>{shared.m_attack.m_attackEitr}</color>");
            if (shared.m_attack != null && shared.m_attack.m_attackHealthPercentage > 0f)
                text.Append($"\n$item_healthuse: <color=orange>{shared.m_attack.m_attackHealthPercentage}%</color>");
            if (shared.m_blockPower > 0f)
            {
                text.Append($"\n$item_blockpower: <color=orange>{item.GetBlockPower(0f)}</color>");
                text.Append($"\n$item_parrybonus: <color=orange>{shared.m_timedBlockBonus}x</color>");
                text.Append($"\n$item_deflection: <color=orange>{item.GetDeflectionForce()}</color>");
            }
            return text.ToString();
        }

        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Torch, Shield, Helmet, Chest, Legs, Shoulder, Utility }

        public enum AnimationState { Unarmed, TwoHandedAxe, Greatsword }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public int m_maxQuality = 1;
            public float m_weight;
            public float m_movementModifier;
            public bool m_useDurability;
            public float m_useDurabilityDrain;
            public bool m_canBeReparied;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_backstabBonus;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public float m_blockPower;
            public float m_deflectionForce;
            public float m_timedBlockBonus;
            public EffectList m_blockEffect = new();
            public float m_perfectBlockStaminaRegen;
            public float m_perfectBlockAdrenaline;
            public StatusEffect m_perfectBlockStatusEffect;
            public bool m_buildBlockCharges;
            public int m_maxBlockCharges;
            public EffectList m_blockChargeEffects = new();
        }
    }
}
