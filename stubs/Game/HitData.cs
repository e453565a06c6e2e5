// Stand-in for the host game's HitData (global namespace): one blow, its damage by type, where it
// landed, who dealt it, and how hard it pushes.
using System;
using UnityEngine;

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

        public DamageTypes Clone()
        {
            return this;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Blunt, slash and pierce (plus untyped damage).</summary>
        public float GetTotalPhysicalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce;
        }

        public float GetTotalElementalDamage()
        {
            return m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        /// <summary>What hurts a character: physical and elemental (not chop/pickaxe).</summary>
        public float GetTotalDamage()
        {
            return GetTotalPhysicalDamage() + GetTotalElementalDamage();
        }

        /// <summary>Armour takes off the physical and elemental parts alike: below half the
        /// damage it is subtracted, above that the damage falls off as damage² / (4 · armour).</summary>
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f)
            {
                return;
            }
            float total = GetTotalDamage();
            if (total <= 0f)
            {
                return;
            }
            float left = armor < total / 2f ? total - armor : total * total / (4f * armor);
            Modify(Mathf.Clamp01(left / total));
        }
    }

    [Flags]
    public enum DamageType
    {
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public short m_toolTier;
    public int m_statusEffectHash;
    public ZDOID m_attacker;

    /// <summary>The attacker itself on this machine; m_attacker keeps its network id.</summary>
    public Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>
    /// This stub returns the stored reference, while the host game looks the attacker up in the
    /// scene by its m_attacker id.
    /// </summary>
    public Character GetAttacker()
    {
        return m_attackerCharacter != null ? m_attackerCharacter : null;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }
}
