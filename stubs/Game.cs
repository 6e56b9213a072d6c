// Stand-in for the game's own classes that PPR patches and reads: characters, items, hits,
// projectiles and the network scene, each reduced to the plain rules that PPR's jobs run through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() { instance = this; }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_staggerWhenBlocked = true;
    public bool m_staggering;
    public float m_animationSpeed = 1f;
    public Vector3 m_lookDir = Vector3.forward;

    public Vector3 GetLookDir() => m_lookDir;

    /// <summary>The game's entry for a hit: a blocking Humanoid may block it first.</summary>
    public void Damage(HitData hit)
    {
        if (this is Humanoid humanoid) humanoid.BlockAttack(hit, hit.GetAttacker());
        ApplyDamage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit) { m_health -= hit.GetTotalDamage(); }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public bool IsStaggering() => m_staggering;
    public virtual bool InAttack() => false;
    public bool CanMove() => !IsStaggering() && !InAttack();
}

public class Humanoid : Character
{
    /// <summary>Seconds an attack lasts at animation speed 1.</summary>
    public const float AttackDuration = 1f;

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public float m_blockTimer = -1f;
    public float m_timeSinceLastAttack;
    public bool m_currentAttackIsSecondary;
    public float m_attackTimer;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_leftItem?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null);

    protected ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public override bool InAttack() => m_attackTimer > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || m_blockTimer < 0f) return false;
        blocker.m_shared.m_blockEffect.Create(transform.position, Quaternion.identity);
        // Any block here zeroes the whole hit and ignores m_timedBlockBonus; in the game a block
        // lowers the damage by the blocker's block power, which the timed block bonus raises for a
        // block made soon after the shield goes up.
        hit.m_damage.Modify(0f);
        if (attacker != null && attacker.m_staggerWhenBlocked) attacker.m_staggering = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack()) || !HaveStamina()) return false;
        m_currentAttackIsSecondary = secondaryAttack;
        m_timeSinceLastAttack = 0f;
        m_attackTimer = AttackDuration;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    private void Update()
    {
        float dt = Time.deltaTime;
        m_animationSpeed = (float)AnimationSpeedManager.Run(this, 1.0);
        if (m_attackTimer > 0f) m_attackTimer = Mathf.Max(0f, m_attackTimer - dt * m_animationSpeed);
        m_timeSinceLastAttack += dt;
        if (m_blockTimer >= 0f) m_blockTimer += dt;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack);

        public enum ItemType { OneHandedWeapon, Bow, Shield, TwoHandedWeapon, Tool, TwoHandedWeaponLeft }

        public class SharedData
        {
            public ItemType m_itemType;
            public float m_timedBlockBonus = 1f;
            public EffectList m_blockEffect = new EffectList();
            /// <summary>The secondary attack's animation; empty when the item has none.</summary>
            public string m_secondaryAttack = "";
        }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class HitData
{
    public DamageTypes m_damage;
    public bool m_ranged;
    public float m_pushForce;
    public short m_toolTier;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public float m_backstabBonus = 1f;
    public float m_healthReturn;
    public int m_statusEffectHash;
    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;

        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
        }

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public Vector3 m_vel;
    public Character m_owner;
    public HitData m_originalHitData;
    public HitData.DamageTypes m_damage;
    public bool m_blockable;
    public bool m_dodgeable;
    public float m_attackForce;
    public float m_backstabBonus;
    public float m_healthReturn;
    public int m_statusEffectHash;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_damage = hitData.m_damage;
        m_blockable = hitData.m_blockable;
        m_dodgeable = hitData.m_dodgeable;
        m_attackForce = hitData.m_pushForce;
        m_backstabBonus = hitData.m_backstabBonus;
        m_healthReturn = hitData.m_healthReturn;
        m_statusEffectHash = hitData.m_statusEffectHash;
    }

    /// <summary>Hits the Character on the collider's object, then the projectile is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        HitData hit = new HitData { m_damage = m_damage.Clone(), m_ranged = true, m_pushForce = m_attackForce,
            m_blockable = m_blockable, m_dodgeable = m_dodgeable, m_backstabBonus = m_backstabBonus };
        hit.SetAttacker(m_owner);
        collider.GetComponent<Character>()?.Damage(hit);
        Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public Character m_owner;
    public HitData.DamageTypes m_damage;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_damage = hitData.m_damage;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        HitData hit = new HitData { m_damage = m_damage.Clone(), m_ranged = true };
        hit.SetAttacker(m_owner);
        collider.GetComponent<Character>()?.Damage(hit);
    }
}

public class ZNetView : MonoBehaviour
{
}

public class ZSyncTransform : MonoBehaviour
{
}

public class ZSyncAnimation : MonoBehaviour
{
}

public class ZDO
{
    public int m_prefab;

    public int GetPrefab() => m_prefab;
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);

    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }

    /// <summary>Destroys the instances whose ZDO is in neither list, using each view's GameObject.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToArray())
        {
            GameObject go = pair.Value.gameObject;
            if (currentNearObjects.Contains(pair.Key) || currentDistantObjects.Contains(pair.Key)) continue;
            m_instances.Remove(pair.Key);
            UnityEngine.Object.Destroy(go);
        }
    }
}
