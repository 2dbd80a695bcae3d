// Stand-in for the game (assembly_valheim): Attack, a weapon's swing (started, triggered, ended).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackAngle = 90f;
    public float m_damageMultiplier = 1f;
    public float m_attackStamina = 10f;
    // Stand-in: seconds after the start when OnAttackTrigger runs, and when the attack ends.
    public float m_triggerTime = 0.4f;
    public float m_duration = 1f;
    public GameObject m_spawnOnTrigger;
    public GameObject m_attackProjectile;
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;

    [NonSerialized] internal float m_time;
    [NonSerialized] internal bool m_triggered;
    [NonSerialized] internal Quaternion m_restPose;

    // A deep copy of the serialized fields; the run-time state starts empty.
    public Attack Clone()
    {
        Attack a = (Attack)MemberwiseClone();
        a.m_triggerEffect = m_triggerEffect != null ? m_triggerEffect.Copy() : null;
        a.m_hitEffect = m_hitEffect != null ? m_hitEffect.Copy() : null;
        a.m_character = null;
        a.m_weapon = null;
        a.m_time = 0f;
        a.m_triggered = false;
        return a;
    }

    // Starts this attack for the character with the weapon: plays its animation trigger.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        Transform hand = Hand();
        m_restPose = hand != null ? hand.localRotation : Quaternion.identity;
        ZSyncAnimation zanim = character.m_zanim;
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) zanim.SetTrigger(m_attackAnimation);
        Say.Line("[Attack] " + Say.Name(character) + " starts " + Label() + " with " + Say.Item(weapon));
        return true;
    }

    // Advances the attack by dt; runs the trigger when due. Returns false once it has ended.
    // The swing's animation: the weapon hand turns from raised behind to low in front, where it is
    // posed when the trigger runs (the blow lands), then back to the pose it had before the swing.
    internal bool Tick(float dt)
    {
        m_time += dt;
        float end = Mathf.Max(m_duration, m_triggerTime);
        Quaternion low = Quaternion.Euler(100f, 0f, 0f);
        Transform hand = Hand();
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            if (hand != null) hand.localRotation = low;
            OnAttackTrigger();
        }
        else if (hand != null)
        {
            hand.localRotation = m_time < m_triggerTime
                ? Quaternion.Euler(Mathf.Lerp(-80f, 100f, Mathf.SmoothStep(0f, 1f, m_time / m_triggerTime)), 0f, 0f)
                : Quaternion.Slerp(low, m_restPose, (m_time - m_triggerTime) / Mathf.Max(end - m_triggerTime, 0.0001f));
        }
        return m_time < end;
    }

    private Transform Hand()
    {
        VisEquipment vis = m_character != null ? m_character.GetComponent<VisEquipment>() : null;
        return vis != null ? vis.m_rightHand : null;
    }

    // The melee hit: the trigger effect and the object spawned on trigger are made, and every enemy
    // whose collider is within reach in front of the attacker takes the weapon's damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        Humanoid me = m_character;
        if (me == null || m_weapon == null || me.IsDead()) return;
        Transform t = me.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight;
        Vector3 forward = t.forward;
        int mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
        Collider[] cols = Physics.OverlapSphere(origin, m_attackRange + 0.01f, mask, QueryTriggerInteraction.Ignore);
        if (m_triggerEffect != null) m_triggerEffect.Create(origin, t.rotation, null, 1f, -1);
        if (m_spawnOnTrigger != null)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnTrigger);
            spawned.transform.position = t.position;
            spawned.transform.rotation = t.rotation;
        }
        HashSet<Character> done = new HashSet<Character>();
        List<string> hits = new List<string>();
        foreach (Collider col in cols)
        {
            Character c = col.GetComponentInParent<Character>();
            if (c == null || c == me || c.IsDead() || !done.Add(c) || !BaseAI.IsEnemy(me, c)) continue;
            Vector3 point = col.ClosestPoint(origin);
            if (Vector3.Distance(origin, point) > m_attackRange) continue;
            Vector3 flat = c.GetCenterPoint() - t.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f) continue;

            Vector3 dir = c.GetCenterPoint() - origin;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : forward;
            HitData hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            hit.m_damage.Modify(m_damageMultiplier);
            hit.m_pushForce = m_weapon.m_shared.m_attackForce;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_point = point;
            hit.m_dir = dir;
            hit.SetAttacker(me);
            hits.Add(Say.Name(c));
            c.Damage(hit);
            if (m_weapon.m_shared.m_hitEffect != null) m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1);
            if (m_hitEffect != null) m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1);
        }
        Say.Line("[Attack] " + Say.Name(me) + " " + Label() + " with " + Say.Item(m_weapon) + " hits " +
                 (hits.Count > 0 ? string.Join(", ", hits) : "nothing"));
        if (hits.Count > 0) me.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    private string Label()
    {
        return string.IsNullOrEmpty(m_attackAnimation) ? "an attack" : m_attackAnimation;
    }
}
