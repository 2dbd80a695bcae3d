// Stand-in for the Jotunn modding library: the prefab and item managers and their entities.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        /// <summary>
        /// fixReference is ignored here. In Jotunn it makes the manager replace mock references in
        /// the prefab with the game's real objects.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        /// <summary>
        /// Both flags are ignored here, so mock references in the recipe and its requirements are
        /// not resolved as they are in Jotunn.
        /// </summary>
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        /// <summary>Fired every time the game's prefabs exist: on every start of the game world.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        internal static void Reset()
        {
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
        }

        /// <summary>The inactive holder of the clones, so they never wake and stay out of the scene.</summary>
        private Transform Container()
        {
            if (container == null)
            {
                container = new GameObject("_JotunnPrefabContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
            }
            return container.transform;
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Jotunn.Logger.LogInfo("Failed to clone " + baseName + " as " + name + ": it does not exist");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container());
            clone.name = name;
            prefabs[name] = clone;
            if (ZNetScene.instance != null) RegisterAll(ZNetScene.instance);
            return clone;
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (GameObject g in prefabs.Values)
                if (g != null && !scene.m_prefabs.Contains(g)) scene.m_prefabs.Add(g);
        }

        internal void FireVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();

        // Read by name through reflection by mods that list every registered item.
        private readonly Dictionary<string, CustomItem> Items = new Dictionary<string, CustomItem>();
        private readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        internal static void Reset() { Instance = new ItemManager(); }

        public bool AddItem(CustomItem item)
        {
            if (item == null || item.ItemPrefab == null || Items.ContainsKey(item.ItemPrefab.name)) return false;
            Items[item.ItemPrefab.name] = item;
            if (ObjectDB.instance != null) RegisterAll(ObjectDB.instance);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (recipe == null || recipe.Recipe == null || Recipes.Contains(recipe)) return false;
            Recipes.Add(recipe);
            if (ObjectDB.instance != null) RegisterAll(ObjectDB.instance);
            return true;
        }

        /// <summary>Puts every custom item and recipe into the game's item database and prefab list.</summary>
        internal void RegisterAll(ObjectDB db)
        {
            foreach (CustomItem item in Items.Values)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(item.ItemPrefab))
                    ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            }
            foreach (CustomRecipe recipe in Recipes)
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }
    }
}
