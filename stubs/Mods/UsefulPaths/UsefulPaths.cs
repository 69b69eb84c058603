// Stand-in for the Useful Paths mod: only its plug-in id, which the plug-in looks for to leave path bonuses to it.
using BepInEx;

namespace UsefulPaths
{
    [BepInPlugin("RustyMods.UsefulPaths", "UsefulPaths", "1.0.0")]
    public class UsefulPathsPlugin : BaseUnityPlugin { }
}
