// Stand-in for the Impactful Skills mod: only its plug-in id, which the plug-in looks for to leave sneak attacks to it.
using BepInEx;

namespace ImpactfulSkills
{
    [BepInPlugin("MidnightsFX.ImpactfulSkills", "ImpactfulSkills", "1.0.0")]
    public class ImpactfulSkillsPlugin : BaseUnityPlugin { }
}
