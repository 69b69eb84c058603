using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>Cheaper blocking with a tower shield, and block armor that goes to your armor instead of off the hit.</summary>
    internal static class Shields
    {
        private const string Section = "04 - Shields";

        private const float DefaultBlockCost = 0.6f;
        private const float DefaultBucklerBlockCost = 1.3f;
        private const float DefaultRoundBlockCost = 1f;
        private const float MinBlockCost = 0f;
        private const float MaxBlockCost = 2f;

        private const float DefaultStaminaPerDamage = 1f;
        private const float MinStaminaPerDamage = 0.1f;
        private const float MaxStaminaPerDamage = 5f;

        private const float FullCost = 1f;
        private const float Nothing = 0f;
        private const float FullDamage = 1f;
        private const float DefaultTowerStaminaShare = 0.5f;
        private const float MinTowerStaminaShare = 0f;
        private const float MaxTowerStaminaShare = 1f;
        /// <summary>
        /// The penalty config is in percent, and the movement modifier is a fraction.
        /// </summary>
        private const float Percent = 100f;

        /// <summary>
        /// A parry multiplier of 1 gives no extra block power.
        /// </summary>
        private const float NoParryBonus = 1f;

        // Prefab names, as on ItemDrop.
        private const string TowerName = "tower";
        /// <summary>
        /// Shield types are told apart by substring of the lowercased prefab name.
        /// </summary>
        private const string BucklerName = "buckler";

        private static readonly MethodInfo CurrentBlocker =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        // Each shield this has changed, with its original movement modifier and parry bonus.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, (float movement, float parryBonus)> originals =
            new Dictionary<ItemDrop.ItemData.SharedData, (float movement, float parryBonus)>();
        /// <summary>
        /// Weak keys, so a marked hit that never reaches the armor pass doesn't stay alive because
        /// of this table.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, object> towerHits =
            new ConditionalWeakTable<HitData, object>();
        /// <summary>
        /// Only its presence in the table matters.
        /// </summary>
        private static readonly object Marked = new object();

        // Set by the block prefix, read by the stamina prefix, and cleared as soon as BlockAttack returns.
        private static Player blocking;
        /// <summary>
        /// Kept apart from blocking, because only a tower shield moves damage onto stamina.
        /// </summary>
        private static Player towerBlocking;
        private static bool armorOnly;
        private static float blockCost = FullCost;

        internal static ConfigEntry<float> BlockCost;
        internal static ConfigEntry<float> BucklerBlockCost;
        internal static ConfigEntry<float> RoundBlockCost;
        internal static ConfigEntry<bool> ArmorInsteadOfBlock;
        internal static ConfigEntry<float> TowerStaminaShare;
        internal static ConfigEntry<float> StaminaPerDamage;

        internal static void Bind(CoreOverhaulPlugin plugin)
        {
            BlockCost = plugin.BindShared(Section, "TowerShieldBlockStaminaMultiplier", DefaultBlockCost,
                new ConfigDescription(
                    "Blocking with a tower shield costs this much of the normal stamina. 0.6 is 40% cheaper.",
                    new AcceptableValueRange<float>(MinBlockCost, MaxBlockCost)));
            BucklerBlockCost = plugin.BindShared(Section, "BucklerBlockStaminaMultiplier", DefaultBucklerBlockCost,
                new ConfigDescription(
                    "Blocking with a buckler costs this much of the normal stamina. Bucklers are light and quick but take a lot out of you to block with.",
                    new AcceptableValueRange<float>(MinBlockCost, MaxBlockCost)));
            RoundBlockCost = plugin.BindShared(Section, "RoundShieldBlockStaminaMultiplier", DefaultRoundBlockCost,
                new ConfigDescription(
                    "Blocking with a round shield, or any other shield that isn't a buckler or tower shield, costs this much of the normal stamina.",
                    new AcceptableValueRange<float>(MinBlockCost, MaxBlockCost)));
            ArmorInsteadOfBlock = plugin.BindShared(Section, "ArmorInsteadOfBlock", true,
                "A raised shield doesn't take a chunk off the hit. Its block armor is added to your armor instead, and your armor handles the whole hit. Parries work as before.");
            TowerStaminaShare = plugin.BindShared(Section, "TowerShieldStaminaShare", DefaultTowerStaminaShare,
                new ConfigDescription(
                    "While you hold up a tower shield, this share of the damage you take after armor comes out of your stamina instead of your health, for as long as you have stamina. 0 turns it off.",
                    new AcceptableValueRange<float>(MinTowerStaminaShare, MaxTowerStaminaShare)));
            StaminaPerDamage = plugin.BindShared(Section, "TowerShieldStaminaPerDamage", DefaultStaminaPerDamage,
                new ConfigDescription(
                    "Stamina used for each point of damage a tower shield moves to your stamina this way.",
                    new AcceptableValueRange<float>(MinStaminaPerDamage, MaxStaminaPerDamage)));
        }

        /// <summary>Whether the next <see cref="HitData.BlockDamage"/> should be skipped.</summary>
        internal static bool SkipBlockDamage => armorOnly;

        /// <summary>Runs right after the armor pass. Moves a share of the armored damage onto stamina and frees the hit.</summary>
        internal static void AfterArmor(HitData hit)
        {
            if (hit == null || !towerHits.TryGetValue(hit, out _))
            {
                return;
            }
            // Take the entry out, so the hit is only handled once.
            towerHits.Remove(hit);

            Player player = Player.m_localPlayer;
            float share = TowerStaminaShare.Value;
            float blockable = hit.GetTotalBlockableDamage();
            // With no stamina share configured or nothing blockable left, the hit stays as it is.
            if (player == null || share <= Nothing || blockable <= Nothing)
            {
                return;
            }

            // Example: 40 blockable damage, share 0.5, 1 stamina per damage gives a cost of 20.
            float cost = blockable * share * StaminaPerDamage.Value;
            float available = player.GetStamina();
            // With no stamina left, the whole hit goes to health.
            if (available <= Nothing)
            {
                return;
            }
            // Only part of the hit when there isn't enough stamina: the bigger the hit, the smaller the fraction the stamina pays for.
            float paid = Mathf.Clamp01(available / cost);
            // Example: 10 stamina against a cost of 20 gives paid 0.5. That uses 10 stamina and
            // scales damage by 0.75, so 30 of the 40 reaches health.
            player.UseStamina(cost * paid);
            // What went to stamina doesn't also go to health, and never more than the hit did overall.
            hit.m_damage.Modify(FullDamage - share * paid);
        }

        /// <summary>Records who is blocking, with which shield, before the block runs.</summary>
        internal static void StartBlock(Humanoid defender)
        {
            // Clears anything left over from a block that never finished, before setting new
            // state.
            Clear();
            Player player = defender as Player;
            // Other characters keep the full stamina cost and the vanilla block.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            // The blocker may be a weapon or null. IsShield treats both as not a shield.
            ItemDrop.ItemData blocker = CurrentBlocker.Invoke(player, null) as ItemDrop.ItemData;
            blocking = player;
            // Only shields skip the block reduction. Blocking with a weapon keeps the vanilla
            // reduction.
            armorOnly = IsShield(blocker) && ArmorInsteadOfBlock.Value;
            blockCost = ShieldCost(blocker);
            if (IsTower(blocker))
            {
                towerBlocking = player;
            }
        }

        /// <summary>Clears the per-block state, and marks a hit that a tower shield blocked for <see cref="AfterArmor"/>.</summary>
        internal static void FinishBlock(Humanoid defender, HitData hit, bool blocked, bool vanillaBlock)
        {
            // Read before Clear wipes it.
            Player towerBlocker = towerBlocking;
            Clear();
            // Marks a hit only when the vanilla block actually ran and succeeded, for the same
            // local player who raised the tower shield.
            if (hit == null || !blocked || !vanillaBlock || towerBlocker == null || towerBlocker != defender)
            {
                return;
            }
            // ConditionalWeakTable.Add throws on an existing key, so any earlier mark is removed
            // first.
            towerHits.Remove(hit);
            towerHits.Add(hit, Marked);
        }

        /// <summary>Local only. A player only blocks as their own action, so the blocker is always the local player.</summary>
        internal static float BlockCostMultiplier(Player player)
        {
            // Outside a block, or for anyone else, blocking costs the normal amount.
            return player != null && player == blocking ? blockCost : FullCost;
        }

        /// <summary>Any shield at all.</summary>
        internal static bool IsShield(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        internal static bool IsBuckler(ItemDrop.ItemData item)
        {
            return IsShield(item) && item.m_dropPrefab != null &&
                   item.m_dropPrefab.name.ToLowerInvariant().Contains(BucklerName);
        }

        internal static bool IsTower(ItemDrop.ItemData item)
        {
            return IsShield(item) && item.m_dropPrefab != null &&
                   item.m_dropPrefab.name.ToLowerInvariant().Contains(TowerName);
        }

        /// <summary>How much stamina raising this shield costs, as a share of the normal amount.</summary>
        internal static float ShieldCost(ItemDrop.ItemData shield)
        {
            if (!IsShield(shield))
            {
                return FullCost;
            }
            // Tower is checked before buckler, so a name containing both counts as a tower.
            if (IsTower(shield))
            {
                return BlockCost.Value;
            }
            return IsBuckler(shield) ? BucklerBlockCost.Value : RoundBlockCost.Value;
        }

        /// <summary>Clears the per-block state, for a spell, a trap, or a block that ran the original and found nothing to block.</summary>
        internal static void Clear()
        {
            blocking = null;
            towerBlocking = null;
            armorOnly = false;
            blockCost = FullCost;
        }

        /// <summary>Sets each shield's movement penalty and parry bonus from the config.</summary>
        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || !IsShield(drop.m_itemData))
                {
                    continue;
                }
                // m_shared is shared between every instance of the prefab, so this covers all of them.
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // The first values seen are kept, so running this again doesn't record values it
                // has already changed as the originals.
                if (!originals.ContainsKey(shared))
                {
                    originals[shared] = (shared.m_movementModifier, shared.m_timedBlockBonus);
                }
                string name = prefab.name.ToLowerInvariant();
                float penalty;
                if (name.Contains(TowerName))
                {
                    penalty = ParryConfig.TowerPenalty.Value;
                }
                else if (name.Contains(BucklerName))
                {
                    penalty = ParryConfig.BucklerPenalty.Value;
                }
                else
                {
                    penalty = ParryConfig.RoundPenalty.Value;
                }
                // Example: a penalty of 10 gives -0.1, 10% slower. Movement always comes from the
                // config and is never restored.
                shared.m_movementModifier = -penalty / Percent;
                // With the option off, the parry bonus goes back to the value recorded first.
                shared.m_timedBlockBonus = ParryConfig.RemoveShieldParryBonus.Value
                    ? NoParryBonus : originals[shared].parryBonus;
            }
        }
    }

    /// <summary>Sets up and clears the per-block state around <see cref="Humanoid.BlockAttack"/>.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ShieldBlockPatch
    {
        /// <summary>
        /// Low priority, so this runs after normal-priority prefixes from other patches.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Humanoid __instance)
        {
            Shields.StartBlock(__instance);
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped the vanilla block. FinishBlock then
        /// leaves the hit unmarked.
        /// </summary>
        private static void Postfix(Humanoid __instance, HitData hit, bool __result, bool __runOriginal)
        {
            Shields.FinishBlock(__instance, hit, __result, __runOriginal);
        }

        /// <summary>
        /// Runs even when BlockAttack throws, so no block state leaks into later hits.
        /// </summary>
        private static void Finalizer()
        {
            // Clears the state the block prefix set, whatever happened inside BlockAttack.
            // Clear() is a no-op when nothing's pending.
            Shields.Clear();
        }
    }

    /// <summary>Skips the shield's block reduction when its armor goes to your armor instead.</summary>
    [HarmonyPatch(typeof(HitData), "BlockDamage")]
    internal static class ShieldArmorOnlyPatch
    {
        private static bool Prefix()
        {
            // armorOnly is only set between the block's prefix and its end, so BlockDamage outside
            // a block runs normally.
            return !Shields.SkipBlockDamage;
        }
    }

    /// <summary>Hides the blocked text while the block reduction is skipped.</summary>
    [HarmonyPatch(typeof(DamageText), "ShowText",
        typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(bool))]
    internal static class ShieldArmorOnlyTextPatch
    {
        private static bool Prefix(DamageText.TextType __0)
        {
            // Only the Blocked text is hidden. Every other text type still shows.
            return !Shields.SkipBlockDamage || __0 != DamageText.TextType.Blocked;
        }
    }
}
