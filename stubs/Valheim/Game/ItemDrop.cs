// Stand-in for the game (assembly_valheim): ItemDrop with its ItemData, SharedData and item enums.
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod,
            Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_attackForce = 30f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public float m_blockPower = 10f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public bool m_equipped;

        // The item's damage at its quality: m_damages plus (quality - 1) times m_damagesPerLevel.
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return d;
        }

        // A new item of the same kind: its own stack, quality and flags, sharing the kind's SharedData
        // (so changes to the prefab's shared data reach every item made from it).
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        internal bool IsTwoHanded()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow ||
                   t == ItemType.Attach_Atgeir;
        }
    }
}
