// Stand-in for the game's Character: health, damage, stagger, ground contact and the skill/stamina hooks players override.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }

    public static List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public bool m_tamed;
    public bool m_flying;
    public bool m_inLiquid;
    public bool m_dead;
    public bool m_blocking;
    public bool m_crouching;
    public bool m_staggerWhenBlocked = true;
    public int m_level = 1;
    // Base health (CreatureTier.cs, DeadRaiser.cs); a character starts at full health and damage lowers the current one.
    public float m_health = 10f;
    private float? m_currentHealth;
    public float m_bodyArmor;
    public HitData.DamageModifiers m_damageModifiers;
    public ZSyncAnimation m_zanim;
    public Rigidbody m_body;
    public SEMan m_seman;
    public Vector3 m_rootMotion;
    public float m_staggerDamage;
    public float m_freezeFrameDuration;
    public bool m_groundContact;
    public Vector3 m_lastGroundPoint;
    public Vector3 m_lastGroundNormal;

    public virtual void Awake() => s_characters.Add(this);

    public int GetLevel() => m_level;
    public float GetHealth() => m_currentHealth ?? GetMaxHealth();
    public float GetMaxHealth() => GetMaxHealthBase();
    public float GetMaxHealthBase() => m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public bool IsBoss() => m_boss;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsFlying() => m_flying;
    public bool InLiquid() => m_inLiquid;
    public bool IsBlocking() => m_blocking;
    public bool IsCrouching() => m_crouching;
    public virtual bool InAttack() => false;
    public virtual bool IsDrawingBow() => false;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float v) { }
    public virtual float GetBodyArmor() => m_bodyArmor;

    // The game sends the hit to the owner's RPC_Damage; here the one local machine handles it at once.
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    // Applies the sneak attack bonus (Sneak.cs) and, on a creature, the difficulty scale (Progression.cs); blocks
    // while blocking, applies armor, then lowers health (Armor.cs, Shields.2.cs).
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        hit.ApplyModifier(hit.m_backstabBonus);
        if (!IsPlayer() && Game.instance != null) hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(transform.position));
        if (IsBlocking() && this is Humanoid humanoid) humanoid.BlockAttack(hit, hit.GetAttacker());
        hit.ApplyArmor(GetBodyArmor());
        m_currentHealth = GetHealth() - hit.GetTotalDamage();
        // The hit's status effect is set up on the character (Frostfire.cs).
        if (hit.m_statusEffectHash != 0) GetSEMan().AddStatusEffect(hit.m_statusEffectHash, true);
        OnDamaged(hit);
    }

    public virtual void OnDamaged(HitData hit) { }

    public void Stagger(Vector3 forceDirection) => m_zanim?.SetTrigger("stagger");
    public void AddStaggerDamage(float damage, Vector3 forceDirection) => m_staggerDamage += damage;
    public void AddRootMotion(Vector3 vel) => m_rootMotion = vel;
    public void FreezeFrame(float duration) => m_freezeFrameDuration = duration;

    // Reads the previous contact first (FallDamage.cs); the stand-in only records where the character stands.
    public void UpdateGroundContact(float dt)
    {
        if (!m_groundContact) return;
        m_lastGroundPoint = transform.position;
        m_lastGroundNormal = Vector3.up;
    }
}
