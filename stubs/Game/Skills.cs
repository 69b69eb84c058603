// Stand-in for the game's Skills: skill levels, raising them, the skill definitions and the loss on death.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102,
    }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public float m_deathLowerFactor = 0.05f;

    public void Awake() { }

    public bool IsSkillValid(SkillType type) => System.Enum.IsDefined(typeof(SkillType), type);

    // Loads saved skill levels, dropping the ids IsSkillValid refuses.
    public void Load(Dictionary<SkillType, float> levels)
    {
        foreach (KeyValuePair<SkillType, float> saved in levels)
            if (IsSkillValid(saved.Key)) GetSkill(saved.Key).m_level = saved.Value;
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill { m_info = m_skills.Find(def => def.m_skill == skillType) };
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    // Adds the raise to the skill's progress; the patches change the factor on the way in.
    public void RaiseSkill(SkillType skillType, float factor = 1f) => GetSkill(skillType).m_accumulator += factor;

    // Dying lowers every skill.
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values) skill.m_level -= skill.m_level * m_deathLowerFactor;
    }
}
