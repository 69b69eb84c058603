/*
 * Rolls a freeze or an ignite on hits dealt by the local player with a Frostfire weapon, by
 * editing the HitData in a prefix to Character.Damage before the game processes it. A freeze
 * writes the name hash of a custom FrozenEffect status into the hit. When that status is set up on
 * the creature, it takes its lifetime from the config and calls the game's FreezeFrame through
 * reflection. Register runs after every ObjectDB Awake and CopyOtherDB, so each database holds the
 * status whose hash the hit carries. Until Register first runs, Proc does nothing.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    // Frostfire weapons can freeze a hit creature in place or set it on fire.
    // A frozen creature can't move or attack for a few seconds.
    internal static class Frostfire
    {
        private const string Section = "31 - Frostfire Weapons";
        /// <summary>
        /// Matched case-sensitively as a substring of the weapon's drop prefab name in
        /// HoldingFrostfire.
        /// </summary>
        private const string FrostfireLine = "_FrostFire";
        /// <summary>
        /// Object name of the status; its NameHash is what Proc writes into a freezing hit.
        /// </summary>
        private const string FrozenName = "CoreOverhaul_Frozen";
        private const string FrozenDisplayName = "Frozen";
        private const string FreezeFrameMethod = "FreezeFrame";
        private const float DefaultFreezeChance = 0.10f;
        private const float DefaultIgniteChance = 0.10f;
        private const float MinChance = 0f;
        private const float MaxChance = 1f;
        private const float DefaultFreezeSeconds = 2f;
        private const float MinFreezeSeconds = 0.5f;
        private const float MaxFreezeSeconds = 10f;
        private const float DefaultIgniteShare = 1f;
        private const float MinIgniteShare = 0f;
        private const float MaxIgniteShare = 3f;
        private const float Stopped = -1f;
        /// <summary>
        /// A hit whose status hash is 0 carries no status effect yet. Only such hits can be frozen,
        /// so a status the hit already carries is never overwritten.
        /// </summary>
        private const int NoStatusEffect = 0;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> FreezeChance;
        internal static ConfigEntry<float> FreezeSeconds;
        internal static ConfigEntry<bool> FreezeBosses;
        internal static ConfigEntry<float> IgniteChance;
        internal static ConfigEntry<float> IgniteShare;

        /// <summary>
        /// Looked up once. If the game has no FreezeFrame(float), this stays null and Freeze does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo freezeFrame =
            AccessTools.Method(typeof(Character), FreezeFrameMethod, new[] { typeof(float) });

        /// <summary>
        /// Created by the first Register and shared by every ObjectDB after that. It is null before
        /// then, which turns Proc into a no-op.
        /// </summary>
        private static FrozenEffect frozen;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            Enabled = plugin.BindShared(Section, "FreezeOrIgnite", true,
                "Hits with Frostfire weapons have a chance to freeze the creature in place or set it on fire.");
            FreezeChance = plugin.BindShared(Section, "FreezeChance", DefaultFreezeChance,
                new ConfigDescription("Chance per hit to freeze the creature. 0.1 is 10%.",
                    new AcceptableValueRange<float>(MinChance, MaxChance)));
            FreezeSeconds = plugin.BindShared(Section, "FreezeSeconds", DefaultFreezeSeconds,
                new ConfigDescription("How long a frozen creature can't move or attack.",
                    new AcceptableValueRange<float>(MinFreezeSeconds, MaxFreezeSeconds)));
            FreezeBosses = plugin.BindShared(Section, "FreezeBosses", false,
                "Bosses can be frozen too.");
            IgniteChance = plugin.BindShared(Section, "IgniteChance", DefaultIgniteChance,
                new ConfigDescription("Chance per hit to set the creature on fire, when it wasn't frozen. 0.1 is 10%.",
                    new AcceptableValueRange<float>(MinChance, MaxChance)));
            // Range 0 to 3: at 3, a hit with 10 frost damage gains 30 fire.
            IgniteShare = plugin.BindShared(Section, "IgniteBurn", DefaultIgniteShare,
                new ConfigDescription(
                    "A hit that sets the creature on fire burns it for this share of the hit's frost damage, on top of the hit. 1 burns for as much as the frost.",
                    new AcceptableValueRange<float>(MinIgniteShare, MaxIgniteShare)));
        }

        // Creates the frozen status once and adds it to the object database.
        internal static void Register(ObjectDB db)
        {
            // The instance is kept across calls, so every database gets the same object and the
            // same name hash.
            if (frozen == null)
            {
                frozen = ScriptableObject.CreateInstance<FrozenEffect>();
                frozen.name = FrozenName;
                frozen.m_name = FrozenDisplayName;
                frozen.m_speedModifier = Stopped;
                // Keeps Unity from unloading this runtime-created asset as unused.
                frozen.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }

            // The icon and start effects are copied from the vanilla frost status on each call. A
            // database without that status leaves the values from an earlier call.
            StatusEffect frost = db.GetStatusEffect(SEMan.s_statusEffectFrost);

            if (frost != null)
            {
                frozen.m_icon = frost.m_icon;
                frozen.m_startEffects = frost.m_startEffects;
            }

            // Both Awake and CopyOtherDB can register into the same database, so the Contains
            // check prevents a duplicate entry.
            if (!db.m_StatusEffects.Contains(frozen))
            {
                db.m_StatusEffects.Add(frozen);
            }
        }

        // One roll per hit: freeze first, otherwise ignite.
        internal static void Proc(Character target, HitData hit)
        {
            // Player targets are excluded, so players are never frozen or ignited.
            if (!Enabled.Value || frozen == null || target == null || hit == null || target.IsPlayer())
            {
                return;
            }

            Player player = hit.GetAttacker() as Player;

            // Only hits from the local player that carry a Frostfire weapon roll.
            if (player == null || player != Player.m_localPlayer || !HoldingFrostfire(player))
            {
                return;
            }

            // A single roll decides both outcomes. With chances of 0.1 and 0.1, a roll of 0.05
            // freezes, 0.15 ignites and 0.5 does nothing.
            float roll = UnityEngine.Random.value;

            // When freezing is ruled out by an existing status or an excluded boss, the ignite
            // branch still tests against the sum, so a roll of 0.05 then ignites. On ignite, 20
            // frost with IgniteBurn 1 adds 20 fire and leaves the frost as it is.
            if (hit.m_statusEffectHash == NoStatusEffect
                && (FreezeBosses.Value || !target.IsBoss())
                && roll < FreezeChance.Value)
            {
                // The hit applies the frozen status to the creature.
                hit.m_statusEffectHash = frozen.NameHash();
            }
            else if (roll < FreezeChance.Value + IgniteChance.Value)
            {
                // Fire damage on top of the hit, scaled from its frost damage.
                hit.m_damage.m_fire += hit.m_damage.m_frost * IgniteShare.Value;
            }
        }

        /// <summary>
        /// Called from FrozenEffect.Setup with the status lifetime, through the cached reflection
        /// handle.
        /// </summary>
        internal static void Freeze(Character character, float seconds)
        {
            freezeFrame?.Invoke(character, new object[] { seconds });
        }

        // Frostfire weapons are recognized by their prefab name.
        private static bool HoldingFrostfire(Player player)
        {
            // No weapon, or a weapon without a drop prefab, counts as not Frostfire.
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            GameObject drop = weapon == null ? null : weapon.m_dropPrefab;

            return drop != null && drop.name.Contains(FrostfireLine);
        }
    }

    // Stops the creature for the configured time.
    internal sealed class FrozenEffect : SE_Stats
    {
        public override void Setup(Character character)
        {
            // The lifetime is read at each setup, before base.Setup runs, so a config change
            // applies to the next freeze.
            m_ttl = Frostfire.FreezeSeconds.Value;
            base.Setup(character);
            Frostfire.Freeze(character, m_ttl);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class FrostfireHitPatch
    {
        /// <summary>
        /// Runs as a prefix, so the status hash and added fire are in the HitData before
        /// Character.Damage handles it.
        /// </summary>
        private static void Prefix(Character __instance, HitData __0)
        {
            Frostfire.Proc(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class FrozenAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Frostfire.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class FrozenCopyPatch
    {
        /// <summary>
        /// CopyOtherDB refills this database from another one, so the status is registered again
        /// afterward.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            Frostfire.Register(__instance);
        }
    }
}
