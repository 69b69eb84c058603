/*
 * Changes what dying costs and what waking up brings. When a tombstone finishes Setup, the local
 * player's own tombstone's time of death is held in pendingTombstone. On the next SpawnPlayer it
 * is saved in the player's custom data and copied onto the player's ZDO, where GiveBoost's prefix
 * compares any tombstone against it and skips Corpse Run for older ones. The same spawn postfix
 * grants Rested after a death with a bed set. Corpse Run's length is written into the database's
 * effect on Awake, on CopyOtherDB and on setting changes, and two skill patches keep levels and
 * drop the No Skill Drain buff.
 */
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>Waking up in your bed, Corpse Run and what dying costs.</summary>
    internal static class Respawn
    {
        private const string Section = "17 - Respawn";

        private const bool BedsHaveRoofs = true;

        private const string CorpseRunEffect = "CorpseRun";
        private const float DefaultCorpseRunDuration = 25f;
        private const float MinCorpseRunDuration = 5f;
        private const float MaxCorpseRunDuration = 120f;

        /// <summary>
        /// The time of death of your newest tombstone, kept on you so every machine in the world can tell
        /// your tombstones apart.
        /// </summary>
        private const string NewestTombstoneKey = "CoreOverhaul_NewestTombstone";
        /// <summary>
        /// Zero means no tombstone is recorded, and any real time of death compares at or above it.
        /// </summary>
        private const long NoTombstone = 0L;
        private const long NoOwner = 0L;

        private const float DefaultRestedShare = 0.5f;
        private const float MinRestedShare = 0.1f;
        private const float MaxRestedShare = 1f;

        /// <summary>
        /// Private Game flag that WakeUp reads to tell a spawn after death from any other spawn.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> diedBeforeSpawning =
            AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");

        private static readonly AccessTools.FieldRef<Game, PlayerProfile> profile =
            AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile");

        /// <summary>
        /// Set in WakeUp from the comfort around the spawn point, before Rested is added.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> comfort =
            AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");

        /// <summary>
        /// The tombstone our own death dropped, read once it is set up and written onto us when we spawn.
        /// </summary>
        private static long pendingTombstone = NoTombstone;

        internal static ConfigEntry<bool> RestedInBed;
        internal static ConfigEntry<float> RestedShare;
        internal static ConfigEntry<bool> ShorterCorpseRun;
        internal static ConfigEntry<float> CorpseRunDuration;
        internal static ConfigEntry<bool> OnlyNewestTombstone;
        internal static ConfigEntry<bool> KeepSkillsOnDeath;

        /// <summary>The CorpseRun effect held by the current object database.</summary>
        private static StatusEffect corpseRun;

        /// <summary>The duration vanilla ships it with, so the setting can be turned back off.</summary>
        private static float vanillaCorpseRun;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            RestedInBed = plugin.BindShared(Section, "WakeUpRested", true,
                "When you die and wake up in your bed, you're rested at the comfort level around your bed.");
            RestedShare = plugin.BindShared(Section, "WakeUpRestedDuration", DefaultRestedShare,
                new ConfigDescription("How long the Rested you wake up with after dying lasts, as a share of a normal rest at that comfort level. " +
                    "0.5 is half as long.",
                    new AcceptableValueRange<float>(MinRestedShare, MaxRestedShare)));
            ShorterCorpseRun = plugin.BindShared(Section, "ShorterCorpseRun", true,
                "Corpse Run lasts a shorter time than vanilla, set by CorpseRunDuration.");
            CorpseRunDuration = plugin.BindShared(Section, "CorpseRunDuration", DefaultCorpseRunDuration,
                new ConfigDescription("How many seconds Corpse Run lasts after you loot your tombstone. Vanilla is 50.",
                    new AcceptableValueRange<float>(MinCorpseRunDuration, MaxCorpseRunDuration)));
            OnlyNewestTombstone = plugin.BindShared(Section, "CorpseRunOnlyFromNewestTombstone", true,
                "Only your most recent tombstone gives Corpse Run. Emptying an older one doesn't.");
            KeepSkillsOnDeath = plugin.BindShared(Section, "KeepSkillsOnDeath", true,
                "Dying doesn't lower your skills, so the No Skill Drain buff is gone too. " +
                "Worlds set to wipe skills on death, like Hardcore, still do.");

            ShorterCorpseRun.SettingChanged += (_, _) => ApplyCorpseRunDuration();
            CorpseRunDuration.SettingChanged += (_, _) => ApplyCorpseRunDuration();
        }

        /// <summary>
        /// Sets the CorpseRun effect held by the object database to the configured length, or back to
        /// vanilla's. Runs again whenever the settings change.
        /// </summary>
        internal static void ApplyCorpseRunDuration()
        {
            ObjectDB database = ObjectDB.instance;
            // Before the database has its status effects there is nothing to set; a later Awake or
            // CopyOtherDB postfix tries again.
            if (database == null || database.m_StatusEffects == null) return;

            StatusEffect held = database.GetStatusEffect(CorpseRunEffect.GetStableHashCode());
            if (held == null) return;

            // A new effect instance, from a fresh or copied database, has its length read once as
            // the vanilla value. The same instance is never read again, because its length has
            // already been changed.
            if (held != corpseRun)
            {
                corpseRun = held;
                vanillaCorpseRun = held.m_ttl;
            }

            // Turning ShorterCorpseRun off puts the saved vanilla length back.
            corpseRun.m_ttl = ShorterCorpseRun.Value ? CorpseRunDuration.Value : vanillaCorpseRun;
        }

        /// <summary>Remembers the time of death of a tombstone just set up, if <paramref name="ownerID" /> is ours.</summary>
        internal static void RememberTombstone(ZNetView tombstone, long ownerID)
        {
            if (tombstone == null || !tombstone.IsValid() || Game.instance == null) return;
            // Tombstones whose owner ID isn't this profile's player ID are ignored.
            if (ownerID != Game.instance.GetPlayerProfile().GetPlayerID()) return;

            // Held until the next spawn, because the new player object doesn't exist yet; a second
            // death before spawning replaces it.
            pendingTombstone = tombstone.GetZDO().GetLong(ZDOVars.s_timeOfDeath, NoTombstone);
        }

        /// <summary>
        /// Put our own tombstone on our ZDO, so it is there for whoever loads us wherever they load us.
        /// </summary>
        private static void ShareNewestTombstone(Player player)
        {
            if (pendingTombstone != NoTombstone)
            {
                // Custom data is kept with the player, so the newest time outlives the session.
                // The pending value is then cleared so it is written only once.
                player.m_customData[NewestTombstoneKey] = pendingTombstone.ToString(CultureInfo.InvariantCulture);
                pendingTombstone = NoTombstone;
            }

            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            // The ZDO copy is refreshed from custom data on every spawn, even when nothing new was
            // pending.
            if (player.m_customData.TryGetValue(NewestTombstoneKey, out string saved) &&
                long.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out long time))
            {
                view.GetZDO().Set(NewestTombstoneKey, time);
            }
        }

        /// <summary>
        /// Whether <paramref name="tombstone" /> is this player's most recent one, or vanilla's own answer.
        /// </summary>
        internal static bool IsNewestTombstone(ZNetView tombstone)
        {
            // Returning true lets GiveBoost run as vanilla, so with the setting off or an invalid
            // view nothing changes.
            if (!OnlyNewestTombstone.Value || tombstone == null || !tombstone.IsValid()) return true;

            ZDO data = tombstone.GetZDO();
            Player owner = Player.GetPlayer(data.GetLong(ZDOVars.s_owner, NoOwner));
            ZNetView ownerView = owner != null ? owner.GetComponent<ZNetView>() : null;
            // When the owner isn't loaded, the tombstone can't be judged and vanilla behaviour
            // stays.
            if (ownerView == null || !ownerView.IsValid()) return true;

            long newest = ownerView.GetZDO().GetLong(NewestTombstoneKey, NoTombstone);
            // An owner with no saved time gives 0, so every tombstone passes. A tombstone older
            // than the saved time returns false and its boost is skipped.
            return data.GetLong(ZDOVars.s_timeOfDeath, NoTombstone) >= newest;
        }

        /// <summary>
        /// After dying and waking up at your own bed, you're rested at the comfort level around it, for a
        /// share of a normal rest.
        /// </summary>
        internal static void WakeUp(Game game, Player player)
        {
            if (player == null) return;

            // Runs on every spawn, so the tombstone time is saved even when no Rested is given.
            ShareNewestTombstone(player);

            // Rested is given only after a death, with the setting on and a custom spawn point in
            // the profile.
            if (!diedBeforeSpawning(game) || !RestedInBed.Value || !profile(game).HaveCustomSpawnPoint()) return;

            comfort(player) = SE_Rested.CalculateComfortLevel(true, player.transform.position);

            StatusEffect rested = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, resetTime: true);
            // Scaled after resetTime, so a 600 second rest at share 0.5 lasts 300.
            if (rested != null) rested.m_ttl *= RestedShare.Value;
        }
    }

    /// <summary>Skipping OnDeath keeps every skill level.</summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    internal static class KeepSkillsOnDeathPatch
    {
        /// <summary>
        /// Returning false skips the original, so skills are not lowered; with the setting off the
        /// original runs.
        /// </summary>
        private static bool Prefix() => !Respawn.KeepSkillsOnDeath.Value;
    }

    /// <summary>
    /// With skills kept, every death counts as a hard one, so the No Skill Drain buff is not given.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HardDeath))]
    internal static class NoSkillDrainBuffPatch
    {
        /// <summary>
        /// The OR keeps vanilla's true answers and forces true while skills are kept.
        /// </summary>
        private static void Postfix(ref bool __result) => __result |= Respawn.KeepSkillsOnDeath.Value;
    }

    [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
    internal static class RestedRespawnPatch
    {
        private static void Postfix(Game __instance, Player __result) => Respawn.WakeUp(__instance, __result);
    }

    /// <summary>
    /// Reads the dying player's own tombstone as it finishes setting up, so the newest one can be told apart
    /// from later emptying an older one.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
    internal static class TombstoneSetupPatch
    {
        /// <summary>
        /// __1 is Setup's second argument, the owner ID that RememberTombstone checks against our
        /// own.
        /// </summary>
        private static void Postfix(ZNetView ___m_nview, long __1) => Respawn.RememberTombstone(___m_nview, __1);
    }

    /// <summary>Only the newest tombstone gives Corpse Run.</summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GiveBoost))]
    internal static class NewestTombstoneBoostPatch
    {
        /// <summary>
        /// A false result skips GiveBoost entirely, so no Corpse Run is given.
        /// </summary>
        private static bool Prefix(ZNetView ___m_nview) => Respawn.IsNewestTombstone(___m_nview);
    }

    /// <summary>Once the database is awake, CorpseRun can be reached.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class CorpseRunAwakePatch
    {
        /// <summary>
        /// Both database postfixes call the same method; it only reads a new vanilla length when
        /// the effect instance changes.
        /// </summary>
        private static void Postfix() => Respawn.ApplyCorpseRunDuration();
    }

    /// <summary>Copying in another database brings a new CorpseRun with it.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class CorpseRunCopyPatch
    {
        private static void Postfix() => Respawn.ApplyCorpseRunDuration();
    }
}
