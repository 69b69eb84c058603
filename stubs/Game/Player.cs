// Stand-in for the game's Player: stamina, skills, food, dodging, building, reloading and the local player.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public class MinorActionData
    {
        public enum ActionType { Reload = 2 }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_duration;
    }

    public static Player m_localPlayer;

    public long m_playerID;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_eitr;
    public float m_adrenaline;
    public float m_perfectBlockStaminaDrain;
    public float m_equipmentBlockStaminaModifier;
    public float m_dodgeStaminaUse = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_jogSpeedFactor = 1f;
    public float m_runSpeedFactor = 1f;
    public float m_foodBurnTime = 1000f;
    public float m_foodCurve = 0.3f;
    public float m_foodStrength;
    public float m_regenFactor;
    public float m_maxPlaceDistance = 5f;
    public float m_buildStamina = 10f;
    public bool m_encumbered;
    public bool m_inWater;
    public bool m_sitting;
    public bool m_inDodge;
    public bool m_queuedDodge;
    public bool m_noCost;
    public bool m_placeMode;
    public bool m_hardDeath;
    public EffectList m_perfectBlockEffect = new EffectList();
    public StatusEffect m_perfectBlockStatusEffect;
    public Skills m_skills;
    public Piece m_hoveringPiece;
    public Collider m_lastGroundCollider;
    public CraftingStation m_currentStation;
    public Vector3 m_eyePoint;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public List<CraftingStation> m_knownStations = new List<CraftingStation>();
    public List<string> m_messages = new List<string>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public ItemDrop.ItemData m_weaponLoaded;
    public List<Food> m_foods = new List<Food>();
    public bool m_dodgeInvincible;
    public int m_comfortLevel;
    public GameObject m_placementGhost;
    // The piece selected for building (the game keeps it in the tool's piece table).
    public Piece m_selectedPiece;
    public bool m_noPlacementCost;
    public float m_maxInteractDistance = 5f;

    public static Player GetPlayer(long playerID) => (Player)s_characters.Find(character => character is Player player && player.m_playerID == playerID);

    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);

    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > 0f && m_stamina >= amount;
    public override void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public override void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public void AddAdrenaline(float v) => m_adrenaline += v;
    public override float GetBodyArmor() => m_bodyArmor;
    public float GetEquipmentBlockStaminaModifier() => m_equipmentBlockStaminaModifier;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_encumbered;
    public float GetJogSpeedFactor() => m_jogSpeedFactor;
    public float GetRunSpeedFactor() => m_runSpeedFactor;
    public float GetDodgeStaminaUse() => m_dodgeStaminaUse;
    public bool InDodge() => m_inDodge;
    public bool InWater() => m_inWater;
    public bool IsSitting() => m_sitting;
    public bool NoCostCheat() => m_noCost;
    public bool InPlaceMode() => m_placeMode;
    public bool HardDeath() => m_hardDeath;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Vector3 GetEyePoint() => m_eyePoint;
    /// <summary>
    /// Always gives the default ID in this stub, unlike the game, which gives the ID of the
    /// player's network object.
    /// </summary>
    public ZDOID GetZDOID() => default;
    /// <summary>
    /// Does nothing in this stub, unlike the game, which turns the character toward where it is
    /// looking.
    /// </summary>
    public void FaceLookDirection() { }
    public float GetBuildStamina() => m_buildStamina;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add(msg);

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in requirements)
            GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel));
    }
    public void AddKnownStation(CraftingStation station) { if (!m_knownStations.Contains(station)) m_knownStations.Add(station); }
    // Learns the database's enabled recipes.
    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance != null ? ObjectDB.instance.m_recipes : new List<Recipe>())
            if (recipe.m_enabled && recipe.m_item != null) AddKnownRecipe(recipe);
    }
    /// <summary>
    /// Leaves the list as passed in this stub, unlike the game, which fills it with the recipes the
    /// player can make.
    /// </summary>
    public void GetAvailableRecipes(ref List<Recipe> available) { }
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);
    public void AddUniqueKeyValue(string key, string value) => m_uniques[key] = value;
    public bool RemoveUniqueKey(string name) => m_uniques.Remove(name);

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 0f; stamina = 0f; eitr = 0f;
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    // Each food's timer runs down by dt; its strength follows Mathf.Pow of the share left (Food.cs).
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods)
        {
            food.m_time -= dt;
            m_foodStrength = Mathf.Pow(food.m_time / m_foodBurnTime, m_foodCurve);
        }
    }

    // The over-encumbered and the sneaking drain are paid here, and stamina regenerates slower while blocking.
    public void UpdateStats(float dt)
    {
        if (IsEncumbered()) UseStamina(10f);
        if (IsCrouching()) UseStamina(5f);
        m_regenFactor = IsBlocking() ? 0.8f : 1f;
    }

    public void OnSwimming(Vector3 targetVel, float dt) => UseStamina(5f);
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        UseStamina(3f);
        m_attackDrawTime += dt;
    }

    // A queued dodge starts here and is invincible until OnDodgeMortal.
    public void UpdateDodge(float dt)
    {
        if (!m_queuedDodge) return;
        m_queuedDodge = false;
        m_inDodge = true;
        m_dodgeInvincible = true;
    }
    public void OnDodgeMortal() => m_dodgeInvincible = false;

    public void OnInventoryChanged() { }
    /// <summary>
    /// Empty in this stub, so none of the game's per-frame player work runs.
    /// </summary>
    public void Update() { }
    public void OnSpawned(bool spawnValkyrie) { }
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetEquippedItems()) EquipItem(item);
    }

    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon != null ? weapon.GetWeaponLoadingTime() : 0f });
    }
    public void CancelReloadAction() => m_actionQueue.RemoveAll(action => action.m_type == MinorActionData.ActionType.Reload);
    public void ClearActionQueue() => m_actionQueue.Clear();
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    public void ResetLoadedWeapon() => SetWeaponLoaded(null);
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || m_weaponLoaded == weapon) return;
        if (!m_actionQueue.Exists(action => action.m_type == MinorActionData.ActionType.Reload)) QueueReloadAction();
    }

    public bool CheckCanRemovePiece(Piece piece)
    {
        if (piece.m_craftingStation == null) return true;
        return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null;
    }

    // Places the piece: the copy's components wake inside this call.
    public void PlacePiece(Piece piece) => Object.Instantiate(piece.gameObject, transform.position, Quaternion.identity);
    // Builds the ghost of the selected piece: a copy of it.
    public void SetupPlacementGhost() => m_placementGhost = m_selectedPiece != null ? Object.Instantiate(m_selectedPiece.gameObject) : null;
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        WearNTear wearNTear = repairPiece != null ? repairPiece.GetComponent<WearNTear>() : null;
        if (wearNTear != null) wearNTear.Repair();
    }
}
