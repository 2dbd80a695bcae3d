// Stand-in for the game (assembly_valheim): Humanoid, a character with an inventory, equipment, attacks and blocking.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

/// <summary>
/// Keeps equipment in per-slot fields. EquipItem picks the slot from the item type and clears
/// sheathed items for hand items; if either hand's item is two-handed, the other hand is emptied.
/// HideHandItems and ShowHandItems move hand items to and from the hidden slots. The weapon is the
/// right item, else a non-shield left item; the blocker is a left shield first. BlockAttack takes
/// block power off the hit's total and scales every damage type and the push force by the same
/// ratio: power 10 against 25 leaves 15, a factor of 0.6. StartAttack spends stamina only after a
/// clone of the weapon's attack starts, and OnCharacterUpdate ticks that clone until Tick returns
/// false or the character dies.
/// </summary>
public class Humanoid : Character
{
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [NonSerialized] public ItemDrop.ItemData m_chestItem;
    [NonSerialized] public ItemDrop.ItemData m_legItem;
    [NonSerialized] public ItemDrop.ItemData m_shoulderItem;
    // Sheathed hand items (shown on the back).
    [NonSerialized] public ItemDrop.ItemData m_hiddenRightItem;
    [NonSerialized] public ItemDrop.ItemData m_hiddenLeftItem;

    // Host control: holding the block.
    public bool m_blocking;

    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public bool m_currentAttackIsSecondary;

    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() { return m_inventory; }

    // Puts the item in its slot by item type; a two-handed item frees the other hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null || IsDead()) return false;
        if (IsEquipped(item)) return true;
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                ClearHidden();
                Unequip(ref m_rightItem);
                if (item.IsTwoHanded() || (m_leftItem != null && m_leftItem.IsTwoHanded())) Unequip(ref m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                ClearHidden();
                Unequip(ref m_leftItem);
                if (item.IsTwoHanded() || (m_rightItem != null && m_rightItem.IsTwoHanded())) Unequip(ref m_rightItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: Unequip(ref m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: Unequip(ref m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: Unequip(ref m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: Unequip(ref m_shoulderItem); m_shoulderItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        Say.Line("[Game] " + DisplayName() + " equipped " + Say.Item(item));
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        bool found = false;
        if (m_rightItem == item) { m_rightItem = null; found = true; }
        if (m_leftItem == item) { m_leftItem = null; found = true; }
        if (m_helmetItem == item) { m_helmetItem = null; found = true; }
        if (m_chestItem == item) { m_chestItem = null; found = true; }
        if (m_legItem == item) { m_legItem = null; found = true; }
        if (m_shoulderItem == item) { m_shoulderItem = null; found = true; }
        if (m_hiddenRightItem == item) { m_hiddenRightItem = null; found = true; }
        if (m_hiddenLeftItem == item) { m_hiddenLeftItem = null; found = true; }
        item.m_equipped = false;
        if (found) Say.Line("[Game] " + DisplayName() + " unequipped " + Say.Item(item));
    }

    private bool IsEquipped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_helmetItem == item ||
                                m_chestItem == item || m_legItem == item || m_shoulderItem == item);
    }

    private static void Unequip(ref ItemDrop.ItemData slot)
    {
        if (slot != null) slot.m_equipped = false;
        slot = null;
    }

    private void ClearHidden()
    {
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
    }

    // Sheathes: the hand items move to the hidden slots (VisEquipment shows them on the back).
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        Unequip(ref m_rightItem);
        Unequip(ref m_leftItem);
        Say.Line("[Game] " + DisplayName() + " sheathes " + Say.Item(m_hiddenRightItem ?? m_hiddenLeftItem));
    }

    // Draws the sheathed items again.
    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        if (right == null && left == null) return;
        ClearHidden();
        if (right != null) { m_rightItem = right; right.m_equipped = true; }
        if (left != null) { m_leftItem = left; left.m_equipped = true; }
        Say.Line("[Game] " + DisplayName() + " draws " + Say.Item(right ?? left));
    }

    // The held weapon: the right hand's item, else a left-hand item that is not a shield.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return null;
    }

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    // The left-hand shield, else the weapon.
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return GetCurrentWeapon();
    }

    // Blocks the hit with the current blocker: its block power comes off the hit's total damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (hit == null || blocker == null) return false;
        float power = blocker.m_shared.m_blockPower;
        float before = hit.GetTotalDamage();
        float after = Mathf.Max(0f, before - power);
        hit.m_damage.Modify(before > 0f ? after / before : 0f);
        hit.m_pushForce *= before > 0f ? after / before : 0f;
        Say.Line("[Game] " + DisplayName() + " blocked with " + Say.Item(blocker) + " (block power " +
                 Say.F(power) + "): " + Say.F(before) + " -> " + Say.F(after));
        if (blocker.m_shared.m_blockEffect != null)
            blocker.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1);
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        return true;
    }

    // Starts the held weapon's attack (the secondary only when it has an animation) as a copy in
    // m_currentAttack; it triggers after its m_triggerTime and ends after its m_duration.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared == null) return false;
        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null) return false;
        if (secondaryAttack && string.IsNullOrEmpty(source.m_attackAnimation)) return false;
        if (!HaveStamina(source.m_attackStamina))
        {
            Message(MessageHud.MessageType.TopLeft, "Not enough stamina");
            return false;
        }
        Attack attack = source.Clone();
        if (!attack.Start(this, weapon)) return false;
        UseStamina(source.m_attackStamina);
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    public override bool InAttack() { return m_currentAttack != null; }

    protected override void OnCharacterUpdate(float dt)
    {
        base.OnCharacterUpdate(dt);
        Attack a = m_currentAttack;
        if (a == null) return;
        if (IsDead() || !a.Tick(dt))
        {
            if (m_currentAttack == a) m_currentAttack = null;
        }
    }
}
