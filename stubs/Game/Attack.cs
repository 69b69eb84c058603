// Stand-in for the game's Attack: one weapon attack, its costs and its projectile.
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_speedFactorRotation = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_bowDraw;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public GameObject m_attackProjectile;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    // Starts the swing: the attacker pays the attack's stamina.
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        zanim?.SetTrigger(m_attackAnimation);
        if (m_attackStamina > 0f) character.UseStamina(m_attackStamina);
        // Always returns true without checking stamina first, while the game's Attack.Start
        // returns false when the attacker lacks the stamina.
        return true;
    }

    public bool StartWithoutAnimation(Humanoid character, Rigidbody body, VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        return true;
    }

    public void Update(float dt) { }
    public void OnAttackTrigger() { }
    public void FireProjectileBurst() { }
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
    public float GetAttackHealth() => m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f;
}
