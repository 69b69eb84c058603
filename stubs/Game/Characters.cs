// Stand-in for the game's smaller character and combat types: AI, animation, visuals, projectiles and other attack spawns, damage texts, the player profile and tombstones.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Any two different factions count as enemies here, while the game's IsEnemy has further
    /// rules, such as tamed creatures siding with players.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a.m_faction != b.m_faction;
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects;
    public bool m_alerted;
    public Character m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public Character GetTargetCreature() => m_targetCreature;
}

public class Tameable : MonoBehaviour { }
public class CharacterDrop : MonoBehaviour { }
public class CharacterTimedDestruction : MonoBehaviour { }

public class Demister : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_triggers = new List<string>();
    /// <summary>
    /// Records the trigger name in a list instead of setting it on the animator and syncing it, as
    /// the game does.
    /// </summary>
    public void SetTrigger(string name) => m_triggers.Add(name);
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void CustomFixedUpdate() { }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
}

public class Projectile : MonoBehaviour
{
    public float m_aoe;
    public GameObject m_spawnOnHit;
    /// <summary>
    /// Does nothing here, while the game's Setup launches the projectile with this velocity and hit
    /// data.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
}

public class Aoe : MonoBehaviour
{
    public float m_radius;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab;
    public int m_minToSpawn;
    public int m_maxToSpawn;
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Blocked, Bonus }
    public static DamageText instance;
    public List<(TextType type, Vector3 pos, string text)> m_shown = new List<(TextType type, Vector3 pos, string text)>();

    public void Awake() => instance = this;
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, dmg.ToString(), player);
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => m_shown.Add((type, pos, text));
}

public class PlayerProfile
{
    public long m_playerID;
    public bool m_haveCustomSpawnPoint;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
}

public class TombStone : MonoBehaviour
{
    private ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    // Stores the owner and the time of death (the network time, in ticks) on the tombstone's ZDO.
    public void Setup(string ownerName, long ownerID)
    {
        m_nview.GetZDO().Set("owner", ownerID);
        m_nview.GetZDO().Set("timeOfDeath", ZNet.instance.GetTime().Ticks);
    }

    // Looting the tombstone gives the player the Corpse Run effect.
    public void GiveBoost() => Player.m_localPlayer?.GetSEMan().AddStatusEffect("CorpseRun".GetStableHashCode());
}
