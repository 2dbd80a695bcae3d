// Stand-in for the game (assembly_valheim): Character, a living thing with health, a body and a faction.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

/// <summary>
/// A creature with health and a faction: its Unity callbacks add any missing body parts and call
/// virtual hooks, and each physics step keeps the highest height reached in the air, so landing
/// from more than 4 m deals 8 damage per metre beyond it (a 6 m fall deals 16), while on the ground
/// it steers horizontal speed toward GetMoveDir times the walking speed. Damage brings health down
/// to no less than 0 and marks the character dead once.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss
    }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public float m_maxHealth = 100f;
    // 0 until the character starts, then m_maxHealth (unless set before).
    public float m_health;
    // Stand-in: the walking speed for GetMoveDir, in m/s.
    public float m_walkSpeed = 4f;

    protected Rigidbody m_body;
    protected internal ZSyncAnimation m_zanim;
    // The highest y reached while in the air; the fall on landing is measured from it.
    protected float m_maxAirAltitude;

    private bool m_dead;
    private bool m_healthSet;
    private bool m_airSet;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (gameObject.layer == 0) gameObject.layer = LayerMask.NameToLayer("character");
        OnCharacterAwake();
    }

    // Parts the creator did not add are added once the object is set up (before its first Update).
    private void Start()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        if (m_body == null) m_body = gameObject.AddComponent<Rigidbody>();
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        if (m_zanim == null) m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        if (GetComponent<ZNetView>() == null) gameObject.AddComponent<ZNetView>();
        Collider col = GetComponentInChildren<Collider>();
        if (col == null)
        {
            CapsuleCollider cap = gameObject.AddComponent<CapsuleCollider>();
            cap.center = new Vector3(0f, 0.9f, 0f);
            cap.radius = 0.4f;
            cap.height = 1.8f;
        }
        else if (col.gameObject.layer == 0) col.gameObject.layer = LayerMask.NameToLayer("character");
        EnsureHealth();
        OnCharacterStart();
    }

    private void Update()
    {
        OnCharacterUpdate(Time.deltaTime);
    }

    private void FixedUpdate()
    {
        OnCharacterFixedUpdate(Time.fixedDeltaTime);
    }

    protected virtual void OnCharacterAwake() { }
    protected virtual void OnCharacterStart() { }
    protected virtual void OnCharacterUpdate(float dt) { }

    // Ground contact (fall damage) and walking or coming to rest on the ground.
    protected virtual void OnCharacterFixedUpdate(float dt)
    {
        if (m_body == null || m_dead) return;
        float y = transform.position.y;
        if (!m_airSet) { m_airSet = true; m_maxAirAltitude = y; }
        if (m_body.grounded)
        {
            float fall = m_maxAirAltitude - y;
            m_maxAirAltitude = y;
            if (fall > 4f) FallDamage(fall);
            Vector3 v = m_body.velocity;
            if (v.y <= 0.5f)
            {
                // On the ground (not taking off): the horizontal speed goes to the walking speed.
                Vector3 move = GetMoveDir();
                move.y = 0f;
                if (move.sqrMagnitude > 1f) move.Normalize();
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                flat = Vector3.MoveTowards(flat, move * m_walkSpeed, 40f * dt);
                m_body.velocity = new Vector3(flat.x, v.y, flat.z);
            }
        }
        else
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
        }
    }

    private void FallDamage(float fall)
    {
        float damage = (fall - 4f) * 8f;
        Say.Line("[Game] " + DisplayName() + " fell " + Say.F(fall) + " m");
        HitData hit = new HitData();
        hit.m_damage.m_damage = damage;
        hit.m_point = transform.position;
        hit.m_dir = Vector3.down;
        hit.m_blockable = false;
        hit.m_dodgeable = false;
        Damage(hit);
    }

    private void EnsureHealth()
    {
        if (m_healthSet) return;
        m_healthSet = true;
        if (m_health <= 0f) m_health = m_maxHealth;
    }

    // Takes the hit: a blocking Humanoid blocks a blockable hit first; then the total damage comes
    // off the health, the body is pushed, and the character dies at 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        EnsureHealth();
        Character attacker = hit.GetAttacker();
        Humanoid self = this as Humanoid;
        if (self != null && self.m_blocking && hit.m_blockable) self.BlockAttack(hit, attacker);
        float total = hit.GetTotalDamage();
        if (total > 0f) m_health = Mathf.Max(0f, m_health - total);
        Say.Line("[Game] " + DisplayName() + " took " + Say.F(total) + " damage (" + hit.m_damage + ")" +
                 (attacker != null ? " from " + attacker.DisplayName() : ""));
        if (m_body != null && hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0.0001f)
            m_body.velocity += hit.m_dir.normalized * (hit.m_pushForce * 0.1f / Mathf.Max(0.1f, m_body.mass));
        if (m_health <= 0f && total > 0f)
        {
            m_dead = true;
            Say.Line("[Game] " + DisplayName() + " died");
            OnDeath();
        }
    }

    protected virtual void OnDeath() { }

    public float GetHealth() { EnsureHealth(); return m_health; }

    public bool IsDead() { return m_dead; }

    public Vector3 GetCenterPoint()
    {
        Collider col = GetComponentInChildren<Collider>();
        return col != null && col.enabled ? col.bounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetEyePoint()
    {
        Collider col = GetComponentInChildren<Collider>();
        if (col == null || !col.enabled) return transform.position + Vector3.up * 1.6f;
        Bounds b = col.bounds;
        return new Vector3(b.center.x, b.max.y - 0.2f, b.center.z);
    }

    public Vector3 GetLookDir() { return transform.forward; }

    public virtual Vector3 GetMoveDir() { return Vector3.zero; }

    public virtual bool HaveStamina(float amount = 0f) { return true; }

    public virtual void UseStamina(float amount) { }

    public bool IsOnGround() { return m_body != null && m_body.grounded; }

    public virtual bool InAttack() { return false; }

    /// <summary>
    /// Always false in this stub, while the game's Character reports whether the character is
    /// attached.
    /// </summary>
    public bool IsAttached() { return false; }

    /// <summary>
    /// Always false in this stub, while the game's Character reports whether it is swimming.
    /// </summary>
    public bool IsSwimming() { return false; }

    /// <summary>
    /// Always false in this stub, while the game's Character reports whether it is teleporting.
    /// </summary>
    public bool IsTeleporting() { return false; }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Say.Line("[Message] " + Say.Loc(msg));
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public virtual float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return 0.8f;
    }

    internal string DisplayName()
    {
        if (!string.IsNullOrEmpty(m_name)) return Say.Loc(m_name);
        return gameObject.name;
    }
}
