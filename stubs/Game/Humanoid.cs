// Stand-in for the game's Humanoid: equipment, blocking, attacks and the bow draw.
using UnityEngine;

/// <summary>
/// Keeps the right, left, utility and trinket slots in plain fields. Equipping a shield or a hand
/// item first unequips what that hand held. Unequipping clears every slot holding the item and
/// resets a player's loaded weapon if it is that item. Blocking and the bow draw read these slots.
/// </summary>
public class Humanoid : Character
{
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public float m_blockTimer = -1f;
    public float m_blockStaminaDrain = 10f;
    public float m_attackDrawTime;
    public float m_bowDrawSlowest = 3f;
    public float m_bowDrawFastest = 0.6f;
    public float m_speedFactorMovement = 1f;
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public int m_blockCharges;
    public float m_blockChargeRemoveTimer;
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon?.m_itemData;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        // Equipping into a hand puts away what it held, inside this equip (AutoShield.cs).
        if (type == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_leftItem != item) UnequipItem(m_leftItem);
            m_leftItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.Utility) m_utilityItem = item;
        else if (type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Torch)
        {
            if (m_rightItem != item) UnequipItem(m_rightItem);
            m_rightItem = item;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (this is Player player && player.m_weaponLoaded == item) player.ResetLoadedWeapon();
        UpdateEquipmentStatusEffects();
    }

    /// <summary>
    /// This stub does nothing here, so equipping and unequipping change no status effects, unlike
    /// the game, where the equipped items' status effects are applied here.
    /// </summary>
    public void UpdateEquipmentStatusEffects() { }

    public void DropInvalidItems() { }

    // The game's block: reads the blocker's timed block bonus for a perfect block, pays stamina,
    // takes the block power off the hit, shows the Blocked text and can stagger the attacker.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool perfect = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (perfect) power *= blocker.m_shared.m_timedBlockBonus;
        UseStamina(m_blockStaminaDrain);
        float before = hit.GetTotalBlockableDamage();
        hit.BlockDamage(power);
        DamageText.instance?.ShowText(DamageText.TextType.Blocked, hit.m_point, before - hit.GetTotalBlockableDamage());
        if (attacker != null && attacker.m_staggerWhenBlocked) attacker.Stagger(-hit.m_dir);
        return true;
    }

    // Draw progress against the skill-dependent draw time, from the slowest to the fastest (a fifth of it).
    public float GetAttackDrawPercentage()
    {
        float duration = Mathf.Lerp(m_bowDrawSlowest, m_bowDrawFastest, GetSkillFactor(Skills.SkillType.Bows));
        return m_attackDrawTime / duration;
    }

    public float GetAttackSpeedFactorMovement() => m_speedFactorMovement;
    public override bool IsDrawingBow() => m_attackDrawTime > 0f;
}
