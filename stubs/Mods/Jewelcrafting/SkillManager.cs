// Stand-in for the SkillManager library that Jewelcrafting carries: a mod's own skills by name.
using System;
using System.Collections.Generic;

namespace SkillManager
{
    public static class SkillExtensions
    {
        // Skill levels, 0 to 100, by character and skill name.
        public static readonly Dictionary<(Character, string), float> levels = new Dictionary<(Character, string), float>();

        public static float GetSkillFactor(Character character, string name) => levels.TryGetValue((character, name), out float level) ? level / 100f : 0f;
        public static void RaiseSkill(Character character, string name, float value) => levels[(character, name)] = Math.Min(100f, GetSkillFactor(character, name) * 100f + value);
    }
}
