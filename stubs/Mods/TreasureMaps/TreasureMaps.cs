// Stand-in for the TreasureMaps mod: only its plug-in id, which the plug-in looks for before reading a weapon's champion trait.
using BepInEx;

namespace TreasureMaps
{
    [BepInPlugin("com.drabevex.treasuremaps", "TreasureMaps", "1.0.0")]
    public class TreasureMapsPlugin : BaseUnityPlugin { }
}
