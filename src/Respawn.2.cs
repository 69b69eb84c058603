/*
 * Records the local player's own tombstone time of death when TombStone.Setup finishes and holds
 * it in pendingTombstone until the next Game.SpawnPlayer postfix. That postfix saves the time in
 * the player's custom data and copies it onto the player's ZDO, and the GiveBoost prefix compares
 * any tombstone against it so older ones skip Corpse Run. The same spawn postfix also grants a
 * shortened Rested after a death when the profile has a custom spawn point. Corpse Run's length is
 * written onto the ObjectDB effect after Awake, after CopyOtherDB and on every change of that
 * setting. While KeepSkillsOnDeath is on, Skills.OnDeath is skipped and Player.HardDeath is forced
 * to return true.
 */
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>Waking up rested, the Corpse Run length, and the newest tombstone.</summary>
    internal static class Respawn
    {
        private const string Section = "16 - Respawn";

        private const bool BedsHaveRoofs = true;

        private const string CorpseRunEffect = "CorpseRun";
        /// <summary>
        /// The 25 second default is written over the effect's m_ttl, and the entry's
        /// AcceptableValueRange keeps the setting between 5 and 120 seconds.
        /// </summary>
        private const float DefaultCorpseRunDuration = 25f;
        private const float MinCorpseRunDuration = 5f;
        private const float MaxCorpseRunDuration = 120f;

        /// <summary>
        /// The same key names a string in the player's custom data and a long on the player's ZDO,
        /// so both copies must keep this exact name.
        /// </summary>
        private const string NewestTombstoneKey = "CoreOverhaul_NewestTombstone";
        /// <summary>
        /// Zero is both the nothing-pending marker and the fallback read from ZDOs, so a tombstone
        /// whose time of death reads 0 is never recorded, and an owner with no saved value lets
        /// every tombstone pass.
        /// </summary>
        private const long NoTombstone = 0;
        private const long NoOwner = 0;

        /// <summary>
        /// The share multiplies the Rested duration after the effect is added, and its range of 0.1
        /// to 1 means waking up never gives more than a full rest.
        /// </summary>
        private const float DefaultRestedShare = 0.5f;
        private const float MinRestedShare = 0.1f;
        private const float MaxRestedShare = 1f;

        /// <summary>
        /// These field refs read and write private game fields directly, so the quoted names must
        /// match the game's field names exactly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> diedBeforeSpawning =
            AccessTools.FieldRefAccess<Game, bool>("m_respawnAfterDeath");
        private static readonly AccessTools.FieldRef<Game, PlayerProfile> profile =
            AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile");
        /// <summary>
        /// Written in WakeUp just before Rested is added, from the comfort at the spawn position.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> comfort =
            AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");

        // Carried from TombStone.Setup to the next spawn of the local player.
        private static long pendingTombstone = NoTombstone;

        /// <summary>
        /// All these entries are assigned in Bind, so the patches below depend on Bind having run
        /// first.
        /// </summary>
        internal static ConfigEntry<bool> RestedInBed;
        internal static ConfigEntry<float> RestedShare;
        internal static ConfigEntry<float> CorpseRunDuration;
        internal static ConfigEntry<bool> OnlyNewestTombstone;
        internal static ConfigEntry<bool> KeepSkillsOnDeath;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            RestedInBed = plugin.BindShared(Section, "WakeUpRested", true,
                "When you die and wake up in your bed, you're rested at the comfort level around your bed.");
            RestedShare = plugin.BindShared(Section, "WakeUpRestedDuration", DefaultRestedShare,
                new ConfigDescription(
                    "How long the Rested you wake up with after dying lasts, as a share of a normal rest at that comfort level. 0.5 is half as long.",
                    new AcceptableValueRange<float>(MinRestedShare, MaxRestedShare)));
            CorpseRunDuration = plugin.BindShared(Section, "CorpseRunDuration", DefaultCorpseRunDuration,
                new ConfigDescription(
                    "How many seconds Corpse Run lasts after you loot your tombstone. Vanilla is 50.",
                    new AcceptableValueRange<float>(MinCorpseRunDuration, MaxCorpseRunDuration)));
            OnlyNewestTombstone = plugin.BindShared(Section, "CorpseRunOnlyFromNewestTombstone", true,
                "Only your most recent tombstone gives Corpse Run. Emptying an older one doesn't.");
            KeepSkillsOnDeath = plugin.BindShared(Section, "KeepSkillsOnDeath", true,
                "Dying doesn't lower your skills, so the No Skill Drain buff is gone too. Worlds set to wipe skills on death, like Hardcore, still do.");
            // Reapplies the length as soon as the value changes, so the live effect follows the
            // setting without waiting for the database to reload.
            CorpseRunDuration.SettingChanged += (sender, args) => ApplyCorpseRunDuration();
        }

        /// <summary>Writes the configured length onto the status effect the tombstone loot starts.</summary>
        internal static void ApplyCorpseRunDuration()
        {
            ObjectDB db = ObjectDB.instance;
            // Before the database exists or has its status effects this returns quietly, and the
            // Awake and CopyOtherDB postfixes call it again later.
            if (db == null || db.m_StatusEffects == null)
            {
                return;
            }
            // Looks the effect up by the stable hash of its name, the same key the database is
            // searched with.
            StatusEffect effect = db.GetStatusEffect(CorpseRunEffect.GetStableHashCode());
            if (effect != null)
            {
                effect.m_ttl = CorpseRunDuration.Value;
            }
        }

        /// <summary>Remembers a tombstone the local player spawned, from the <see cref="TombStone.Setup"/> call that follows a death.</summary>
        internal static void RememberTombstone(ZNetView tombstone, long ownerID)
        {
            // Without a valid tombstone view or a running game there is no time or player ID to
            // compare, so nothing is recorded.
            if (tombstone == null || !tombstone.IsValid() || Game.instance == null)
            {
                return;
            }
            // Setup runs on every peer. Only the dying player's copy is theirs to announce.
            if (ownerID != Game.instance.GetPlayerProfile().GetPlayerID())
            {
                return;
            }
            // Held until the next spawn because the new player object doesn't exist yet. A second
            // death before spawning overwrites it, so only the latest time is kept.
            pendingTombstone = tombstone.GetZDO().GetLong(ZDOVars.s_timeOfDeath, NoTombstone);
        }

        /// <summary>Writes the remembered time into your player, and gives it to every peer with it.</summary>
        private static void ShareNewestTombstone(Player player)
        {
            // Only a pending time is written, and it is cleared afterwards so a later spawn
            // doesn't write it again.
            if (pendingTombstone != NoTombstone)
            {
                // Stored as an invariant-culture string, because custom data holds strings; it is
                // parsed back with the same culture below.
                player.m_customData[NewestTombstoneKey] =
                    pendingTombstone.ToString(CultureInfo.InvariantCulture);
                pendingTombstone = NoTombstone;
            }

            // customData stays local, so the time is also written to the player's ZDO for other peers.
            ZNetView view = player.GetComponent<ZNetView>();
            // Without a valid view the custom data is still updated, and the ZDO copy is written
            // on a later spawn instead.
            if (view == null || !view.IsValid())
            {
                return;
            }
            // This runs on every spawn, so a time saved in an earlier session is published again
            // even when nothing is pending; a value that doesn't parse is skipped.
            if (player.m_customData.TryGetValue(NewestTombstoneKey, out string value) &&
                long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long time))
            {
                view.GetZDO().Set(NewestTombstoneKey, time);
            }
        }

        /// <summary>Whether this tombstone is the owner's most recent, with a <c>&gt;=</c> tie break.</summary>
        internal static bool IsNewestTombstone(ZNetView tombstone)
        {
            // Returning true lets vanilla GiveBoost run, so with the setting off or an invalid
            // view nothing changes.
            if (!OnlyNewestTombstone.Value || tombstone == null || !tombstone.IsValid())
            {
                return true;
            }
            ZDO zdo = tombstone.GetZDO();
            Player owner = Player.GetPlayer(zdo.GetLong(ZDOVars.s_owner, NoOwner));
            ZNetView view = owner != null ? owner.GetComponent<ZNetView>() : null;
            // When the owner's player object isn't loaded, there is no newest time to compare
            // against, so the tombstone is allowed.
            if (view == null || !view.IsValid())
            {
                return true;
            }
            long newest = view.GetZDO().GetLong(NewestTombstoneKey, NoTombstone);
            // With a newest time of 1000, a tombstone with time of death 900 returns false and is
            // skipped, one at 1000 passes, and an owner with no saved value gives 0 so every
            // tombstone passes.
            return zdo.GetLong(ZDOVars.s_timeOfDeath, NoTombstone) >= newest;
        }

        /// <summary>Rests the player who was just spawned, if they died and had a bed.</summary>
        internal static void WakeUp(Game game, Player player)
        {
            if (player == null)
            {
                return;
            }
            // Called before the death and bed checks, so the tombstone time is shared on every
            // spawn, not only on one that grants Rested.
            ShareNewestTombstone(player);

            // Rested is given only for a spawn after death, with the setting on and a custom spawn
            // point in the profile.
            if (!diedBeforeSpawning(game) || !RestedInBed.Value || !profile(game).HaveCustomSpawnPoint())
            {
                return;
            }

            comfort(player) = SE_Rested.CalculateComfortLevel(true, player.transform.position);
            StatusEffect rested = player.GetSEMan().AddStatusEffect(
                SEMan.s_statusEffectRested, true, 0, 0f, -1);
            if (rested != null)
            {
                // Scaled after the effect is added, so a 600 second rest at share 0.5 lasts 300
                // seconds.
                rested.m_ttl *= RestedShare.Value;
            }
        }
    }

    /// <summary>Skills aren't lost on death while the option is on.</summary>
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class KeepSkillsOnDeathPatch
    {
        /// <summary>
        /// Returning false skips OnDeath, so skills are not lowered; with the setting off the
        /// original runs.
        /// </summary>
        private static bool Prefix()
        {
            return !Respawn.KeepSkillsOnDeath.Value;
        }
    }

    /// <summary>
    /// Forces HardDeath to return true while skills are kept; with the setting off vanilla's answer
    /// is left untouched.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HardDeath")]
    internal static class NoSkillDrainBuffPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (Respawn.KeepSkillsOnDeath.Value)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    internal static class RestedRespawnPatch
    {
        /// <summary>
        /// __result is the spawned player and may be null, which WakeUp checks before doing
        /// anything.
        /// </summary>
        private static void Postfix(Game __instance, Player __result)
        {
            Respawn.WakeUp(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class TombstoneSetupPatch
    {
        /// <summary>
        /// __1 is Setup's second argument, passed on as the owner ID that RememberTombstone
        /// compares with the local player's ID.
        /// </summary>
        private static void Postfix(ZNetView ___m_nview, long __1)
        {
            Respawn.RememberTombstone(___m_nview, __1);
        }
    }

    /// <summary>Only the owner's newest tombstone gives Corpse Run, when it gives anything.</summary>
    [HarmonyPatch(typeof(TombStone), "GiveBoost")]
    internal static class NewestTombstoneBoostPatch
    {
        /// <summary>
        /// A false result skips GiveBoost entirely, so no Corpse Run is given.
        /// </summary>
        private static bool Prefix(ZNetView ___m_nview)
        {
            return Respawn.IsNewestTombstone(___m_nview);
        }
    }

    /// <summary>Applies the configured length once the <see cref="ObjectDB"/> status effects are loaded.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class CorpseRunAwakePatch
    {
        private static void Postfix()
        {
            Respawn.ApplyCorpseRunDuration();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class CorpseRunCopyPatch
    {
        /// <summary>
        /// Copying in another database can bring a new CorpseRun instance, so the length is written
        /// again.
        /// </summary>
        private static void Postfix()
        {
            Respawn.ApplyCorpseRunDuration();
        }
    }
}
