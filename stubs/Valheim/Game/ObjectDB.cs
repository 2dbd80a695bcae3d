// Stand-in for the game (assembly_valheim): ObjectDB (items and recipes), Recipe, Piece and CraftingStation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Looks up item prefabs by name or by the name's stable hash; an empty name or a zero hash gives
/// null. Awake sets each item's drop prefab to its own prefab when none is set.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // An item prefab's item data names the prefab it drops as.
        foreach (GameObject go in m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_dropPrefab == null)
                drop.m_itemData.m_dropPrefab = go;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    // By the prefab name's stable hash.
    public GameObject GetItemPrefab(int hash)
    {
        if (hash == 0) return null;
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}
