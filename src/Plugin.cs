/*
 * Clones the game's maces, clubs, sledges and any other weapons named in the settings into
 * lightning-damage variants registered through Jotunn, each with its own crafting recipe and a
 * glowing head. It also binds every setting of the mod into static ConfigEntry fields. Awake binds
 * the settings, applies the Harmony patches and subscribes AddMaces to Jotunn's vanilla-prefab
 * event. AddMaces gathers bases from MaceDef.All, the ExtraMaces setting and a scan of all item
 * prefabs, and MakeMace turns each into a clone and records the pair in CloneBases, which the
 * recipe-station, duplicate-recipe and two-handed attack passes walk later. Item and recipe
 * lookups share lazily built indexes, and the Unity frame callbacks call into ThrowSystem, Leap,
 * GearGlow and ThunderbrandNet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MaceThunderbrand
{
    /// <summary>
    /// Jotunn's NetworkCompatibility attribute requires every connected player to run this plugin,
    /// with versions that agree up to the minor number. PluginGuid also names the Harmony instance
    /// created in Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cynotia.macethunderbrand";
        public const string PluginName = "Mace Thunderbrand";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Awake sets both before anything else: Instance to this plugin object and Log to its
        /// BepInEx logger, so static helpers can log during setup.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // ------- config: shared -------

        internal static ConfigEntry<float> LightningRatio;
        /// <summary>
        /// Flat lightning that MakeMace adds to a clone's base damage after the ratio part. It is
        /// not added to the per-level damage.
        /// </summary>
        internal static ConfigEntry<float> FlatLightningBonus;
        /// <summary>
        /// Each material is a pair of settings: a prefab name looked up loosely (case, spaces and
        /// underscores ignored), a base count, and an extra count per upgrade. AddMaterial drops a
        /// pair whose name is blank or whose count is zero or less.
        /// </summary>
        internal static ConfigEntry<string> RecipeItem1;
        internal static ConfigEntry<int> RecipeAmount1;
        internal static ConfigEntry<int> RecipePerLevel1;
        internal static ConfigEntry<string> RecipeItem2;
        internal static ConfigEntry<int> RecipeAmount2;
        internal static ConfigEntry<int> RecipePerLevel2;
        /// <summary>
        /// MakeMace and GlowHeadOnly read GlowHeads, GlowIntensity, CrackTexture and CrackIntensity
        /// while a clone is built. The glow colour and crack map they produce are baked into that
        /// clone's materials.
        /// </summary>
        internal static ConfigEntry<bool> GlowHeads;
        internal static ConfigEntry<float> GlowIntensity;
        internal static ConfigEntry<bool> CrackTexture;
        internal static ConfigEntry<float> CrackIntensity;
        internal static ConfigEntry<float> LightMultiplier;
        internal static ConfigEntry<bool> ArcsEnabled;
        internal static ConfigEntry<int> ArcCount;
        internal static ConfigEntry<float> ArcScale;
        internal static ConfigEntry<float> SparkAmount;
        /// <summary>
        /// Verbose drops its message unless this is on. Awake binds it first, so lines logged
        /// during the rest of setup honour it.
        /// </summary>
        internal static ConfigEntry<bool> VerboseLog;
        /// <summary>
        /// AddMaces sets this from the torch prefab's particle renderers through PickMaterial. It
        /// stays null until a batch of clones is made, or when the torch has no particle material.
        /// </summary>
        internal static Material SparkMaterial;

        // ------- config: trail and impact -------

        internal static ConfigEntry<bool> TrailEnabled;
        internal static ConfigEntry<float> TrailMinSpeed;
        internal static ConfigEntry<float> TrailSize;
        internal static ConfigEntry<float> TrailLifetime;
        internal static ConfigEntry<float> TrailDensity;
        internal static ConfigEntry<bool> ImpactEnabled;
        internal static ConfigEntry<int> ImpactParticles;
        internal static ConfigEntry<float> ImpactLight;

        // Maces other mods add, and which of them are cloned.
        internal static ConfigEntry<bool> CloneModdedItems;
        /// <summary>
        /// DiscoverMaces checks this against the cached recipe index. With it on, a weapon whose
        /// recipe is not yet in ObjectDB is listed as skipped.
        /// </summary>
        internal static ConfigEntry<bool> CloneRequireRecipe;
        /// <summary>
        /// Comma-separated fragments that NameExcluded matches case-insensitively anywhere in a
        /// prefab name.
        /// </summary>
        internal static ConfigEntry<string> CloneExclude;
        /// <summary>
        /// Maps clone prefab name (base name plus _Thunderbrand) to base prefab name. MakeMace
        /// writes an entry once the clone is registered with Jotunn, and the recipe-station and
        /// two-handed passes walk it.
        /// </summary>
        internal static readonly Dictionary<string, string> CloneBases = new Dictionary<string, string>();

        // ------- config: cloning -------

        internal static ConfigEntry<bool> MacesCloneAll;
        internal static ConfigEntry<string> MacesExtra;
        /// <summary>
        /// Name-to-prefab map over the combined list from AllItemPrefabs, rebuilt in full on every
        /// call to it. FindItemPrefab builds it on first need and otherwise reuses the last one.
        /// </summary>
        static Dictionary<string, GameObject> itemIndex;
        /// <summary>
        /// RecipeIndex caches this only once it is non-empty. After that it is never rebuilt, so
        /// recipes added later are not in it.
        /// </summary>
        static Dictionary<string, Recipe> recipeIndex;
        /// <summary>
        /// Each of these flags lets its log line be written once per session, however often the
        /// method runs.
        /// </summary>
        static bool itemSourcesLogged;
        static bool stationsFixLogged;
        static bool dedupeLogged;

        // Display names already given to Thunderbrand maces; a repeated one gets the prefab name
        // added in brackets, so two entries in the crafting list can be told apart.
        static readonly HashSet<string> shownNames = new HashSet<string>();
        /// <summary>
        /// Lines of the form 'display name &lt;- base name', collected by MakeMace. AddMaces joins
        /// them into one [Maces] log line. Like shownNames, the list persists across AddMaces runs.
        /// </summary>
        static readonly List<string> madeNames = new List<string>();

        // Thunderbrand recipes already added, so none is added twice.
        static readonly HashSet<string> recipesMade = new HashSet<string>();
        /// <summary>
        /// Material names already warned about, so AddMaterial warns once per name rather than once
        /// per clone.
        /// </summary>
        static readonly HashSet<string> missingMaterials = new HashSet<string>();

        /// <summary>
        /// Reflection handles for the game's Localization singleton and its Localize(string)
        /// method, filled by Translate on its first call. localizationLooked stops the lookup from
        /// being tried again, even when it found nothing.
        /// </summary>
        static Type localizationType;
        static PropertyInfo localizationInstanceProp;
        static FieldInfo localizationInstanceField;
        static MethodInfo localizeMethod;
        static bool localizationLooked;

        // Arcs of lightning on the player holding a Thunderbrand mace (everyone who runs the mod
        // sees them, over the network) and on the gear being worn.
        internal static ConfigEntry<bool> GearWithMace;
        internal static ConfigEntry<bool> GearFlare;
        internal static ConfigEntry<bool> BodyArcs;
        internal static ConfigEntry<int> BodyArcCount;
        internal static ConfigEntry<float> BodyLight;
        internal static ConfigEntry<bool> SkinCracks;
        internal static ConfigEntry<float> SkinCrackIntensity;
        internal static ConfigEntry<float> SkinGlowIntensity;
        internal static ConfigEntry<float> SkinCrackTiles;

        // ------- config: shields -------

        internal static ConfigEntry<bool> ShieldCrackTexture;
        internal static ConfigEntry<float> ShieldCrackIntensity;
        internal static ConfigEntry<float> ShieldGlowIntensity;
        internal static ConfigEntry<float> ShieldCrackTiles;
        /// <summary>
        /// Read by RoundShieldFactor; when it is off, every factor is 1.
        /// </summary>
        internal static ConfigEntry<bool> ShieldResize;
        /// <summary>
        /// Clamped to 0..1.5 and used as the interpolation weight from the Silver face size to the
        /// Banded face size.
        /// </summary>
        internal static ConfigEntry<float> ShieldSizeBetween;
        internal static ConfigEntry<float> ShieldBackOffset;
        internal static ConfigEntry<float> ShieldBackLift;
        internal static ConfigEntry<float> ShieldBackSide;
        /// <summary>
        /// ShieldsLeftToFirebrand reads this before its plugin lookup; when it is off, that
        /// property is false without any lookup.
        /// </summary>
        internal static ConfigEntry<bool> ShieldDefer;
        internal static ConfigEntry<bool> ShieldShockOnBlock;
        internal static ConfigEntry<float> ShieldShockRatio;
        internal static ConfigEntry<float> ShieldShockMax;

        // Shields whose face is at least this round (smaller over larger size) count as round.
        const float RoundAspect = 0.85f;
        /// <summary>
        /// Target face size for round shields. -1 means not measured yet. 0 means the Silver or
        /// Banded shield could not be measured; then every factor stays 1 and no new measurement is
        /// tried. Above 0 is the measured target.
        /// </summary>
        static float shieldTarget = -1f;
        /// <summary>
        /// Resize factor per shield prefab name, so each shield is measured only once per session.
        /// </summary>
        static readonly Dictionary<string, float> shieldFactors = new Dictionary<string, float>();

        // 0 = not looked yet, 1 = SwordFirebrand is installed (it does both shield jobs, so this mod
        // steps back), 2 = it is not.
        static int firebrandState;

        // ------- config: shock (enemies) -------

        internal static ConfigEntry<bool> ShockEnemies;
        internal static ConfigEntry<float> ShockSeconds;
        internal static ConfigEntry<float> ShockLight;
        internal static ConfigEntry<float> ShockSize;

        // ------- config: throw -------

        internal static ConfigEntry<bool> ThrowEnabled;
        /// <summary>
        /// Update polls both shortcuts every frame. With the defaults both are F, so one press
        /// throws when no mace is out and recalls when one is.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ThrowKey;
        internal static ConfigEntry<KeyboardShortcut> RecallKey;
        internal static ConfigEntry<bool> ThrowKeyAlsoRecalls;
        internal static ConfigEntry<float> ThrowStamina;
        internal static ConfigEntry<float> ThrowSpeed;
        internal static ConfigEntry<float> ThrowRange;
        internal static ConfigEntry<float> ReturnSpeed;
        internal static ConfigEntry<float> ThrowDamageMultiplier;
        internal static ConfigEntry<float> SpinSpeed;
        internal static ConfigEntry<float> AutoRecallSeconds;
        internal static ConfigEntry<bool> ThrowAnimationEnabled;
        internal static ConfigEntry<string> ThrowAnimationName;
        internal static ConfigEntry<float> ThrowReleaseDelay;
        internal static ConfigEntry<string> RecallEmote;
        internal static ConfigEntry<float> RecallDelay;

        // ------- config: strike (lightning at the hit) -------

        internal static ConfigEntry<bool> StrikeEnabled;
        internal static ConfigEntry<bool> StrikeOnSecondary;
        internal static ConfigEntry<bool> StrikeOnThrow;
        internal static ConfigEntry<bool> MaceImpactOnThrow;
        internal static ConfigEntry<float> StrikeRadius;
        internal static ConfigEntry<float> StrikeDamageMultiplier;
        internal static ConfigEntry<float> StrikePush;
        internal static ConfigEntry<float> StrikeLight;
        internal static ConfigEntry<float> StrikeEffectLifetime;
        internal static ConfigEntry<bool> StrikeUseVanillaEffects;
        internal static ConfigEntry<string> StrikeVanillaEffects;
        /// <summary>
        /// Lets DiscoverMaces log its list of skipped weapons only once.
        /// </summary>
        static bool macesLeftLogged;

        // ------- config: secondary attack -------

        internal static ConfigEntry<bool> SecondaryPriority;
        /// <summary>
        /// Takes 'auto', 'none' (any case) or a prefab name. SyncTwoHanded trims it, and
        /// FindSecondarySource treats an empty value like auto.
        /// </summary>
        internal static ConfigEntry<string> TwoHandedSecondaryFrom;
        /// <summary>
        /// Lower-cased before use. 'flametal' and 'own' are the special values; anything else
        /// behaves as auto.
        /// </summary>
        internal static ConfigEntry<string> TwoHandedMainAttack;
        /// <summary>
        /// Lets SyncTwoHanded write its report only on its first run.
        /// </summary>
        static bool twoHandedLogged;

        // ------- config: multiplayer -------

        internal static ConfigEntry<bool> ShareMyEffects;
        internal static ConfigEntry<bool> ShowOthersEffects;

        // ------- config: leap -------

        internal static ConfigEntry<bool> LeapEnabled;
        internal static ConfigEntry<float> LeapHeight;
        internal static ConfigEntry<float> LeapForward;
        internal static ConfigEntry<float> LeapStamina;
        internal static ConfigEntry<float> LeapCooldown;
        internal static ConfigEntry<bool> LeapLanding;
        internal static ConfigEntry<bool> LeapTrailOn;
        internal static ConfigEntry<float> LeapTrailSize;
        internal static ConfigEntry<float> LeapLight;

        // ------- settings: armor -------

        internal static GearGroup ArmorSettings;

        // ------- settings: capes -------

        internal static GearGroup CapeSettings;

        /// <summary>
        /// Fills two GearGroup objects with the same four keys under separate Armor and Capes
        /// sections, so the two can be tuned apart. ResetLookSettingsOnce reads these entries, so
        /// this must run before it.
        /// </summary>
        void BindArmor()
        {
            ArmorSettings = new GearGroup();
            ArmorSettings.Tag = "Armor";
            ArmorSettings.CrackTexture = Config.Bind("Armor", "CrackTexture", true,
                "Glowing electric cracks (the same pattern as on the maces) across the armor you wear while a Thunderbrand mace is held.");
            ArmorSettings.CrackIntensity = Config.Bind("Armor", "CrackIntensity", 0.45f,
                "How brightly the electric cracks glow on armor.");
            ArmorSettings.GlowIntensity = Config.Bind("Armor", "GlowIntensity", 0.04f,
                "A faint even charge under the cracks. 0 = none.");
            ArmorSettings.CrackTiles = Config.Bind("Armor", "CrackTiles", 1.5f,
                "How many crack strips fit across the armor's texture. Higher = finer, more repeated cracks.");

            CapeSettings = new GearGroup();
            CapeSettings.Tag = "Capes";
            CapeSettings.CrackTexture = Config.Bind("Capes", "CrackTexture", true,
                "Glowing electric cracks (the same pattern as on the maces) across the cape you wear while a Thunderbrand mace is held.");
            CapeSettings.CrackIntensity = Config.Bind("Capes", "CrackIntensity", 0.45f,
                "How brightly the electric cracks glow on capes.");
            CapeSettings.GlowIntensity = Config.Bind("Capes", "GlowIntensity", 0.04f,
                "A faint even charge under the cracks. 0 = none.");
            CapeSettings.CrackTiles = Config.Bind("Capes", "CrackTiles", 1.5f,
                "How many crack strips fit across the cape's texture. Higher = finer, more repeated cracks.");
        }

        /// <summary>
        /// DiscoverMaces reads CloneEveryMace, ExcludeNames and RequireRecipe, and AddMaces also
        /// reads CloneModdedItems. All of them are read only when Jotunn's vanilla-prefab event
        /// runs AddMaces.
        /// </summary>
        void BindCloning()
        {
            CloneModdedItems = Config.Bind("Cloning", "CloneModdedItems", false,
                "Off (default): only the vanilla maces, clubs and sledges get Thunderbrand versions, plus anything named "
                + "in Maces/ExtraMaces. On: also look for maces that other mods add and clone those too (needs Maces/CloneEveryMace "
                + "on as well). Takes effect on the next start of the game.");
            CloneRequireRecipe = Config.Bind("Cloning", "RequireRecipe", false,
                "Only clone maces that already have a crafting recipe when this mod looks. Off by default, because mods add their recipes "
                + "later and would look uncraftable, and because some vanilla maces are not crafted at all. On = leaves out weapons only "
                + "monsters carry.");
            CloneExclude = Config.Bind("Cloning", "ExcludeNames", "Cheat,Debug",
                "Comma separated name fragments; any mace whose prefab name contains one is never cloned (items already named Thunderbrand never are). "
                + "Applies to the maces found automatically, not to the ones on the built-in list or in Maces/ExtraMaces. Maces that already do lightning "
                + "damage (the Thunderblood ones, Storm Star) are always left alone.");
            MacesCloneAll = Config.Bind("Maces", "CloneEveryMace", true,
                "Besides the built-in list of vanilla maces, clone every other one-handed and two-handed club-skill weapon in the game, "
                + "including ones other mods add. Takes effect on the next start of the game.");
            MacesExtra = Config.Bind("Maces", "ExtraMaces", "",
                "Comma separated prefab names of more weapons to clone (for example a weapon that doesn't use the club skill). "
                + "The log lists the maces that were left alone as [Maces].");
        }

        // ------------------------------------------------------------------ cloning other mods' items

        internal static List<GameObject> AllItemPrefabs()
        {
            // Merges three sources in a fixed order: ObjectDB items, then Jotunn custom items,
            // then loaded ItemDrop prefabs. Only the first prefab seen for each name is kept.
            // Example: a prefab present both in ObjectDB and in Jotunn's list is added once and
            // counted under fromDb.
            List<GameObject> list = new List<GameObject>();
            HashSet<string> seen = new HashSet<string>();
            int fromDb = 0, fromJotunn = 0, fromScene = 0;

            // ObjectDB.instance is null before the game's item database exists; then only the
            // other two sources contribute.
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject g in ObjectDB.instance.m_items)
                {
                    if (g != null && seen.Add(g.name)) { list.Add(g); fromDb++; }
                }
            }

            // Items other mods registered with Jotunn.
            try
            {
                // Reads ItemManager's Items field by reflection and accepts either a dictionary
                // (its values are scanned) or any other enumerable. Any failure leaves this source
                // empty without a log line.
                object items = Traverse.Create(ItemManager.Instance).Field("Items").GetValue();
                IDictionary dict = items as IDictionary;
                IEnumerable customs = dict != null ? dict.Values : items as IEnumerable;
                if (customs != null)
                {
                    foreach (object entry in customs)
                    {
                        // Entries that are not CustomItem, or that have no prefab, are passed
                        // over.
                        CustomItem ci = entry as CustomItem;
                        GameObject g = ci != null ? ci.ItemPrefab : null;
                        if (g != null && seen.Add(g.name)) { list.Add(g); fromJotunn++; }
                    }
                }
            }
            catch (Exception) { }

            // Whatever else is loaded right now from asset bundles.
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets. An exception ends
                // this scan with a log line and keeps what was found up to that point.
                foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>())
                {
                    if (drop == null) continue;
                    GameObject g = drop.gameObject;
                    // Only prefabs, not objects living in a loaded scene.
                    if (g.scene.IsValid() && g.scene.name != "DontDestroyOnLoad") continue;
                    if (seen.Add(g.name)) { list.Add(g); fromScene++; }
                }
            }
            catch (Exception ex) { Log.LogInfo("[Items] could not scan the loaded prefabs: " + ex.GetType().Name + ": " + ex.Message); }

            // Rebuilt on every call, so the index FindItemPrefab uses reflects the most recent
            // scan.
            itemIndex = new Dictionary<string, GameObject>();
            foreach (GameObject g in list) itemIndex[g.name] = g;
            if (!itemSourcesLogged)
            {
                itemSourcesLogged = true;
                Verbose("[Items] " + list.Count + " item prefabs: " + fromDb + " from the item database, "
                    + fromJotunn + " from other Jotunn mods, " + fromScene + " more loaded from asset bundles");
            }
            return list;
        }

        /// <summary>Looks an item up in the game by name, ignoring case, underscores and spaces. So a
        /// name like "TrophyEikthyr" still works when the prefab is "Trophy_Eikthyr".</summary>
        internal static GameObject FindItemLoose(string name)
        {
            // Tries the exact name first, through Jotunn and the cached index. Only on a miss does
            // it run a full AllItemPrefabs scan and compare loose keys, returning the first match
            // in scan order.
            if (string.IsNullOrEmpty(name)) return null;
            GameObject exact = FindItemPrefab(name);
            if (exact != null) return exact;
            string key = LooseKey(name);
            foreach (GameObject g in AllItemPrefabs())
            {
                if (g != null && LooseKey(g.name) == key) return g;
            }
            return null;
        }

        /// <summary>
        /// Strips underscores and spaces and lower-cases with the invariant culture, so
        /// 'Mace_Silver' and 'mace silver' both give 'macesilver'. Other separators, such as
        /// dashes, are kept.
        /// </summary>
        static string LooseKey(string s)
        {
            return s.Replace("_", "").Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// Asks Jotunn's prefab registry first. Only when that misses does it use the item index,
        /// built by one AllItemPrefabs scan if none exists yet. A prefab loaded after that scan
        /// stays unseen here until something calls AllItemPrefabs again.
        /// </summary>
        internal static GameObject FindItemPrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab != null) return prefab;
            if (itemIndex == null) AllItemPrefabs();
            return itemIndex != null && itemIndex.TryGetValue(name, out GameObject found) ? found : null;
        }

        /// <summary>
        /// Makes a Jotunn-registered clone: by name when Jotunn knows the source prefab, otherwise
        /// from the prefab itself.
        /// </summary>
        internal static GameObject CloneItem(string newName, string baseName, GameObject basePrefab)
        {
            // Clones by name when Jotunn can resolve baseName. Prefabs found only by the scan are
            // cloned from the GameObject itself.
            if (PrefabManager.Instance.GetPrefab(baseName) != null)
                return PrefabManager.Instance.CreateClonedPrefab(newName, baseName);
            return PrefabManager.Instance.CreateClonedPrefab(newName, basePrefab);
        }

        internal static Dictionary<string, Recipe> RecipeIndex()
        {
            // Returns the cached index when there is one. Otherwise it scans ObjectDB.m_recipes
            // and keeps the first recipe for each result item name, so a later recipe for the same
            // item is ignored.
            if (recipeIndex != null) return recipeIndex;
            Dictionary<string, Recipe> index = new Dictionary<string, Recipe>();
            if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null)
            {
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || r.m_item == null) continue;
                    string key = r.m_item.gameObject.name;
                    if (!index.ContainsKey(key)) index[key] = r;
                }
            }
            // Only kept once it holds something, so an early empty look is repeated later.
            if (index.Count > 0) recipeIndex = index;
            return index;
        }

        /// <summary>Where the base weapon is forged: station name and station level (1+), from its recipe in the game.</summary>
        internal static void StationFor(string baseName, string defaultStation, int defaultLevel, out string station, out int level)
        {
            // The outputs start at the given defaults and change only when the base item has a
            // recipe with a crafting station. Example: a recipe whose station object is named
            // forge, with m_minStationLevel 0, gives station 'forge' and level 1, because the
            // level is raised to at least 1.
            station = defaultStation;
            level = defaultLevel;
            Dictionary<string, Recipe> index = RecipeIndex();
            if (!index.TryGetValue(baseName, out Recipe recipe)) return;
            if (recipe.m_craftingStation != null && recipe.m_craftingStation.gameObject != null)
            {
                station = recipe.m_craftingStation.gameObject.name;
                level = Mathf.Max(1, recipe.m_minStationLevel);
            }
        }

        /// <summary>
        /// Puts every Thunderbrand recipe on the same crafting station and station level as the
        /// recipe of the item it is made from.
        /// </summary>
        internal static void FixRecipeStations()
        {
            // Builds a fresh recipe index instead of using RecipeIndex's cache, so recipes
            // registered after the cache was made are seen. Does nothing before any clone exists
            // or while ObjectDB has no recipe list.
            if (CloneBases.Count == 0 || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
                return;
            Dictionary<string, Recipe> index = new Dictionary<string, Recipe>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null) continue;
                string key = r.m_item.gameObject.name;
                if (!index.ContainsKey(key)) index[key] = r;
            }
            int fixedCount = 0;
            foreach (KeyValuePair<string, string> pair in CloneBases)
            {
                // Passes over a pair when either the clone or its base has no recipe, or when the
                // base recipe has no crafting station.
                if (!index.TryGetValue(pair.Key, out Recipe mine) || !index.TryGetValue(pair.Value, out Recipe basis))
                    continue;
                if (basis.m_craftingStation == null) continue;
                int level = Mathf.Max(1, basis.m_minStationLevel);
                // Only differing recipes are changed and counted. Example: a clone recipe at level
                // 1, whose base recipe uses the same station with m_minStationLevel 3, is set to
                // level 3. A base level of 0 becomes 1, as in StationFor.
                if (mine.m_craftingStation != basis.m_craftingStation || mine.m_minStationLevel != level)
                {
                    mine.m_craftingStation = basis.m_craftingStation;
                    // The repair station falls back to the crafting station when the base recipe
                    // names none.
                    mine.m_repairStation = basis.m_repairStation != null ? basis.m_repairStation : basis.m_craftingStation;
                    mine.m_minStationLevel = level;
                    fixedCount++;
                }
            }
            if (fixedCount > 0 && !stationsFixLogged)
            {
                stationsFixLogged = true;
                Verbose("[Cloning] set the forging station of " + fixedCount
                    + " Thunderbrand recipes to match the items they are made from");
            }
        }

        /// <summary>
        /// Takes the second and later recipes for the same Thunderbrand item out of the game's
        /// recipe list.
        /// </summary>
        internal static void DedupeRecipes()
        {
            // Works on ObjectDB's recipe list in place. For each Thunderbrand item, the first
            // recipe in list order is kept and every later one for the same item name is removed.
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;
            List<Recipe> all = ObjectDB.instance.m_recipes;
            HashSet<string> seen = new HashSet<string>();
            List<int> remove = new List<int>();
            for (int i = 0; i < all.Count; i++)
            {
                Recipe r = all[i];
                if (r == null || r.m_item == null) continue;
                string name = r.m_item.gameObject.name;
                // Only items whose prefab name ends with _Thunderbrand are considered, so
                // duplicate recipes for other items are left alone.
                if (name.EndsWith("_Thunderbrand") && !seen.Add(name)) remove.Add(i);
            }
            // Indices are removed from last to first, so each removal leaves the earlier recorded
            // indices pointing at the same recipes. Example: duplicates at 4 and 9 are removed as
            // 9, then 4.
            for (int i = remove.Count - 1; i >= 0; i--) all.RemoveAt(remove[i]);
            if (remove.Count > 0 && !dedupeLogged)
            {
                dedupeLogged = true;
                Log.LogInfo("[Cloning] took " + remove.Count + " duplicate Thunderbrand recipes out of the crafting list");
            }
        }

        /// <summary>
        /// Any name containing Thunderbrand, in any case, is excluded even when the exclude list is
        /// empty, which keeps clones from being cloned again.
        /// </summary>
        internal static bool NameExcluded(string prefab)
        {
            if (prefab.IndexOf("Thunderbrand", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string list = CloneExclude != null ? CloneExclude.Value : "";
            if (string.IsNullOrEmpty(list)) return false;
            // Fragments are trimmed and matched case-insensitively anywhere in the name, and empty
            // fragments from doubled commas are ignored. Example: with 'Cheat,Debug',
            // 'MaceDebugTest' is excluded and 'MaceIron' is not.
            foreach (string part in list.Split(','))
            {
                string bit = part.Trim();
                if (bit.Length > 0 && prefab.IndexOf(bit, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ display names

        /// <summary>
        /// The mace's own name in the game's current language, title-cased; null when its name
        /// token can't be translated.
        /// </summary>
        internal static string LocalizedName(GameObject basePrefab)
        {
            try
            {
                // Returns null for any null in the ItemDrop, item data or shared data chain, or
                // for an empty name token. Any exception is also turned into null by the catch.
                ItemDrop drop = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
                string token = drop.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(token)) return null;
                // A result that is empty, still holds a '$' or starts with '[' is treated as
                // untranslated, so the caller falls back to another name.
                string translated = Translate(token);
                if (string.IsNullOrEmpty(translated) || translated.IndexOf('$') >= 0 || translated.StartsWith("["))
                    return null;
                // Trimmed before title-casing, so leading or trailing spaces do not become empty
                // words.
                return TitleCase(translated.Trim());
            }
            catch (Exception) { return null; }
        }

        /// <summary>Localization.Localize, looked up by reflection.</summary>
        static string Translate(string token)
        {
            try
            {
                // The reflection lookup runs only once. A property named instance is preferred,
                // and a field of that name is looked for only when no such property exists.
                if (!localizationLooked)
                {
                    localizationLooked = true;
                    localizationType = AccessTools.TypeByName("Localization");
                    if (localizationType != null)
                    {
                        localizationInstanceProp = AccessTools.Property(localizationType, "instance");
                        if (localizationInstanceProp == null)
                            localizationInstanceField = AccessTools.Field(localizationType, "instance");
                        localizeMethod = AccessTools.Method(localizationType, "Localize", new Type[] { typeof(string) });
                    }
                }
                // Returns the token unchanged when there is no Localize method, when the singleton
                // is null, on any exception, or when the result is not a string.
                if (localizeMethod == null) return token;
                object instance = localizationInstanceProp != null
                    ? localizationInstanceProp.GetValue(null, null)
                    : (localizationInstanceField != null ? localizationInstanceField.GetValue(null) : null);
                if (instance == null) return token;
                return localizeMethod.Invoke(instance, new object[] { token }) as string ?? token;
            }
            catch (Exception) { return token; }
        }

        /// <summary>
        /// Display name for an automatically discovered mace: its own name in the game, prefixed
        /// "Thunderbrand". If the prefab name has to be used, it is split into words.
        /// </summary>
        internal static string AutoDisplayName(GameObject basePrefab, string baseName)
        {
            // The name is chosen in this order: the localized item name, then the prefab name
            // split into words by Humanize, then the raw prefab name when Humanize leaves nothing.
            // Example: with no translation, 'CrystalMace' becomes 'Thunderbrand Crystal Mace'.
            string own = LocalizedName(basePrefab);
            if (!string.IsNullOrEmpty(own)) return "Thunderbrand " + own;
            string human = Humanize(baseName);
            return "Thunderbrand " + (human.Length > 0 ? human : baseName);
        }

        /// <summary>
        /// Splits on single spaces and upper-cases the first letter of each word that starts
        /// lower-case. The words of, the, and, in and on stay lower-case after the first position,
        /// but the first word is always raised. Example: 'hammer of the deep' becomes 'Hammer of
        /// the Deep'. Doubled spaces give empty words, which are kept so the join restores them.
        /// </summary>
        static string TitleCase(string text)
        {
            string[] words = text.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                if (w.Length == 0) continue;
                if (i > 0 && (w == "of" || w == "the" || w == "and" || w == "in" || w == "on")) continue;
                if (char.IsLower(w[0])) words[i] = char.ToUpperInvariant(w[0]) + w.Substring(1);
            }
            return string.Join(" ", words);
        }

        /// <summary>"Mace_silver" / "CrystalMace" -> "Mace silver" / "Crystal Mace".</summary>
        internal static string Humanize(string prefab)
        {
            // Underscores and dashes become spaces, and a space is inserted before an upper-case
            // letter that follows a lower-case one; runs of capitals or digits get no spaces.
            // Example: 'SledgeIron_old' gives 'Sledge Iron old', and 'MaceABC' gives 'Mace ABC'.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < prefab.Length; i++)
            {
                char c = prefab[i];
                if (c == '_' || c == '-') { sb.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && char.IsLower(prefab[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// ResetLookSettingsOnce resets the skin crack and glow strengths for configs older than
        /// version 3, and the skin tile count only for configs older than version 2.
        /// </summary>
        void BindGear()
        {
            GearWithMace = Config.Bind("Gear", "ElectricWhileHoldingThunderbrand", true,
                "While a Thunderbrand mace is held, the armor, capes, shield and skin being worn get the electric cracks, arcs of lightning crawl over the body, and the shield shocks what strikes it. Settings for the look are in the Armor, Capes, Shields and Skin sections. Off = nothing changes on the player when a mace is drawn.");
            GearFlare = Config.Bind("Gear", "FlashWhenDrawn", true,
                "Lightning cracks out around a player when they take up a Thunderbrand mace, so the electric look on their gear doesn't just appear. Every player with the mod sees it on everybody.");
            BodyArcs = Config.Bind("Gear", "BodyArcs", true,
                "Arcs of lightning crawl over the body of a player holding a Thunderbrand mace, with sparks flying off. Every player with the mod sees them on everybody.");
            BodyArcCount = Config.Bind("Gear", "BodyArcCount", 3,
                "How many arcs can be alive on one player at a time.");
            BodyLight = Config.Bind("Gear", "BodyLight", 0.5f,
                "Brightness of the faint blue light around a player holding a Thunderbrand mace. 0 = no light.");

            SkinCracks = Config.Bind("Skin", "Cracks", true,
                "While a Thunderbrand mace is held, the skin of the character gets the same glowing electric cracks as the gear. It needs the "
                + "skin's material to have a place for glow; the BepInEx log says as [Skin] whether it does (with Debug/VerboseLog on). The body "
                + "arcs play either way. Off = no change to the skin.");
            SkinCrackIntensity = Config.Bind("Skin", "CrackIntensity", 0.4f,
                "How brightly the electric cracks glow on skin.");
            SkinGlowIntensity = Config.Bind("Skin", "GlowIntensity", 0.03f,
                "A faint even charge under the cracks. 0 = none.");
            SkinCrackTiles = Config.Bind("Skin", "CrackTiles", 1.5f,
                "How many crack strips fit across the skin's texture. Higher = finer, more repeated cracks.");
        }

        /// <summary>
        /// Returns a scale for a shield prefab, which is 1 unless resizing is on and the shield is
        /// round. The target size is measured once from the ShieldSilver and ShieldBanded prefabs,
        /// and each shield's result is cached by prefab name, so setting changes only count after a
        /// restart.
        /// </summary>
        internal static float RoundShieldFactor(GameObject shieldPrefab)
        {
            // Returns 1 without caching while ObjectDB is missing or resizing is off, so a later
            // call can still measure.
            if (shieldPrefab == null || !ShieldResize.Value || ObjectDB.instance == null)
                return 1f;
            if (shieldFactors.TryGetValue(shieldPrefab.name, out float cached))
                return cached;

            if (shieldTarget < 0f)
            {
                GameObject silver = ObjectDB.instance.GetItemPrefab("ShieldSilver");
                GameObject banded = ObjectDB.instance.GetItemPrefab("ShieldBanded");
                float roundness;
                float silverFace = FaceSize(silver, out roundness);
                float bandedFace = FaceSize(banded, out roundness);
                // Set to 0 before measuring, so a failed measurement is not retried on the next
                // call.
                shieldTarget = 0f;
                if (silverFace > 0f && bandedFace > 0f)
                {
                    // Worked example: a Silver face of 0.50 and a Banded face of 0.70 with
                    // RoundShieldSize 0.75 give a target of 0.50 + 0.75 × 0.20 = 0.65.
                    // LerpUnclamped lets weights above 1 go past Banded, up to the clamp of 1.5.
                    shieldTarget = Mathf.LerpUnclamped(silverFace, bandedFace,
                        Mathf.Clamp(ShieldSizeBetween.Value, 0f, 1.5f));
                    Verbose("[Shields] Silver face " + silverFace.ToString("0.000") + ", Banded face " + bandedFace.ToString("0.000")
                        + " -> round shields are brought to " + shieldTarget.ToString("0.000"));
                }
                else Log.LogWarning("[Shields] could not measure the Silver and Banded shields; round shields keep their size.");
            }

            float factor = 1f;
            float r;
            float face = FaceSize(shieldPrefab, out r);
            // Only shields with roundness of at least RoundAspect are scaled, and the factor is
            // clamped to 0.5..2. Example: a face of 0.61 with roundness 0.97 and a target of 0.65
            // gives about 1.07, while a long shield with roundness 0.6 keeps 1.
            if (shieldTarget > 0f && face > 0f && r >= RoundAspect)
                factor = Mathf.Clamp(shieldTarget / face, 0.5f, 2f);
            shieldFactors[shieldPrefab.name] = factor;
            Verbose("[Shields] " + shieldPrefab.name + ": size " + face.ToString("0.000") + ", roundness " + r.ToString("0.00")
                + (Mathf.Abs(factor - 1f) > 0.005f ? " -> round, scaled x" + factor.ToString("0.00") : " -> size kept"));
            return factor;
        }

        // ------------------------------------------------------------------ leap

        void BindLeap()
        {
            LeapEnabled = Config.Bind("Leap", "Enabled", true,
                "Jumping while a Thunderbrand mace is in your hand launches you high into the air. Off = normal jumps.");
            LeapHeight = Config.Bind("Leap", "HeightMeters", 7.1f,
                "How high the leap carries you, in meters, measured from where you took off. 7.1 m is about 23 feet.");
            LeapForward = Config.Bind("Leap", "ForwardSpeed", 10f,
                "Extra speed (m/s) added in the direction you are moving, or facing if you stand still, when you leap, so it is a bound forward and not just a jump straight up. 0 = the leap goes as far sideways as your normal jump would.");
            LeapStamina = Config.Bind("Leap", "ExtraStaminaCost", 0f,
                "Stamina a leap costs on top of the normal jump. If you don't have it you get a normal jump instead. 0 = free.");
            LeapCooldown = Config.Bind("Leap", "CooldownSeconds", 0.5f,
                "Seconds after landing before the next jump can leap again (a jump in between is a normal jump). 0 = none.");
            LeapLanding = Config.Bind("Leap", "StrikeOnLanding", true,
                "Where you land, the same bolt of lightning (and mace impact) as the secondary attack and the thrown mace, with the same radius and lightning damage. Turn the strike itself off under [Strike] Enabled.");
            LeapTrailOn = Config.Bind("Leap", "Trail", true,
                "Arcs of lightning and sparks trail behind you during the leap. Other players who run this mod see it too (Multiplayer settings).");
            LeapTrailSize = Config.Bind("Leap", "TrailSize", 1.5f,
                "Size of the trail. 1 = about the size of your body; lower is slimmer, higher is bigger.");
            LeapLight = Config.Bind("Leap", "TrailLight", 3f,
                "Brightness of the blue light that travels with you during the leap. 0 = none.");
        }

        // ------------------------------------------------------------------ multiplayer

        void BindNet()
        {
            ShareMyEffects = Config.Bind("Multiplayer", "ShareMyEffects", true,
                "Send my thrown mace, lightning strikes, hit sparks, leap trail and shocked enemies to the other players so they see them too.");
            ShowOthersEffects = Config.Bind("Multiplayer", "ShowOthersEffects", true,
                "Show the effects other players send me: their thrown maces, strikes, hit sparks, leap trails and shocked enemies.");
        }

        /// <summary>Log line, but only while the Debug/VerboseLog setting is on.</summary>
        internal static void Verbose(string message)
        {
            // Can be called before Awake has set Log or bound VerboseLog; the message is then
            // dropped.
            if (VerboseLog != null && VerboseLog.Value && Log != null) Log.LogInfo(message);
        }

        // ------------------------------------------------------------------ setup

        void Awake()
        {
            // Log and Instance are set first, so helpers called during the rest of setup can log.
            Log = Logger;
            Instance = this;

            // Bound before every other setting, so Verbose works for the rest of Awake.
            VerboseLog = Config.Bind("Debug", "VerboseLog", false,
                "Write detailed diagnostic lines to the BepInEx log (what the mod found in the game, which other mods hook attacks, every strike and leap). Turn on when reporting a problem; leave off otherwise.");

            LightningRatio = Config.Bind("Damage", "LightningRatio", 0.5f,
                "Lightning damage added = this fraction of the base mace's total vanilla damage (blunt + slash + pierce + true). Same ratio is applied to damage per upgrade level.");
            FlatLightningBonus = Config.Bind("Damage", "FlatLightningBonus", 0f,
                "Extra flat lightning damage added on top of the ratio-based amount.");
            RecipeItem1 = Config.Bind("Recipe", "Material1", "Thunderstone",
                "Item (prefab name) needed besides the base mace: Thunder Stones, which Haldor sells. Empty = not used. Every Thunderbrand mace is forged at the same station and level as the mace it comes from, and needs that mace as well.");
            RecipeAmount1 = Config.Bind("Recipe", "Amount1", 3, "How many of Material1.");
            RecipePerLevel1 = Config.Bind("Recipe", "AmountPerUpgrade1", 1, "Extra Material1 per upgrade level.");
            RecipeItem2 = Config.Bind("Recipe", "Material2", "TrophyEikthyr",
                "Second item (prefab name) needed: Eikthyr's trophy, the stag of lightning. Empty = not used.");
            RecipeAmount2 = Config.Bind("Recipe", "Amount2", 1, "How many of Material2.");
            RecipePerLevel2 = Config.Bind("Recipe", "AmountPerUpgrade2", 0, "Extra Material2 per upgrade level.");

            GlowHeads = Config.Bind("Visuals", "GlowHeads", true,
                "Add a faint electric glow to the mace head only (the handle is left untouched).");
            GlowIntensity = Config.Bind("Visuals", "GlowIntensity", 0.12f,
                "Head glow strength. ~0.1 is a faint blue charge, ~0.3 a clear glow, 1+ starts to look like a lightsaber.");
            CrackTexture = Config.Bind("Visuals", "CrackTexture", true,
                "Head glow as glowing electric cracks (a web of branching bolts) instead of one even tint. Needs GlowHeads on.");
            CrackIntensity = Config.Bind("Visuals", "CrackIntensity", 0.5f,
                "Brightness of the electric cracks. GlowIntensity still sets the faint even charge underneath them. ~0.5 = subtle glowing cracks, ~1 = bright, 1.5+ gets very bright.");
            LightMultiplier = Config.Bind("Visuals", "LightMultiplier", 1.0f,
                "Brightness of the flickering blue light a mace gives off. 0 removes the light.");
            ArcsEnabled = Config.Bind("Visuals", "Arcs", true,
                "Arcs of lightning that jump off the mace head all the time, and flare up in a swing.");
            ArcCount = Config.Bind("Visuals", "ArcCount", 3,
                "How many arcs can be alive on one mace at a time.");
            ArcScale = Config.Bind("Visuals", "ArcScale", 1f,
                "Length and width of the arcs. Lower = small crackles, higher = long bolts.");
            SparkAmount = Config.Bind("Visuals", "SparkAmount", 1f,
                "How many sparks the mace head throws off. 0 = none.");

            TrailEnabled = Config.Bind("Trail", "Enabled", true,
                "Sparks and crackling bolts behind the head during swings (and while a thrown mace flies).");
            TrailMinSpeed = Config.Bind("Trail", "MinHeadSpeed", 3f,
                "Head speed (m/s) needed before the trail shows. Lower = trail appears earlier in a swing.");
            TrailSize = Config.Bind("Trail", "ParticleSize", 0.06f, "Size of each trail spark.");
            TrailLifetime = Config.Bind("Trail", "Lifetime", 0.3f, "How long trail sparks linger, in seconds.");
            TrailDensity = Config.Bind("Trail", "Density", 1f, "How many trail particles are spawned. 2 = twice as thick.");

            ImpactEnabled = Config.Bind("Impact", "Enabled", true,
                "Burst of sparks, a crack of lightning and a quick flash where a swing (or throw) connects. Other players see yours too (Multiplayer settings).");
            ImpactParticles = Config.Bind("Impact", "Particles", 28, "Sparks per impact.");
            ImpactLight = Config.Bind("Impact", "FlashLight", 2.5f, "Brightness of the impact flash. 0 = no light.");

            ThrowEnabled = Config.Bind("Throw", "Enabled", true, "Allow throwing and recalling Thunderbrand maces.");
            ThrowKey = Config.Bind("Throw", "ThrowKey", new KeyboardShortcut(KeyCode.F),
                "Throws the Thunderbrand mace in your hand. Press it again while the mace is out to call it back. Any key or mouse button (e.g. Mouse3, Mouse4). Set to None to disable.");
            RecallKey = Config.Bind("Throw", "RecallKey", new KeyboardShortcut(KeyCode.F),
                "Calls the thrown mace back to your hand; it hits enemies on the way. Same key as the throw by default; give it its own key to separate them. Set to None to disable.");
            ThrowKeyAlsoRecalls = Config.Bind("Throw", "ThrowKeyAlsoRecalls", true,
                "Pressing the throw key while a mace is out also calls it back.");
            ThrowStamina = Config.Bind("Throw", "StaminaCost", 15f, "Stamina used per throw.");
            ThrowSpeed = Config.Bind("Throw", "ThrowSpeed", 32f, "Flight speed in m/s.");
            ThrowRange = Config.Bind("Throw", "Range", 40f, "Distance in meters before the mace drops.");
            ReturnSpeed = Config.Bind("Throw", "ReturnSpeed", 45f, "Top speed of the mace flying home, in m/s.");
            ThrowDamageMultiplier = Config.Bind("Throw", "DamageMultiplier", 1f,
                "Thrown hit damage relative to a normal swing of the same mace (lightning included).");
            SpinSpeed = Config.Bind("Throw", "SpinDegreesPerSecond", 540f,
                "Tumble speed while flying. 0 = flies head-first.");
            AutoRecallSeconds = Config.Bind("Throw", "AutoRecallSeconds", 15f,
                "A mace stuck in the ground flies back by itself after this many seconds. 0 = only when you recall it.");
            ThrowAnimationEnabled = Config.Bind("Throw", "PlayThrowAnimation", true,
                "Play a throwing animation and release the mace at the end of it.");
            ThrowAnimationName = Config.Bind("Throw", "ThrowAnimation", "spear_throw",
                "Animator trigger used for the throw. spear_throw is vanilla's spear throw.");
            ThrowReleaseDelay = Config.Bind("Throw", "ReleaseDelay", 0.7f,
                "Seconds between the throw animation starting and the mace leaving your hand.");
            RecallEmote = Config.Bind("Throw", "RecallEmote", "point",
                "Emote played while you call the mace back: an arm stretched out to catch it. Vanilla emote names: "
                + "point, wave, challenge, cheer, comfort, flex... Empty = no animation. Standing still lets it play fully; moving ends an emote.");
            RecallDelay = Config.Bind("Throw", "RecallDelay", 0.3f,
                "Seconds the mace hangs and shudders before it flies back, so the arm is out first.");

            StrikeEnabled = Config.Bind("Strike", "Enabled", true,
                "A bolt of lightning (with thunder) where the secondary attack lands and where a thrown mace first hits something.");
            StrikeOnSecondary = Config.Bind("Strike", "OnSecondaryAttack", true,
                "Strike where the secondary (smash) attack lands.");
            StrikeOnThrow = Config.Bind("Strike", "OnThrownHit", true,
                "Strike where a thrown mace first touches an enemy or the world.");
            MaceImpactOnThrow = Config.Bind("Strike", "MaceImpactOnThrownHit", true,
                "Where a thrown mace first lands (or a leap comes down) also play the mace's own smash effects: its ground and hit effects and whatever the smash spawns. "
                + "They always lie flat (horizontal), whatever the ground or the mace's angle. The log lists them as [MaceImpact].");
            StrikeRadius = Config.Bind("Strike", "Radius", 4f, "Strike radius in meters.");
            StrikeDamageMultiplier = Config.Bind("Strike", "DamageMultiplier", 1f,
                "Strike lightning damage as a multiple of the mace's own lightning damage. Enemies at the edge of the strike take less.");
            StrikePush = Config.Bind("Strike", "PushForce", 40f, "How hard the strike shoves enemies away.");
            StrikeLight = Config.Bind("Strike", "FlashLight", 5f, "Brightness of the flash. 0 = none.");
            StrikeEffectLifetime = Config.Bind("Strike", "EffectLifetime", 5f,
                "How long the ground a strike hits keeps crackling with electricity, in seconds.");
            StrikeUseVanillaEffects = Config.Bind("Strike", "UseVanillaEffects", true,
                "Also play the sounds and effects of the game's own lightning (see VanillaEffects) on top of the strike.");
            StrikeVanillaEffects = Config.Bind("Strike", "VanillaEffects", "fx_eikthyr_stomp,fx_Lightning",
                "Comma separated names of the game's effect prefabs to play at a strike. Names the game doesn't have are skipped (the log says so with Debug/VerboseLog on). Empty = none.");

            // PatchAll applies the attribute patches under PluginGuid as the Harmony id.
            // ShieldAttachPatch.Apply is then called explicitly on the same instance.
            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
            ShieldAttachPatch.Apply(harmony);

            // These Bind methods create the entries that ResetLookSettingsOnce reads, so they must
            // run before it.
            BindCloning();
            BindShields();
            BindArmor();
            BindGear();
            BindSecondary();
            BindNet();
            BindShock();
            BindLeap();

            ResetLookSettingsOnce();

            // AddMaces runs when Jotunn reports the vanilla prefabs ready, so clones are built
            // after the game's own items exist, not during Awake.
            PrefabManager.OnVanillaPrefabsAvailable += AddMaces;
            Logger.LogInfo("Mace Thunderbrand loaded. Maces register through Jotunn.");
        }

        /// <summary>
        /// Once per ConfigVersion, sets the saved glow and crack settings back to this version's
        /// defaults.
        /// </summary>
        void ResetLookSettingsOnce()
        {
            try
            {
                // ConfigVersion records which reset has run. Below 2, the tile counts and the mace
                // glow and crack strength are reset as well; below 3, only the armor, cape, shield
                // and skin intensities; at 3 or above, nothing changes. Example: a version 0
                // config resets fourteen entries, a version 2 config eight.
                ConfigEntry<int> version = Config.Bind("Debug", "ConfigVersion", 0,
                    "Internal: used to bring old saved settings up to date after an update. Leave it alone.");
                if (version.Value >= 3) return;
                List<ConfigEntryBase> keys = new List<ConfigEntryBase>();
                if (version.Value < 2)
                {
                    keys.Add(GlowIntensity);
                    keys.Add(CrackIntensity);
                    keys.Add(ArmorSettings.CrackTiles);
                    keys.Add(CapeSettings.CrackTiles);
                    keys.Add(ShieldCrackTiles);
                    keys.Add(SkinCrackTiles);
                }
                keys.Add(ArmorSettings.CrackIntensity);
                keys.Add(ArmorSettings.GlowIntensity);
                keys.Add(CapeSettings.CrackIntensity);
                keys.Add(CapeSettings.GlowIntensity);
                keys.Add(ShieldCrackIntensity);
                keys.Add(ShieldGlowIntensity);
                keys.Add(SkinCrackIntensity);
                keys.Add(SkinGlowIntensity);
                foreach (ConfigEntryBase entry in keys)
                    if (entry != null) entry.BoxedValue = entry.DefaultValue;
                // The version is raised and the file saved at once, so the reset runs only once
                // per config file.
                version.Value = 3;
                Config.Save();
                Logger.LogInfo("Brought the saved glow and crack settings up to this version's defaults.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not update old saved settings: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Unity calls this after every script's Update in the frame, so GearGlow.Size runs after
        /// the frame's other updates.
        /// </summary>
        void LateUpdate()
        {
            GearGlow.Size();
        }

        /// <summary>
        /// Runs once per physics step, so Leap.FixedTick follows the physics rate rather than the
        /// frame rate.
        /// </summary>
        void FixedUpdate()
        {
            Leap.FixedTick();
        }

        /// <summary>
        /// The helper ticks run every frame before the throw input checks, so they still run when
        /// throwing is off or input is not allowed.
        /// </summary>
        void Update()
        {
            SecondaryPriorityPatch.RestoreStale();
            ThunderbrandNet.Tick();
            GearGlow.Tick();
            Leap.Tick();
            if (!ThrowEnabled.Value || !ThrowSystem.InputAllowed()) return;

            Player player = Player.m_localPlayer;
            // The active thrown mace is read once, before the key checks. A throw started by this
            // press therefore cannot also be recalled in the same frame when ThrowKey and
            // RecallKey are the same key.
            ThrownThunderbrand active = ThrowSystem.Active;
            if (ThrowKey.Value.IsDown())
            {
                if (active != null)
                {
                    // With ThrowKeyAlsoRecalls off, the throw key does nothing while a mace is
                    // out; only RecallKey brings it back.
                    if (ThrowKeyAlsoRecalls.Value) active.StartRecall();
                }
                else ThrowSystem.TryThrow(player);
            }
            if (active != null && RecallKey.Value.IsDown()) active.StartRecall();
        }

        // ------------------------------------------------------------------ content

        void AddMaces()
        {
            // With modded items on, keep listening so maces that show up later are cloned too;
            // whatever already has a Thunderbrand version is skipped.
            if (!CloneModdedItems.Value)
                PrefabManager.OnVanillaPrefabsAvailable -= AddMaces;

            // Starts from a copy of MaceDef.All, so DiscoverMaces can append without changing the
            // built-in list. known holds the base names already listed, so no base is added twice.
            List<MaceDef> defs = new List<MaceDef>(MaceDef.All);
            HashSet<string> known = new HashSet<string>();
            foreach (MaceDef d in defs) known.Add(d.BaseName);
            DiscoverMaces(defs, known);

            // Only bases that exist in this game and have no _Thunderbrand prefab in Jotunn yet
            // are made, so later runs of the event clone only new arrivals. With none left, the
            // method returns before touching the spark material or the log.
            List<MaceDef> todo = new List<MaceDef>();
            foreach (MaceDef d in defs)
            {
                if (FindItemPrefab(d.BaseName) != null &&
                    PrefabManager.Instance.GetPrefab(d.BaseName + "_Thunderbrand") == null)
                    todo.Add(d);
            }
            if (todo.Count == 0) return;

            // Spark material borrowed from the torch's particles.
            SparkMaterial = PickMaterial(PrefabManager.Instance.GetPrefab("Torch"));

            // Each clone is made inside its own try, so a failing base logs a warning and the rest
            // continue. auto counts the clones whose MaceDef is not marked Known.
            int made = 0, auto = 0;
            foreach (MaceDef def in todo)
            {
                try
                {
                    if (MakeMace(def))
                    {
                        made++;
                        if (!def.Known) auto++;
                    }
                }
                catch (Exception ex) { Logger.LogWarning("[Maces] " + def.BaseName + " could not be cloned: " + ex.GetType().Name + ": " + ex.Message); }
            }
            Logger.LogInfo("Registered " + made + " thunderbrand maces (" + auto + " found in the game, the rest from the built-in list).");
            // madeNames is never cleared, so each later run logs every clone made so far.
            Logger.LogInfo("[Maces] " + string.Join("; ", madeNames.ToArray()));
        }

        /// <summary>
        /// A case-sensitive test: the exact name Club, or a name starting with Mace or Sledge.
        /// Example: 'MaceIron' and 'SledgeIron' pass, while 'club' and 'IronMace' do not.
        /// </summary>
        static bool VanillaMaceName(string name)
        {
            return name == "Club" || name.StartsWith("Mace") || name.StartsWith("Sledge");
        }

        /// <summary>
        /// Adds the prefabs named in Maces/ExtraMaces and, with Maces/CloneEveryMace on, every
        /// one- or two-handed club-skill weapon the built-in list does not cover. Weapons other mods
        /// add are left out unless Cloning/CloneModdedItems is on.
        /// </summary>
        void DiscoverMaces(List<MaceDef> defs, HashSet<string> known)
        {
            // ExtraMaces entries are added first and bypass the weapon-type, name, exclude and
            // recipe checks. Here they only need to exist in the game; MakeMace still applies its
            // own lightning and model checks.
            List<string> skipped = new List<string>();

            foreach (string part in (MacesExtra.Value ?? "").Split(','))
            {
                string name = part.Trim();
                // Blank entries and names already known are ignored, so listing a built-in mace
                // again adds nothing.
                if (name.Length == 0 || known.Contains(name)) continue;
                GameObject prefab = FindItemPrefab(name);
                if (prefab == null)
                {
                    Logger.LogInfo("[Maces] ExtraMaces: " + name + " is not in this game");
                    continue;
                }
                defs.Add(MaceDef.Auto(name, AutoDisplayName(prefab, name)));
                known.Add(name);
            }

            // With CloneEveryMace off, only the built-in list and ExtraMaces are used.
            if (!MacesCloneAll.Value) return;

            Dictionary<string, Recipe> recipes = RecipeIndex();
            List<GameObject> all = AllItemPrefabs();
            foreach (GameObject g in all)
            {
                ItemDrop drop = g != null ? g.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                var cand = drop.m_itemData.m_shared;
                // Only one- or two-handed weapons of the Clubs skill qualify. Names already known,
                // or ending with _Thunderbrand, are skipped.
                bool isWeapon = cand.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                                cand.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                if (!isWeapon || cand.m_skillType != Skills.SkillType.Clubs) continue;
                if (known.Contains(g.name) || g.name.EndsWith("_Thunderbrand")) continue;
                // Without CloneModdedItems, only Club and names starting with Mace or Sledge pass.
                // This is how other mods' weapons are told apart here.
                if (!VanillaMaceName(g.name) && !CloneModdedItems.Value) continue;

                // Items that already deal lightning (the Thunderblood maces, Storm Star) need no clone.
                if (AlreadyElectric(cand)) continue;

                // Excluded names, and, with RequireRecipe on, names missing from the cached recipe
                // index, go to the skipped list instead of being cloned.
                bool hasRecipe = recipes.ContainsKey(g.name);
                if (NameExcluded(g.name) || (CloneRequireRecipe.Value && !hasRecipe))
                {
                    skipped.Add(g.name);
                    continue;
                }
                defs.Add(MaceDef.Auto(g.name, AutoDisplayName(g, g.name)));
                known.Add(g.name);
            }

            // The count includes ExtraMaces entries, because it is everything added beyond
            // MaceDef.All.
            Verbose("[Maces] looked through " + all.Count + " item prefabs: " + (defs.Count - MaceDef.All.Length) + " more maces to clone");
            if (skipped.Count > 0 && !macesLeftLogged)
            {
                macesLeftLogged = true;
                // At most the first 60 skipped names are logged.
                if (skipped.Count > 60) skipped.RemoveRange(60, skipped.Count - 60);
                Verbose("[Maces] club-skill weapons left alone (add a name to Maces/ExtraMaces to clone one anyway): " + string.Join(" ", skipped.ToArray()));
            }
        }

        /// <summary>
        /// A weapon counts as electric when its base or per-level lightning damage is above 0.01,
        /// so tiny float leftovers do not count. Such weapons are neither discovered nor cloned.
        /// </summary>
        static bool AlreadyElectric(ItemDrop.ItemData.SharedData sh)
        {
            return sh.m_damages.m_lightning > 0.01f || sh.m_damagesPerLevel.m_lightning > 0.01f;
        }

        /// <summary>
        /// Builds one clone in order: check the base, clone it, add lightning, give it a unique
        /// display name, split the head for the glow, add the head components, register it with
        /// Jotunn, then add the recipe and record the pair in CloneBases. Returns false, without
        /// throwing, when a check fails before cloning.
        /// </summary>
        bool MakeMace(MaceDef def)
        {
            GameObject baseMace = FindItemPrefab(def.BaseName);
            if (baseMace == null)
            {
                Logger.LogWarning("Missing base mace " + def.BaseName);
                return false;
            }

            string newName = def.BaseName + "_Thunderbrand";
            // A clone that Jotunn already knows is not made twice.
            if (PrefabManager.Instance.GetPrefab(newName) != null) return false;

            ItemDrop baseDrop = baseMace.GetComponent<ItemDrop>();
            if (baseDrop != null && baseDrop.m_itemData != null && baseDrop.m_itemData.m_shared != null
                && AlreadyElectric(baseDrop.m_itemData.m_shared))
            {
                Verbose("[Maces] " + def.BaseName + " already does lightning damage; left alone");
                return false;
            }

            // A mace found automatically is only used when its weapon model can be measured.
            if (!def.Known)
            {
                // Discovered bases need an attach child whose meshes Measure can size. Built-in
                // ones are cloned without this check.
                Transform attach = baseMace.transform.Find("attach");
                if (attach == null || !Measure(attach, -1).Valid)
                {
                    Verbose("[Maces] " + def.BaseName + " has no mace model this mod can use; skipped");
                    return false;
                }
            }

            GameObject prefab = CloneItem(newName, def.BaseName, baseMace);
            if (prefab == null) return false;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            // Lightning scales with the mace's own physical damage.
            float baseTotal = TotalPhysical(shared.m_damages);
            // Lightning is derived from the clone's damage values, which at this point still match
            // the base's.
            float baseTotalPerLevel = TotalPhysical(shared.m_damagesPerLevel);

            // Worked example: 35 blunt and 6 blunt per level, with LightningRatio 0.5 and no flat
            // bonus, give 17.5 lightning and 3 per level. The base amount is raised to at least 1,
            // the per-level amount is not, and the flat bonus goes into the base amount only.
            float lightning = baseTotal * LightningRatio.Value + FlatLightningBonus.Value;
            if (lightning < 1f) lightning = 1f;
            float lightningPerLevel = baseTotalPerLevel * LightningRatio.Value;

            // Added onto any lightning already present, which is at most 0.01 because electric
            // bases were turned away above.
            shared.m_damages.m_lightning += lightning;
            shared.m_damagesPerLevel.m_lightning += lightningPerLevel;

            // Only built-in entries look up the localized name here; discovered ones use
            // def.DisplayName.
            string own = def.Known ? LocalizedName(baseMace) : null;
            string displayName = !string.IsNullOrEmpty(own) ? ("Thunderbrand " + own) : def.DisplayName;
            // A repeated display name gets the humanized base name in brackets, then a counter
            // from 2 upward until the name is unused. Example: a second 'Thunderbrand Iron Mace'
            // from base MaceIronB becomes 'Thunderbrand Iron Mace (Mace Iron B)', and a third
            // would get '(Mace Iron B 2)'.
            if (!shownNames.Add(displayName))
            {
                string extended = displayName + " (" + Humanize(def.BaseName) + ")";
                for (int i = 2; !shownNames.Add(extended); i++) extended = displayName + " (" + Humanize(def.BaseName) + " " + i + ")";
                Logger.LogInfo("[Maces] " + def.BaseName + " has the same name as another Thunderbrand mace; it is listed as '" + extended + "'");
                displayName = extended;
            }
            madeNames.Add(displayName + " <- " + def.BaseName);

            // The plain display name replaces the base's name token, and the description reuses
            // it.
            shared.m_name = displayName;
            shared.m_description = displayName + ": the weight and reach of the mace it was made from, charged with lightning.";

            // MaceShape.Read measures the head on the clone's attach root, starting from
            // def.HeadStart. For built-in maces with a valid shape, a per-mace HeadGlow setting
            // whose default is the measured start replaces it. The first run therefore writes the
            // measured value to the config, and later edits override it.
            MaceShape shape = MaceShape.Read(AttachRoot(prefab), def.HeadStart);
            float start = shape.Start;
            if (def.Known && shape.Valid)
            {
                start = Config.Bind("HeadGlow", def.BaseName + "_HeadStart", shape.Start,
                    "Where the head begins along the mace (0 = handle end, 1 = the striking end). Glow starts here, so the handle stays unlit. Raise it if the handle glows, lower it if the base of the head doesn't.").Value;
            }
            HeadInfo head = shape.Head(start);
            // With GlowHeads off, the mesh stays whole; the head components are still added below.
            if (GlowHeads.Value)
            {
                int parts = GlowHeadOnly(AttachRoot(prefab), head);
                Verbose(newName + ": head glow parts " + parts);
            }

            AddHeadComponents(prefab, head);

            // The item is registered with Jotunn before its recipe is made, because the recipe
            // refers to the clone's ItemDrop.
            ItemManager.Instance.AddItem(new CustomItem(prefab, true));

            // Station and level come from the base's recipe when it has one, and from the MaceDef
            // defaults otherwise.
            StationFor(def.BaseName, def.Station, def.StationLevel, out string station, out int level);
            AddThunderbrandRecipe(drop, def.BaseName, station, level);

            // CloneBases gets the pair once the item is registered, even when
            // AddThunderbrandRecipe skipped the recipe.
            CloneBases[newName] = def.BaseName;
            Verbose("Registered " + newName + ": base " + baseTotal + " -> +" + shared.m_damages.m_lightning + " lightning.");
            return true;
        }

        /// <summary>
        /// Sums m_damage, blunt, slash and pierce. Every other damage type, lightning included, is
        /// left out.
        /// </summary>
        static float TotalPhysical(HitData.DamageTypes d)
        {
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce;
        }

        void AddThunderbrandRecipe(ItemDrop result, string baseName, string stationName, int stationLevel)
        {
            // A missing station falls back to the prefab named forge. A missing result, base item
            // or forge skips the recipe with a warning, leaving the clone registered without a
            // recipe from this method.
            ItemDrop baseItem = Item(baseName);
            CraftingStation station = Station(stationName);
            if (station == null && stationName != "forge") station = Station("forge");
            if (result == null || baseItem == null || station == null)
            {
                Logger.LogWarning("Recipe skipped for " + baseName);
                return;
            }

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // The base item is always the first requirement: one per craft, and none extra per
            // upgrade. The two configured materials follow when they can be found.
            reqs.Add(Req(baseItem, 1, 0));
            AddMaterial(reqs, RecipeItem1.Value, RecipeAmount1.Value, RecipePerLevel1.Value);
            AddMaterial(reqs, RecipeItem2.Value, RecipeAmount2.Value, RecipePerLevel2.Value);

            string recipeKey = result.gameObject.name + "_recipe";
            // The key is the clone's prefab name plus _recipe, so a second call for the same clone
            // adds nothing.
            if (!recipesMade.Add(recipeKey)) return;

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeKey;
            recipe.m_item = result;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_resources = reqs.ToArray();
            recipe.m_craftingStation = station;
            // The recipe is built by hand and handed to Jotunn as a CustomRecipe, and repairs use
            // the same station.
            recipe.m_minStationLevel = stationLevel;
            recipe.m_repairStation = station;

            ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, true, true));
        }

        /// <summary>
        /// A name that is empty or only spaces, or an amount of zero or less, leaves the material
        /// out silently. Example: Amount2 set to 0 drops Material2 from every recipe.
        /// </summary>
        static void AddMaterial(List<Piece.Requirement> reqs, string name, int amount, int perLevel)
        {
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0 || amount <= 0) return;
            GameObject prefab = FindItemLoose(name.Trim());
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                // Missing names are remembered as typed, so the warning appears once per name
                // however many clones are made.
                if (missingMaterials.Add(name))
                    Log.LogWarning("[Recipe] the item '" + name + "' is not in this game; it is left out of the Thunderbrand recipes (change it under [Recipe]).");
                return;
            }
            reqs.Add(Req(item, amount, perLevel));
        }

        /// <summary>
        /// Resolves through FindItemPrefab, so both Jotunn's registry and the scanned index count.
        /// </summary>
        static ItemDrop Item(string name)
        {
            GameObject g = FindItemPrefab(name);
            return g != null ? g.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Looked up by prefab name through Jotunn. Returns null when the prefab is missing or has
        /// no CraftingStation.
        /// </summary>
        static CraftingStation Station(string name)
        {
            GameObject g = PrefabManager.Instance.GetPrefab(name);
            return g != null ? g.GetComponent<CraftingStation>() : null;
        }

        static Piece.Requirement Req(ItemDrop item, int amount, int perLevel)
        {
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };
        }

        // ------------------------------------------------------------------ visuals and trail

        internal static Material PickMaterial(GameObject root)
        {
            // Walks every ParticleSystemRenderer under root, inactive ones included. Returns the
            // first material whose renderer name holds flame or fire, otherwise the first non-null
            // material found, or null.
            if (root == null) return null;
            Material fallback = null;
            foreach (ParticleSystemRenderer r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null) continue;
                string n = r.name.ToLowerInvariant();
                if (n.Contains("flame") || n.Contains("fire")) return r.sharedMaterial;
                if (fallback == null) fallback = r.sharedMaterial;
            }
            return fallback;
        }

        void AddHeadComponents(GameObject mace, HeadInfo head)
        {
            // Components go on the attach root, the same transform the head points were measured
            // against.
            Transform attach = AttachRoot(mace);
            // An unmeasured head gets no components, but the clone stays registered.
            if (!head.Valid)
            {
                Logger.LogWarning(mace.name + ": could not measure the head; no arcs, trail or throw for it.");
                return;
            }

            // An existing component is reused instead of being added a second time.
            ThunderbrandHead comp = attach.gameObject.GetComponent<ThunderbrandHead>();
            if (comp == null) comp = attach.gameObject.AddComponent<ThunderbrandHead>();
            comp.BaseLocal = head.Base;
            comp.TipLocal = head.Tip;

            ThunderbrandArcs arcs = attach.gameObject.GetComponent<ThunderbrandArcs>();
            if (arcs == null) arcs = attach.gameObject.AddComponent<ThunderbrandArcs>();
            // A null point list becomes an empty array, so Points is never null.
            arcs.Points = head.Points ?? new Vector3[0];
            arcs.Center = head.Center;
            arcs.Radius = head.Radius;
        }

        /// <summary>
        /// Uses the weapon's own equiped/trail base and tip markers and returns their positions in
        /// attach-local space. Returns false when either is missing, or when they lie within 1 cm
        /// of each other (squared distance 0.0001).
        /// </summary>
        internal static bool TrailHead(Transform attach, out Vector3 b, out Vector3 t)
        {
            b = Vector3.zero;
            t = Vector3.zero;
            if (attach == null) return false;
            Transform baseT = attach.Find("equiped/trail/base");
            Transform tipT = attach.Find("equiped/trail/tip");
            if (baseT == null || tipT == null) return false;
            Matrix4x4 m = attach.worldToLocalMatrix;
            b = m.MultiplyPoint3x4(baseT.position);
            t = m.MultiplyPoint3x4(tipT.position);
            return (t - b).sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Takes, in order, a child named attach, then attach_skin, then the first child, then the
        /// item's own transform, so the result is never null.
        /// </summary>
        internal static Transform AttachRoot(GameObject item)
        {
            Transform attach = item.transform.Find("attach");
            if (attach == null) attach = item.transform.Find("attach_skin");
            if (attach == null && item.transform.childCount > 0) attach = item.transform.GetChild(0);
            return attach != null ? attach : item.transform;
        }

        /// <summary>
        /// Box around a model in attach-local space, built by Measure. Axis is the measured axis,
        /// Min and Max are the extent along it, and Center and Size describe the whole box. Valid
        /// is false for the default value.
        /// </summary>
        internal struct Span
        {
            public bool Valid;
            public int Axis;
            public float Min;
            public float Max;
            public Vector3 Center;
            public Vector3 Size;
            /// <summary>Widest extent on an axis perpendicular to Axis.</summary>
            public float Width
            {
                get
                {
                    float w = 0f;
                    for (int i = 0; i < 3; i++) if (i != Axis && Size[i] > w) w = Size[i];
                    return w;
                }
            }
        }

        /// <summary>
        /// Describes the head for GlowHeadOnly and AddHeadComponents. Span and Start place the glow
        /// cut, and TipSign tells which end of the axis is the striking end. Base, Tip, Center,
        /// Radius and Points go to the head components.
        /// </summary>
        internal struct HeadInfo
        {
            public bool Valid;
            public Span Span;
            public float TipSign;
            public float Start;
            public Vector3 Base;
            public Vector3 Tip;
            public Vector3 Center;
            public float Radius;
            public Vector3[] Points;
        }

        /// <summary>Extent of the mace's own meshes in the attach's local space, along one axis (-1 = the longest one).</summary>
        internal static Span Measure(Transform root, int axis)
        {
            // The box is built from all eight corners of each mesh's own bounds, carried into root
            // space, so rotated or scaled children are covered. Meshes under a ParticleSystem are
            // left out.
            Span none = default;
            bool any = false;
            Bounds box = default;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                if (mf.GetComponentInParent<ParticleSystem>() != null) continue; // the built-in flame and sparks
                Matrix4x4 local = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = local.MultiplyPoint3x4(corner);
                    // The first corner seeds the box with zero size, and later corners grow it.
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            if (!any) return none;

            Vector3 size = box.size;
            // For axis -1 the longest side wins, with ties going to the lower axis. Example: size
            // (0.1, 0.9, 0.12) picks axis 1.
            if (axis < 0)
            {
                axis = 0;
                if (size.y > size[axis]) axis = 1;
                if (size.z > size[axis]) axis = 2;
            }
            // A span thinner than 1 cm on the chosen axis counts as invalid.
            if (size[axis] < 0.01f) return none;

            var s = new Span();
            s.Valid = true;
            s.Axis = axis;
            s.Min = box.min[axis];
            s.Max = box.max[axis];
            s.Center = box.center;
            s.Size = size;
            return s;
        }

        /// <summary>
        /// Splits each mesh under the attach root at a plane across the span axis. Triangles on the
        /// handle side stay on the original renderer, and those on the head side move to a new
        /// child renderer with emissive copies of its materials. Returns how many meshes got a glow
        /// child.
        /// </summary>
        int GlowHeadOnly(Transform attach, HeadInfo head)
        {
            if (!head.Valid) return 0;
            Span span = head.Span;
            // Worked example: a span from -0.1 to 0.9 (length 1.0) with Start 0.7 puts the cut at
            // 0.6 when TipSign is positive, so triangles centred at 0.6 or beyond glow. With a
            // negative TipSign the cut is 0.9 - 0.7 = 0.2, and triangles centred at 0.2 or below
            // glow.
            float len = span.Max - span.Min;
            // From where the glow begins, towards the tip end only, so the handle stays unlit.
            float cut = head.TipSign >= 0f
                ? span.Min + head.Start * len
                : span.Max - head.Start * len;

            int painted = 0;
            // No crack map is fetched when CrackTexture is off; every material then gets the even
            // tint.
            CrackMap cracks = CrackTexture.Value ? CrackSource.Get() : null;
            // The mesh filters are listed before the loop, so the glow children created inside it
            // are not split again.
            foreach (MeshFilter mf in new List<MeshFilter>(attach.GetComponentsInChildren<MeshFilter>(true)))
            {
                MeshRenderer renderer = mf.GetComponent<MeshRenderer>();
                Mesh original = mf.sharedMesh;
                if (renderer == null || original == null) continue;
                if (mf.GetComponentInParent<ParticleSystem>() != null) continue; // the built-in flame and sparks
                if (!original.isReadable)
                {
                    // A mesh that can't be read is rebuilt as a readable copy; one that can't be
                    // rebuilt either is skipped, and the log says so.
                    Mesh copy = MeshReadback.MakeReadable(original);
                    if (copy == null)
                    {
                        Logger.LogWarning("Mesh " + original.name + " is not readable and could not be read back; head glow skipped for it.");
                        continue;
                    }
                    Verbose("[Readback] " + original.name + ": rebuilt " + copy.vertexCount + " vertices, " + copy.subMeshCount + " submeshes");
                    original = copy;
                }
                // Each vertex is moved into attach space and only its coordinate on the span axis
                // is kept, the same space and axis the cut was computed in.
                Matrix4x4 toLocal = attach.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Vector3[] verts = original.vertices;
                float[] coord = new float[verts.Length];
                for (int i = 0; i < verts.Length; i++) coord[i] = toLocal.MultiplyPoint3x4(verts[i])[span.Axis];

                // Makes two full copies of the mesh, whose triangle lists are then changed, so
                // vertex data and submesh count stay identical to the original. DontSave also
                // keeps these runtime meshes from being unloaded as unused assets.
                Mesh handleMesh = UnityEngine.Object.Instantiate(original);
                Mesh headMesh = UnityEngine.Object.Instantiate(original);
                handleMesh.name = original.name + "_thunderbrand_handle";
                headMesh.name = original.name + "_thunderbrand_head";
                handleMesh.hideFlags |= HideFlags.DontSave;
                headMesh.hideFlags |= HideFlags.DontSave;

                bool any = false;
                for (int s = 0; s < original.subMeshCount; s++)
                {
                    int[] idx = original.GetTriangles(s);
                    List<int> handle = new List<int>();
                    List<int> glow = new List<int>();
                    for (int t = 0; t + 2 < idx.Length; t += 3)
                    {
                        // Each triangle goes whole to one side, by its centroid on the axis, so no
                        // triangle is cut and the seam follows triangle edges.
                        float c = (coord[idx[t]] + coord[idx[t + 1]] + coord[idx[t + 2]]) / 3f;
                        bool inGlow = head.TipSign >= 0f ? c >= cut : c <= cut;
                        List<int> list = inGlow ? glow : handle;
                        list.Add(idx[t]);
                        list.Add(idx[t + 1]);
                        list.Add(idx[t + 2]);
                    }
                    handleMesh.SetTriangles(handle, s);
                    headMesh.SetTriangles(glow, s);
                    if (glow.Count > 0) any = true;
                }
                // A mesh with no triangle past the cut keeps its original mesh and gets no child.
                if (!any) continue;

                // The original filter now draws only the handle part. The child draws the head
                // part; it sits at zero offset under the same transform, so both halves line up.
                mf.sharedMesh = handleMesh;

                var child = new GameObject("ThunderbrandHeadGlow");
                child.layer = mf.gameObject.layer;
                child.transform.SetParent(mf.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = headMesh;
                MeshRenderer glowRenderer = child.AddComponent<MeshRenderer>();
                glowRenderer.shadowCastingMode = renderer.shadowCastingMode;
                glowRenderer.receiveShadows = renderer.receiveShadows;

                Material[] src = renderer.sharedMaterials;
                Material[] mats = new Material[src.Length];
                // The glow colour is a fixed blue scaled by GlowIntensity; at 0.12 it is (0.03,
                // 0.066, 0.12). The crack colour passed to CrackPaint is half of that.
                Color glowColor = new Color(0.25f, 0.55f, 1f) * GlowIntensity.Value;
                Color crackColor = glowColor * 0.5f;
                for (int i = 0; i < src.Length; i++)
                {
                    if (src[i] == null) continue;
                    // Each material is copied, so the base mace keeps its own look. Material i
                    // goes with submesh i, which is why a crack map is only built while i is below
                    // the head mesh's submesh count.
                    Material custom = new Material(src[i]);
                    custom.hideFlags |= HideFlags.DontSave;
                    custom.EnableKeyword("_EMISSION");
                    bool used = false;
                    if (cracks != null && i < headMesh.subMeshCount && custom.HasProperty("_EmissionMap"))
                    {
                        Texture2D map = CrackPaint.Build(src[i].mainTexture, headMesh, i, cracks, crackColor, CrackIntensity.Value, 1f, 512);
                        if (map != null)
                        {
                            custom.SetTexture("_EmissionMap", map);
                            // With the crack map as the emission texture, the emission colour is
                            // set to white so the map's colours are used unscaled.
                            if (custom.HasProperty("_EmissionColor")) custom.SetColor("_EmissionColor", Color.white);
                            used = true;
                        }
                    }
                    // No crack texture, a submesh it does not cover, or no emission map to read on,
                    // the plain even glow goes on instead.
                    if (!used && custom.HasProperty("_EmissionColor")) custom.SetColor("_EmissionColor", glowColor);
                    if (cracks != null)
                        Verbose("[Crack] " + original.name + " material " + i + " (" + (src[i] != null ? src[i].name : "?")
                            + "): " + (used ? "electric cracks applied" : "no emission map on this shader, using the even tint"));
                    mats[i] = custom;
                }
                // A null source material leaves a null slot in the same position, so the indices
                // still match the submeshes.
                glowRenderer.sharedMaterials = mats;
                painted++;
            }
            return painted;
        }

        // ------------------------------------------------------------------ secondary attack

        void BindSecondary()
        {
            // SyncTwoHanded reads both two-handed settings each time it runs.
            SecondaryPriority = Config.Bind("Secondary", "PriorityOverOtherMods", true,
                "While a Thunderbrand mace is held, the secondary attack button (middle mouse) always swings the mace's own secondary attack. Other mods' special attacks that take over that button "
                + "(NorseDemigods' Crush, Ice Shards and so on) are skipped. Off = those mods may take it over, as before.");
            TwoHandedSecondaryFrom = Config.Bind("Secondary", "TwoHandedSecondaryFrom", "auto",
                "Where the two-handed Thunderbrand maces (the sledges) get their secondary attack, the one on the middle mouse button. auto = the secondary attack of the Flametal Sledgehammer, found in "
                + "the game by name. Or give the prefab name of another item to copy its secondary attack, or none to leave the sledges' secondary as the game has it. Applies each "
                + "time you enter a world.");
            TwoHandedMainAttack = Config.Bind("Secondary", "TwoHandedMainAttack", "auto",
                "Which main attack (left mouse) the two-handed Thunderbrand maces swing. auto = the one of the plain sledge they were made from, except that a sledge whose main attack is just the "
                + "ground slam, or which holds its weapon differently from the Flametal Sledgehammer, gets the Flametal Sledgehammer's main attack so both buttons play. flametal = always the Flametal "
                + "Sledgehammer's. own = always the plain sledge's. Applies each time you enter a world.");
        }

        /// <summary>
        /// Log helper that returns the attack's animation name, or 'none' for a null attack or one
        /// without an animation.
        /// </summary>
        internal static string AttackName(Attack attack)
        {
            return attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation) ? attack.m_attackAnimation : "none";
        }

        /// <summary>
        /// Gives the two-handed Thunderbrand maces their attacks: the secondary from the Flametal
        /// Sledgehammer (or the item named in the config), the main one from the plain sledge or the
        /// Flametal Sledgehammer, as TwoHandedMainAttack says.
        /// </summary>
        internal static void SyncTwoHanded()
        {
            // Returns early before any clone exists or while ObjectDB has no item list. It can run
            // again: each run rewrites the attacks, but only the first run logs.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || CloneBases.Count == 0)
                return;

            // A null setting behaves like auto. 'none', in any case, skips the search, so only the
            // main attack is set, from the plain sledge, and the secondary is left as it is.
            string setting = TwoHandedSecondaryFrom != null && TwoHandedSecondaryFrom.Value != null ? TwoHandedSecondaryFrom.Value.Trim() : "auto";
            bool none = setting.Equals("none", StringComparison.OrdinalIgnoreCase);
            string mainSetting = TwoHandedMainAttack != null && TwoHandedMainAttack.Value != null ? TwoHandedMainAttack.Value.Trim().ToLowerInvariant() : "auto";
            ItemDrop.ItemData.SharedData source = null;
            string sourceName = null;
            if (!none)
                source = FindSecondarySource(db, setting, out sourceName);
            // The source's main attack is only an option when the source has a main attack with an
            // animation.
            bool sourceHasAttack = source != null && source.m_attack != null && !string.IsNullOrEmpty(source.m_attack.m_attackAnimation);

            int count = 0;
            List<string> attackNotes = new List<string>();
            foreach (KeyValuePair<string, string> pair in CloneBases)
            {
                GameObject prefab = db.GetItemPrefab(pair.Key);
                GameObject basePrefab = db.GetItemPrefab(pair.Value);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop baseDrop = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
                if (drop == null || baseDrop == null || drop.m_itemData == null || baseDrop.m_itemData == null) continue;
                var mine = drop.m_itemData.m_shared;
                var baseShared = baseDrop.m_itemData.m_shared;
                if (mine == null || baseShared == null) continue;
                // One-handed clones are left as they are and not counted.
                if (mine.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) continue; // only the sledges get the secondary

                count++;
                bool baseHasAttack = baseShared.m_attack != null && !string.IsNullOrEmpty(baseShared.m_attack.m_attackAnimation);

                // The main attack (left mouse): the one of the sledge it was made from; one that has
                // none, only the ground slam, or is held differently from the Flametal Sledgehammer
                // gets the Flametal Sledgehammer's main attack instead, so both buttons swing.
                bool useFlametalMain = false;
                string mainReason = "the plain sledge's";
                // Under auto, the source's main attack is used when the plain sledge has no main
                // attack, when it is held in a different animation state than the source, or when
                // its main attack animation equals the source's secondary, the ground slam. 'own'
                // always keeps the plain sledge's main attack, and 'flametal' always switches.
                if (source != null && sourceHasAttack)
                {
                    if (mainSetting == "flametal") { useFlametalMain = true; mainReason = "chosen in the config"; }
                    else if (mainSetting != "own")
                    {
                        if (!baseHasAttack) { useFlametalMain = true; mainReason = "the plain sledge has none"; }
                        else if (baseShared.m_animationState != source.m_animationState)
                        {
                            useFlametalMain = true;
                            mainReason = "the plain sledge is held differently (" + baseShared.m_animationState + " against " + source.m_animationState + ")";
                        }
                        else if (baseShared.m_attack.m_attackAnimation == source.m_secondaryAttack.m_attackAnimation)
                        {
                            useFlametalMain = true;
                            mainReason = "the plain sledge's main attack is the ground slam";
                        }
                    }
                }
                if (useFlametalMain)
                {
                    // The animation state is copied together with the main attack, so the clone is
                    // held the way the item it took the attack from is held.
                    mine.m_attack = source.m_attack.Clone();
                    mine.m_animationState = source.m_animationState;
                }
                else if (baseHasAttack)
                {
                    mine.m_attack = baseShared.m_attack.Clone();
                    mine.m_animationState = baseShared.m_animationState;
                }
                // The secondary is replaced whenever a source exists, even under 'own'. A note is
                // added when the clone's final holding state still differs from the source's.
                if (source != null)
                {
                    mine.m_secondaryAttack = source.m_secondaryAttack.Clone();
                    if (mine.m_animationState != source.m_animationState)
                        mainReason = mainReason + "; held differently from " + sourceName + ", so its secondary may not play";
                }
                attackNotes.Add(pair.Key + ": main " + AttackName(mine.m_attack) + " (" + mainReason + "), secondary "
                    + AttackName(mine.m_secondaryAttack) + ", held as " + mine.m_animationState);
            }

            // Logging happens once per session; a run that finds no two-handed clones still uses
            // up the flag.
            if (twoHandedLogged) return;
            twoHandedLogged = true;
            if (count == 0) return;
            // When no source was found and the setting is not none, the candidate list is logged
            // as a warning instead.
            if (source != null)
                Log.LogInfo("[TwoHanded] " + count + " two-handed Thunderbrand maces use the secondary attack of " + sourceName
                    + " (main " + AttackName(source.m_attack) + ", secondary " + AttackName(source.m_secondaryAttack) + ", held as " + source.m_animationState + ")");
            else if (!none)
                LogSecondaryCandidates(db, setting);
            foreach (string c in attackNotes)
                Log.LogInfo("[TwoHanded] " + c);
        }

        /// <summary>
        /// The item the two-handed maces' secondary is copied from: a prefab name, or for "auto" the
        /// Flametal Sledgehammer (named or translated "Flametal ... Sledge"/"... Hammer"), preferring
        /// a sledge over a hammer and a two-handed item over others.
        /// </summary>
        static ItemDrop.ItemData.SharedData FindSecondarySource(ObjectDB db, string setting, out string foundName)
        {
            foundName = null;
            // Only items with a secondary attack animation, and not ending in _Thunderbrand, are
            // scored. The highest score wins, and ties keep the first item in ObjectDB order. A
            // named setting scores 100 on a case-insensitive exact prefab match and 0 otherwise;
            // an empty setting or auto scores by text.
            bool exact = setting.Length > 0 && !setting.Equals("auto", StringComparison.OrdinalIgnoreCase);
            ItemDrop.ItemData.SharedData best = null;
            int bestScore = 0;
            foreach (GameObject g in db.m_items)
            {
                if (g == null) continue;
                ItemDrop drop = g.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                if (g.name.EndsWith("_Thunderbrand")) continue; // our own clones
                var sh = drop.m_itemData.m_shared;
                if (sh.m_secondaryAttack == null || string.IsNullOrEmpty(sh.m_secondaryAttack.m_attackAnimation)) continue;
                int score = 0;
                if (exact)
                {
                    if (g.name.Equals(setting, StringComparison.OrdinalIgnoreCase)) score = 100;
                }
                else
                {
                    // The searched text is the prefab name plus the translated display name,
                    // lower-cased. Example: a two-handed item whose text holds 'flametal' and
                    // 'sledge' scores 70, and a one-handed item with 'flametal' and 'hammer'
                    // scores 50.
                    string haystack = (g.name + " " + Translate(sh.m_name)).ToLowerInvariant();
                    if (haystack.Contains("flametal") && haystack.Contains("sledge")) score = 60;
                    else if (haystack.Contains("flametal") && haystack.Contains("hammer")) score = 50;
                    if (score > 0 && sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) score += 10;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = sh;
                    foundName = g.name;
                }
            }
            return best;
        }

        /// <summary>
        /// Lists every two-handed item that has a secondary attack animation, clones excluded, as
        /// its prefab name with its translated name, so a working value for TwoHandedSecondaryFrom
        /// can be picked from the log.
        /// </summary>
        static void LogSecondaryCandidates(ObjectDB db, string setting)
        {
            List<string> candidates = new List<string>();
            foreach (GameObject g in db.m_items)
            {
                if (g == null || g.name.EndsWith("_Thunderbrand")) continue;
                ItemDrop drop = g.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                var sh = drop.m_itemData.m_shared;
                if (sh.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) continue;
                if (sh.m_secondaryAttack == null || string.IsNullOrEmpty(sh.m_secondaryAttack.m_attackAnimation)) continue;
                candidates.Add(g.name + " (" + Translate(sh.m_name) + ")");
            }
            Log.LogWarning("[TwoHanded] no item with a secondary attack was found for '" + setting + "' (auto looks for the Flametal Sledgehammer); the two-handed Thunderbrand maces keep their own secondary. Two-handed items that do have one: "
                + (candidates.Count > 0 ? string.Join("; ", candidates.ToArray()) : "none") + ". Put the prefab name of the one you want in Secondary -> TwoHandedSecondaryFrom.");
        }

        // ------------------------------------------------------------------ shields

        void BindShields()
        {
            // RoundShieldFactor reads the resize pair and caches its results per prefab, and
            // ShieldsLeftToFirebrand reads the defer setting.
            ShieldCrackTexture = Config.Bind("Shields", "CrackTexture", true,
                "Glowing electric cracks (the same pattern as on the maces) across the shield you carry while a Thunderbrand mace is held. Off = plain shields.");
            ShieldCrackIntensity = Config.Bind("Shields", "CrackIntensity", 0.5f,
                "How brightly the electric cracks glow on shields.");
            ShieldGlowIntensity = Config.Bind("Shields", "GlowIntensity", 0.05f,
                "A faint even charge under the cracks. 0 = none.");
            ShieldCrackTiles = Config.Bind("Shields", "CrackTiles", 2f,
                "How many crack strips fit across the shield. Higher = finer, more repeated cracks.");
            ShieldResize = Config.Bind("Shields", "ResizeRoundShields", true,
                "Bring all round shields (round shield, bucklers, banded, ...) to one size between the Silver and the Banded shield, always, whatever you hold. Takes effect on the next start of the game.");
            ShieldSizeBetween = Config.Bind("Shields", "RoundShieldSize", 0.75f,
                "Where that size sits: 0 = as big as the Silver shield, 1 = as big as the Banded shield, 0.75 = three quarters of the way to Banded, up to 1.5 = half as far again past Banded. Takes effect on the next start of the game.");
            ShieldBackOffset = Config.Bind("Shields", "BackDistance", 0.09f,
                "How far a shield carried on your back sits behind your back, in meters, so it clears your cape. Raise it if it still clips. Changes apply live.");
            ShieldBackLift = Config.Bind("Shields", "BackLift", 0f,
                "Raise (+) or lower (-) the shield on your back, in meters. Changes apply live.");
            ShieldBackSide = Config.Bind("Shields", "BackSide", 0f,
                "Move the shield on your back to your right (+) or left (-), in meters. Changes apply live.");
            ShieldDefer = Config.Bind("Shields", "LeaveToSwordFirebrand", true,
                "If the sword mod SwordFirebrand is installed too, it already resizes round shields and moves back-carried shields the same way, so this mod leaves that to it (the shields would otherwise be resized twice). Turn this off only if you switch the shield changes off in SwordFirebrand and want them from this mod instead.");
            ShieldShockOnBlock = Config.Bind("Shields", "ShockOnBlock", true,
                "Blocking an attack with a shield while a Thunderbrand mace is held shocks the attacker a little. Only affects melee attackers close to you. Off = the shield does nothing extra.");
            ShieldShockRatio = Config.Bind("Shields", "ShockOnBlockRatio", 0.2f,
                "Lightning damage dealt back, as a fraction of the damage of the attack you blocked. 0 = none.");
            ShieldShockMax = Config.Bind("Shields", "ShockOnBlockMax", 25f,
                "The most lightning damage one block can deal back.");
        }

        /// <summary>
        /// True only when the defer setting is on and the other plugin's GUID is among BepInEx's
        /// loaded plugins. The lookup runs once and is cached in firebrandState (1 found, 2 not
        /// found); switching the setting off returns false at once, but a cached result is never
        /// refreshed.
        /// </summary>
        internal static bool ShieldsLeftToFirebrand
        {
            get
            {
                if (ShieldDefer == null || !ShieldDefer.Value) return false;
                if (firebrandState == 0)
                {
                    bool installed = false;
                    try
                    {
                        installed = Chainloader.PluginInfos.ContainsKey("cynotia.swordfirebrand");
                    }
                    catch (Exception) { installed = false; }
                    firebrandState = installed ? 1 : 2;
                    if (installed) Log.LogInfo("[Shields] SwordFirebrand is installed: it sizes the round shields and moves the back-carried shields, so this mod leaves that to it (Shields > LeaveToSwordFirebrand).");
                }
                return firebrandState == 1;
            }
        }

        /// <summary>
        /// Size of the item's front face and its roundness, from the extent of its meshes: the
        /// geometric mean of its two largest dimensions, and the smaller of them over the larger.
        /// </summary>
        static float FaceSize(GameObject prefab, out float roundness)
        {
            // Example: extents of 0.05 × 0.60 × 0.62 m after scaling sort to 0.05, 0.60, 0.62,
            // giving roundness 0.60 / 0.62 ≈ 0.97 and a face of √(0.60 × 0.62) ≈ 0.61. A missing
            // prefab, an unmeasurable model, or either of the two larger sides under 1 cm gives 0
            // with roundness 0.
            roundness = 0f;
            if (prefab == null) return 0f;
            Transform attach = AttachRoot(prefab);
            Span span = Measure(attach, -1);
            if (!span.Valid) return 0f;
            // The attach root's lossyScale turns the local extent into a world size; scale on
            // inner children is already included in Measure's box.
            Vector3 s = attach.lossyScale;
            float[] dims = new float[] { Mathf.Abs(span.Size.x * s.x), Mathf.Abs(span.Size.y * s.y), Mathf.Abs(span.Size.z * s.z) };
            Array.Sort(dims);
            if (dims[2] < 0.01f || dims[1] < 0.01f) return 0f;
            roundness = dims[1] / dims[2];
            return Mathf.Sqrt(dims[2] * dims[1]);
        }

        // ------------------------------------------------------------------ shock

        void BindShock()
        {
            ShockEnemies = Config.Bind("Shock", "ShockEnemies", true,
                "Enemies hit by a Thunderbrand mace's lightning (a swing, a thrown mace, the strike) or shocked by a shield on block crackle with electricity. Only the look; it adds no damage.");
            ShockSeconds = Config.Bind("Shock", "ShockSeconds", 4f,
                "How long an enemy keeps crackling after the last lightning hit.");
            ShockLight = Config.Bind("Shock", "ShockLight", 0.7f,
                "Brightness of the flickering blue light on a shocked enemy. 0 = no light (cheaper with many enemies).");
            ShockSize = Config.Bind("Shock", "ShockArcSize", 1f,
                "Size of the arcs on a shocked enemy. 1 = sized to the creature; raise it for bigger arcs, lower it for smaller ones.");
        }
    }
}
