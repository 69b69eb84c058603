using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace CoreOverhaul.Tests
{
    // Armor, shields, auto shield, set bonuses, sneak and specialization, each through the game call it patches.
    public class ArmorTests : Scene
    {
        // Job 1. A player's 40 armor blocks a share: 100 -> 66.67, 10 -> 2.5 (capped at 75%). A creature, a hit
        // outside RPC_Damage and the setting off keep the game's flat armor (100 -> 60). Not the local player, whose armor
        // equip load scales.
        [Fact]
        public void PercentArmor()
        {
            Player player = Make<Player>();
            Character boar = Make<Character>("Boar");
            player.m_bodyArmor = boar.m_bodyArmor = 40f;
            float Taken(Character target, float damage)
            {
                HitData hit = Hit(damage);
                target.RPC_Damage(0L, hit);
                return hit.GetTotalDamage();
            }
            Assert.Equal(66.67f, Taken(player, 100f), 0.01f);
            Assert.Equal(2.5f, Taken(player, 10f), 0.01f);
            Assert.Equal(60f, Taken(boar, 100f), 0.01f);
            HitData direct = Hit(100f);
            direct.ApplyArmor(40f);
            Assert.Equal(60f, direct.GetTotalDamage(), 0.01f);
            Set(Armor.PercentArmor, false);
            Assert.Equal(60f, Taken(player, 100f), 0.01f);
        }

        // Job 2. The inventory's armor label gets the example hits, on the inventory's own tooltip prefab; showing it widens
        // the 280 wide box to the 300 wide line plus 4. With PercentArmor off the tooltip is disabled.
        [Fact]
        public void ArmorTooltip()
        {
            Player player = Make<Player>();
            player.m_bodyArmor = 40f;
            InventoryGui inventory = Make<InventoryGui>("InventoryGui");
            inventory.m_armor = Make<TextMeshProUGUI>("Armor");
            inventory.m_playerGrid = Make<InventoryGrid>("Grid");
            inventory.m_playerGrid.m_elementPrefab = new GameObject("Element");
            inventory.m_playerGrid.m_elementPrefab.AddComponent<UITooltip>().m_tooltipPrefab = TooltipPrefab();
            inventory.UpdateCharacterStats(player);
            UITooltip tooltip = inventory.m_armor.GetComponent<UITooltip>();
            Assert.True(tooltip.enabled);
            Assert.Equal("20 damage hit: you take <color=orange>6</color> (71% blocked)\n50 damage hit: you take <color=orange>25</color> (50% blocked)\n"
                + "100 damage hit: you take <color=orange>67</color> (33% blocked)\n200 damage hit: you take <color=orange>160</color> (20% blocked)", tooltip.m_text);
            GameObject shown = Hover(tooltip);
            Assert.Equal(304f, ((RectTransform)shown.transform.GetChild(0)).sizeDelta.x, 0.01f);
            Assert.Equal(304f, shown.GetComponentsInChildren<TMP_Text>(true).Single(text => text.name == "Text").rectTransform.sizeDelta.x, 0.01f);
            Set(Armor.PercentArmor, false);
            inventory.UpdateCharacterStats(player);
            Assert.False(tooltip.enabled);
        }

        // Job 3. The block's stamina (10) costs 6 with a tower shield, 13 with a buckler, 10 with a round shield or a sword,
        // and a cost after the block is whole again.
        [Fact]
        public void BlockStaminaByShieldType()
        {
            Set(FreeStamina.Enabled, false);
            Player player = Local();
            float Stamina(ItemDrop.ItemData blocker)
            {
                player.m_stamina = 100f;
                player.m_leftItem = blocker;
                player.BlockAttack(Hit(10f), null);
                return player.m_stamina;
            }
            Assert.Equal(94f, Stamina(Item("ShieldWoodTower", ItemType.Shield)), 0.001f);
            Assert.Equal(87f, Stamina(Item("ShieldBronzeBuckler", ItemType.Shield)), 0.001f);
            Assert.Equal(90f, Stamina(Item("ShieldWood", ItemType.Shield)), 0.001f);
            player.m_rightItem = Item("SwordIron", ItemType.OneHandedWeapon);
            Assert.Equal(90f, Stamina(null), 0.001f);
            player.UseStamina(10f);
            Assert.Equal(80f, player.m_stamina, 0.001f);
        }

        // Job 4. A shield block leaves the hit whole and shows no "Blocked"; a weapon block, a cut outside a block and the
        // setting off take the block power (20) off the hit.
        [Fact]
        public void ShieldArmorInsteadOfBlock()
        {
            Set(FreeStamina.Enabled, false);
            Player player = Local();
            DamageText text = Make<DamageText>("DamageText");
            float Blocked(ItemDrop.ItemData blocker)
            {
                HitData hit = Hit(50f);
                blocker.m_shared.m_blockPower = 20f;
                bool shield = blocker.m_shared.m_itemType == ItemType.Shield;
                (player.m_leftItem, player.m_rightItem) = (shield ? blocker : null, shield ? null : blocker);
                player.BlockAttack(hit, null);
                return hit.GetTotalDamage();
            }
            Assert.Equal(50f, Blocked(Item("ShieldWood", ItemType.Shield)));
            Assert.DoesNotContain(text.m_shown, shown => shown.type == DamageText.TextType.Blocked);
            Assert.Equal(30f, Blocked(Item("SwordIron", ItemType.OneHandedWeapon)), 0.001f);
            HitData outside = Hit(50f);
            outside.BlockDamage(20f);
            Assert.Equal(30f, outside.GetTotalDamage(), 0.001f);
            Set(Shields.ArmorInsteadOfBlock, false);
            Assert.Equal(30f, Blocked(Item("ShieldWood", ItemType.Shield)), 0.001f);
            Assert.Equal(2, text.m_shown.Count(shown => shown.type == DamageText.TextType.Blocked));
        }

        // Job 5. Behind a tower shield half of a 40 hit left after armor comes out of stamina: 20 stamina and 20 damage; with
        // only 10 stamina, 10 is paid and 30 gets through. A round shield moves nothing.
        [Fact]
        public void TowerShieldMovesDamageToStamina()
        {
            Set(FreeStamina.Enabled, false);
            Player player = Local();
            (player.m_blockStaminaDrain, player.m_blocking) = (0f, true);
            float Taken(string shield, float stamina)
            {
                (player.m_stamina, player.m_leftItem) = (stamina, Item(shield, ItemType.Shield));
                HitData hit = Hit(40f);
                player.RPC_Damage(0L, hit);
                return hit.GetTotalDamage();
            }
            Assert.Equal(20f, Taken("ShieldWoodTower", 100f), 0.001f);
            Assert.Equal(80f, player.m_stamina, 0.001f);
            Assert.Equal(30f, Taken("ShieldWoodTower", 10f), 0.001f);
            Assert.Equal(0f, player.m_stamina, 0.001f);
            Assert.Equal(40f, Taken("ShieldWood", 100f), 0.001f);
            Assert.Equal(100f, player.m_stamina, 0.001f);
        }

        // Job 6. After ObjectDB.Awake shields slow by 3/5/8% (buckler/round/tower) and lose their parry bonus; turning
        // RemoveParryBonus off gives the buckler its 2.5 back.
        [Fact]
        public void ShieldMovementPenaltyAndParryBonus()
        {
            ObjectDB objects = Make<ObjectDB>("ObjectDB");
            ItemDrop.ItemData.SharedData Shield(string name)
            {
                ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_itemType = ItemType.Shield;
                drop.m_itemData.m_shared.m_timedBlockBonus = 2.5f;
                objects.m_items.Add(drop.gameObject);
                return drop.m_itemData.m_shared;
            }
            ItemDrop.ItemData.SharedData[] shields = [Shield("ShieldBronzeBuckler"), Shield("ShieldWood"), Shield("ShieldWoodTower")];
            objects.Awake();
            Assert.Equal([-0.03f, -0.05f, -0.08f], shields.Select(shield => shield.m_movementModifier));
            Assert.All(shields, shield => Assert.Equal(1f, shield.m_timedBlockBonus));
            Set(ParryConfig.RemoveShieldParryBonus, false);
            Assert.Equal(2.5f, shields[0].m_timedBlockBonus);
        }

        // Job 7. A one-hander takes the leftmost hotbar shield (1,0) into the empty off hand. A switch to another weapon
        // keeps the shield held (here one off the hotbar), putting the weapon away puts it away, and restoring saved gear
        // equips none.
        [Fact]
        public void AutoShieldWithOneHandedWeapons()
        {
            Player player = Local();
            ItemDrop.ItemData sword = Item("SwordIron", ItemType.OneHandedWeapon), axe = Item("AxeBronze", ItemType.OneHandedWeapon);
            ItemDrop.ItemData shield = Item("ShieldWood", ItemType.Shield, 1), tower = Item("ShieldWoodTower", ItemType.Shield, 0, 1);
            player.GetInventory().GetAllItems().AddRange([Item("ShieldBanded", ItemType.Shield, 3), shield, tower, sword, axe]);
            player.EquipItem(sword);
            Assert.Same(shield, player.LeftItem);
            player.EquipItem(tower);
            player.EquipItem(axe);
            Assert.Same(tower, player.LeftItem);
            player.UnequipItem(axe);
            Assert.Null(player.LeftItem);
            sword.m_equipped = true;
            player.EquipInventoryItems();
            Assert.Same(sword, player.m_rightItem);
            Assert.Null(player.LeftItem);
        }

        // Job 8. 2 of 4 troll pieces give a half-strength copy of the set effect, resistances a step weaker; the full set
        // takes the copy away again.
        [Fact]
        public void PartialSetBonuses()
        {
            Player player = Local();
            SE_Stats set = ScriptableObject.CreateInstance<SE_Stats>();
            (set.name, set.m_name, set.m_speedModifier, set.m_healthRegenMultiplier) = ("SetEffect_Troll", "$se_troll", 10f, 1.2f);
            set.m_percentigeDamageModifiers.m_slash = 10f;
            set.m_mods = [new HitData.DamageModPair { m_modifier = HitData.DamageModifier.Resistant }];
            ItemDrop.ItemData[] pieces = [.. Enumerable.Range(0, 4).Select(_ => Item("TrollLeather", ItemType.Chest))];
            foreach (ItemDrop.ItemData piece in pieces) (piece.m_shared.m_setName, piece.m_shared.m_setSize, piece.m_shared.m_setStatusEffect) = ("troll", 4, set);
            player.GetInventory().GetAllItems().AddRange(pieces);
            player.EquipItem(pieces[0]);
            player.EquipItem(pieces[1]);
            SE_Stats partial = (SE_Stats)Assert.Single(player.GetSEMan().m_statusEffects);
            Assert.Equal("$se_troll (2/4)", partial.m_name);
            Assert.Equal(5f, partial.m_speedModifier, 0.001f);
            Assert.Equal(1.1f, partial.m_healthRegenMultiplier, 0.001f);
            Assert.Equal(5f, partial.m_percentigeDamageModifiers.m_slash, 0.001f);
            Assert.Equal(HitData.DamageModifier.SlightlyResistant, Assert.Single(partial.m_mods).m_modifier);
            player.EquipItem(pieces[2]);
            player.EquipItem(pieces[3]);
            Assert.Empty(player.GetSEMan().m_statusEffects);
        }

        // Job 9. A sneak attack's bonus of 3 keeps half its part above 1 at Sneak 0, so a 10 hit deals 20; with Impactful
        // Skills installed (the start installs it) the bonus stays 3 and the hit deals 30.
        [Fact]
        public void SneakBonusGrowsWithSkill()
        {
            Set(Sneak.MinimumShare, 0.5f);
            Player player = Local();
            float Dealt()
            {
                HitData hit = Hit(10f, player);
                hit.m_backstabBonus = 3f;
                Character deer = Make<Character>("Deer");
                deer.Damage(hit);
                return deer.GetMaxHealth() - deer.GetHealth();
            }
            object lastFight = Traverse.Create(typeof(Combat)).Field("lastFight").GetValue();
            Traverse impactful = Traverse.Create(typeof(CoreOverhaulPlugin)).Field("impactfulSkills");
            PluginInfo installed = Chainloader.PluginInfos[CoreOverhaulPlugin.ImpactfulSkillsGuid];
            undo.Add(() =>
            {
                Chainloader.PluginInfos[CoreOverhaulPlugin.ImpactfulSkillsGuid] = installed;
                impactful.SetValue(null);
                Traverse.Create(typeof(Combat)).Field("lastFight").SetValue(lastFight);
            });
            impactful.SetValue(null);
            Assert.Equal(30f, Dealt(), 0.001f);
            Chainloader.PluginInfos.Remove(CoreOverhaulPlugin.ImpactfulSkillsGuid);
            impactful.SetValue(null);
            Assert.Equal(20f, Dealt(), 0.001f);
        }

        // Job 9, Sneak.DrainCosts and NeedsStamina: out of combat sneaking's own drain (5, in the stats update) is paid
        // and an empty bar stops it, while a crouching bow draw stays free and, with FreeOutOfCombat off, a crouching
        // tower-shield block costs 6 of 10.
        [Fact]
        public void SneakingPaysStamina()
        {
            Set(FreeStamina.Enabled, true);
            Player player = Local();
            player.m_crouching = true;
            player.UpdateStats(0.1f);
            Assert.Equal(95f, player.m_stamina);
            player.UpdateAttackBowDraw(null, 0.1f);
            Assert.Equal(95f, player.m_stamina);
            player.m_stamina = 0f;
            Assert.False(player.HaveStamina(5f));
            player.m_crouching = false;
            Assert.True(player.HaveStamina(5f));

            Set(FreeStamina.Enabled, false);
            (player.m_crouching, player.m_stamina, player.m_leftItem) = (true, 100f, Item("ShieldWoodTower", ItemType.Shield));
            player.BlockAttack(Hit(10f), null);
            Assert.Equal(94f, player.m_stamina, 0.001f);
        }

        // Job 10. Clubs 20 behind Swords 50 is 15 levels past the free gap: 0.7 of the gain; at 0 behind 70 the floor 0.25.
        // Bows (no group) and ElementalMagic (the magic group) gain fully, as does all with Specialization off.
        [Fact]
        public void SkillSpecialization()
        {
            Skills skills = Make<Skills>("Skills");
            skills.GetSkill(Skills.SkillType.Swords).m_level = 50f;
            skills.GetSkill(Skills.SkillType.Clubs).m_level = 20f;
            skills.GetSkill(Skills.SkillType.ElementalMagic).m_level = 10f;
            float Gain(Skills.SkillType skill)
            {
                skills.GetSkill(skill).m_accumulator = 0f;
                skills.RaiseSkill(skill, 1f);
                return skills.GetSkill(skill).m_accumulator;
            }
            Assert.Equal(0.7f, Gain(Skills.SkillType.Clubs), 0.001f);
            Assert.Equal(1f, Gain(Skills.SkillType.Bows));
            Assert.Equal(1f, Gain(Skills.SkillType.ElementalMagic));
            (skills.GetSkill(Skills.SkillType.Swords).m_level, skills.GetSkill(Skills.SkillType.Clubs).m_level) = (70f, 0f);
            Assert.Equal(0.25f, Gain(Skills.SkillType.Clubs), 0.001f);
            Set(Specialization.Enabled, false);
            Assert.Equal(1f, Gain(Skills.SkillType.Clubs));
        }

        private static ItemDrop.ItemData Item(string prefab, ItemType type, int x = 0, int y = 0) =>
            new() { m_dropPrefab = new GameObject(prefab), m_shared = { m_itemType = type }, m_gridPos = new Vector2i(x, y) };

        private static HitData Hit(float slash, Character attacker = null) => new() { m_damage = { m_slash = slash }, m_attacker = attacker };

        // An inventory tooltip: a background (child 0) holding a "Text" label 280 wide whose line is 300 wide.
        private static GameObject TooltipPrefab()
        {
            GameObject prefab = new("Tooltip", typeof(RectTransform)), background = new("Background", typeof(RectTransform));
            background.transform.SetParent(prefab.transform, false);
            ((RectTransform)background.transform).sizeDelta = new Vector2(280f, 100f);
            TMP_Text text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(background.transform, false);
            text.rectTransform.sizeDelta = new Vector2(280f, 100f);
            text.preferredWidth = 300f;
            return prefab;
        }
    }
}
