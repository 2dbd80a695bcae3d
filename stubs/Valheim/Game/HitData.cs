// Stand-in for the game (assembly_valheim): HitData, one hit with its damage by type.
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimStandIn;

/// <summary>
/// Holds one hit: per-type damage values that Modify scales and Add sums in place, a total that
/// leaves out chop and pickaxe, and the push, stagger, point, direction, skill and attacker fields.
/// ToString lists only values further than 0.0001 from zero.
/// </summary>
public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Scales every value in place.
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, float multiplier = 1f)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        // The damage a character takes: every type except chop and pickaxe (trees and rocks only).
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        // The non-zero types, e.g. "blunt 7.5, lightning 5.0".
        public override string ToString()
        {
            List<string> parts = new List<string>();
            Part(parts, "damage", m_damage); Part(parts, "blunt", m_blunt); Part(parts, "slash", m_slash);
            Part(parts, "pierce", m_pierce); Part(parts, "chop", m_chop); Part(parts, "pickaxe", m_pickaxe);
            Part(parts, "fire", m_fire); Part(parts, "frost", m_frost); Part(parts, "lightning", m_lightning);
            Part(parts, "poison", m_poison); Part(parts, "spirit", m_spirit);
            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }

        private static void Part(List<string> parts, string name, float v)
        {
            if (Mathf.Abs(v) > 0.0001f) parts.Add(name + " " + Say.F(v));
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;

    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }

    public Character GetAttacker() { return m_attacker; }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
}
