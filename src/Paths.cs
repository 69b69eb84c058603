/*
 * Trims stamina drain, raises jog and run speed, and lightens a pulled cart's cargo while the
 * local player stands on painted path ground. Four Harmony patches feed the static Paths helpers:
 * the two speed postfixes multiply the game's factor by Speed, the cart prefix rewrites the mass
 * handed to SetMass, and the stamina postfix scales the drain. All of them pass through OnPath,
 * which checks the master setting, the other path plugin and the cached ground reading. So the
 * shared ground field that Speed and ScaleRunDrain read has always just been refreshed by OnPath.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Walking on a dirt or stone path runs less stamina and you move a little faster. It reads
    /// Valheim's own ground paint mask, and when Useful Paths is installed this steps aside.
    /// </summary>
    internal static class Paths
    {
        private const string Section = "21 - Paths";
        /// <summary>
        /// GUID looked up among the loaded BepInEx plugins; when it is present, Active is false and
        /// every bonus here stands down.
        /// </summary>
        private const string UsefulPathsGuid = "RustyMods.UsefulPaths";

        private const float DefaultDirtStaminaSaved = 0.1f;
        private const float DefaultStoneStaminaSaved = 0.2f;
        private const float DefaultDirtSpeedBonus = 0.1f;
        private const float DefaultStoneSpeedBonus = 0.2f;
        /// <summary>
        /// Share taken off the cargo only, never off the bare cart's own weight.
        /// </summary>
        private const float DefaultCartLoadEased = 0.5f;

        /// <summary>
        /// Every share setting is clamped to this range, so FullCost minus a share never falls
        /// below zero.
        /// </summary>
        private const float MinShare = 0f;
        private const float MaxShare = 1f;

        /// <summary>What a texel has to be painted to count as a path rather than bare ground.</summary>
        private const float DirtThreshold = 0.5f;
        /// <summary>
        /// Compared against the blue channel, but only after red has failed DirtThreshold, since
        /// dirt is tested first.
        /// </summary>
        private const float StoneThreshold = 0.3f;

        /// <summary>How long we keep an answer before asking the ground again.</summary>
        private const float CheckInterval = 0.25f;

        /// <summary>
        /// FullCost and NormalSpeed are the untouched factors that the shares are taken from or
        /// added to.
        /// </summary>
        private const float FullCost = 1f;
        private const float NormalSpeed = 1f;

        /// <summary>No drain at all, as vanilla reads anything at or below zero.</summary>
        private const float NoDrain = 0f;

        /// <summary>Whatever of the cart's weight is just what a cart weighs empty.</summary>
        private const float NoLoad = 0f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DirtStaminaSaved;
        internal static ConfigEntry<float> StoneStaminaSaved;
        internal static ConfigEntry<float> DirtSpeedBonus;
        internal static ConfigEntry<float> StoneSpeedBonus;
        internal static ConfigEntry<float> CartLoadEased;

        /// <summary>
        /// Reaches the heightmap's private paint texture through a compiled field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> paintMask =
            AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");

        /// <summary>
        /// Null until Active first runs, then holds whether the plugin was found; it is never
        /// checked again.
        /// </summary>
        private static bool? usefulPaths;
        /// <summary>
        /// Last ground reading, shared by every caller; nextCheck is the Time.time after which it
        /// is read again.
        /// </summary>
        private static Ground ground;
        private static float nextCheck;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "PathBonuses", true,
                "Walking on dirt paths and stone paths costs less stamina and is faster. Turns itself off when " +
                "Useful Paths is installed, since it does the same.");
            DirtStaminaSaved = plugin.BindShared(Section, "DirtPathStaminaSaved", DefaultDirtStaminaSaved,
                new ConfigDescription("How much less stamina running costs on a dirt path. 0.1 is 10% less.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
            StoneStaminaSaved = plugin.BindShared(Section, "StonePathStaminaSaved", DefaultStoneStaminaSaved,
                new ConfigDescription("How much less stamina running costs on a stone path. 0.2 is 20% less.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
            DirtSpeedBonus = plugin.BindShared(Section, "DirtPathSpeedBonus", DefaultDirtSpeedBonus,
                new ConfigDescription("How much faster you move on a dirt path. 0.1 is 10% faster.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
            StoneSpeedBonus = plugin.BindShared(Section, "StonePathSpeedBonus", DefaultStoneSpeedBonus,
                new ConfigDescription("How much faster you move on a stone path. 0.2 is 20% faster.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
            CartLoadEased = plugin.BindShared(Section, "CartLoadEased", DefaultCartLoadEased,
                new ConfigDescription("While you pull a cart on a dirt or stone path, its cargo weighs this much less, " +
                    "so a full cart slows you down less. 0.5 is half.",
                    new AcceptableValueRange<float>(MinShare, MaxShare)));
        }

        /// <summary>
        /// The ??= runs the plugin lookup only on the first call.
        /// </summary>
        private static bool Active => Enabled.Value && !(usefulPaths ??= Chainloader.PluginInfos.ContainsKey(UsefulPathsGuid));

        private static Ground GroundUnder(Player player)
        {
            // Inside the quarter second window the cached answer is returned whichever player
            // asks; OnPath only lets the local player through.
            if (Time.time < nextCheck) return ground;
            nextCheck = Time.time + CheckInterval;
            ground = Find(player);
            return ground;
        }

        /// <summary>
        /// Read the ground the way the game paints it: enough red is a dirt path, enough blue a stone one.
        /// </summary>
        private static Ground Find(Player player)
        {
            // Swimming or standing in liquid never counts as a path, even over painted ground.
            if (player.InWater() || player.InLiquid()) return Ground.None;

            Collider under = player.GetLastGroundCollider();
            // Only terrain carries a Heightmap, so standing on a building piece or a rock gives
            // None.
            if (under == null || !under.TryGetComponent(out Heightmap heightmap)) return Ground.None;

            Texture2D mask = paintMask(heightmap);
            if (mask == null) return Ground.None;

            // Turns the player's world position into texel coordinates in the paint mask.
            heightmap.WorldToVertexMask(player.transform.position, out int x, out int y);
            Color painted = mask.GetPixel(x, y);
            // Red wins over blue: a texel with red 0.6 and blue 0.9 reads as Dirt.
            if (painted.r > DirtThreshold) return Ground.Dirt;
            if (painted.b > StoneThreshold) return Ground.Stone;
            return Ground.None;
        }

        /// <summary>
        /// Limited to the local player, since the ground cache follows only one position.
        /// </summary>
        private static bool OnPath(Player player) => Active && player != null
                                                     && player == Player.m_localPlayer
                                                     && GroundUnder(player) != Ground.None;

        /// <summary>How much the move speed is worth on top of a full speed walk.</summary>
        internal static float Speed(Player player)
        {
            if (!OnPath(player)) return NormalSpeed;

            // With the defaults stone gives 1.2 and dirt 1.1, and the patches multiply this into
            // the game's speed factor.
            return NormalSpeed + (ground == Ground.Stone ? StoneSpeedBonus.Value : DirtSpeedBonus.Value);
        }

        /// <summary>
        /// Vanilla weighs a cart for everything it carries, so a full hull slows you wherever you
        /// go. On a path we keep only part of that.
        /// </summary>
        internal static void EaseCartLoad(Vagon cart, ref float mass)
        {
            Player player = Player.m_localPlayer;
            // Only a cart attached to the local player, while that player is on a path, is eased;
            // every other cart keeps its full mass.
            if (cart == null || !OnPath(player) || !cart.IsAttached(player)) return;

            // Any weight above the bare cart is cargo. Leave the bare cart alone.
            float cargo = mass - cart.m_baseMass;
            if (cargo <= NoLoad) return;

            // Example: base 20, mass 220, eased 0.5. The cargo of 200 becomes 100, so SetMass
            // receives 120.
            mass = cart.m_baseMass + cargo * (FullCost - CartLoadEased.Value);
        }

        internal static void ScaleRunDrain(Character character, ref float drain)
        {
            // Zero or negative drain is left as it is, and only a Player standing on a path is
            // scaled.
            if (drain <= NoDrain || character is not Player player || !OnPath(player)) return;

            float saved = ground == Ground.Stone ? StoneStaminaSaved.Value : DirtStaminaSaved.Value;
            // On stone with 0.2 saved, a drain of 10 becomes 8.
            drain *= FullCost - saved;
        }

        private enum Ground
        {
            None,
            Dirt,
            Stone,
        }
    }

    /// <summary>Walking.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
    internal static class PathJogPatch
    {
        /// <summary>
        /// Applied to the factor the game already computed, so other changes to it are kept.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
            => __result *= Paths.Speed(__instance);
    }

    /// <summary>Running.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
    internal static class PathRunPatch
    {
        private static void Postfix(Player __instance, ref float __result)
            => __result *= Paths.Speed(__instance);
    }

    /// <summary>What a cart weighs, which is what makes you slow rather than tired.</summary>
    [HarmonyPatch(typeof(Vagon), nameof(Vagon.SetMass))]
    internal static class PathCartPatch
    {
        /// <summary>
        /// __0 is SetMass's first argument; changing it in the prefix changes the mass the cart
        /// actually gets.
        /// </summary>
        private static void Prefix(Vagon __instance, ref float __0)
            => Paths.EaseCartLoad(__instance, ref __0);
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
    internal static class PathStaminaPatch
    {
        /// <summary>
        /// ___m_character is the SEMan's own character, and __1 is the drain after the status
        /// effects have worked on it.
        /// </summary>
        private static void Postfix(Character ___m_character, ref float __1)
            => Paths.ScaleRunDrain(___m_character, ref __1);
    }
}
