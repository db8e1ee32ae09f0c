// Stand-in for the game's own types: not the game, only the members the plugin calls or patches,
// with the plain behaviour around them. There is no physics and no network: an area attack is
// handed the creatures in its area, and a hit reaches the damage handler at once.
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public float m_damage;
    private Character m_attacker;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public Character GetAttacker()
    {
        return m_attacker;
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters
    }

    public Faction m_faction = Faction.AnimalsVeg;
    private float m_health = 100f;
    private bool m_tamed;

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public BaseAI GetBaseAI()
    {
        return gameObject.GetComponent<BaseAI>();
    }

    public float GetHealth()
    {
        return m_health;
    }

    /// <summary>
    /// Sends the hit to the creature's owner; with no network the handler runs at once.
    /// </summary>
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    /// <summary>
    /// The owner's handler: lowers health and tells the creature's AI who hit it.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
        BaseAI baseAI = GetBaseAI();
        if (baseAI != null) baseAI.OnDamaged(hit.m_damage, hit.GetAttacker());
    }
}

public class Player : Character
{
    public Player()
    {
        m_faction = Faction.Players;
    }

    public override bool IsPlayer()
    {
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable = true;
    private bool m_aggravated;

    public bool IsAggravatable()
    {
        return m_aggravatable;
    }

    public bool IsAggravated()
    {
        return m_aggravated;
    }

    public void SetAggravated(bool aggravated)
    {
        m_aggravated = aggravated;
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
    }

    /// <summary>
    /// Creatures of different factions are enemies when either is of a hostile faction or has
    /// been aggravated.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction && (IsHostile(a) || IsHostile(b));
    }

    private static bool IsHostile(Character character)
    {
        BaseAI baseAI = character.GetBaseAI();
        return character.m_faction == Character.Faction.ForestMonsters || (baseAI != null && baseAI.IsAggravated());
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private GameObject m_follow;
    private bool m_alerted;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject follow)
    {
        m_follow = follow;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    /// <summary>
    /// A hit alerts the creature, angers an aggravatable one at a player, and turns it on its
    /// attacker.
    /// </summary>
    public override void OnDamaged(float damage, Character attacker)
    {
        if (attacker == null) return;
        m_alerted = true;
        if (IsAggravatable() && attacker.IsPlayer()) SetAggravated(true);
        SetTarget(attacker);
    }
}

public class Projectile : MonoBehaviour
{
    public float m_damage = 10f;
    private Character m_owner;

    public void Setup(Character owner)
    {
        m_owner = owner;
    }

    /// <summary>
    /// A direct hit on one creature.
    /// </summary>
    public void OnHit(IDestructible destr)
    {
        if (IsValidTarget(destr)) destr.Damage(CreateHit());
    }

    /// <summary>
    /// The explosion: every valid target in the area is hit.
    /// </summary>
    public void DoAOE(params IDestructible[] inArea)
    {
        foreach (IDestructible destr in inArea)
        {
            if (IsValidTarget(destr)) destr.Damage(CreateHit());
        }
    }

    /// <summary>
    /// A projectile never hits its own shooter.
    /// </summary>
    private bool IsValidTarget(IDestructible destr)
    {
        return destr != null && destr != m_owner;
    }

    private HitData CreateHit()
    {
        HitData hit = new HitData { m_damage = m_damage };
        hit.SetAttacker(m_owner);
        return hit;
    }
}

public class Aoe : MonoBehaviour
{
    public float m_damage = 10f;
    private Character m_owner;

    public void Setup(Character owner)
    {
        m_owner = owner;
    }

    /// <summary>
    /// Hits every collider in the area that ShouldHit accepts.
    /// </summary>
    public void CheckHits(params Collider[] inArea)
    {
        foreach (Collider collider in inArea)
        {
            if (!ShouldHit(collider)) continue;
            HitData hit = new HitData { m_damage = m_damage };
            hit.SetAttacker(m_owner);
            collider.gameObject.GetComponent<Character>().Damage(hit);
        }
    }

    /// <summary>
    /// Only creatures are hit, and never the Aoe's owner.
    /// </summary>
    private bool ShouldHit(Collider collider)
    {
        Character character = collider.gameObject.GetComponent<Character>();
        return character != null && character != m_owner;
    }
}

public class Localization
{
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void SetLanguage(string language)
    {
        m_language = language;
    }
}
