// Stand-in for the game (assembly_valheim): Skills (levels per skill type) and Inventory (a list of items).
using System.Collections.Generic;
using UnityEngine;
using ValheimStandIn;

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999
    }

    private readonly Dictionary<SkillType, int> m_levels = new Dictionary<SkillType, int>();
    private readonly Dictionary<SkillType, float> m_progress = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill)
    {
        int level;
        return m_levels.TryGetValue(skill, out level) ? level : 0;
    }

    // Adds to the skill's progress; a level takes (level + 1) points, up to level 100.
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None || factor <= 0f) return;
        int level = (int)GetSkillLevel(skill);
        float p;
        m_progress.TryGetValue(skill, out p);
        p += factor;
        while (level < 100 && p >= level + 1)
        {
            p -= level + 1;
            level++;
            Say.Line("[Skill] " + skill + " is now level " + level);
        }
        m_levels[skill] = level;
        m_progress[skill] = p;
    }

    // Stand-in: no randomness, 0.8 at level 0 up to 1.0 at level 100.
    public float GetRandomSkillFactor(SkillType skill)
    {
        return Mathf.Lerp(0.8f, 1f, GetSkillLevel(skill) / 100f);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // A new item made from an item prefab (sharing the prefab's SharedData, dropPrefab = the prefab).
    public ItemDrop.ItemData AddItem(GameObject prefab, int stack = 1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Max(1, stack);
        item.m_equipped = false;
        m_inventory.Add(item);
        return item;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return item != null && m_inventory.Contains(item);
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }
}
