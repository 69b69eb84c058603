/*
 * Runs Shields.Apply and then ParryAdrenaline.Apply after ObjectDB's Awake and after CopyOtherDB,
 * so their item changes are set again whenever the item database is set up or copied.
 */
using HarmonyLib;

namespace CoreOverhaul
{
  [HarmonyPatch(typeof(ObjectDB), "Awake")]
  internal static class ObjectDBAwakePatch
  {
    private static void Postfix()
    {
      Shields.Apply();
      ParryAdrenaline.Apply();
    }
  }

  [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
  internal static class ObjectDBCopyPatch
  {
    private static void Postfix()
    {
      Shields.Apply();
      ParryAdrenaline.Apply();
    }
  }
}
